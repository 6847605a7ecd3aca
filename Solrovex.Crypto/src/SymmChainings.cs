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
        Cbc,
        /// <summary>
        /// Each block is processed alone, with no feedback from the previous one (electronic codebook); the salt is not used.
        /// </summary>
        SerialNoFeedback,
        /// <summary>
        /// The same as <see cref="Cbc"/>.
        /// </summary>
        CBC = Cbc
    }
}
