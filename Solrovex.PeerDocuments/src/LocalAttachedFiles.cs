/*
 * A sorted list of LocalAttachedFile items keyed case-insensitively by the attached file's
 * relative name. It has helpers to add an entry from its two parts and to collect every local file
 * name.
 */
using System.Collections.Generic;
using Solrovex.Kernel;

namespace Solrovex.PeerDocuments
{
    public class LocalAttachedFiles : KernelSortedList<string, LocalAttachedFile>
    {
        public LocalAttachedFiles()
            : base(StringInsensitiveComparer.Instance)
        {
        }

        public static string GetFirstFileName(LocalAttachedFiles localAttachedFiles)
        {
            if (localAttachedFiles == null) return null;

            // Returns the local name of whichever entry GetFirstItem yields, and returns null only
            // for a null list.
            return localAttachedFiles.GetFirstItem().LocalFileName;
        }

        public override string GetKey(LocalAttachedFile item)
        {
            ValidationUtils.ObjectHasContent(item, "item");

            return item.SortKey;
        }

        public void Add(AttachedFile attachedFile, string localFileName)
        {
            LocalAttachedFile item = new LocalAttachedFile(attachedFile, localFileName);

            Add(item);
        }

        public List<string> GetFileNames()
        {
            List<string> fileNames = new List<string>();

            // Keeps only each value's local name, in a new list that callers may change without
            // touching this collection.
            foreach (KeyValuePair<string, LocalAttachedFile> keyAndValue in Items)
            {
                fileNames.Add(keyAndValue.Value.LocalFileName);
            }

            return fileNames;
        }
    }
}
