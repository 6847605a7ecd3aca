using System;
using System.Text;
using Solrovex.Kernel;

namespace Solrovex.Crypto
{
    /// <summary>
    /// The global entropy pool.
    /// </summary>
    public static class EntropyPool
    {
        private static EntropyAlg _Instance;
        private static EntropyAlg Instance
        {
            get
            {
                // Reads take the same lock as writes, so a caller never sees a half set instance.
                lock (InstanceLock)//Ensure pool instancing is atomic.
                {
                    if (_Instance == null)
                        throw new ValidationException("The global entropy algorithm should be set when the application is started, before this property is read.");

                    return _Instance;
                }
            }
            set
            {
                ValidationUtils.ObjectHasContent(value, nameof(Instance));

                lock (InstanceLock)//Ensure pool instancing is atomic.
                    _Instance = value;
            }
        }

        private static readonly object InstanceLock = new object();

        /// <summary>
        /// Stays false until SetContainsRealEntropy or MergeAndReplace is called; nothing here
        /// resets it.
        /// </summary>
        private static bool ContainsRealEntropy = false;

        /// <summary>
        /// Either throws or only logs with a stack trace, depending on the flag, when no real
        /// entropy was added.
        /// </summary>
        private static void CheckItContainsRealEntropy(bool throwIfNoRealEntropy)
        {
            if (!ContainsRealEntropy)
            {
                if (throwIfNoRealEntropy)
                    throw new ValidationException("Real entropy was not yet added to the pool.");
                else
                    LogManager.DebugAdd($"Real entropy was not yet added to the pool. Check the stack trace to see if this message indicates a design flaw:\n{new System.Diagnostics.StackTrace()}", null, LogRecordModes.Self, true);
            }
        }

        /// <summary>
        /// Sets the global entropy algorithm instance.
        ///
        /// It should be called when the application is started, before any other static function from this class.
        /// </summary>
        /// <param name="instance"></param>
        public static void SetInstance(EntropyAlg instance)
        {
            Instance = instance;
        }

        /// <summary>
        /// Calls this method when the application has obtained random bytes from a valid random source.
        /// </summary>
        public static void SetContainsRealEntropy()//Explicit call is more human readable than implicit one, like when setting a property.
        {
            ContainsRealEntropy = true;
        }

        /// <summary>
        /// Merges an external entropy algorithm instance to the global.
        /// </summary>
        /// <param name="entropyAlg"></param>
        public static void Merge(EntropyAlg entropyAlg)
        {
            ValidationUtils.ObjectHasContent(entropyAlg, nameof(entropyAlg));

            // The external instance is merged with the global one while locked, so no other thread
            // reads or adds to the global state during the exchange.
            lock (InstanceLock)//Ensure pool instancing is atomic.
                Instance.Merge(entropyAlg);
        }

        /// <summary>
        /// Merges an external entropy algorithm instance to the global and then replaces it by the external one.
        /// </summary>
        /// <param name="entropyAlg"></param>
        public static void MergeAndReplace(EntropyAlg entropyAlg)
        {
            ValidationUtils.ObjectHasContent(entropyAlg, nameof(entropyAlg));

            lock (InstanceLock)//Ensure pool instancing is atomic.
            {
                // The lock is reentrant, so the Instance getter and setter can take it again
                // inside this block.
                EntropyAlg originalInstance = Instance;
                Instance = entropyAlg;
                // Replacing with an external instance counts as receiving real entropy.
                SetContainsRealEntropy();

                // The merge runs after the swap but inside the lock, so no caller gets bytes from
                // the new instance before it holds the original state.
                entropyAlg.Merge(originalInstance);//Copy the original to the external.
            }
        }

        /// <summary>
        /// Adds client code entropy.
        /// </summary>
        /// <param name="buffer"></param>
        public static void Add(byte[] buffer)
        {
            lock (InstanceLock)//Ensure pool instancing is atomic and that no reading occurs prematurely.
                Instance.Add(buffer);
        }

        /// <summary>
        /// Adds client code entropy.
        /// </summary>
        /// <param name="text"></param>
        public static void Add(string text)
        {
            lock (InstanceLock)//Ensure pool instancing is atomic and that no reading occurs prematurely.
                Instance.Add(text);
        }

