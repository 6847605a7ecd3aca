using System;
using Solrovex.Crypto;
using Solrovex.Crypto.Hash;
using Solrovex.Kernel;
using Solrovex.Serialization;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
    /// <summary>The stamp asserts that the contained documents were sent by their
    /// <see cref="Document.Author"/> values and include timing information about when each
    /// user has completed some necessary operations to prepare the documents for processing.
    /// When a document has at least one stamp, the document timing information is more reliable.</summary>
    public class Stamp
      : Sheaf, IExpirableDocument
    {
        #region Constants

        /// <summary>Maximum cost.</summary>
        public const int CostMax = 40;

        /// <summary>Minimum salt size.</summary>
        public const int SaltSizeMin = 16;

        /// <summary>Maximum salt size.</summary>
        public const int SaltSizeMax = 128;

        /// <summary>Default salt size in octets.</summary>
        public const int SaltSizeDef = 32;

        /// <summary>Defines filter for serialization of <see cref="DocumentExpirationTime"/>.
        /// </summary>
        public const string DocumentExpirationTimeFilterIdentifier
          = "Stamp.DocumentExpirationTime#4";

        /// <summary>Defines filter for serialization of <see cref="GenerationCompleted"/>.
        /// </summary>
        public const string GenerationCompletedFilterIdentifier
          = "Stamp.GenerationCompleted#5";

        #endregion


        #region Construction

        /// <summary>For serialization.</summary>
        protected Stamp()
          : base()
          {
            return;
        }

        /// <summary>The stamp asserts that the contained documents were sent by their
        /// <see cref="Document.Author"/> values and include timing information about when each
        /// user has completed some necessary operations to prepare the documents for processing.
        /// When a document has at least one stamp, the document timing information is more reliable.</summary>
        /// <param name="instanceLocator">The instance locator.</param>
        /// <param name="hashAlg">The hashing algorithm.</param>
        /// <param name="hashSerializer">The hashing serializer.</param>
        /// <param name="documentExpirationTime">The absolute time moment of document expiration.
        /// <see cref="DateTime.MaxValue"/> when no expiration.</param>
        /// <param name="cost">The number of trailing <c>0</c> bits that the hash must have.</param>
        public Stamp(Locator instanceLocator, HashAlg hashAlg,
          IHashSerializer hashSerializer, DateTime documentExpirationTime, int cost)
          : base(instanceLocator)
        {
            HashAlg = hashAlg;
            HashSerializer = hashSerializer;
            DocumentExpirationTime = documentExpirationTime;
            Cost = cost;
            // Each new stamp draws a fresh random salt of the default size, 32 bytes, inside the
            // 16 to 128 range enforced by the setter.
            Salt = EntropyPool.GetBytes(SaltSizeDef, true);

            return;
        }

        #endregion


        #region IExpirableDocument Required Overrides

        /// <summary>Gets the absolute time moment of expiration.
        /// <see cref="DateTime.MaxValue"/> when no expiration.</summary>
        public override DateTime ExpirationTime
          => KernelUtils.MinTime(base.ExpirationTime, HashAlg.ExpirationTime, DocumentExpirationTime);

        #endregion


        #region Instance values

        private HashAlg _HashAlg = default(HashAlg);

        private IHashSerializer _HashSerializer = null;

        private DateTime _DocumentExpirationTime = DateTime.MaxValue;

        private int _Cost = default(int);

        private byte[] _Salt = null;

        private ulong _Counter = default(ulong);

        private byte[] _CollisionHash = null;

        private bool _GenerationCompleted = default(bool);

        #endregion


        #region Properties

        /// <summary>Gets the hashing algorithm.</summary>
        [Serialize]
        public HashAlg HashAlg
        {
            get
            { return _HashAlg; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(HashAlg));
                _HashAlg = value;
            }
        }

        /// <summary>Gets the hashing serializer.</summary>
        [Serialize]
        public IHashSerializer HashSerializer
        {
            get
            { return _HashSerializer; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(HashSerializer));
                _HashSerializer = value;
            }
        }

        /// <summary>Gets the absolute time moment of document expiration after this stamp validates.
        /// <see cref="DateTime.MaxValue"/> when no expiration.</summary>
        [Serialize]
        [SpeckleFilter("Stamp.DocumentExpirationTime#4")]
        public DateTime DocumentExpirationTime
        {
            get
            { return _DocumentExpirationTime; }
            protected set
            { _DocumentExpirationTime = value; }
        }

        /// <summary>Gets the number of trailing <c>0</c> bits that the hash must have.</summary>
        [Serialize]
        public int Cost
        {
            get
            { return _Cost; }
            protected set
            {
                // Cost ranges from 1 to 40 trailing zero bits; each extra bit roughly doubles the
                // expected number of hash attempts.
                ValidationUtils.Integer(value, 1, CostMax, nameof(Cost));
                _Cost = value;
            }
        }

        /// <summary>Gets the salt used to generate this stamp.</summary>
        [Serialize]
        public byte[] Salt
        {
            get
            { return _Salt; }
            protected set
            {
                ValidationUtils.Array(value, SaltSizeMin, SaltSizeMax, nameof(Salt));
                _Salt = value;
            }
        }

        /// <summary>Gets the counter.</summary>
        [Serialize(HashSerialization = HashSerializations.Fixed)]
        public ulong Counter
        {
            get
            { return _Counter; }
            protected set
            {
                ValidationUtils.Integer(value, ulong.MinValue, ulong.MaxValue, nameof(Counter));
                _Counter = value;
            }
        }

        /// <summary>Gets the hash of the collision result with all trailing zeros in its binary representation.</summary>
        [Serialize(HashSerialization = HashSerializations.Fixed)]
        public byte[] CollisionHash
        {
            get
            { return _CollisionHash; }
            protected set
            {
                ValidationUtils.ArrayHasContent(value, nameof(CollisionHash));
                _CollisionHash = value;
            }
        }

        /// <summary>Gets or sets the indicator saying if the stamp generation has completed.</summary>
        /// <remarks>Details: this member must be settable by the stamper to help them identify
        /// if the to-be-stamped documents require resuming the generation. If it is
        /// <c>false</c> and the stamper needs to add one or more users to the same list, they
        /// can not do it.</remarks>
        [Serialize(HashSerialization = HashSerializations.Fixed)]
        [SpeckleFilter("Stamp.GenerationCompleted#5")]
        public bool GenerationCompleted
        {
            get
            { return _GenerationCompleted; }
            set
            { _GenerationCompleted = value; }
        }

        #endregion


        #region Methods

        private byte[] GetSuffixBuffer()
        {
            // Cost and salt are checked again here because a deserialized stamp never passed
            // through the validating setters.
            ValidationUtils.Integer(Cost, 1, CostMax, nameof(Cost));

            ValidationUtils.Array(Salt, SaltSizeMin, SaltSizeMax, nameof(Salt));

            // document
            byte[] hashingBuffer = HashSerializer.SaveToBuffer(this);

            // hash
            byte[] toReturn = HashAlg.Compute(hashingBuffer);
            return toReturn;
        }

        /// <summary>
        /// The input layout is the 8 counter bytes followed by the hash of the serialized stamp,
        /// and verification must rebuild exactly this layout.
        /// </summary>
        private byte[] GetBufferToHash()
        {
            // counter
            byte[] counterBuffer = BitConverter.GetBytes(Counter);

            // other fields
            byte[] suffixBuffer = GetSuffixBuffer();

            // complete buffer
            byte[] inputBuffer = new byte[counterBuffer.Length + suffixBuffer.Length];
            Buffer.BlockCopy(counterBuffer, 0, inputBuffer, 0, counterBuffer.Length);
            Buffer.BlockCopy(suffixBuffer, 0, inputBuffer,
              counterBuffer.Length, suffixBuffer.Length);
            return inputBuffer;
        }

        private int GenerateOrResume(bool resume, LongOperationProgress lop)
        {
            // A stamp that already has a counter and meets its cost is returned unchanged, with
            // zero operations reported.
            if (Counter > 0uL && FulfillsSelfCost())
            { return 0; } // previously generated stamp is intact

            // starting conditions
            if (!resume)
            {
                // A fresh generation requires untouched state; resume skips these checks to
                // continue from the stored counter.
                if (Counter > 0uL)
                { throw new ValidationException("The stamp is being generated, " +
                    "but the counter is not 0."); }

                if (CollisionHash != null)
                { throw new ValidationException("The stamp is being generated, " +
                    "but the hash collision is not missing."); }

                if (GenerationCompleted)
                { throw new ValidationException("The stamp is being generated, " +
                    "but the generation is completed."); }
            }

            // progress initial
            if (lop != null)
            { lop.Progress(0, "Starting stamp generation...", true); }

            // find out the hash complement
            byte[] inputBuffer = GetBufferToHash();

            // number of counter bytes to increment
            int counterLength = sizeof(ulong);

            // index of the counter in the buffer
            int startIndex = 0;

            // performance metrics
            Chronometer performanceMetricsChronometer = new Chronometer();
            performanceMetricsChronometer.Start();
            int operationCount = 0;

            // computation repetition until stamp fulfills the cost
            while (true)
            {
                // The counter bytes are incremented in place inside the buffer, so the stored
                // counter is read back from the buffer once a match is found.
                BufferUtils.Increment(inputBuffer, startIndex, counterLength);
                ++operationCount;

                // hash
                CollisionHash = HashAlg.Compute(inputBuffer);

                if (GetCost() >= Cost)
                {
                    // update the stamp with the found counter value
                    Counter = BitConverter.ToUInt64(inputBuffer, startIndex);

                    // progress final
                    if (lop != null)
                    { lop.Progress(0, "Verifying the generated stamp...", true); }

                    // conclusive self-check
                    FulfillsCost(Cost, true);

                    return operationCount;
                }
                else
                {
                    // print metrics
                    if (lop != null)
                    {
                        // Progress is reported at most once per update interval so that reporting
                        // does not slow down the hashing loop.
                        if (performanceMetricsChronometer.PassedSeconds(lop.UpdateTimespan))
                        { lop.Progress(0, "Generating stamp...", true); }
                    }
                }
            }
        }

        /// <summary>Gets the cost possessed by this stamp. Does not verify that the hash possesses
        /// this number of trailing 0's, does not verify that the hash is correct.</summary>
        /// <remarks>A hashing method output may have at least as many zeroes by accident.</remarks>
        /// <returns>Cost.</returns>
        public int GetCost()
          => BufferUtils.CountLs0Bits(CollisionHash);

        /// <summary>Verifies that this stamp possesses at least the proposed cost.</summary>
        /// <param name="cost">The cost.</param>
        /// <param name="throwNotFulfilled">Throw an exception when the cost is not fulfilled.
        /// Means "return false" when it is <c>false</c>.</param>
        /// <exception cref="UnfulfilledStampCostException">Thrown when the stamp does not fulfill the cost.
        /// </exception>
        public bool FulfillsCost(int cost, bool throwNotFulfilled)
        {
            ValidationUtils.Integer(cost, 1, CostMax, nameof(cost));

            // A zero counter means the stamp was never generated, so it fails without throwing
            // even when asked to throw.
            if (Counter <= 0uL)
            {
                return false;
            }

            // calculate hash from document and counter
            byte[] inputBuffer = GetBufferToHash();
            byte[] outputBuffer = HashAlg.Compute(inputBuffer);

            // check hash cost
            int cost2 = BufferUtils.CountLs0Bits(outputBuffer);
            // The hash must meet both the requested cost and the stamp's own cost, so a low
            // request cannot accept a weaker stamp.
            if ((cost2 < cost) || (cost2 < Cost))
            {
                if (throwNotFulfilled)
                {
                    throw new UnfulfilledStampCostException($"The stamp " +
                          $"\"{TextUtils.ArrayToMoteText16(outputBuffer, 4, " ")}\" doesn't fulfill the cost {cost}.");
                }

                return false;
            }

            // compare the hashes
            if (BufferUtils.Equals(outputBuffer, CollisionHash))
            { return true; }

            if (throwNotFulfilled)
            {
                throw new UnfulfilledStampCostException($"The stamp " +
                      $"\"{TextUtils.ArrayToMoteText16(CollisionHash, 4, " ")}\" doesn't fulfill the cost {Cost}.");
            }

            return false;
        }

        /// <summary>Verifies that this stamp possesses the <see cref="Cost"/> value kept in
        /// this stamp.</summary>
        public bool FulfillsSelfCost()
          => FulfillsCost(Cost, false);

        /// <summary>Generates a stamp that possesses the proposed cost. <paramref name="lop"/>
        /// is not required to make this operation long.</summary>
        /// <remarks>Has to overwrite any previously possessed cost value, otherwise the derivation
        /// might stop on a previously generated stamp, which does not possess the cost.
        /// Hint: if there is a reason to keep the found stamp, it can be copied and compared
        /// to this instance after the generation.</remarks>
        /// <param name="lop">The long operation progress.</param>
        /// <returns>The operation count.</returns>
        public int Generate(LongOperationProgress lop)
          => GenerateOrResume(false, lop);

        /// <summary>Generates a stamp that possesses the proposed cost. <paramref name="lop"/>
        /// is not required to make this operation long.</summary>
        /// <remarks>Has to overwrite any previously possessed cost value, otherwise the derivation
        /// might stop on a previously generated stamp, which does not possess the cost.
        /// Hint: if there is a reason to keep the found stamp, it can be copied and compared
        /// to this instance after the generation.</remarks>
        /// <param name="lop">The long operation progress.</param>
        /// <returns>The operation count.</returns>
        public int Resume(LongOperationProgress lop)
          => GenerateOrResume(true, lop);

        #endregion
    }
}
