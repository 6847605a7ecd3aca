namespace Solrovex.Kernel;

using System;

/// <summary>
///     Marks a property whose value is disposed together with the object that owns it.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class CascadeDisposedAttribute : Attribute
{
}
