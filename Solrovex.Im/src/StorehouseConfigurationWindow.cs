using System;
using System.Windows;
using Solrovex.Controls;
using Solrovex.ImDocuments;
using Solrovex.Kernel;

namespace Solrovex.Im
{
	/// <summary>
	/// Asks for the port where the storehouse's vaults listen, at first its most recent one; the caller
	/// makes it the most recent (ImUtils.EditStorehouseConfiguration).
	/// </summary>
	public partial class StorehouseConfigurationWindow : ViewWindow
	{
		private ushort InitialProcessingPort;

		public StorehouseConfigurationWindow(ImStorehouseConfiguration storehouseConfiguration)
		{
			ValidationUtils.ObjectHasContent(storehouseConfiguration, "storehouseConfiguration");

			this.InitialProcessingPort = storehouseConfiguration.ActionServiceListeners.GetMostRecent().ProcessingPort;
			this.ProcessingPort = this.InitialProcessingPort;

			this.InitializeComponent();
			this.LoadUi();
		}

		public ushort ProcessingPort { get; set; }

		/// <summary>
		/// True to keep only the new port.
		/// </summary>
		public bool RemoveOlderProcessingPorts { get; set; }

		public bool ProcessingPortWasModified
		{
			get { return this.ProcessingPort != this.InitialProcessingPort; }
		}

		protected override void ValidateUi(FrameworkElement errorPresenter)
		{
			base.ValidateUi(errorPresenter);

			ValidationUtils.Integer(this.ProcessingPortTextBox.Text, 1, ushort.MaxValue, "Processing port", this.ProcessingPortTextBox, errorPresenter);
		}

		private void OkayButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				this.ValidateUi(this.ErrorPresenter);
				this.SaveUi(this.ErrorPresenter);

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