        /// <summary>
        /// Gets entropy.
        /// </summary>
        /// <param name="size">Bytes</param>
        /// <param name="throwIfNoRealEntropy">
        /// False to force by the code the use of no real entropy.
        ///
        /// True to throw an exception if <see cref="SetContainsRealEntropy"/> was not called; otherwise, logs a debugging message.
        /// </param>
        /// <returns></returns>
        public static byte[] GetBytes(int size, bool throwIfNoRealEntropy = true)
        {
            lock (InstanceLock)//Ensure pool instancing is atomic and that no earlier Add() call gets into this instance.
            {
                // Requests below NoRealEntropyExceptionThreshold never throw, only log; for
                // example a 4 byte GetInt logs while a 5 byte request throws.
                CheckItContainsRealEntropy(throwIfNoRealEntropy && size >= NoRealEntropyExceptionThreshold);
                return Instance.GetBytes(size);
            }
        }

        /// <summary>
        /// The byte count from which requesting entropy before real entropy was added throws an exception.
        ///
        /// Smaller requests only log a debugging message.
        /// </summary>
        public const int NoRealEntropyExceptionThreshold = 5;

        /// <summary>
        /// Gets a high entropy filler with no cryptographic security to be overwriten with low entropy data.
        /// </summary>
        /// <param name="size">Bytes</param>
        /// <param name="throwIfNoRealEntropy">
        /// False to force by the code the use of no real entropy.
        ///
        /// True to throw an exception if <see cref="SetContainsRealEntropy"/> was not called; otherwise, logs a debugging message.
        /// </param>
        /// <returns></returns>
        public static byte[] GetFillBytes(int size, bool throwIfNoRealEntropy = true)
        {
            // Returns an empty array for zero or negative sizes instead of validating them.
            if (size <= 0)
                return new byte[0];

            // Only 4 bytes are drawn from the pool, so with the threshold of 5 this path logs
            // rather than throws when no real entropy was added.
            Random random = new Random(GetInt(throwIfNoRealEntropy));//Random is deterministic to seed.
            byte[] result = new byte[size];

            random.NextBytes(result);

            return result;
        }

        /// <summary>
        /// Gets bytes that are not zero, to be used when the data will be null terminated.
        /// </summary>
        /// <param name="size">Bytes</param>
        /// <param name="throwIfNoRealEntropy">
        /// False to force by the code the use of no real entropy.
        ///
        /// True to throw an exception if <see cref="SetContainsRealEntropy"/> was not called; otherwise, logs a debugging message.
        /// </param>
        /// <returns></returns>
        public static byte[] GetNonZeroBytes(int size, bool throwIfNoRealEntropy = true)
        {
            byte[] result = GetBytes(size, throwIfNoRealEntropy);

            for (int i = 0; i < size; i++)
            {
                // A zero byte is replaced by the previous byte, which is already non zero, or by
                // 127 at index 0, so the output never contains zero.
                if (result[i] == (byte)0)
                    result[i] = i > 0 ? result[i - 1] : (byte)127;
            }

            return result;
        }

        /// <summary>
        /// Gets a random text.
        /// </summary>
        /// <param name="size">The output string's character count, there are 2 characters per <see cref="byte"/></param>
        /// <param name="throwIfNoRealEntropy">
        /// False to force by the code the use of no real entropy.
        ///
        /// True to throw an exception if <see cref="SetContainsRealEntropy"/> was not called; otherwise, logs a debugging message.
        /// </param>
        /// <returns></returns>
        public static string GetText16(int size, bool throwIfNoRealEntropy = true)
        {
            ValidationUtils.Integer(size, 1, int.MaxValue, nameof(size));

            // Rounds up to whole bytes; for example a size of 5 asks for 3 bytes.
            byte[] data = GetBytes((size + 1) / 2, throwIfNoRealEntropy);

            return TextUtils.ArrayToText16(data).Substring(0, size);
        }

        /// <summary>
        /// Gets a random base 32 text, with 5 bits per character.
        /// </summary>
        /// <param name="size">The output string's character count.</param>
        /// <param name="throwIfNoRealEntropy">
        /// False to force by the code the use of no real entropy.
        ///
        /// True to throw an exception if <see cref="SetContainsRealEntropy"/> was not called; otherwise, logs a debugging message.
        /// </param>
        /// <returns></returns>
        public static string GetText32(int size, bool throwIfNoRealEntropy = true)
        {
            ValidationUtils.Integer(size, 1, int.MaxValue, nameof(size));

            // Rounds the bit count up to whole bytes; for example a size of 3 needs 15 bits,
            // aligned to 16, so 2 bytes.
            byte[] data = GetBytes(MathUtils.AlignUp(5 * size, 8) / 8, throwIfNoRealEntropy);

            return TextUtils.ArrayToText32(data).Substring(0, size);
        }

