/*
 * ImagePreview bundles one file's decoded animation frames with the set of groups that use it, a
 * UTC creation time and a flag marking that the frames are the shared no-preview picture instead
 * of the file's own. ImagePreviews stores these previews keyed by FileName and gives the
 * KernelDictionaryWithLimit base each item's CreationTime as its age. ImagePreviewsCache keeps one
 * such store for full-size previews and one for thumb-size previews.
 */
using System;
using System.Windows.Media.Animation;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Controls
{
    public class ImagePreview
    {
        /// <summary>
        /// Stamped once when the object is created; the protected setter is the only other way to
        /// change it.
        /// </summary>
        private DateTime _CreationTime = DateTime.UtcNow;
        private string _FileName;
        /// <summary>
        /// ImagePreviewsCache adds a group each time a group fetches this preview, and drops the
        /// preview from its store once the last group is removed.
        /// </summary>
        private Strings _GroupIdentifiers = new Strings ();
        private ObjectAnimationUsingKeyFrames _Image;
        private bool _RefersNoPreview;

        protected ImagePreview () { }

        /// <summary>
        /// Every value except groupIdentifier and refersNoPreview passes a setter check, so an
        /// empty fileName or a null image throws.
        /// </summary>
        public ImagePreview (string fileName, string groupIdentifier, ObjectAnimationUsingKeyFrames image, bool refersNoPreview)
        {
            this.FileName = fileName;
            this.GroupIdentifiers.Add (groupIdentifier);
            this.Image = image;
            this.RefersNoPreview = refersNoPreview;
        }

        public DateTime CreationTime
        {
            get
            {
                return this._CreationTime;
            }
            protected set
            {
                this._CreationTime = value;
            }
        }

        public string FileName
        {
            get
            {
                return this._FileName;
            }
            protected set
            {
                ValidationUtils.TextHasContent (value, nameof (this.FileName));
                this._FileName = value;
            }
        }

        public Strings GroupIdentifiers
        {
            get
            {
                return this._GroupIdentifiers;
            }
            protected set
            {
                ValidationUtils.ObjectHasContent (value, nameof (this.GroupIdentifiers));
                this._GroupIdentifiers = value;
            }
        }

        public ObjectAnimationUsingKeyFrames Image
        {
            get
            {
                return this._Image;
            }
            protected set
            {
                ValidationUtils.ObjectHasContent (value, nameof (this.Image));
                this._Image = value;
            }
        }

        public bool RefersNoPreview
        {
            get
            {
                return this._RefersNoPreview;
            }
            protected set
            {
                this._RefersNoPreview = value;
            }
        }
    }

    public class ImagePreviews : KernelDictionaryWithLimit<string, ImagePreview>
    {
        public ImagePreviews () : base (StringInsensitiveComparer.Instance)
        {

        }

        protected override DateTime GetItemAge (ImagePreview item)
        {
            return item.CreationTime;
        }

        public override string GetKey (ImagePreview item)
        {
            ValidationUtils.ObjectHasContent (item, nameof (item));
            return item.FileName;
        }
    }
}
