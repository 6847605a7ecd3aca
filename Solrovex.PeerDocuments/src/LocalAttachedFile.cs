/*
 * Pairs an AttachedFile with the name of a local file. Both are serialized, and their setters
 * reject empty values. SortKey forwards to the attached file's relative name, so
 * LocalAttachedFiles keys its entries the same way as the other attachment lists.
 */
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.PeerDocuments
{
    public class LocalAttachedFile
    {
        #region Constructors

        protected LocalAttachedFile() { }

        public LocalAttachedFile(AttachedFile attachedFile, string localFileName)
        {
            AttachedFile = attachedFile;
            LocalFileName = localFileName;
        }

        #endregion


        #region Properties

        /// <summary>
        /// Reads through AttachedFile, which can be null only on an instance from the protected
        /// constructor that hasn't been filled.
        /// </summary>
        public string SortKey { get { return AttachedFile.SortKey; } }


        [Serialize]
        public AttachedFile AttachedFile
        {
            get { return _AttachedFile; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, "AttachedFile");
                _AttachedFile = value;
            }
        }
        private AttachedFile _AttachedFile;


        [Serialize]
        public string LocalFileName
        {
            get { return _LocalFileName; }
            protected set
            {
                ValidationUtils.TextHasContent(value, "LocalFileName");
                _LocalFileName = value;
            }
        }
        private string _LocalFileName;

        #endregion
    }
}
