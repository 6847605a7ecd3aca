/*
 * Routes the accounts view's buttons, context-menu items and list double-click to the
 * AccountsModel reached through ApplicationModel.StorehouseModel. Each button and its matching
 * menu item run the same model call. Choosing an account calls SetAccountModel first and only then
 * navigates to LettersUserControl, so the selection is applied before the letters view opens.
 * EnteringUi disables the whole control when there is no application model or no storehouse.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Solrovex.Controls;
using Solrovex.ImBackend;

namespace Solrovex.Im
{
	/// <summary>
	/// Interaction logic for AccountsUserControl.xaml
	/// </summary>
	[FunctionViewRegistration("400")]
	public partial class AccountsUserControl : AppViewUserControl
	{
		/// <summary>
		/// Runs the same InitializeComponent-then-LoadUi sequence as the public constructor, but
		/// passes no application model to the base.
		/// </summary>
		protected AccountsUserControl()
		{
			this.InitializeComponent();
			this.LoadUi();
		}

		public AccountsUserControl(ApplicationModel applicationModel) : base(applicationModel)
		{
			// InitializeComponent builds the XAML-defined elements, so it must come before LoadUi.
			this.InitializeComponent();
			this.LoadUi();
		}

		public static string Title => "Accounts";

		public static string Tooltip => "An account stores information about a contact of yours, in relation to one of your vaults";

		private void Tooltip_Opening(object sender, ToolTipEventArgs e)
		{
			// The cast of sender throws if sender is not a FrameworkElement. A tooltip that is not
			// a FrameworkElement reaches UpdateBindingTargets as null.
			ControlsUtils.UpdateBindingTargets(((FrameworkElement)sender).ToolTip as FrameworkElement);
		}

		private void SetAccountModelButton_Click(object sender, RoutedEventArgs e)
		{
			// The model call runs before navigation, in the same order as the matching menu-item
			// handler.
			this.ApplicationModel.StorehouseModel.AccountsModel.SetAccountModel();
			this.ApplicationModel.ViewsModel.Navigate(typeof(LettersUserControl));
		}

		private void EditAccountButton_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.AccountsModel.EditAccount();
		}

		private void DeleteAccountButton_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.AccountsModel.DeleteAccount();
		}

		private void AccountsListBox_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.AccountsModel.EditAccount();
		}

		private void SetAccountModelMenuItem_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.AccountsModel.SetAccountModel();
			this.ApplicationModel.ViewsModel.Navigate(typeof(LettersUserControl));
		}

		private void EditAccountMenuItem_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.AccountsModel.EditAccount();
		}

		private void DeleteAccountMenuItem_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.AccountsModel.DeleteAccount();
		}

		private void QueuePullUpdatePresenterMenuItem_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.AccountsModel.QueuePullUpdatePresenter();
		}

		private void VerifyAttestingDocumentMenuItem_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.AccountsModel.VerifyAttestingDocument();
		}

		private void CreateSecuringDocumentMenuItem_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.AccountsModel.CreateSecuringDocument();
		}

		private void UnpackSecuringDocumentMenuItem_Click(object sender, RoutedEventArgs e)
		{
			this.ApplicationModel.StorehouseModel.AccountsModel.UnpackSecuringDocument();
		}

		public override void EnteringUi()
		{
			base.EnteringUi();
			// The null check short-circuits, so StorehouseExists is read only when an application
			// model is present, and base.EnteringUi has already run by then.
			this.IsEnabled = this.ApplicationModel != null && this.ApplicationModel.StorehouseExists;
		}
	}
}
