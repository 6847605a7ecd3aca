namespace Solrovex.StarkDocuments
{
    /// <summary>
    /// None is 0, so a default value means no emoticon command.
    /// </summary>
    public enum EmoticonCommands
    {
        None = 0,

        Bell,

        Emoticons,

        Horn,

        PersistentDesktopNotification,
        
        Wallpaper
    }
}
