/*
 * Reports whether a type can hold null: any reference type or a Nullable<T> value type such as
 * int? gives true, and a plain int gives false.
 */
using System;

namespace Solrovex.Kernel
{
    public static class TypeUtils
    {
        public static bool MayHaveNullInstance(Type type)
        {
            ValidationUtils.ObjectHasContent(type, "type");
            if (!type.IsValueType)
            {
                return true;
            }
            if (Nullable.GetUnderlyingType(type) != null)
            {
                return true;
            }
            return false;
        }
    }
}
