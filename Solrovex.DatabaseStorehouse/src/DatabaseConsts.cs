namespace Solrovex.DatabaseStorehouse
{
    /// <summary>
    /// Defines infrastructure constant values.
    /// </summary>
    public static class DatabaseConsts
    {
        #region Script constants

        /// <summary>Defines the maximum allowed length for the .NET library type identity strings that are
        /// stored in 'sheaf maturity' container objects.</summary>
        /// <remarks>
        /// <para>
        /// The value of this constant is likely to differ between database management system
        /// implementations. When implementing your database user ('database maintenance' element), you will
        /// need to at least create a field with the ability to store string values having this constant
        /// length.
        /// </para>
        /// </remarks>
        public const int SheafTypeNameSizeMax = 50;

        /// <summary>Defines the separator that is used to identify the start of a new storehouse script in
        /// the script strings.</summary>
        public const string ScriptSeparator = "-- SCRIPT SEPARATOR --";

        #endregion
    }
}
