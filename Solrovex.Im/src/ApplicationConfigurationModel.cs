using Solrovex.ApplicationBackend;
using Solrovex.Cloning;
using Solrovex.Controls;
using Solrovex.ImBackend;
using Solrovex.StarkDocuments;

namespace Solrovex.Im
{
	/// <summary>
	/// What ApplicationConfigurationWindow edits: the application's configuration, whose short commands are
	/// edited on a copy that replaces them only when the window is accepted.
	/// </summary>
	public class ApplicationConfigurationModel : BaseModel
	{
		public ApplicationConfigurationModel(ApplicationModel applicationModel)
			: base(applicationModel)
		{
			this.ShortCommands = Cloner.Deep(this.Configuration.ShortCommands);
		}

		public ImConfiguration Configuration
		{
			get { return this.ApplicationModel.Configuration; }
		}

		public ShortCommands ShortCommands { get; protected set; }

		public ShortCommand CurrentShortCommand { get; set; }

		/// <summary>
		/// Edits a copy of the current short command, which then replaces it; its shortcut key is taken away
		/// from any other command.
		/// </summary>
		public void EditShortCommand()
		{
			if (this.CurrentShortCommand == null)
			{
				return;
			}

			ShortCommand shortCommand = Cloner.Deep(this.CurrentShortCommand);
			EditShortCommandWindow window = new EditShortCommandWindow(shortCommand, this.CurrentShortCommand.SortKey, this.ShortCommands);
			if (!ControlsUtils.ShowDialog(window))
			{
				return;
			}

			this.ShortCommands.MoveShortcutKey(shortCommand.ShortcutKey, shortCommand);
			this.ShortCommands.AddOrReplace(this.CurrentShortCommand, shortCommand);
		}

		public void Save()
		{
			this.Configuration.ShortCommands = this.ShortCommands;
		}
	}
}
