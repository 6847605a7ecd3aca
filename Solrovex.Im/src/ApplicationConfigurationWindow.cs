using System;
using System.Windows;
using Solrovex.Controls;
using Solrovex.Kernel;

namespace Solrovex.Im
{
	/// <summary>
	/// Edits the application's configuration; the edits reach it only when the window is accepted.
	/// </summary>
	public partial class ApplicationConfigurationWindow : ViewWindow
	{
		public ApplicationConfigurationWindow(ApplicationConfigurationModel applicationConfigurationModel)
			: base(applicationConfigurationModel)
		{
			ValidationUtils.ObjectHasContent(applicationConfigurationModel, "applicationConfigurationModel");

			this.InitializeComponent();
			this.LoadUi();
		}

		private void EditShortCommandButton_Click(object sender, RoutedEventArgs e)
		{
			((ApplicationConfigurationModel)this.Model).EditShortCommand();
		}

		private void OkayButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The bindings update their sources only here, so a cancelled window changes nothing.
				this.ValidateUi(this.ErrorPresenter);
				this.SaveUi(this.ErrorPresenter);
				((ApplicationConfigurationModel)this.Model).Save();

				this.DialogResult = true;
			}
			catch (Exception exception)
			{
				if (exception.IsCritical())
					throw exception.PreserveStackTrace();

				ControlsUtils.ShowException(exception);
			}
		}
	}
}
