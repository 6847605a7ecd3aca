namespace Solrovex.Kernel;

/// <summary>
/// Kinds of text check. None, at zero, is the default and selects no check. Numbers are explicit,
/// so stored values keep their meaning.
/// </summary>
public enum TextValidations
{
    None = 0,
    Alias = 1,
    AlternativePeerAddress = 2,
    Code = 3,
    EmailAddress = 4,
    EmoticonSymbol = 5,
    EntityName = 6,
    FileName = 7,
    FileTitle = 8,
    IpAddress = 9,
    Letters = 10,
    LongNote = 11,
    MediumNote = 12,
    Password = 13,
    PhoneNumber = 14,
    ShortCommand = 15,
    ShortNote = 16,
    TinyNote = 17,
    Upn = 18,
    Url = 19
}
