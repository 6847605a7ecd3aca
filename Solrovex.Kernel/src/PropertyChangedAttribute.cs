namespace Solrovex.Kernel;

using System;

/// <summary>
///     Describes the change notifications of a model property: whether it notifies at all, which other
///     property changes with it, and whether the main window's commands must be requeried.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class PropertyChangedAttribute : Attribute
{
    public PropertyChangedAttribute(bool notifies = true)
    {
        Notifies = notifies;
    }

    public PropertyChangedAttribute(string alsoChangedPropertyName) : this(true)
    {
        AlsoChangedPropertyName = alsoChangedPropertyName;
    }

    public bool Notifies { get; }

    public string AlsoChangedPropertyName { get; }

    public bool UpdateMainWindowCommandManager { get; set; }
}
