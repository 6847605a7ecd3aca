/*
 * Holds the cached previews that belong to one group, keyed by each preview's FileName under
 * StringInsensitiveComparer; ImagePreviewsCache.GetCachedGroupImage builds it.
 */
using System.Windows.Media.Animation;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Controls
{
    public class GroupImagePreview : KernelSortedList<string, ImagePreview>
    {
        public GroupImagePreview () : base (StringInsensitiveComparer.Instance)
        {

        }

        public GroupImagePreview (ImagePreview imagePreview) : base (StringInsensitiveComparer.Instance)
        {
            this.Add (imagePreview);
        }

        /// <summary>
        /// A null item throws before its FileName is read.
        /// </summary>
        public override string GetKey (ImagePreview item)
        {
            ValidationUtils.ObjectHasContent (item, nameof (item));
            return item.FileName;
        }
    }
}
