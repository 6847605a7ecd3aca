namespace Solrovex.Crypto
{
    /// <summary>
    /// Enumeration of symmetric padding modes.
    /// </summary>
    public enum SymmPaddings
    {
        /// <summary>
        /// Represents Null padding mode. 
        /// </summary>
        None,
        /// <summary>
        /// Represents ISO 10126 padding mode. then all remaining bytes have the random values.
        /// </summary>
        Iso10126,
        /// <summary>
        /// Represents PKCS #7 padding mode: 1 to a whole block of bytes is added, each holding the added count.
        /// </summary>
        PKCS7,
        /// <summary>
        /// The same as <see cref="PKCS7"/>.
        /// </summary>
        Pkcs7 = PKCS7,
        /// <summary>
        /// Fills an unaligned last block with zeros and adds nothing to aligned data; decryption removes nothing.
        /// </summary>
        ZeroVectorForFilling,
        /// <summary>
        /// The same as <see cref="ZeroVectorForFilling"/>.
        /// </summary>
        Zeros = ZeroVectorForFilling
    }
}
