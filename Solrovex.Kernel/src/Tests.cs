/*
 * Builds a collection of test objects from an assembly by reflection, keyed by each test's SortKey
 * and ordered with StringInsensitiveComparer.Instance.
 */
using System;
using System.Reflection;

namespace Solrovex.Kernel
{
    public class Tests : KernelSortedList<string, Test>
    {
        public Tests() : base(StringInsensitiveComparer.Instance)
        {
        }

        /// <summary>
        /// A type qualifies when it is visible outside its assembly, is a concrete class deriving
        /// from Test, and has a parameterless instance constructor of any accessibility. Collect
        /// needs that constructor to create the instance.
        /// </summary>
        private static bool IsTest(Type type)
        {
            ValidationUtils.ObjectHasContent(type, nameof(type));

            return
                type.IsVisible &&
                type.IsClass && !type.IsAbstract && typeof(Test).IsAssignableFrom(type) &&
                type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
        }

        public static Tests Collect(Assembly assembly)
        {
            ValidationUtils.ObjectHasContent(assembly, nameof(assembly));

            var tests = new Tests();
            // Assembly.GetTypes throws ReflectionTypeLoadException if any type in the assembly
            // cannot be loaded, so one such type stops the whole collection.
            foreach (var type in assembly.GetTypes())
            {
                if (IsTest(type))
                {
                    // The parameterless constructor may be non-public, so CreateInstance is
                    // allowed to use it.
                    var test = (Test)Activator.CreateInstance(type, true);
                    tests.Add(test);
                }
            }

            return tests;
        }

        /// <summary>
        /// Supplies the key under which the sorted list stores and orders each test.
        /// </summary>
        public override string GetKey(Test item)
        {
            ValidationUtils.ObjectHasContent(item, nameof(item));

            return item.SortKey;
        }
    }
}
