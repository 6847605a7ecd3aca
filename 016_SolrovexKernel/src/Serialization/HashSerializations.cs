namespace Solrovex.Kernel.Serialization;

/// <summary>
///     Specifies hash serialization method for some documents.
/// </summary>
public enum HashSerializations
{
    /// <summary>
    /// Always and Never are fixed. NotInRoot depends on whether the document is the root.
    /// </summary>
    Always = 0,
    Never = 1,
    NotInRoot = 2
}
