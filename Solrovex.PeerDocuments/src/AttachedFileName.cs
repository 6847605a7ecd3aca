/*
 * Names a file to attach as a root folder plus a path relative to it, so the same relative name
 * can be resolved under another root. The constructors fill both parts in one of three ways: by
 * copying another instance, by splitting a full path into directory and file name, or by removing
 * a given root prefix from a full path. Both setters reject empty text. AbsoluteFileName joins the
 * parts again, and SortKey exposes only the relative part, which the sorted attachment lists use
 * as their key.
 */
using System;
using System.IO;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.PeerDocuments
{
    public class AttachedFileName : IDocument
    {
        #region Constructors

        protected AttachedFileName() { }


        public AttachedFileName(AttachedFileName attachedFileName)
        {
            ValidationUtils.ObjectHasContent(attachedFileName, "attachedFileName");

            RootFolderName = attachedFileName.RootFolderName;
            RelativeFileName = attachedFileName.RelativeFileName;
        }


        public AttachedFileName(string fileNameToAttach)
        {
            ValidationUtils.TextHasContent(fileNameToAttach, "fileNameToAttach");

            // Path.GetDirectoryName gives an empty result for a bare name such as "a.txt", which
            // the RootFolderName setter then rejects.
            RootFolderName = Path.GetDirectoryName(fileNameToAttach);
            RelativeFileName = Path.GetFileName(fileNameToAttach);
        }


        public AttachedFileName(string rootFolderName, string fileNameToAttach)
        {
            ValidationUtils.TextHasContent(rootFolderName, "rootFolderName");
            ValidationUtils.TextHasContent(fileNameToAttach, "fileNameToAttach");

            // The prefix test ignores case, so root "C:\Docs" accepts "c:\docs\a.txt".
            if (!fileNameToAttach.StartsWith(rootFolderName, StringComparison.OrdinalIgnoreCase)) throw new ValidationException("The name of the file to attach must start with the specified root folder name.", null, null, new ExceptionDetail("File name to attach", fileNameToAttach), new ExceptionDetail("Root folder name", rootFolderName));

            RootFolderName = rootFolderName;
            // The remainder keeps any leading separator: root "C:\Docs" and file "C:\Docs\a.txt"
            // give "\a.txt". A file name equal to the root leaves an empty remainder, which the
            // setter rejects.
            RelativeFileName = fileNameToAttach.Substring(rootFolderName.Length);
        }

        #endregion


        #region Properties

        /// <summary>
        /// Recomputed from the two stored parts on every read rather than stored itself.
        /// </summary>
        public string AbsoluteFileName { get { return FileUtils.MakeFullName(RootFolderName, RelativeFileName); } }


        /// <summary>
        /// Only the relative part forms the key, so two files with the same relative name under
        /// different roots get the same key in the sorted lists.
        /// </summary>
        public string SortKey { get { return RelativeFileName; } }


        [Serialize]
        public string RootFolderName
        {
            get { return _RootFolderName; }
            protected set
            {
                ValidationUtils.TextHasContent(value, "RootFolderName");

                _RootFolderName = value;
            }
        }
        private string _RootFolderName;


        [Serialize]
        public string RelativeFileName
        {
            get { return _RelativeFileName; }
            protected set
            {
                ValidationUtils.TextHasContent(value, "RelativeFileName");

                _RelativeFileName = value;
            }
        }
        private string _RelativeFileName;
        #endregion
    }
}
