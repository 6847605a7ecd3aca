namespace Solrovex.Storehouse
{
    /// <summary>
    /// Namespace documentation
    /// </summary>
    internal class NamespaceDoc
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public NamespaceDoc()
        {
        }
    }
}
