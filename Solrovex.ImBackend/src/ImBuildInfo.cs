/*
 * Supplies fixed product and build metadata through the IBuildInfo properties, each of which
 * returns its matching Def constant, so the values can't change at run time and every instance
 * reports the same data.
 */
using System;

namespace Solrovex.ImBackend
{
    public class ImBuildInfo : BuildInfo.IBuildInfo
    {
        #region Constants

        /// <summary>
        /// These are const, so any assembly that reads a Def constant directly copies its value at
        /// compile time; after one is changed, such assemblies must be rebuilt to see it, while
        /// readers of the properties see the change at once.
        /// </summary>
        public const string CompanyDef = "Solrovex Entity";
        public const string CopyrightDef = "Solrovex Entity";
        public const string ProductDisplayNameDef = "Solrovex";
        public const string ProductFullNameDef = "Solrovex.Im";
        public const string TrademarkDef = "Solrovex";
        public const string VersionDef = "2.0.1.0";
        public const string ReleaseDateDef = "03.11.2021";
        public const string ConfigurationDef = "";
        public const string CultureDef = "";

        #endregion

        #region Instance Properties

        #region IBuildInfo Members

        public string Company
        {
            get
            {
                return CompanyDef;
            }
        }


        public string Copyright
        {
            get
            {
                return CopyrightDef;
            }
        }


        public string ProductDisplayName
        {
            get
            {
                return ProductDisplayNameDef;
            }
        }


        public string ProductFullName
        {
            get
            {
                return ProductFullNameDef;
            }
        }


        public string Trademark
        {
            get
            {
                return TrademarkDef;
            }
        }


        public string Version
        {
            get
            {
                return VersionDef;
            }
        }


        public string ReleaseDate
        {
            get
            {
                return ReleaseDateDef;
            }
        }


        public string Configuration
        {
            get
            {
                return ConfigurationDef;
            }
        }


        public string Culture
        {
            get
            {
                return CultureDef;
            }
        }

        #endregion

        #endregion
    }
}
