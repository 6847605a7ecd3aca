using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Storehouse
{
    /// <summary>
    /// Storehouse access
    /// </summary>
    public interface IStorehouseAccess: IDocument
    {
        /// <summary>
        /// The full name of the type of <see cref="IStorehouseProvider"/> that is used by this access instance
        /// </summary>
        string StorehouseProviderTypeName
        {
            // This name is passed to StorehouseUtils.GetStorehouseProviderType, which looks the
            // type up by this name.
            get;
        }
    }
}
