/*
 * Dialog that edits one ShortCommand within its ShortCommands collection. The constructor stores
 * the command, its original sort key and the collection, then runs LoadUi to select the matching
 * shortcut key entry. OK runs ValidateUi and SaveUi in order and closes the dialog only if both
 * succeed. Validation rejects a display name and category pair whose key belongs to a different
 * command in the collection.
 */
using System.Windows;
using Solrovex.Controls;
using Solrovex.Kernel;
using Solrovex.StarkDocuments;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;

namespace Solrovex.ApplicationBackend
{
    public partial class EditShortCommandWindow
    {
        #region Private SimpleProperties

        private ShortCommand _ShortCommand;

        /// <summary>
        /// Sort key the command had when the dialog opened. ValidateUi accepts this key as the
        /// command's own.
        /// </summary>
        private Tuple _OriginalKey;

        private ShortCommands _ShortCommands;

        /// <summary>
        /// Filled at construction, so it is ready before LoadUi searches it.
        /// </summary>
        private DisplayShortCommandShortcutKeys _DisplayShortcutKeys =
            DisplayShortCommandShortcutKeys.GetInitializedInstance();

        private DisplayShortCommandShortcutKey _CurrentDisplayShortcutKey;

        #endregion

        #region Constructors

        protected EditShortCommandWindow()
        {
            InitializeComponent();
            LoadUi();
        }

        /// <summary>
        /// Properties are set before InitializeComponent and LoadUi, so the bindings and LoadUi
        /// find the command and its collection.
        /// </summary>
        public EditShortCommandWindow(ShortCommand shortCommand, Tuple originalKey, ShortCommands shortCommands)
        {
            ShortCommand = shortCommand;
            OriginalKey = originalKey;
            ShortCommands = shortCommands;

            InitializeComponent();
            LoadUi();
        }

        #endregion

        #region Public properties

        public ShortCommand ShortCommand
        {
            get
            {
                return _ShortCommand;
            }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(ShortCommand));

                _ShortCommand = value;

                OnPropertyChanged(nameof(ShortCommand));
            }
        }

        public Tuple OriginalKey
        {
            get
            {
                return _OriginalKey;
            }
            protected set
            {
                // May be null in a new document

                _OriginalKey = value;

                OnPropertyChanged(nameof(OriginalKey));
            }
        }

        public ShortCommands ShortCommands
        {
            get
            {
                return _ShortCommands;
            }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(ShortCommands));
                
                _ShortCommands = value;

                OnPropertyChanged(nameof(ShortCommands));
            }
        }

        public DisplayShortCommandShortcutKeys DisplayShortcutKeys
        {
            get
            {
                return _DisplayShortcutKeys;
            }
            protected set
            {
                ValidationUtils.ListHasContent(value, nameof(DisplayShortcutKeys));

                _DisplayShortcutKeys = value;

                // CurrentDisplayShortcutKey is raised too, so a bound selection re-reads against
                // the new list.
                OnPropertyChanged("DisplayShortcutKeys");
                OnPropertyChanged("CurrentDisplayShortcutKey");
            }
        }

        public DisplayShortCommandShortcutKey CurrentDisplayShortcutKey
        {
            get
            {
                return _CurrentDisplayShortcutKey;
            }
            set
            {
                 _CurrentDisplayShortcutKey = value;

                OnPropertyChanged("CurrentDisplayShortcutKey");
            }
        }

        #endregion

        #region Private commands

        private void ViewWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Puts the cursor in the display name box once the window has loaded.
            ControlsUtils.FocusTextBox(DisplayNameTextBox, true);
        }

        /// <summary>
        /// Validation runs before saving, so a rejected input never reaches the command.
        /// </summary>
        private void OkayButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ValidateUi(ErrorPresenter);
                SaveUi(ErrorPresenter);

                // Reached only when validation and saving both succeed. Setting DialogResult
                // closes a window shown with ShowDialog.
                this.DialogResult = true;
            }
            catch (System.Exception ex)
            {
                // Critical exceptions propagate. All others are shown to the user and the dialog
                // stays open for correction.
                if (ex.IsCritical())
                {
                    throw ex.PreserveStackTrace();
                }

                ControlsUtils.ShowException(ex);
            }
        }

        /// <summary>
        /// Adds text checks for the three boxes and a uniqueness check on the display name and
        /// category pair to the base validation.
        /// </summary>
        protected override void ValidateUi(FrameworkElement errorPresenter)
        {
            base.ValidateUi(errorPresenter);

            var displayName = this.DisplayNameTextBox.Text;
            var category = this.CategoryTextBox.Text;

            ValidationUtils.Text(displayName, -1, -1, TextValidations.NoLeadingTrailingSpaces, "Display name", this.DisplayNameTextBox, errorPresenter, true);
            ValidationUtils.Text(category, -1, -1, TextValidations.NoLeadingTrailingSpaces, "Category", this.CategoryTextBox, errorPresenter, true);
            ValidationUtils.Text(this.CommandTextBox.Text, -1, -1, TextValidations.All, "Command", this.CommandTextBox, errorPresenter, true);

            // For example, editing a command without changing its name finds itself under newKey,
            // and its SortKey equals OriginalKey, so it passes. Renaming it to a pair used by
            // another command finds that other entry, and the exception is thrown.
            var newKey = ShortCommand.GetSortKey(displayName, category);
            var alreadyHasKey = ShortCommands[newKey];
            
            if (alreadyHasKey != null
                && alreadyHasKey.SortKey.Equals(OriginalKey) == false) // null OriginalKey would always return false here
            {
                throw new PresentedValidationException("The [Display name - Category] is already used.",
                    null, "Display name", DisplayNameTextBox, errorPresenter);
            }
        }

        protected override void LoadUi()
        {
            base.LoadUi();

            // Selects the list entry that matches the command's current shortcut key. SaveUi
            // writes the selection back.
            this.CurrentDisplayShortcutKey = DisplayShortcutKeys.FindByShortcutKey(ShortCommand.ShortcutKey);
        }

        protected override void SaveUi(FrameworkElement errorPresenter)
        {
            base.SaveUi(errorPresenter);

            // Copies the chosen key onto the command after base.SaveUi has run.
            this.ShortCommand.ShortcutKey = this.CurrentDisplayShortcutKey.ShortcutKey;
        }

        #endregion
    }
}
