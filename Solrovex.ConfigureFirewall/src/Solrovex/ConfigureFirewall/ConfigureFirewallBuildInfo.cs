namespace Solrovex.ConfigureFirewall {

	/// <summary>
	/// Represents the build version information for the <strong>Solrovex.ConfigureFirewall</strong> assembly.
	/// </summary>
	public class ConfigureFirewallBuildInfo : BuildInfo.IBuildInfo {

		/// <summary>
		/// Specifies a defining constant for the company.
		/// </summary>
		public const string CompanyDef = "Solrovex Entity";

		/// <summary>
		/// Specifies a defining constant for the copyright.
		/// </summary>
		public const string CopyrightDef = "Solrovex Entity";

		/// <summary>
		/// Specifies a defining constant for the product display name.
		/// </summary>
		public const string ProductDisplayNameDef = ProductFullNameDef;

		/// <summary>
		/// Specifies a defining constant for the product full name.
		/// </summary>
		public const string ProductFullNameDef = "Solrovex.ConfigureFirewall";

		/// <summary>
		/// Specifies a defining constant for the trademark.
		/// </summary>
		public const string TrademarkDef = "Solrovex";

		/// <summary>
		/// Specifies a defining constant for the version.
		/// </summary>
		public const string VersionDef = "1.0.0.0";

		/// <summary>
		/// Specifies a defining constant for the release date .
		/// </summary>
		public const string ReleaseDateDef = "21.10.2013";

		/// <summary>
		/// Specifies the missing configuration value.
		/// </summary>
		public const string ConfigurationDef = "";

		/// <summary>
		/// Specifies the missing culture value.
		/// </summary>
		public const string CultureDef = "";

		/// <summary>
		/// Gets the company name.
		/// </summary>
		public string Company {
			// This getter returns the compile-time constant, so the value never varies at run
			// time.
			get {
				return CompanyDef;
			}
		}

		/// <summary>
		/// Gets the copyright name.
		/// </summary>
		public string Copyright {
			get {
				return CopyrightDef;
			}
		}

		/// <summary>
		/// Gets the product display name.
		/// </summary>
		public string ProductDisplayName {
			get {
				// The display name is deliberately the same as the full name, through its
				// constant.
				return ProductDisplayNameDef;
			}
		}

		/// <summary>
		/// Gets the product full name.
		/// </summary>
		public string ProductFullName {
			get {
				return ProductFullNameDef;
			}
		}

		/// <summary>
		/// Gets the trademark name.
		/// </summary>
		public string Trademark {
			get {
				return TrademarkDef;
			}
		}

		/// <summary>
		/// Gets the version name.
		/// </summary>
		public string Version {
			get {
				// This value must be changed together with any assembly version attributes,
				// because it is returned as-is.
				return VersionDef;
			}
		}

		/// <summary>
		/// Gets the release date.
		/// </summary>
		public string ReleaseDate {
			get {
				return ReleaseDateDef;
			}
		}

		/// <summary>
		/// Gets the configuration name.
		/// </summary>
		public string Configuration {
			get {
				// This is empty because no configuration is recorded for this build.
				return ConfigurationDef;
			}
		}

		/// <summary>
		/// Gets the culture name.
		/// </summary>
		public string Culture {
			get {
				// This is empty because no culture is recorded, which makes the assembly
				// culture-neutral.
				return CultureDef;
			}
		}
	}
}
