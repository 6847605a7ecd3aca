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
        
        Wallpaper,

        // The names the Im backend uses for the commands above: a bell or a horn is played, a
        // persistent notification plays nothing, and the wallpaper or emoticons are replaced.
        StartPlayingBell = Bell,
        StartPlayingHorn = Horn,
        StopPlaying = PersistentDesktopNotification,
        BackgroundWallpaper = Wallpaper,
        CustomEmoticon = Emoticons
    }
}
