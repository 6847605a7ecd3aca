/*
 * Gives the storehouse view's buttons and menu item their actions. Creating, opening and editing
 * the configuration go through static ImUtils helpers that are given the whole ApplicationModel.
 * The password, entropy, document and attachments-password actions call methods on
 * ApplicationModel.StorehouseModel. Unlike the accounts and vaults views, this control does not
 * override EnteringUi, so it stays enabled when no storehouse exists.
 */
using System.Windows;
using System.Windows.Controls;
using Solrovex.Controls;
using Solrovex.ImBackend;

namespace Solrovex.Im
{
	/// <summary>
	/// Interaction logic for StorehouseUserControl.xaml
	/// </summary>
	[FunctionViewRegistration("200")]
	public partial class StorehouseUserControl : AppViewUserControl
	{
		protected StorehouseUserControl()
		{
			this.InitializeComponent();
			this.LoadUi();
		}

		public StorehouseUserControl(ApplicationModel applicationModel) : base(applicationModel)
		{
			this.InitializeComponent();
			this.LoadUi();
		}

		public static string Title => "Storehouse";

		public static string Tooltip => "A storehouse stores all your vaults, accounts, letters and so on";

		private void CreateStorehouseButton_Click(object sender, RoutedEventArgs e)
		{
			ImUtils.CreateStorehouse(this.ApplicationModel);
		}

		private void OpenStorehouseButton_Click(object sender, RoutedEventArgs e)
		{
			ImUtils.OpenStorehouse(this.ApplicationModel, true, null);
		}

		private void EditConfigurationButton_Click(object sender, RoutedEventArgs e)
		{
			ImUtils.EditStorehouseConfiguration(this.ApplicationModel);
		}

		private void ChangePasswordButton_Click(object sender, RoutedEventArgs e)
		{
			// This handler and the ones after it read StorehouseModel without a null check, so
			// they expect a storehouse model to be set when clicked.
			this.ApplicationModel.StorehouseModel.ChangePassword();
		}

		private void AddEntropyButton_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.AddEntropy();
		}

		private void VerifyAttestingDocumentButton_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.VerifyAttestingDocument();
		}

		private void UnpackSecuringDocumentMenuItem_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.UnpackSecuringDocument();
		}

		private void ClipStorehouseAttachmentsPasswordButton_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.ClipStorehouseAttachmentsPassword();
		}
	}
}
