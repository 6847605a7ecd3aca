namespace Solrovex.Controls
{
    /// <summary>
    /// Presentation model attached to a ViewWindow, ViewUserControl or ViewRegistration
    /// </summary>
    public interface IModel
    {
    }
}
