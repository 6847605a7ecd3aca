/*
 * A marker attribute for fields, allowed at most once per field, that carries no data of its own.
 */
namespace             Solrovex.Kernel.Cloning
{
    using System;

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class UnclonableAttribute : Attribute
    {
        public UnclonableAttribute() : base()
        {
        }
    }
}
