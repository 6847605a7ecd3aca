/*
 * Keeps AttachedFileName items in a sorted list keyed by relative file name, compared without
 * regard to case. The constructor that takes a list wraps each full path in an AttachedFileName,
 * which splits it into folder and file name.
 */
using Solrovex.Kernel;

namespace Solrovex.PeerDocuments
{
    public class AttachedFileNames : KernelSortedList<string, AttachedFileName>
    {
        #region Constructors

        public AttachedFileNames()
            : base(StringInsensitiveComparer.Instance)
        {}

        public AttachedFileNames(Strings fileNames)
            : base(StringInsensitiveComparer.Instance)
        {
            // A null or empty list yields an empty collection rather than an error.
            if (ListUtils.NoContent(fileNames)) return;

            foreach (string fileName in fileNames) this.Add(new AttachedFileName(fileName));
        }
        
        #endregion


        #region KernelSortedList implementation

        public override string GetKey(AttachedFileName item)
        {
            ValidationUtils.ObjectHasContent(item, "item");

            return item.SortKey;
        }

        #endregion
    }
}
