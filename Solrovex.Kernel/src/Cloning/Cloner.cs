/*
 * Deep starts a recursive walk that records each original object against its copy. Copy returns
 * shared values as they are and reuses any copy already recorded. Arrays are shallow-cloned and
 * then have their non-primitive elements copied. Other objects are created uninitialized and have
 * every instance field copied, up the base-type chain. Each copy is recorded before its contents
 * are copied, so cycles end at the map.
 */
namespace Solrovex.Cloning
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.Serialization;
    using Solrovex.Kernel;
    using Solrovex.Kernel.Cloning;

    /// <summary>
    /// Makes deep copies of object graphs. Objects that implement <see cref="IUnclonable"/> and
    /// fields marked with <see cref="UnclonableAttribute"/> are shared with the copy, not copied;
    /// so are strings, delegates and reflection objects, which are immutable or must not be copied.
    /// An object referenced several times in the graph is copied once.
    /// </summary>
    public static class Cloner
    {
        public static T Deep<T>(this T data)
        {
            return (T)Copy(data, new Dictionary<object, object>(ReferenceComparer.Instance));
        }

        private static object Copy(object data, Dictionary<object, object> copies)
        {
            if (data == null)
                return null;
            Type type = data.GetType();
            if (type.IsPrimitive || type.IsEnum || type.IsPointer || data is string || data is decimal || data is IUnclonable
                || data is Delegate || data is MemberInfo)
                return data;
            if (copies.TryGetValue(data, out object copy))
                return copy;

            if (data is Array array)
            {
                Array arrayCopy = (Array)array.Clone();
                // Recorded before the elements are copied, so an element that refers back to this
                // array gets arrayCopy.
                copies.Add(data, arrayCopy);
                // Primitive elements are already copied by Clone.
                if (!type.GetElementType().IsPrimitive)
                {
                    var indices = new int[array.Rank];
                    for (int i = 0; i < array.Length; i++)
                    {
                        int rest = i;
                        // Turns the flat index into per-dimension indices, last dimension fastest;
                        // in a 2x3 array with zero lower bounds, i = 4 gives 4 % 3 = 1 and rest 1,
                        // then 1 % 2 = 1, so [1, 1].
                        for (int dimension = array.Rank - 1; dimension >= 0; dimension--)
                        {
                            int length = array.GetLength(dimension);
                            indices[dimension] = array.GetLowerBound(dimension) + rest % length;
                            rest /= length;
                        }
                        arrayCopy.SetValue(Copy(array.GetValue(indices), copies), indices);
                    }
                }
                return arrayCopy;
            }

            // No constructor runs, so the copy holds only the field values set below.
            copy = FormatterServices.GetUninitializedObject(type);
            copies.Add(data, copy);
            // DeclaredOnly with the base walk reaches private fields of base types, each once.
            for (Type declaringType = type; declaringType != null; declaringType = declaringType.BaseType)
            {
                foreach (FieldInfo field in declaringType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(data);
                    field.SetValue(copy, field.IsDefined(typeof(UnclonableAttribute), false) ? value : Copy(value, copies));
                }
            }
            return copy;
        }
    }
}
