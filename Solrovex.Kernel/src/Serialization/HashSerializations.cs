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
    NotInRoot = 2,

    /// <summary>
    /// The names the documents use for the three methods above.
    /// </summary>
    DoNotSerialize = Never,
    DoNotSerializeIfRoot = NotInRoot,
    ExcludesMember = Never,
    Fixed = Always,
    IncludesValueOnly = Always,
    /// <summary>
    /// A signed document's own signatures stay out of the hash they sign, but a nested document's are hashed.
    /// </summary>
    Hash = NotInRoot
}
