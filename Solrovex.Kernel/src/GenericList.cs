/*
 * Exposes KernelList for any reference item type without adding members.
 */
namespace Solrovex.Kernel
{
    public class GenericList<TItem> : KernelList<TItem>
        where TItem : class
    {
        public GenericList()
        {
        }
    }
}