        /// <summary>
        /// Gets a random lowercase text.
        /// </summary>
        /// <param name="size"></param>
        /// <param name="throwIfNoRealEntropy">
        /// False to force by the code the use of no real entropy.
        ///
        /// True to throw an exception if <see cref="SetContainsRealEntropy"/> was not called; otherwise, logs a debugging message.
        /// </param>
        /// <returns></returns>
        public static string GetLowercaseText(int size, bool throwIfNoRealEntropy = true)
        {
            ValidationUtils.Integer(size, 1, int.MaxValue, nameof(size));

            byte[] data = GetBytes(size, throwIfNoRealEntropy);
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < size; i++)
            {
                // 97 is 'a', so the result is always in 'a' to 'z'.
                char c = (char)((byte)97 + (data[i] % 26));
                text.Append(c);
            }

            return text.ToString();
        }

        /// <summary>
        /// Gets a random <see cref="Boolean"/> value.
        /// </summary>
        /// <param name="throwIfNoRealEntropy">
        /// False to force by the code the use of no real entropy.
        ///
        /// True to throw an exception if <see cref="SetContainsRealEntropy"/> was not called; otherwise, logs a debugging message.
        /// </param>
        /// <returns></returns>
        public static bool GetBool(bool throwIfNoRealEntropy = true)
        {
            return (GetBytes(1, throwIfNoRealEntropy)[0] & 1) == 1;
        }

        /// <summary>
        /// Gets a random <see cref="Byte"/> value.
        /// </summary>
        /// <param name="throwIfNoRealEntropy">
        /// False to force by the code the use of no real entropy.
        ///
        /// True to throw an exception if <see cref="SetContainsRealEntropy"/> was not called; otherwise, logs a debugging message.
        /// </param>
        /// <returns></returns>
        public static byte GetByte(bool throwIfNoRealEntropy = true)
        {
            return GetBytes(1, throwIfNoRealEntropy)[0];
        }

        /// <summary>
        /// Gets a random <see cref="Int32"/> value.
        /// </summary>
        /// <param name="throwIfNoRealEntropy">
        /// False to force by the code the use of no real entropy.
        ///
        /// True to throw an exception if <see cref="SetContainsRealEntropy"/> was not called; otherwise, logs a debugging message.
        /// </param>
        /// <returns></returns>
        public static int GetInt(bool throwIfNoRealEntropy = true)
        {
            return BitConverter.ToInt32(GetBytes(4, throwIfNoRealEntropy), 0);
        }

        /// <summary>
        /// Gets an <see cref="int"/> in range.
        /// </summary>
        /// <param name="min">Min value included.</param>
        /// <param name="max">Max value excluded.</param>
        /// <param name="throwIfNoRealEntropy">
        /// False to force by the code the use of no real entropy.
        ///
        /// True to throw an exception if <see cref="SetContainsRealEntropy"/> was not called; otherwise, logs a debugging message.
        /// </param>
        /// <returns></returns>
        public static int GetInt(int min, int max, bool throwIfNoRealEntropy = true)
        {
            // checked makes an overflow of the scaled value throw instead of wrapping; max less
            // than min is not rejected.
            return checked((int)(min + (GetReal(throwIfNoRealEntropy) * (max - min))));
        }

        /// <summary>
        /// Gets a random real number from 0 included to 1 excluded.
        /// </summary>
        /// <param name="throwIfNoRealEntropy">
        /// False to force by the code the use of no real entropy.
        ///
        /// True to throw an exception if <see cref="SetContainsRealEntropy"/> was not called; otherwise, logs a debugging message.
        /// </param>
        /// <returns></returns>
        public static double GetReal(bool throwIfNoRealEntropy = true)
        {
            // Maps int.MinValue to 1 and int.MaxValue to about 0; for example 0 maps to 0.5.
            return (1d - GetInt(throwIfNoRealEntropy) / (double)int.MinValue) / 2d;
        }
    }
}
