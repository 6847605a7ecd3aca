using System;
using System.Reflection;
using System.Text;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Kernel
{
    /// <summary>Provides a list of globally portable types.</summary>
    public class PortableTypes : KernelSortedList<string, Type>
    {
        /// <summary>String template for displaying a type item.</summary>
        public const string DisplayItemTemplate = @"""{0}""";

        /// <summary>Separator between items when displaying an entire list.</summary>
        public const string ItemSeparator = ", ";

        /// <summary>
        /// Guards the lazy singleton and every access to it; the same thread can re-enter it while
        /// the singleton is being populated.
        /// </summary>
        private static readonly object InstanceLock = new object();
        private static PortableTypes _Instance;

        /// <summary>Default constructor.</summary>
        public PortableTypes()
            : base(StringInsensitiveComparer.Instance)
        { }

        /// <summary>
        /// Constructs a new instance.
        /// </summary>
        /// <param name="types">Contents of the collection.</param>
        public PortableTypes(params Type[] types)
            : base(StringInsensitiveComparer.Instance)
        {
            // An empty array is rejected, so this constructor never yields an empty list.
            ValidationUtils.ArrayHasContent(types, "types");

            foreach (var type in types)
                this.Add(type);

        } // PortableTypes()

        /// <summary>Singleton instance.</summary>
        protected static PortableTypes Instance
        {
            get
            {
                lock (InstanceLock)
                {
                    if (_Instance != null)
                        return _Instance;

                    // The field is assigned first so the registration calls below, which read
                    // Instance, reuse this object instead of recursing.
                    _Instance = new PortableTypes();
                    // Scalar types are registered before the assemblies, so an assembly type with
                    // the same full name replaces a scalar only if it goes through AddOrUpdate.
                    RegisterGlobalKnownTypes();
                    RegisterGlobalAssemblies();
                    return _Instance;
                }
            }
        }

        /// <summary>
        /// Determines whether or not a publicly available type has the basic characteristics of a portable type.
        /// </summary>
        /// <param name="type">Pokable type.</param>
        /// <returns>True if the specified type can be registered, False otherwise.</returns>
        private static bool IsRegistrable(Type type)
        {
            ValidationUtils.ObjectHasContent(type, "type");

            // Enums are accepted whatever their visibility or constructors.
            if (type.IsEnum)
                return true;

            if (   type.IsVisible
                && type.IsClass
                && !type.IsAbstract
                && typeof(IPortableType).IsAssignableFrom(type)
                && type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null) != null)
                return true;

            // Scalars are accepted even when they are not classes, which covers value types such
            // as integers.
            if (ScalarEncoder.IsScalar(type))
                return true;

            return false;
        } // IsRegistrable()

        /// <summary>
        /// Walks up the inheritance hierarchy in search of the indicated ancestor class, and
        /// returns the class. The recursion will terminate if the ancestor is not found.
        /// </summary>
        /// <param name="ancestorTypeName">Name of the ancestor class to look for.</param>
        /// <param name="descendentType">The child type nearest the ancestor type.</param>
        /// <returns>Ancestor class or null.</returns>
        private static Type FindAncestorClass(string ancestorTypeName, Type descendentType)
        {
            // Recursion stops at a type whose BaseType is null, such as object or an interface, so
            // the depth equals the inheritance depth.
            var ancestorType = descendentType.BaseType;
            if (ancestorType == null)
                return null;

            // This compares the full type name, namespace included.
            if (TextUtils.Equals(ancestorType.FullName, ancestorTypeName))
                return ancestorType;

            return FindAncestorClass(ancestorTypeName, ancestorType);
        } // FindAncestorClass()

        /// <summary>
        /// Registers all pokable types from the specified assembly as globally portable types.
        /// </summary>
        /// <param name="assembly">Assembly with registrable algorithms.</param>
        public static void RegisterGlobal(Assembly assembly)
        {
            ValidationUtils.ObjectHasContent(assembly, "assembly");

            var assemblyTypes = assembly.GetTypes();   // Note: This property only works for non-dynamically generated assemblies.
            foreach (var assemblyType in assemblyTypes)
            {
                if (!IsRegistrable(assemblyType))
                    continue;

                lock (InstanceLock)
                {
                    // Bulk registration uses Add, not AddOrUpdate, unlike the single-type
                    // overload.
                    Instance.Add(assemblyType);
                } // lock
            } // for each type

        } // RegisterGlobal()

        /// <summary>
        /// Registers all pokable algorithms from the specified assembly as a globally portable types.
        /// </summary>
        /// <param name="assemblyName">The name of an assembly with pokable types.</param>
        public static void RegisterGlobal(string assemblyName)
        {
            ValidationUtils.TextHasContent(assemblyName, "assemblyName");

            var assembly = Assembly.Load(assemblyName);
            RegisterGlobal(assembly);
        } // RegisterGlobal()

        /// <summary>
        /// Registers the specified pokable type as a global portable type.
        /// </summary>
        /// <param name="type">A pokable type.</param>
        public static void RegisterGlobal(Type type)
        {
            ValidationUtils.ObjectHasContent(type, "type");

            if (!IsRegistrable(type))
                throw new ValidationException(string.Format("The type \"{0}\" to register as a global portable type is invalid.", type.FullName));

            lock (InstanceLock)
            {
                // Replaces any existing entry whose full name matches ignoring case.
                Instance.AddOrUpdate(type);
            } // lock
        } // RegisterGlobal()

        /// <summary>Registers primitive types as global portable types.</summary>
        public static void RegisterGlobalKnownTypes()
        {
            var types = ScalarEncoder.GetBasicScalarTypes();
            foreach (var type in types)
                RegisterGlobal(type);

        } // RegisterGlobalKnownTypes()

        /// <summary>Registers all assemblies that are part of this application.</summary>
        public static void RegisterGlobalAssemblies()
        {
            var applicationAssemblies = AssemblyUtils.GetApplicationAssemblies();
            foreach (var assemblyPair in applicationAssemblies)
                RegisterGlobal(assemblyPair.Value);

        } // RegisterGlobalAssemblies()

        #region Global Look Metods

        /// <summary>
        /// Finds the portable type with the specified name, case insensitively.
        /// </summary>
        /// <param name="typeName">Portable type name.</param>
        /// <returns>Portable type or null.</returns>
        public static Type FindGlobal(string typeName)
        {
            lock (InstanceLock)
            {
                var type = Instance.Find(typeName);
                return type;
            } // lock
        } // FindGlobal()

        /// <summary>
        /// Finds the portable type associated with the specified type instance.
        /// </summary>
        /// <param name="type">Portable type.</param>
        /// <returns>Portable type or null.</returns>
        public static Type FindGlobal(Type type)
        {
            lock (InstanceLock)
            {
                // The key is the type's full name, so this returns the registered type with that
                // name, which may differ from the argument type.
                var containerType = FindGlobal(Instance.GetKey(type));
                return containerType;
            } // lock
        } // FindGlobal()

        /// <summary>
        /// Returns the portable type with the specified name and ancestor type if found; otherwise, and exception is thrown.
        /// </summary>
        /// <param name="typeName">Name of the desired portable type.</param>
        /// <param name="ancestorType">This is an acceptable ancestor type.</param>
        /// <param name="throwIfNotFound">Whether to throw an exception if the type or ancestor type cannot be found.</param>
        /// <returns>The type found by its name or null.</returns>
        public static Type GetGlobal(string typeName, Type ancestorType, bool throwIfNotFound)
        {
            ValidationUtils.ObjectHasContent(ancestorType, "ancestorType");

            var containerType = FindGlobal(typeName);
            if (containerType == null)
            {
                if (!throwIfNotFound)
                    return null;

                throw new ValidationException(string.Format("The globally portable type \"{0}\" was not found.", typeName));
            }

            // The null test can never fail, because ancestorType has already been validated.
            if (   ancestorType != null
                && !ancestorType.IsAssignableFrom(containerType))
            {
                if (!throwIfNotFound)
                    return null;

                throw new ValidationException(string.Format("The globally portable type \"{0}\" is not derived from the \"{1}\" type.", typeName, ancestorType.FullName));
            }

            return containerType;
        } // GetGlobal()

        /// <summary>
        /// Attempts to find the named ancestor type for this descendent container type. This method will 
        /// search up the inheritance hierarchy until it reaches the top of the inheritance tree or finds
        /// the named ancestor type.
        /// </summary>
        /// <param name="ancestorTypeName">The name of the a type ancestor.</param>
        /// <param name="descendentType">The type of the desired descendent container.</param>
        /// <returns>Ancestor type instance or null.</returns>
        public static Type FindAncestor(string ancestorTypeName, Type descendentType)
        {
            ValidationUtils.TextHasContent(ancestorTypeName, "ancestorTypeName");
            ValidationUtils.ObjectHasContent(descendentType, "descendentType");

            lock (InstanceLock)
            {
                // The name is tried first as a registered full name, then as an interface name,
                // then as a base-class full name.
                var ancestorType = Instance.Find(ancestorTypeName);
                if (ancestorType != null && ancestorType.IsAssignableFrom(descendentType))
                    return ancestorType;

                // Type.GetInterface accepts a simple or full interface name and throws
                // AmbiguousMatchException if the name matches more than one interface.
                ancestorType = descendentType.GetInterface(ancestorTypeName);
                if (ancestorType != null)
                    return ancestorType;

                return FindAncestorClass(ancestorTypeName, descendentType);
            } // lock
        } // FindAncestor()

        /// <summary>
        /// Finds all portable types globally that are derived from the specified ancestor type.
        /// </summary>
        /// <param name="ancestorType">The ancestor type of the container types to find.</param>
        /// <param name="includeAbstract">Indicates whether abstract containers types should be included.</param>
        /// <returns>List with all portable types from the desired type.</returns>
        public static PortableTypes FindAllDerived(Type ancestorType, bool includeAbstract = false)
        {
            ValidationUtils.ObjectHasContent(ancestorType, "ancestorType");

            lock (InstanceLock)
            {
                var portableDescendents = new PortableTypes();

                // The ancestor itself is included even when it is not registered; an abstract
                // ancestor is included only with includeAbstract.
                if (includeAbstract || !ancestorType.IsAbstract)
                    portableDescendents.Add(ancestorType);

                foreach (Type descendentType in Instance)
                {
                    // The ancestor is skipped here so it is not added a second time.
                    if (   ancestorType != descendentType
                        && ancestorType.IsAssignableFrom(descendentType))
                    {
                        if (includeAbstract || !descendentType.IsAbstract)
                            portableDescendents.Add(descendentType);
                    }
                }

                return portableDescendents;
            } // lock
        } // FindAllDerived()

        /// <summary>
        /// Determines whether all of the portable types are derived from the specified ancestor type.
        /// </summary>
        /// <param name="ancestorType">Type to test.</param>
        /// <param name="descendentTypes">The collection of portable types to test.</param>
        /// <returns>True if all of the portable type is derived from the specified ancestor type, False otherwise.</returns>
        public static bool IsAncestor(Type ancestorType, PortableTypes descendentTypes)
        {
            ValidationUtils.ObjectHasContent(ancestorType, "ancestorType");
            ValidationUtils.ListHasContent(descendentTypes, "types");

            foreach (var descendentType in descendentTypes)
            {
                // An ancestor is assignable from itself, so a list that contains the ancestor can
                // still pass.
                if (!ancestorType.IsAssignableFrom((Type)descendentType))
                    return false;
            }
            return true;
        } // IsAncestor()

        #endregion

        #region Instance Search Methods

        /// <summary>
        /// Returns the complete, display representation of this list.
        /// </summary>
        /// <returns>Complete list of all registered types.</returns>
        public override string ToString()
        {
            var sb = new StringBuilder();
            var lastIndex = 0;
            foreach (Type type in this)
            {
                sb.AppendFormat(PortableTypes.DisplayItemTemplate, type.FullName);
                // The separator goes after every item but the last. For three types, this gives
                // "A", "B", "C".
                if (lastIndex < this.Count - 1)
                    sb.Append(PortableTypes.ItemSeparator);

                lastIndex++;
            } // for each type

            return sb.ToString();
        } // ToString()

        public override string GetKey(Type item)
        {
            ValidationUtils.ObjectHasContent(item, "item");

            // The key is FullName, which is null for generic parameters and some open generic
            // types; the key check in the list governs what happens then.
            var key = item.FullName;
            return key;
        } // GetKey()

        /// <summary>
        /// Attempts to find the named type in this list. If the type is found directly in this collection (which is 
        /// highly unlikely), then that is returned. If the type is not found in this collection directly, the GetGlobal()
        /// method is called, followed by the test to determine whether the found type is derived from this list. This 
        /// allows the collection to reference a base or ancestor type along with a list of all descendent types that are
        /// derived from the base type.
        /// </summary>
        /// <param name="typeName">The name of a collected type or a base type.</param>
        public Type FindDerived(string typeName)
        {
            ValidationUtils.TextHasContent(typeName, "typeName");

            // First look in the local collection:
            var returnedType = Find(typeName);
            // A local hit is returned without checking the global registry.
            if (returnedType != null)
                return returnedType;

            lock (InstanceLock)
            {
                // Check if the type can be found globally:
                var globalType = PortableTypes.Instance.Find(typeName);
                // For a match from the global registry, at least one type in this list must be its
                // base or ancestor.
                if (globalType == null)
                    return null;

                foreach (Type baseType in this)
                {
                    if (baseType.IsAssignableFrom(globalType))
                        return globalType;
                }
            } // lock

            return null;
        } // FindDerived()

        /// <summary>
        /// Attempts to find the named type in this list. Remarks in search(string) apply to this method.
        /// </summary>
        /// <param name="type">The desired type.</param>
        public Type FindDerived(Type type)
        {
            var returnedType = FindDerived(GetKey(type));
            return returnedType;
        } // FindDerived()

        #endregion

        #region Look Methods

        /// <summary>
        /// Determines whether all of the types in this collection are derived from only one common type.
        /// </summary>
        /// <returns>True if all of the types have only one common ancestor, False otherwise.</returns>
        public bool SameCommonAncestor()
        {
            foreach (var type in this)
            {
                // Returns true if some member of the list, or a class it derives from (such as the
                // abstract ancestor that FindAllDerived leaves out), is an ancestor of every member,
                // itself included. Object doesn't count. An empty list returns false.
                for (var ancestor = (Type)type; ancestor != null && ancestor != typeof(object); ancestor = ancestor.BaseType)
                    if (IsAncestor(ancestor, this))
                        return true;
            } // for each type

            return false;
        } // SameCommonAncestor()

        #endregion

    } // PortableTypes

} // Solrovex.Kernel
