namespace Solrovex.Controls
{
    /// <summary>
    /// Marks a window that floats beside the application's windows, e.g. a tooltip or a notification
    /// </summary>
    public interface IFloatingWindow
    {
    }
}
