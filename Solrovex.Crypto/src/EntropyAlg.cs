using Solrovex.Crypto.Hash;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Crypto
{
    /// <summary>
    /// The required methods to be implemented by an entropy algorithm.
    /// </summary>
    public abstract class EntropyAlg : IDocument, IPortableType
    {
        /// <summary>
        /// Bytes.
        /// </summary>
        public const int ProgressionCounterSize = 256 / 8;

        /// <summary>
        /// The targeted text's encoding.
        /// </summary>
        private TextEncoding _TextEncoding;

        /// <summary>
        /// The targeted text's encoding.
        /// </summary>
        [Serialize]
        public TextEncoding TextEncoding
        {
            get { return _TextEncoding; }
            // Only derived classes or deserialization can set the encoding, and it cannot be set
            // to null.
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(TextEncoding));
                _TextEncoding = value;
            }
        }

        /// <summary>
        /// The algorithm's state size after it has already been merged with other states and or the random seed state might have extra serialized information.
        ///
        /// Used by <see cref="Merge(EntropyAlg)"/> to request the required number of bytes from the source.
        /// </summary>
        public abstract int MergingStateSize { get; }

        /// <summary>
        /// <inheritdoc cref="ProgressionCounterSize"/>
        /// </summary>
        private byte[] _ProgressionCounter = new byte[ProgressionCounterSize];

        /// <summary>
        /// <inheritdoc cref="ProgressionCounterSize"/>
        /// </summary>
        [Serialize(MustBeDeserialized = false)]
        public byte[] ProgressionCounter
        {
            get { return _ProgressionCounter; }
            set { _ProgressionCounter = value; }
        }

        /// <summary>
        /// Validates the instance to be serialized.
        /// </summary>
        protected abstract void Validate();

        /// <summary>
        /// Initializes the instance.
        /// </summary>
        protected abstract void SetupState();

        /// <summary>
        /// Allocates a blank instance to be passed to <see cref="DeserializeFromStream(System.IO.Stream)"/>.
        /// </summary>
        protected EntropyAlg() { }

        /// <summary>
        /// <inheritdoc cref="TextEncoding"/>
        /// <inheritdoc cref="SetupState"/>
        /// </summary>
        /// <param name="textEncoding"><inheritdoc cref="TextEncoding"/></param>
        protected EntropyAlg(TextEncoding textEncoding)
        {
            TextEncoding = textEncoding;
        }

        protected virtual void Serializing()
        {
            Validate();
        }

        /// <summary>
        /// After deserialization the state is validated and then the runtime state is rebuilt from
        /// the serialized fields.
        /// </summary>
        protected virtual void Deserialized()
        {
            Validate();
            SetupState();
        }

        /// <summary>
        /// Adds client code entropy state.
        /// </summary>
        /// <param name="buffer"></param>
        public abstract void Add(byte[] buffer);

        /// <summary>
        /// Adds client code entropy state.
        /// </summary>
        /// <param name="text"></param>
        public void Add(string text)
        {
            ValidationUtils.TextHasContent(text, nameof(text));

            // Goes through the byte overload, so derived classes only implement Add(byte[]).
            byte[] buffer = TextEncoding.TextToArray(text, false);
            Add(buffer);
        }

        /// <summary>
        /// Merges another state in this.
        /// </summary>
        /// <param name="entropyAlg"></param>
        public virtual void Merge(EntropyAlg entropyAlg)
        {
            ValidationUtils.ObjectHasContent(entropyAlg, nameof(entropyAlg));

            // The larger counter is kept in both instances, so the shared counter never moves
            // backwards.
            byte[] latest = BufferUtils.Compare(ProgressionCounter, entropyAlg.ProgressionCounter) >= 0 ? ProgressionCounter : entropyAlg.ProgressionCounter;

            ProgressionCounter = (byte[])latest.Clone();
            // Twice the other's state size is drawn, so each side gets more bytes than the size of
            // the state it absorbs.
            Add(entropyAlg.GetBytes(2 * MergingStateSize));

            // The other instance gets this counter, which this GetBytes call has already advanced,
            // before drawing from this instance.
            entropyAlg.ProgressionCounter = (byte[])ProgressionCounter.Clone();
            entropyAlg.Add(this.GetBytes(2 * entropyAlg.MergingStateSize));
        }

        /// <summary>
        /// Gets pseudorandom bytes of high entropy.
        /// </summary>
        /// <param name="size">Bytes</param>
        /// <returns></returns>
        public abstract byte[] GetBytes(int size);
    }
}
