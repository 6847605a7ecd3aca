namespace Solrovex.Kernel;

/// <summary>
/// Kinds of text check. None, at zero, is the default and selects no check. Numbers are explicit,
/// so stored values keep their meaning. A kind takes the low byte (KindMask); the flags above it
/// add rules and allowed character classes to a kind.
/// </summary>
[System.Flags]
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
    Url = 19,

    // The names callers use for the kinds above.
    All = None,
    Any = None,
    Default = None,
    ExplicitNullAllowed = None,
    Length_1_to_100000_characters_and_printable_and_non_blank_starting_ending = LongNote,
    MultiLine = LongNote,
    MultiLineText = LongNote,
    AccountAlias = Alias,
    CommonName = EntityName,
    IdentifierRequirementsNotMet = EntityName,
    DomainName = AlternativePeerAddress,
    PeerAddress = AlternativePeerAddress,
    Path = FileName,
    PathWithBackslash = FileName,
    UrlString = Url,

    KindMask = 0xFF,

    // Character classes allowed beside those of the kind.
    Digits = 1 << 8,
    Punctuation = 1 << 9,
    Space = 1 << 10,
    Underscore = 1 << 11,
    BracesAndParenthesis = 1 << 12,

    // Rules checked for any kind.
    NoWhitespace = 1 << 13,
    NoControlCharacters = 1 << 14,
    NoLeadingWhiteSpace = 1 << 15,
    NoTrailingWhiteSpace = 1 << 16,
    NonWhitespaceOnly = 1 << 17,
    HasContent = NonWhitespaceOnly,
    MinOne = NonWhitespaceOnly,
    NoLeadingTrailingSpaces = NoLeadingWhiteSpace | NoTrailingWhiteSpace,
    SingleLine = NoControlCharacters,
    SingleLineLocalText = SingleLine | NoLeadingTrailingSpaces,
    UserDescription = SingleLine | NoLeadingTrailingSpaces
}
