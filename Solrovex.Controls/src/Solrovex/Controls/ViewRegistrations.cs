using System;
using System.Collections.Generic;
using System.Reflection;
using Solrovex.Kernel;

namespace Solrovex.Controls
{
    /// <summary>
    /// Summarizes all ViewRegistration instances registered for the application
    /// </summary>
    public class ViewRegistrations<TAttribute> : KernelSortedList<string, ViewRegistration> where TAttribute : ViewRegistrationAttribute
    {
        /// <summary>
        /// Creates a new instance
        /// </summary>
        public ViewRegistrations()
            : base(StringInsensitiveComparer.Instance)
        {
        }

        #region Properties
        /// <summary>
        /// Defines the value of category for ViewRegistration.Title
        /// </summary>
        public const string TitlePropertyName = "Title";

        /// <summary>
        /// Defines the value of category for ViewRegistration.Tooltip
        /// </summary>
        public const string TooltipPropertyName = "Tooltip";
        #endregion Properties

        #region Methods
        private static bool IsRegistrable(Type type, out ViewRegistrationAttribute attr)
        {
            ValidationUtils.ObjectHasContent(type, "type");
            // Clear out the outvar
            attr = null;
            // Only public, concrete classes derived from ViewUserControl qualify; anything else is
            // skipped silently.
            if (!type.IsVisible || !type.IsClass || type.IsAbstract || !typeof(ViewUserControl).IsAssignableFrom(type))
                return false;
            // A parameterless constructor is required, public or not; types without one are
            // skipped.
            ConstructorInfo ci = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ci == null)
                return false;
            object[] attrs = type.GetCustomAttributes(typeof(TAttribute), false);
            if (attrs != null)
                foreach (object o in attrs)
                {
                    ViewRegistrationAttribute rto = o as ViewRegistrationAttribute;
                    // Exact type match: attributes derived from TAttribute do not register here,
                    // so each attribute type yields its own list.
                    if (rto != null && rto.GetType() == typeof(TAttribute))
                    {
                        attr = rto;
                        return true;
                    }
                }
            return false;
        }

        private static ViewRegistration CreateViewRegistration(string sortKey, Type type)
        {
            string title = null;
            string tooltip = null;
            // Obtain the title
            PropertyInfo pi = type.GetProperty(TitlePropertyName, BindingFlags.Static | BindingFlags.Public);
            // The view type must declare public static Title and Tooltip properties; a missing one
            // throws rather than being skipped.
            ValidationUtils.ObjectHasContent(pi, "pi");
            // A Title that is not a string becomes null, which the registration then rejects.
            title = pi.GetValue(type, null) as string;
            // Obtain the tooltip
            pi = type.GetProperty(TooltipPropertyName, BindingFlags.Static | BindingFlags.Public);
            ValidationUtils.ObjectHasContent(pi, "pi");
            tooltip = pi.GetValue(type, null) as string;
            // Wait until here to create the registration
            return new ViewRegistration(sortKey, title, tooltip, type, null);
        }

        /// <summary>
        /// Implements a KernelSortedList.GetKey override to use the SortKey of the item
        /// </summary>
        /// <param name="item">Item to determine the key of</param>
        /// <returns>The key for the specified item</returns>
        public override string GetKey(ViewRegistration item)
        {
            ValidationUtils.ObjectHasContent(item, "item");
            return item.SortKey;
        }

        /// <summary>
        /// Inspects the specified Assembly for ViewRegistration instances
        /// </summary>
        /// <param name="assembly">Assembly instance to inspect</param>
        public void Register(Assembly assembly)
        {
            ValidationUtils.ObjectHasContent(assembly, "assembly");

            // GetTypes can throw if a type in the assembly fails to load, which stops the whole
            // scan.
            foreach (Type type in assembly.GetTypes())
            {
                ViewRegistrationAttribute attr;
                if (IsRegistrable(type, out attr))
                    Add(CreateViewRegistration(attr.SortKey, type));
            }
        }

        /// <summary>
        /// Inspects all assemblies in the application and registers all ViewRegistration instances in the collection
        /// </summary>
        public void RegisterAssemblies()
        {
            foreach (KeyValuePair<string, Assembly> kvp in AssemblyUtils.GetApplicationAssemblies())
                Register(kvp.Value);
        }

        /// <summary>
        /// Finds a ViewRegistration that closed over the supplied Type
        /// </summary>
        /// <param name="viewType">Type to find in this list</param>
        /// <returns></returns>
        public ViewRegistration FindByType(Type viewType)
        {
            ValidationUtils.ObjectHasContent(viewType, "viewType");
            // Linear search by exact type; a derived view type does not match its base
            // registration.
            foreach (ViewRegistration reg in this)
                if (reg.ViewType == viewType)
                    return reg;
            return null;
        }
        #endregion Methods
    }
}
