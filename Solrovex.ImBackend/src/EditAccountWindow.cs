using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Solrovex.Kernel;
using Solrovex.Controls;
using Solrovex.PeerDocuments;

namespace Solrovex.ImBackend
{
	/// <summary>
	/// Interfaces xaml and logic for setting account properties.
	/// </summary>
	public partial class EditAccountWindow : ViewWindow
	{
		/// <summary>
		/// Values captured before editing; OkayButton_Click compares them with the tally to report
		/// what changed.
		/// </summary>
		TallyApprovals InitialApproval;
		string InitialAlternativePeerAddress;
		ushort InitialAlternativeProcessingPort;

		AccountContext _AccountContext;
		bool _ChangedApproval;
		bool _ChangedAlternativePeerAddress;

		protected EditAccountWindow()
			: base()
		{
			this.InitializeComponent();
			this.LoadUi();
		}

		public EditAccountWindow(AccountContext accountContext)
			: base()
		{
			this.AccountContext = accountContext;

			// Captured before InitializeComponent: the window binds straight into the tally, so
			// once the UI is live these snapshots are the only record of the original values.
			this.InitialApproval = this.AccountContext.Tally.Approval;
			this.InitialAlternativePeerAddress = this.AccountContext.Tally.AlternativePeerAddress.Address;
			this.InitialAlternativeProcessingPort = this.AccountContext.Tally.AlternativePeerAddress.ProcessingPort;

			this.InitializeComponent();
			this.LoadUi();
		}

		/// <summary>
		/// The account whose parameters are edited.
		/// </summary>
		public AccountContext AccountContext
		{
			get { return _AccountContext; }
			protected set
			{
				ValidationUtils.ObjectHasContent(value, "AccountContext", null);

				_AccountContext = value;
				this.OnPropertyChanged("AccountContext");
				// PhotoVisibility depends on the account's remote photo, so it is refreshed with
				// the account.
				this.OnPropertyChanged("PhotoVisibility");
			}
		}

