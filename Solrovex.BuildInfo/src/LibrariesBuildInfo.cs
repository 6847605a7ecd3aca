/*
 * Supplies fixed build metadata where each property returns one of the public constants, so the
 * values are set at compile time and every instance reports the same data.
 */
using System;

namespace Solrovex.BuildInfo
{
    public class LibrariesBuildInfo : IBuildInfo
    {
        /// <summary>
        /// Being const, these values are copied into any assembly that reads the constants
        /// directly, so changing one needs those callers rebuilt, while reads through the
        /// properties get this assembly's values.
        /// </summary>
        public const string CompanyDef = "Solrovex Entity";
        public const string CopyrightDef = "Solrovex Entity";
        public const string ProductDisplayNameDef = "Solrovex.Libraries";
        public const string ProductFullNameDef = "Solrovex.Libraries";
        public const string TrademarkDef = "Solrovex";
        public const string VersionDef = "2.0.1.0";
        public const string ReleaseDateDef = "03.11.2021";
        public const string ConfigurationDef = "";
        public const string CultureDef = "";
        public string Company => LibrariesBuildInfo.CompanyDef;
        public string Copyright => LibrariesBuildInfo.CopyrightDef;
        public string ProductDisplayName => LibrariesBuildInfo.ProductDisplayNameDef;
        public string ProductFullName => ProductDisplayNameDef;
        public string Trademark => TrademarkDef;
        public string Version => LibrariesBuildInfo.VersionDef;
        public string ReleaseDate => LibrariesBuildInfo.ReleaseDateDef;
        public string Configuration => LibrariesBuildInfo.ConfigurationDef;
        public string Culture => LibrariesBuildInfo.CultureDef;
    }
}
