namespace Solrovex.Controls
{
    public enum MessageWindowModes
    {
        Error,
        Info,
        Query,
        Warning,

        // The names callers use for the modes above.
        Default = Error,
        YesNo = Query,
        Confirm = Query,
        QuestionYesNo = Query,
        QueryNoQuestions = Query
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
        Right,

        // The names callers use for the results above.
        First = Left,
        Choice1 = Left,
        Second = Right
    }

    public enum TooltipWindowModes
    {
        Done,
        Info,
        Warning,
        Image,
        CachedImage,

        // The names callers use for the modes above.
        Success = Done,
        OnceMouseScrollsOnly = Done,
        Information = Info,
        Error = Warning,
        WhileMouseOver = Image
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
        Hidden,

        // The names callers use for the visibilities above.
        Visible = Normal,
        Minimize = Minimized,
        Hide = Hidden,
        InTray = Hidden,
        Invisible = Hidden,
        NotVisible = Hidden
    }

    /// <summary>
    /// What closing the main window does. None, first, is the default: the window stays open.
    /// </summary>
    public enum ApplicationCloseModes
    {
        None,
        Cancel,
        Close,
        CloseApplication,
        CheckForQuestion,

        // The names callers use: the Close button closes, and a minimize keeps the window open.
        Manual = Close,
        CceptedMinimize = None
    }
}
