using System;
using System.Reflection;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Kernel
{
    /// <summary>Provides a list of globally registrable algorithm types.</summary>
    public class RegistrableAlgorithms : KernelSortedList<string, Type>
    {
        /// <summary>Default constructor.</summary>
        public RegistrableAlgorithms()
            : base(StringInsensitiveComparer.Instance)
        { }

        /// <summary>
        /// Guards both the lazy creation of the singleton and every read or write of it; every
        /// static member takes this lock before touching Instance.
        /// </summary>
        private static readonly object InstanceLock = new object();
        private static RegistrableAlgorithms _Instance;

        /// <summary>Singleton instance.</summary>
        private static RegistrableAlgorithms Instance
        {
            get
            {
                // The lock is re-entrant on the same thread, so RegisterGlobalAssemblies can call
                // back into Instance while this block still holds it.
                lock (InstanceLock)
                {
                    if (_Instance != null)
                        return _Instance;

                    // The field is assigned before the assemblies are registered, so the nested
                    // calls to Instance return this object and do not recurse into another
                    // creation.
                    _Instance = new RegistrableAlgorithms();
                    RegisterGlobalAssemblies();
                    return _Instance;
                }
            }
        }

        /// <summary>
        /// Determines whether or not a type if registrable.
        /// </summary>
        /// <param name="type">Pokable type.</param>
        /// <returns>True if the specified type can be registered, False otherwise.</returns>
        private static bool IsRegistrable(Type type)
        {
            ValidationUtils.ObjectHasContent(type, "type");

            // A type qualifies only if it is a public, concrete class that implements
            // IRegistrableAlgorithm and has a parameterless constructor, public or not.
            return   type.IsVisible
                  && type.IsClass
                  && !type.IsAbstract
                  && typeof(IRegistrableAlgorithm).IsAssignableFrom(type)
                  && type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null) != null;
        }

        /// <summary>
        /// Registers all pokable algorithms from the specified assembly as globally portable types.
        /// </summary>
        /// <param name="assembly">Assembly with registrable algorithms.</param>
        public static void RegisterGlobal(Assembly assembly)
        {
            ValidationUtils.ObjectHasContent(assembly, "assembly");

            // GetTypes throws ReflectionTypeLoadException if any type in the assembly cannot load,
            // and then nothing from that assembly is registered.
            var assemblyTypes = assembly.GetTypes();   // Note: This property only works for non-dynamically generated assemblies.
            foreach (var assemblyType in assemblyTypes)
            {
                if (!IsRegistrable(assemblyType))
                    continue;

                lock (InstanceLock)
                {
                    // Add is used here rather than AddOrUpdate, so bulk registration follows the
                    // list's Add rule for a key that is already present.
                    Instance.Add(assemblyType);
                } // lock
            } // for each type

        } // RegisterGlobal()

        /// <summary>
        /// Registers all registrable algorithms from the specified assembly as globally registrable algorithms.
        /// </summary>
        /// <param name="assemblyName">The name of an assembly with pokable algorithms.</param>
        public static void RegisterGlobal(string assemblyName)
        {
            ValidationUtils.TextHasContent(assemblyName, "assemblyName");

            var assembly = Assembly.Load(assemblyName);
            RegisterGlobal(assembly);
        } // RegisterGlobal()

        /// <summary>
        /// Registers the specified registrable algorithm type as a global algorithm type.
        /// </summary>
        /// <param name="algorithmType">A registrable algorithm type.</param>
        public static void RegisterGlobal(Type algorithmType)
        {
            ValidationUtils.ObjectHasContent(algorithmType, "algorithmType");

            if (!IsRegistrable(algorithmType))
                throw new ValidationException(string.Format("The type \"{0}\" to register as a global algorithm type is invalid.", algorithmType.FullName));

            lock (InstanceLock)
            {
                // Explicit registration uses AddOrUpdate, so a type with the same algorithm name,
                // compared case-insensitively, replaces the earlier entry.
                Instance.AddOrUpdate(algorithmType);
            }

        } // RegisterGlobal()

        /// <summary>Registers all assemblies that are part of this application.</summary>
        public static void RegisterGlobalAssemblies()
        {
            var applicationAssemblies = AssemblyUtils.GetApplicationAssemblies();
            foreach (var assemblyPair in applicationAssemblies)
                RegisterGlobal(assemblyPair.Value);

        } // RegisterGlobalAssemblies()

        #region Global Look Methods

        /// <summary>
        /// Finds all registrable algorithm types globally that are derived from the specified ancestor type.
        /// </summary>
        /// <param name="ancestorType">The ancestor type of the algorithm types to find.</param>
        /// <returns>List with all registrable algorithm types from the desired type.</returns>
        public static RegistrableAlgorithms FindAllGlobal(Type ancestorType)
        {
            ValidationUtils.ObjectHasContent(ancestorType, "ancestorType");

            lock (InstanceLock)
            {
                // The result is a new list built under the lock, so callers can enumerate it
                // without holding the lock.
                var registrableAlgorithms = new RegistrableAlgorithms();
                foreach (Type registrableAlgorithm in Instance)
                {
                    if (ancestorType.IsAssignableFrom(registrableAlgorithm))
                        registrableAlgorithms.Add(registrableAlgorithm);
                }

                return registrableAlgorithms;
            } // lock
        } // FindAllGlobal()

        /// <summary>
        /// Finds the registrable algorithm type with the specified name, case insensitively.
        /// </summary>
        /// <param name="algorithmName">Registrable algorithm type name.</param>
        /// <returns>Registrable algorithm type or null.</returns>
        public static Type FindGlobal(string algorithmName)
        {
            lock (InstanceLock)
            {
                // Find is called without a null check on algorithmName, so a null name gets
                // whatever Find does with a null key.
                var algorithmType = Instance.Find(algorithmName);
                return algorithmType;
            } // lock
        } // FindGlobal()

        /// <summary>
        /// If an algorithm type by the specified name exists, derived from the desired ancestor
        /// type and is pokable, then the algorithm type instance will be returned; otherwise, an
        /// exception will be thrown.
        /// </summary>
        /// <param name="algorithmName">The name of an algorithm.</param>
        /// <param name="ancestorType">The desired ancestor type.</param>
        /// <returns>The globally registered, pokable type found by its name.</returns>
        /// <exception cref="ValidationException">Thrown if the desired type cannot be located or is not pokable.</exception>
        public static Type GetGlobal(string algorithmName, Type ancestorType)
        {
            ValidationUtils.ObjectHasContent(ancestorType, "ancestorType");

            var algorithmType = FindGlobal(algorithmName);
            if (algorithmType == null)
                throw new ValidationException(string.Format("The globally registered algorithm type \"{0}\" was not found.", algorithmName));

            // The null test can never fail here, because ancestorType was already required to have
            // content.
            if (   ancestorType != null
                && !ancestorType.IsAssignableFrom(algorithmType))
                throw new ValidationException(string.Format("The globally registered algorithm type \"{0}\" is not derived from the \"{1}\" type.", algorithmName, ancestorType.FullName));

            return algorithmType;
        } // GetGlobal()

        /// <summary>
        /// If an algorithm type by the specified name exists, is derived from the specified 
        /// ancestor type and is registrable, then the algorithm will be instantiated; otherwise, 
        /// an exception will be thrown.
        /// </summary>
        /// <param name="algorithmName">The name of an algorithm.</param>
        /// <param name="ancestorType">The desired ancestor type.</param>
        /// <returns>The instance of the registrable algorithm type.</returns>
        public static IRegistrableAlgorithm InstantiateGlobal(string algorithmName, Type ancestorType, params object[] args)
        {
            var registrableType = GetGlobal(algorithmName, ancestorType);
            // The args are matched against the type's constructors, so an argument list that fits
            // none of them throws instead of returning null.
            var registrableObject = (IRegistrableAlgorithm)Activator.CreateInstance(registrableType, args);
            return registrableObject;
        } // InstantiateGlobal()

        #endregion

        /// <summary>
        /// Keys are algorithm names, not type names, so two types that resolve to the same name,
        /// ignoring case, share one slot.
        /// </summary>
        public override string GetKey(Type item)
        {
            var key = RegistrableAlgorithmUtils.GetAlgorithmName(item);
            return key;
        } // GetKey()

    } // RegistrableAlgorithms

} // Solrovex.Kernel
