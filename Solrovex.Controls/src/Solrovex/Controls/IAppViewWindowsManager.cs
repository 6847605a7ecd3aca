namespace Solrovex.Controls
{
    /// <summary>
    /// Shows the application's modeless view windows
    /// </summary>
    public interface IAppViewWindowsManager
    {
        /// <summary>
        /// Shows the window with the output of the command lines run so far
        /// </summary>
        void ShowCommandLinesOutput();
    }
}
