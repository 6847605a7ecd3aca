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
        Iso10126
    }
}
