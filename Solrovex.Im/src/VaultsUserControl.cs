/*
 * Maps the vaults view's buttons, context-menu items and list double-click onto VaultsModel, which
 * is reached through ApplicationModel.StorehouseModel. Adding a vault passes an
 * AlgorithmSecurityLevel chosen by the control used: the button and one menu item use Normal, and
 * two other menu items use Strong and Strongest. Some controls share one model call; for example,
 * the queue-create-account button and menu item both call QueueCreateAccountWithUpn. EnteringUi
 * disables the control when there is no application model or no storehouse.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Solrovex.Controls;
using Solrovex.ImBackend;
using Solrovex.Kernel;

namespace Solrovex.Im
{
	/// <summary>
	/// Interaction logic for VaultsUserControl.xaml
	/// </summary>
	[FunctionViewRegistration("300")]
	public partial class VaultsUserControl : AppViewUserControl
	{
		/// <summary>
		/// Uses the same InitializeComponent-then-LoadUi order as the public constructor, without
		/// handing an application model to the base.
		/// </summary>
		protected VaultsUserControl()
		{
			this.InitializeComponent();
			this.LoadUi();
		}

		public VaultsUserControl(ApplicationModel applicationModel) : base(applicationModel)
		{
			this.InitializeComponent();
			this.LoadUi();
		}

		public static string Title => "Vaults";

		public static string Tooltip => "A vault stores your private peer information";

		private void AddVaultButton_Click(object sender, RoutedEventArgs e)
		{
			// The button always adds a Normal-level vault. Strong and Strongest can be chosen only
			// from the context menu.
			this.ApplicationModel.StorehouseModel.VaultsModel.AddVault(AlgorithmSecurityLevel.Normal);
		}

		private void EditVaultButton_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.VaultsModel.EditVault();
		}

		private void DeleteVaultButton_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.VaultsModel.DeleteVault();
		}

		private void QueueCreateAccountButton_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.VaultsModel.QueueCreateAccountWithUpn();
		}

		private void VaultsListBox_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Double-clicking a vault edits it, the same as the Edit button and the Edit menu
			// item.
			this.ApplicationModel.StorehouseModel.VaultsModel.EditVault();
		}

		private void AddNormalAlgsVaultMenuItem_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.VaultsModel.AddVault(AlgorithmSecurityLevel.Normal);
		}

		private void AddStrongAlgsVaultMenuItem_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.VaultsModel.AddVault(AlgorithmSecurityLevel.Strong);
		}

		private void AddStrongestAlgsVaultMenuItem_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.VaultsModel.AddVault(AlgorithmSecurityLevel.Strongest);
		}

		private void EditVaultMenuItem_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.VaultsModel.EditVault();
		}

		private void DeleteVaultMenuItem_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.VaultsModel.DeleteVault();
		}

		private void ExportPresenterMenuItem_Click(object sender, RoutedEventArgs e)
		{
			// The export and attesting-document actions exist only as menu items in this view,
			// with no matching button.
			this.ApplicationModel.StorehouseModel.VaultsModel.ExportPresenter();
		}

		private void QueueCreateAccountWithUpnMenuItem_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.VaultsModel.QueueCreateAccountWithUpn();
		}

		private void AddAccountWithFileMenuItem_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.VaultsModel.AddAccountWithFile();
		}

		private void CreateAttestingDocumentMenuItem_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.VaultsModel.CreateAttestingDocument();
		}

		private void VerifyAttestingDocumentMenuItem_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.VaultsModel.VerifyAttestingDocument();
		}

		public override void EnteringUi()
		{
			base.EnteringUi();
			// StorehouseExists is read only when ApplicationModel is non-null. If either is
			// missing, the control stays disabled until the next EnteringUi call re-evaluates it.
			this.IsEnabled = this.ApplicationModel != null && this.ApplicationModel.StorehouseExists;
		}
	}
}
