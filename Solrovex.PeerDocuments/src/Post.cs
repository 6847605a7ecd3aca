/*
 * Base for signed peer messages. It records the initiator's UPN fingerprint, the message text, an
 * emoticon symbol, a transient marker and a flag string, and it exposes several of these as
 * speckle filters. The signing arguments pass straight to SignedDocument. MessageSummary is
 * derived from Message on each read through PeerDocumentsUtils. Flag is the only member marked
 * ExcludesMember for hash serialization and the only one here with a public setter.
 */
using System;
using Solrovex.CoreDocuments;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.PeerDocuments
{
    public abstract class Post : SignedDocument, IInitiatorUpnFingerprintContainer
    {
        #region SpeckleFilter identifier constants

        public const string InitiatorUpnFingerprintFilterIdentifier = "Post.InitiatorUpnFingerprint#4";
        public const string MessageSummaryFilterIdentifier = "Post.MessageSummary#5";
        public const string EmoticonSymbolFilterIdentifier = "Post.EmoticonSymbol#6";
        public const string FlagFilterIdentifier = "Post.Flag#7";
        /// <summary>
        /// Obsolete with error set to true, so any reference to it fails to compile, while the
        /// serialized IsImportant member stays declared.
        /// </summary>
        [Obsolete("Use the \"DeskNote\" emoticon instead.", true)]
        public const string IsImportantFilterIdentifier = "Post.IsImportant#8";
        public const string IsTransientFilterIdentifier = "Post.IsTransient#9";

        #endregion


        #region Constructors

        protected Post() { }


        public Post(Locator instanceLocator, Crypto.Mac.MacAlg macAlg, IAsymmSigningPaddingAlg asymmSigningPaddingAlg, IHashSerializer signatureHashSerializer, Locator initiatorUpnFingerprint, string message, string emoticonSymbol, bool isTransient)
            : base(instanceLocator, macAlg, asymmSigningPaddingAlg, signatureHashSerializer)
        {
            InitiatorUpnFingerprint = initiatorUpnFingerprint;
            Message = message;
            EmoticonSymbol = emoticonSymbol;
            IsTransient = isTransient;
        }
        #endregion


        #region Properties

        [SpeckleFilter(MessageSummaryFilterIdentifier)]
        public string MessageSummary { get { return PeerDocumentsUtils.GetPostMessageSummary(Message); } }

        [Serialize]
        [SpeckleFilter(InitiatorUpnFingerprintFilterIdentifier)]
        public Locator InitiatorUpnFingerprint
        {
            get { return _InitiatorUpnFingerprint; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, "InitiatorUpnFingerprint");
                _InitiatorUpnFingerprint = value;
            }
        }
        private Locator _InitiatorUpnFingerprint;


        [Serialize]
        public string Message
        {
            get { return _Message; }
            protected set
            {
                // Passes the limits 1 and 100000 and no character rules to ValidationUtils.Text,
                // so an empty message fails.
                ValidationUtils.Text(value, 1, 100000, TextValidations.None, "Message");
                _Message = value;
            }
        }
        private string _Message;


        [Serialize(MustBeDeserialized = false)]
        [SpeckleFilter(EmoticonSymbolFilterIdentifier)]
        public string EmoticonSymbol { get => _EmoticonSymbol; protected set
            {
                // Uses the same limits as AccountAlias.TextualForm, plus a ban on control
                // characters.
                ValidationUtils.Text(value, -2, -1, TextValidations.NoWhitespace | TextValidations.NoControlCharacters, "EmoticonSymbol");
                _EmoticonSymbol = value;
            }
        }
        private string _EmoticonSymbol;


        [Serialize(HashSerialization = HashSerializations.ExcludesMember)]
        [SpeckleFilter(FlagFilterIdentifier)]
        public string Flag
        {
            get { return _Flag; }
            set
            {
                // Accepts any non-empty text, and no check ties it to the values of PostFlags.
                ValidationUtils.TextHasContent(value, "Flag");

                _Flag = value;
            }
        }
        /// <summary>
        /// The default is the string form of PostFlags.Main, so HasFlag(PostFlags.Main.ToString())
        /// is true on a new post.
        /// </summary>
        private string _Flag = PostFlags.Main.ToString();


        [Serialize]
        [Obsolete("Use the \"DeskNote\" emoticon instead.", true)]
        public bool IsImportant
        {
            get { return _IsImportant; }
            protected set { _IsImportant = value; }
        }
        private bool _IsImportant;


        [Serialize]
        [SpeckleFilter(IsTransientFilterIdentifier)]
        public bool IsTransient
        {
            get { return _IsTransient; }
            protected set { _IsTransient = value; }
        }
        private bool _IsTransient;

        #endregion


        #region Methods

        public static bool EqualFlags(string flag1, string flag2)
        {
            // Uses ==, which is an ordinal, case-sensitive comparison. It returns false when
            // either side is null or empty, so two unset flags never count as equal.
            return TextUtils.HasContent(flag1) && TextUtils.HasContent(flag2) && flag1 == flag2;
        }


        public bool HasFlag(string flag)
        {
            return EqualFlags(Flag, flag);
        }

        #endregion
    }
}
