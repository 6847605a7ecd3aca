namespace Solrovex.Kernel;

/// <summary>
///     The text checks of the peer documents' properties.
/// </summary>
public static class KernelTextValidations
{
    /// <summary>
    ///     The minimum size of an optional text: null and empty are accepted, any other text is checked.
    /// </summary>
    public const int CheckedAny = -2;

    public const TextValidations PrintableRow = TextValidations.SingleLine | TextValidations.NoLeadingTrailingSpaces;
    public const TextValidations PrintableParagraph = TextValidations.LongNote;
    public const TextValidations PrintableBuffer = TextValidations.LongNote;
    public const TextValidations PrintableAddress = TextValidations.EmailAddress;
    public const TextValidations PrintableNumber = TextValidations.PhoneNumber;
    public const TextValidations PrintableUri = TextValidations.Url;
}
