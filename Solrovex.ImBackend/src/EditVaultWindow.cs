using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

using Solrovex.Kernel;
using Solrovex.Controls;
using Solrovex.PeerDocuments;

namespace Solrovex.ImBackend
{
	/// <summary>
	/// Interfaces xaml and logic for setting vault parameters.
	/// </summary>
	public partial class EditVaultWindow : ViewWindow
	{
		Vault _Vault;
		bool _UpnsHaveChanged;
		Photo _Photo;

		protected EditVaultWindow()
			: base()
		{
			this.InitializeComponent();
			this.LoadUi();
		}

		public EditVaultWindow(Vault vault, Photo photo)
			: base()
		{
			// Vault and photo are set before InitializeComponent so the bindings find them on
			// first evaluation.
			this.Vault = vault;
			this.Photo = photo;

			this.InitializeComponent();
			this.LoadUi();
		}

		/// <summary>
		/// The vault to edit.
		/// </summary>
		public Vault Vault
		{
			get { return _Vault; }
			protected set
			{
				ValidationUtils.ObjectHasContent(value, "Vault", null);

				_Vault = value;
				this.OnPropertyChanged("Vault");
			}
		}

		/// <summary>
		/// Tells if the local UPNs have changed.
		/// </summary>
		public bool UpnsHaveChanged
		{
			get { return _UpnsHaveChanged; }
			protected set
			{
				_UpnsHaveChanged = value;
				this.OnPropertyChanged("UpnsHaveChanged");
			}
		}

		/// <summary>
		/// The photo that is about to be set in the vault.
		/// </summary>
		public Photo Photo
		{
			get { return _Photo; }
			protected set
			{
				ValidationUtils.ObjectHasContent(value, "Photo", null);

				_Photo = value;
				this.OnPropertyChanged("Photo");
				// PeerImage and PhotoVisibility both derive from Photo, so they are refreshed with
				// it.
				this.OnPropertyChanged("PeerImage");
				this.OnPropertyChanged("PhotoVisibility");
			}
		}

		/// <summary>
		/// The photo that is about to be set in the local vault.
		/// </summary>
		public IPeerImage PeerImage
		{
			get { return this.Photo == null ? null : this.Photo.Image; }
			// Deleting the photo passes null here, which collapses the photo panel through
			// PhotoVisibility.
			protected set
			{
				this.Photo.Image = this.Photo == null ? null : value;

				this.OnPropertyChanged("Photo");
				this.OnPropertyChanged("PeerImage");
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
				if (this.PeerImage == null)
					return Visibility.Collapsed;

				return Visibility.Visible;
			}
		}

		private void ViewWindow_Loaded(object sender, RoutedEventArgs e)
		{
			ControlsUtils.FocusTextBox(this.PeerEntityNameTextBox, true);
		}

		private void ViewWindow_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Re-centres whenever the size changes, for example when a photo is loaded or deleted.
			// The horizontal offset is minus half the photo panel width, so a 384-wide panel gives
			// -192.
			ControlsUtils.CenterWindowOnScreen(sender as Window, -(int)this.PhotoContainer.ActualWidth / 2, 0);
		}

		private void ClipUpnButton_Click(object sender, RoutedEventArgs e)
		{
			Clipboard.SetText(this.Vault.LocalUpn.ToString());
			TooltipWindow.ShowTooltip();
		}

		private void ClipAlternativePeerAddressInfoButton_Click(object sender, RoutedEventArgs e)
		{
			Clipboard.SetText(ImBackendUtils.GetAlternativePeerAddressInfo(this.Vault.LocalUpn.LongHostLabel, this.Vault.LocalUpn.ShortHostLabel));
			TooltipWindow.ShowTooltip();
		}

		private void LoadPhotoButton_Click(object sender, RoutedEventArgs e)
		{
			this.LoadPhoto();
		}

		private void DeletePhotoButton_Click(object sender, RoutedEventArgs e)
		{
			this.PeerImage = null;
		}

