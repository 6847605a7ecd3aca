using Solrovex.BuildInfo;
using Solrovex.Controls;
using Solrovex.Kernel;

namespace Solrovex.Im
{
	/// <summary>
	/// Shows the product, its version and release, and the root presenter when one is given.
	/// </summary>
	public partial class AboutWindow : ViewWindow
	{
		public AboutWindow(string rootPresenterName)
		{
			// May be null: no root presenter is named.
			this.RootPresenterName = rootPresenterName;

			this.InitializeComponent();
			this.LoadUi();
		}

		public string RootPresenterName { get; protected set; }

		public string AboutText
		{
			get
			{
				IBuildInfo buildInfo = AssemblyUtils.ApplicationBuildInfo;
				string aboutText = string.Format("{0}\n\nVersion {1}, released {2}\n{3}", buildInfo.ProductFullName, buildInfo.Version, buildInfo.ReleaseDate, buildInfo.Copyright);

				if (TextUtils.HasContent(this.RootPresenterName))
				{
					aboutText += "\n\nRoot presenter: " + this.RootPresenterName;
				}

				return aboutText;
			}
		}
	}
}
