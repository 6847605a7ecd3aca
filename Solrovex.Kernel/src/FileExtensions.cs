/*
 * Gathers the program's file extensions and file dialog filter strings, as constants and as sets
 * of dot-prefixed lowercase extensions. The static constructor builds MediaFile as the union of
 * the video, audio and image sets. The runtime runs it before the class is first used, so readers
 * always see the filled set. The Is...File checks reject an empty name and then hand the name and
 * the matching set to FileUtils.HasExtension.
 */
using System.Collections.Generic;

namespace Solrovex.Kernel
{
    public static class FileExtensions
    {
        #region Velocity files
        public const string Application = ".exe";
        public const string Storehouse = ".vstore";
        public const string StorehouseMainAttachment = ".vstoreattach";
        public const string GenericDocument = ".vgeneric";
        public const string StorableConfiguration = ".vconfig";
        public const string Presenter = ".vpresenter";

        // Experimental
        public const string AttestingDocument = ".vattesting";
        public const string SecuringDocument = ".vsecuring";
        public const string SecureFile = ".vsecure";

        // Experimental
        public const string SymmEncryptedDocument = ".vsymm";
        public const string AsymmEncryptedDocument = ".vasymm";

        /// <summary>
        /// Application (.exe) is left out, so the set holds only the program's own document and
        /// storage extensions. The HashSet uses the default case-sensitive string comparer, so
        /// calling Contains with ".VSTORE" would not match.
        /// </summary>
        public static readonly HashSet<string> SolrovexFile = new HashSet<string>()
        {
            Storehouse,
            StorehouseMainAttachment,
            GenericDocument,
            StorableConfiguration,
            Presenter,

            AttestingDocument,
            SecuringDocument,
            SecureFile,
            SymmEncryptedDocument,
            AsymmEncryptedDocument,
        };
        #endregion // #region Velocity files

        #region Media files
        public static readonly HashSet<string> VideoFile = new HashSet<string>()
        {
            ".avi",
            ".divx",
            ".mkv",
            ".mov",
            ".mp4",
            ".mpeg",
            ".mpg",
            ".m2ts",
            ".mts",
            ".ogv",
            ".webm",
            ".wmv",
        };
        public static readonly HashSet<string> AudioFile = new HashSet<string>()
        {
            ".aac",
            ".ac3",
            ".flac",
            ".m4a",
            ".mp3",
            ".oga",
            ".ogg",
            ".wav",
            ".wma",
        };
        public static readonly HashSet<string> ImageFile = new HashSet<string>()
        {
            ".bmp",
            ".gif",
            ".jpg",
            ".jpeg",
            ".png",
        };
        /// <summary>
        /// Starts empty and is filled by the static constructor from the three sets above.
        /// </summary>
        public static readonly HashSet<string> MediaFile = new HashSet<string>();
        #endregion // #region Media files

        #region Dialogs filter
        /// <summary>
        /// A filter is a description, a bar and the patterns. Several patterns in one entry are
        /// separated by semicolons, and further entries follow after another bar.
        /// </summary>
        public const string AllFilesFilter = "All files (*)|*";
        /// <summary>
        /// Built with string.Format when the type is initialized, so the constant appears in both
        /// the description and the pattern; StorehouseFilter becomes "Storehouses
        /// (*.vstore)|*.vstore".
        /// </summary>
        public static readonly string StorehouseFilter = string.Format("Storehouses (*{0})|*{0}", Storehouse);
        public static readonly string GenericDocumentFilter = string.Format("Generic documents (*{0})|*{0}", GenericDocument);
        public static readonly string StorableConfigurationFilter = string.Format("Storable configurations (*{0})|*{0}", StorableConfiguration);
        public static readonly string PresenterFilter = string.Format("Presenters (*{0})|*{0}", Presenter);


        public static readonly string AttestingDocumentFilter = string.Format("Attesting documents (*{0})|*{0}", AttestingDocument);
        public static readonly string SecuringDocumentFilter = string.Format("Securing documents (*{0})|*{0}", SecuringDocument);
        public static readonly string SecureFileFilter = string.Format("Secure files (*{0})|*{0}", SecureFile);
        public static readonly string SymmEncryptedDocumentFilter = string.Format("Symmetrically encrypted (*{0})|*{0}", SymmEncryptedDocument);
        public static readonly string AsymmEncryptedDocumentFilter = string.Format("Asymmetrically encrypted (*{0})|*{0}", AsymmEncryptedDocument);
        /// <summary>
        /// Holds two entries, the .vasymm pattern and then all files, so a file without that
        /// extension can still be chosen in the dialog.
        /// </summary>
        public static readonly string AsymmEncryptedAndPossiblyObfuscatedDocumentFilter = string.Format("Asymmetrically encrypted (*{0})|*{0}|All files (*)|*", AsymmEncryptedDocument);
        /// <summary>
        /// The extensions here are written out by hand and must be kept in step with VideoFile. The
        /// same holds for AudioFilter and ImageFilter with their sets.
        /// </summary>
        public const string VideoFilter = "Movies (*.avi, *.divx, *.mkv, *.mov, *.mp4, *.mpeg, *.mpg, *.m2ts, *.mts, *.ogv, *.webm, *.wmv)|*.avi; *.divx; *.mkv; *.mov; *.mp4; *.mpeg; *.mpg; *.m2ts; *.mts; *.ogv; *.webm; *.wmv";
        public const string AudioFilter = "Sounds (*.aac, *.ac3, *.flac, *.m4a, *.mp3, *.oga, *.ogg, *.wav, *.wma)|*.aac; *.ac3; *.flac; *.m4a; *.mp3; *.oga; *.ogg; *.wav; *.wma";
        public const string ImageFilter = "Images (*.bmp, *.gif, *.jpg, *.jpeg, *.png)|*.bmp; *.gif; *.jpg; *.jpeg; *.png";
        #endregion // #region Dialogs filter

        /// <summary>
        /// Runs after all static field initializers, so the three source sets are already filled
        /// when their union is taken. They share no entries, so MediaFile ends with 12 + 9 + 5 = 26
        /// extensions.
        /// </summary>
        static FileExtensions()
        {
            MediaFile.UnionWith(VideoFile);
            MediaFile.UnionWith(AudioFile);
            MediaFile.UnionWith(ImageFile);
        }

        /// <summary>
        /// An empty name throws through ValidationUtils instead of returning false. The matching
        /// itself is left to FileUtils.HasExtension.
        /// </summary>
        public static bool IsVideoFile(string fileName)
        {
            ValidationUtils.TextHasContent(fileName, "fileName");

            return FileUtils.HasExtension(fileName, VideoFile);
        }

        public static bool IsAudioFile(string fileName)
        {
            ValidationUtils.TextHasContent(fileName, "fileName");

            return FileUtils.HasExtension(fileName, AudioFile);
        }

        public static bool IsImageFile(string fileName)
        {
            ValidationUtils.TextHasContent(fileName, "fileName");

            return FileUtils.HasExtension(fileName, ImageFile);
        }

        /// <summary>
        /// Uses MediaFile, the union built in the static constructor, so it is checked against
        /// every video, audio and image extension at once.
        /// </summary>
        public static bool IsMediaFile(string fileName)
        {
            ValidationUtils.TextHasContent(fileName, "fileName");

            return FileUtils.HasExtension(fileName, MediaFile);
        }
    }
}
