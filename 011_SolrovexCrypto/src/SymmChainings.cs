namespace Solrovex.Crypto
{
    /// <summary>
    /// Enumeration of symmetric cipher chaining modes.
    /// </summary>
    public enum SymmChainings
    {
        /// <summary>
        /// Cipher block chaning mode.
        /// </summary>
        Cbc
    }
}
