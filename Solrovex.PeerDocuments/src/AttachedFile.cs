/*
 * Describes a file attached to a document. It holds a root folder and a relative name, which come
 * from the base class, plus a byte size, a last change time and a separately settable CurrentSize.
 * The constructors either take the size and time as given or get them from
 * FileUtils.GetFileSizeAndLastChangeTime for the resolved path.
 */
using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.PeerDocuments
{
    public class AttachedFile : AttachedFileName
    {
        #region Constructors

        protected AttachedFile() { }

        public AttachedFile(string name, long size, DateTime lastChangeTime) : base(name)
        {
            Size = size;
            LastChangeTime = lastChangeTime;
        }

        public AttachedFile(string name) : base(name)
        {
            DateTime lastChangeTime;

            // The single-argument form passes the full path to the base constructor, which splits
            // it into folder and file name. Size and time are then looked up for that same path.
            Size = FileUtils.GetFileSizeAndLastChangeTime(name, true, out lastChangeTime);
            LastChangeTime = lastChangeTime;
        }

        public AttachedFile(AttachedFileName attachedFileName)
            : base(attachedFileName)
        {
            DateTime lastChangeTime;

            // Uses AbsoluteFileName, which is rebuilt from the copied root folder and relative
            // name, so the looked-up file is the one those two parts name together.
            Size = FileUtils.GetFileSizeAndLastChangeTime(AbsoluteFileName, true, out lastChangeTime);
            LastChangeTime = lastChangeTime;
        }

        #endregion


        #region Properties

        [Serialize]
        public long Size
        {
            get { return _Size; }
            protected set
            {
                // The lower bound of 1 means a zero size fails validation, including a zero size
                // returned by the file lookup in the constructors.
                ValidationUtils.Integer(value, 1, Int64.MaxValue, "Size");

                _Size = value;
            }
        }
        private Int64 _Size;


        [Serialize]
        public DateTime LastChangeTime { get => _LastChangeTime; protected set => _LastChangeTime = value; }
        private DateTime _LastChangeTime;


        [Serialize]
        public long CurrentSize
        {
            get { return _CurrentSize; }
            set
            {
                // Unlike Size, 0 is accepted here, and no code ties CurrentSize to Size.
                ValidationUtils.Integer(value, 0, Int64.MaxValue, "CurrentSize");

                _CurrentSize = value;
            }
        }
        private Int64 _CurrentSize;

        #endregion
    }
}