		private void EditPrivateNoteButtonClick(object sender, RoutedEventArgs e)
		{
			// Cancelling the note dialog leaves the stored note unchanged.
			var noteWindow = new EditMultiLineNoteWindow("Private Note", null, this.Vault.PrivateNote, false, TextValidations.MultiLineText, false, 10000);
			if (!ControlsUtils.ShowDialog(noteWindow))
				return;

			this.Vault.PrivateNote = noteWindow.Note;
		}

		private void EditIntimateNoteButtonClick(object sender, RoutedEventArgs e)
		{
			var noteWindow = new EditMultiLineNoteWindow("Intimate Note", null, this.Vault.Appendix.VirtualIdentity.IntimateNote, false, TextValidations.MultiLineText, false, 10000);
			if (!ControlsUtils.ShowDialog(noteWindow))
				return;

			this.Vault.Appendix.VirtualIdentity.IntimateNote = noteWindow.Note;
		}

		private void EditPublicNoteButtonClick(object sender, RoutedEventArgs e)
		{
			var noteWindow = new EditMultiLineNoteWindow("Public Note", null, this.Vault.Appendix.PublicNote, false, TextValidations.MultiLineText, false, 10000);
			if (!ControlsUtils.ShowDialog(noteWindow))
				return;

			this.Vault.Appendix.PublicNote = noteWindow.Note;
		}

		private void OkayButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Validation runs before saving, and DialogResult is set only when both pass. Any
				// non-critical failure is shown and the window stays open.
				this.ValidateUi(this.ErrorPresenter);
				this.SaveUi(this.ErrorPresenter);

				this.DialogResult = true;
			}
			catch (Exception exception)
			{
				// Critical exceptions are rethrown rather than shown to the user.
				if (exception.IsCritical())
					throw exception.PreserveStackTrace();

				ControlsUtils.ShowException(exception);
			}
		}

		private void LoadPhoto()
		{
			var openFileDialog = new OpenFileDialog();
			openFileDialog.Title = "Load Photo";
			openFileDialog.AddExtension = true;
			openFileDialog.Filter = "Images (*.bmp, *.gif, *.jpg, *.jpeg, *.png)|*.bmp; *.gif; *.jpg; *.jpeg; *.png";
			openFileDialog.CheckFileExists = true;
			if (!ControlsUtils.ShowDialog(openFileDialog))
				return;

			// 384 by 576 matches the MaxWidth and MaxHeight of the photo Image in the window.
			var imageBuff = GraphicUtils.LoadResizeImageBuffer(openFileDialog.FileName,
				384, 576, true, 80);
			this.PeerImage = new PeerImage(null, imageBuff);
		}

		protected override void ValidateUi(FrameworkElement errorPresenter)
		{
			// Base checks run first, then the fields in their on-screen order.
			base.ValidateUi(errorPresenter);

			ValidationUtils.Text(this.PeerEntityNameTextBox.Text, -1, -1, TextValidations.CommonName, "Entity name", this.PeerEntityNameTextBox, errorPresenter, true);
			// Birth date is accepted from KernelConsts.DateMin up to DateTime.MaxValue.
			ValidationUtils.Date(this.BirthDateTextBox.Text, KernelConsts.DateMin, DateTime.MaxValue, "Birth date", this.BirthDateTextBox, errorPresenter);
			ValidationUtils.Text(this.EmailAddressTextBox.Text, -2, -1, TextValidations.EmailAddress, "Email address", this.EmailAddressTextBox, errorPresenter, true);
			ValidationUtils.Text(this.PhoneNumberTextBox.Text, -2, -1, TextValidations.PhoneNumber, "Phone number", this.PhoneNumberTextBox, errorPresenter, true);
			ValidationUtils.Text(this.WebsiteUrlTextBox.Text, -2, -1, TextValidations.UrlString, "Website URL", this.WebsiteUrlTextBox, errorPresenter, true);
		}
	}
}
