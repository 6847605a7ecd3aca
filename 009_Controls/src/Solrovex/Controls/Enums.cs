namespace Solrovex.Controls
{
    public enum MessageWindowModes
    {
        Error,
        Info,
        Query,
        Warning
    }

    /// <summary>
    /// Okay is first, so it is the default value.
    /// </summary>
    public enum QueryMessageResults
    {
        Okay,
        Yes,
        No
    }

    /// <summary>
    /// Cancel is first, so an unset result reads as Cancel.
    /// </summary>
    public enum ChoiceMessageResults
    {
        Cancel,
        Left,
        Right
    }

    public enum TooltipWindowModes
    {
        Done,
        Info,
        Warning,
        Image,
        CachedImage
    }

    public enum TextOnImageAlignments
    {
        BottomCenter,
        BottomRight
    }

    public enum ApplicationVisibilities
    {
        Normal,
        Minimized,
        Hidden
    }
}
