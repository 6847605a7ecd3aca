namespace Solrovex.Kernel;

/// <summary>
/// Lower values are more severe, from Error at 0 to Info at 2.
/// </summary>
public enum LogRecordModes
{
    Error = 0,
    Warning = 1,
    Info = 2,

    /// <summary>
    /// The names some callers use for the modes above.
    /// </summary>
    None = Error,
    Self = Warning,
    TakeExceptionMessage = Warning,
    Verbose = Info
}