		/// <summary>
		/// Tells if the photo is visible or collapsed.
		/// </summary>
		public Visibility PhotoVisibility
		{
			get
			{
				// Visible only when every step to SystemImage is non-null, the same path the photo
				// Image binds to.
				if (this.AccountContext.RemotePhoto != null && this.AccountContext.RemotePhoto.Image != null && ((PeerImage)this.AccountContext.RemotePhoto.Image).SystemImage != null)
					return Visibility.Visible;

				return Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Tells if the approval has changed after okay was pressed.
		/// </summary>
		public bool ChangedApproval
		{
			get { return _ChangedApproval; }
			private set { _ChangedApproval = value; }
		}

		/// <summary>
		/// Tells if the alternative peer address/port have changed after okay was pressed.
		/// </summary>
		public bool ChangedAlternativePeerAddress
		{
			get { return _ChangedAlternativePeerAddress; }
			private set { _ChangedAlternativePeerAddress = value; }
		}

		private void ViewWindow_Loaded(object sender, RoutedEventArgs e)
		{
			ControlsUtils.FocusTextBox(this.AccountAliasTextBox, true);
		}

		private void ViewWindow_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			ControlsUtils.CenterWindowOnScreen(sender as Window, -(int)this.PhotoContainer.ActualWidth / 2, 0);
		}

		private void ClipLocalUpnButton_Click(object sender, RoutedEventArgs e)
		{
			Clipboard.SetText(this.AccountContext.Vault.LocalUpn.ToString());
			TooltipWindow.ShowTooltip();
		}

		private void ClipRemoteUpnButton_Click(object sender, RoutedEventArgs e)
		{
			Clipboard.SetText(this.AccountContext.Presenter.CreatorUpn.ToString());
			TooltipWindow.ShowTooltip();
		}

		private void EditLocalNoteButtonClick(object sender, RoutedEventArgs e)
		{
			var noteWindow = new EditMultiLineNoteWindow("Local Note", null, this.AccountContext.Tally.Note, false, TextValidations.MultiLineText, false, 10000);
			if (!ControlsUtils.ShowDialog(noteWindow))
				return;

			this.AccountContext.Tally.Note = noteWindow.Note;
		}

		private void ViewIntimateNoteButtonClick(object sender, RoutedEventArgs e)
		{
			// The remote virtual identity may be absent, and the viewer then receives a null note.
			// The dialog result is ignored because nothing is written back.
			var intimateNote = this.AccountContext.Presenter.Appendix.VirtualIdentity == null ? null : this.AccountContext.Presenter.Appendix.VirtualIdentity.IntimateNote;
			var noteWindow = new EditMultiLineNoteWindow("Intimate Note", null, intimateNote, true, TextValidations.MultiLineText, false, 10000);
			ControlsUtils.ShowDialog(noteWindow);
		}

		private void ViewPublicNoteButtonClick(object sender, RoutedEventArgs e)
		{
			var noteWindow = new EditMultiLineNoteWindow("Public Note", null, this.AccountContext.Presenter.Appendix.PublicNote, true, TextValidations.MultiLineText, false, 10000);
			ControlsUtils.ShowDialog(noteWindow);
		}

		private void OkayButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Confirmation comes before validation. Refusing returns without saving and leaves
				// the window open.
				if (this.RemotePeerMayRunLocalCommandLinesCheckBox.IsChecked == true)
				{
					if (ChoiceWindow.ShowDialog(string.Format("The remote peer is allowed to run command lines on the local computer (by sending letters whose messages are used as command lines).\n\nOnly if you trust the remote peer with all the information from your computer, you may continue."),
						"I accept", "I refuse") != ChoiceMessageResults.Choice1)
					{
						return;
					}
				}

				this.ValidateUi(this.ErrorPresenter);
				this.SaveUi(this.ErrorPresenter);

				// Computed after SaveUi so the comparison sees the saved tally values.
				this.ChangedApproval = this.InitialApproval != this.AccountContext.Tally.Approval;
				this.ChangedAlternativePeerAddress = (this.InitialAlternativePeerAddress != this.AccountContext.Tally.AlternativePeerAddress.Address || this.InitialAlternativeProcessingPort != this.AccountContext.Tally.AlternativePeerAddress.ProcessingPort);

				this.DialogResult = true;
			}
			catch (Exception exception)
			{
				if (exception.IsCritical())
					throw exception.PreserveStackTrace();

				ControlsUtils.ShowException(exception);
			}
		}

		protected override void ValidateUi(FrameworkElement errorPresenter)
		{
			base.ValidateUi(errorPresenter);

			ValidationUtils.Text(this.TallyEntityNameTextBox.Text, -1, -1, TextValidations.CommonName, "Tally entity name", this.TallyEntityNameTextBox, errorPresenter, true);
			// The suggested alias is built from the local vault name and the tally name as typed.
			// It is shown only in the alias field's validation message.
			var sugAliasString = AccountAlias.FromLocalAndRemoteEntityNames(this.AccountContext.Vault.EntityName, this.TallyEntityNameTextBox.Text).TextualForm;
			ValidationUtils.Text(this.AccountAliasTextBox.Text, -2, -1, TextValidations.AccountAlias, string.Format("Account alias (suggested \"{0}\")", sugAliasString), this.AccountAliasTextBox, errorPresenter, true);
			ValidationUtils.Text(this.AlternativePeerAddressTextBox.Text, -2, -1, TextValidations.PeerAddress, "Alternative peer address", this.AlternativePeerAddressTextBox, errorPresenter, true);
			// Accepts 0, unlike the identity processing port, which must be 1 to 65535.
			ValidationUtils.Integer(this.OverridingProcessingPortTextBox.Text, 0, 65535, "Overriding processing port", this.OverridingProcessingPortTextBox, errorPresenter);

			var tallyApproval = (TallyApprovals)this.TallyApprovalComboBox.SelectedItem;
			// Checked after all field validation. A ticked box with an approval that does not
			// permit command lines blocks saving.
			if (this.RemotePeerMayRunLocalCommandLinesCheckBox.IsChecked == true && !tallyApproval.RemotePeerMayRunLocalCommandLines())
				throw new ValidationException(string.Format("In order for the remote peer to be allowed to run command lines on the local computer (by sending letters whose messages are used as command lines), its tally approval must be at least \"{0}\".", TallyApprovals.White));
		}
	}
}
