/*
 * Holds AttachedFile items keyed case-insensitively by relative file name. It can be built from an
 * AttachedFileNames list, looking up each file's size and time along the way. GetTotalSize adds up
 * the sizes with overflow checking. SameFiles compares this set against another by key, size,
 * change time and root folder.
 */
using Solrovex.Kernel;

namespace Solrovex.PeerDocuments
{
    public class AttachedFiles : KernelSortedList<string, AttachedFile>
    {
        #region Constructors

        public AttachedFiles()
            : base(StringInsensitiveComparer.Instance)
        {}


        public AttachedFiles(AttachedFileNames fileNames)
            : base(StringInsensitiveComparer.Instance)
        {
            if (ListUtils.NoContent(fileNames)) return;

            // Each entry runs the file lookup in the AttachedFile constructor, and a zero-size
            // file fails its Size validation there.
            foreach (AttachedFileName fileName in fileNames) this.Add(new AttachedFile(fileName));
        }

        #endregion


        #region KernelSortedList implementation

        public override string GetKey(AttachedFile item)
        {
            ValidationUtils.ObjectHasContent(item, "item");

            return item.SortKey;
        }

        #endregion


        #region Methods

        /// <summary>
        /// Looks up by the name's SortKey, so an entry with the same relative name matches whatever
        /// its root folder.
        /// </summary>
        public virtual AttachedFile this[AttachedFileName fileName] { get { return this[fileName.SortKey]; } }


        public long GetTotalSize()
        {
            long totalSize = 0;

            foreach (AttachedFile attachedFile in this)
            {
                // checked turns an Int64 overflow into an OverflowException instead of letting the
                // total wrap around to a negative value.
                totalSize = checked(totalSize + attachedFile.Size);
            }

            return totalSize;
        }


        /// <summary>
        /// The check runs one way: only files in this set are sought in the other, so extra files
        /// in attachedFiles still give true.
        /// </summary>
        public bool SameFiles(AttachedFiles attachedFiles)
        {
            ValidationUtils.ObjectHasContent(attachedFiles, "attachedFiles");

            foreach (AttachedFile attachedFile in this)
            {
                AttachedFile otherAttachedFile = attachedFiles.FindByItem(attachedFile);

                if (otherAttachedFile == null
                    || otherAttachedFile.Size != attachedFile.Size
                    || otherAttachedFile.LastChangeTime != attachedFile.LastChangeTime
                    || !TextUtils.Equals(otherAttachedFile.RootFolderName, attachedFile.RootFolderName)
                    ) return false;
            }

            return true;
        }

        #endregion
    }
}
