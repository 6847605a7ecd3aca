/*
 * Collects a current, new and confirmation password through three text boxes that never hold the
 * real characters: key, text-input and paste events are intercepted, each typed character is
 * appended to a hidden builder, and a substitute character is appended to a matching display
 * builder whose property change refreshes the box. The constructor's arguments decide which fields
 * are visible, the Loaded handler focuses the first visible one, and the Okay button runs
 * ValidateUi and SaveUi before setting DialogResult. The three stored passwords are exposed
 * lower-cased.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Solrovex.Kernel;

namespace Solrovex.Controls
{
    /// <summary>
    /// Interaction logic for PasswordWindow.xaml
    /// </summary>
    public partial class PasswordWindow : ViewWindow
    {
        #region Fields & Properties

        //Main business logic

        public const string CustomTitleDef = "Password";
        private string _CustomTitle;

        public string CustomTitle
        {
            get
            {
                // Falls back to CustomTitleDef when no title was given, so the window always has a
                // title.
                if (_CustomTitle.HasContent()) return _CustomTitle;
                else return CustomTitleDef;
            }
            protected set
            {
                _CustomTitle = value;
                OnPropertyChanged("CustomTitle");
            }
        }

        private string _StorehouseFileName;

        public string StorehouseFileName
        {
            get { return _StorehouseFileName; }
            protected set
            {
                // Runs before the field is stored, so a name failing the length or file-name rules
                // throws and the previous value stays; per ControlsConsts a null or empty name is
                // accepted.
                ValidationUtils.Text(value, ControlsConsts.StorehouseFileMinimumNameLength,
                    ControlsConsts.StorehouseFileMaximumNameLength, ControlsConsts.StorehouseFileNameValidations, "StorehouseFileName", null, null, true);
                _StorehouseFileName = value;
                OnPropertyChanged("StorehouseFileName");
                // Also announced because the visibility getter below depends on this value.
                OnPropertyChanged("StorehouseFileNameVisibility");
            }
        }

        public Visibility StorehouseFileNameVisibility
        {
            get
            {
                if (StorehouseFileName.NoContent()) return Visibility.Collapsed;
                else return Visibility.Visible;
            }
        }

        private string _CurrentPasswordToMatch;

        public string CurrentPasswordToMatch
        {
            get { return _CurrentPasswordToMatch; }
            protected set
            {
                // Only a non-empty value is checked, so null or empty simply means there is no
                // current password to ask for.
                if (value.HasContent()) ValidationUtils.Password(value, "CurrentPasswordToMatch", null, null);
                _CurrentPasswordToMatch = value;
                OnPropertyChanged("CurrentPasswordToMatch");
                // Both visibilities below read this value, so bindings to them must be told it
                // changed.
                OnPropertyChanged("CurrentPasswordVisibility");
                OnPropertyChanged("PasswordVisibility");
            }
        }

        public Visibility CurrentPasswordVisibility
        {
            get
            {
                if (CurrentPasswordToMatch.NoContent()) return Visibility.Collapsed;
                else return Visibility.Visible;
            }
        }

        public Visibility PasswordVisibility
        {
            get
            {
                // Hidden only when a current password is being matched and no confirmation is
                // asked for, e.g. a current password "abc" with requiresConfirmation false shows
                // just the current-password field; with no current password this field is always
                // shown.
                if (!CurrentPasswordToMatch.NoContent() && !RequiresConfirmation) return Visibility.Collapsed;
                else return Visibility.Visible;
            }
        }

        /// <summary>
        /// Defaults to true, so the protected constructor asks for a new password plus its
        /// confirmation.
        /// </summary>
        private bool _RequiresConfirmation = true;

        public bool RequiresConfirmation
        {
            get { return _RequiresConfirmation; }
            protected set
            {
                _RequiresConfirmation = value;
                OnPropertyChanged("RequiresConfirmation");
                OnPropertyChanged("PasswordVisibility");
                OnPropertyChanged("ConfirmationPasswordVisibility");
            }
        }

        public Visibility ConfirmationPasswordVisibility
        {
            get
            {
                if (!RequiresConfirmation) return Visibility.Collapsed;
                else return Visibility.Visible;
            }
        }

        //Universal display integration

        public const char MatchingPasswordsEvenDisplayCharacter = 'R';
        /// <summary>
        /// Matching characters alternate between the even and odd display characters by position; a
        /// confirmation character that differs from the new password at the same position shows as
        /// DifferentPasswordsDisplayCharacter.
        /// </summary>
        public const char MatchingPasswordsOddDisplayCharacter = 'T';
        public const char DifferentPasswordsDisplayCharacter = '|';

        private StringBuilder _DisplayCurrentPasswordBuilder = new StringBuilder();
        public StringBuilder DisplayCurrentPasswordBuilder { get { return _DisplayCurrentPasswordBuilder; } }

        private StringBuilder _CurrentPasswordBuilder = new StringBuilder();
        public StringBuilder CurrentPasswordBuilder { get { return _CurrentPasswordBuilder; } }

        /// <summary>
        /// Each real password is lower-cased on read, so comparisons in ValidateUi are
        /// case-insensitive in effect.
        /// </summary>
        public string CurrentPassword { get { return CurrentPasswordBuilder.ToString().ToLowerInvariant(); } }

        private StringBuilder _DisplayPasswordBuilder = new StringBuilder();
        public StringBuilder DisplayPasswordBuilder { get { return _DisplayPasswordBuilder; } }

        private StringBuilder _PasswordBuilder = new StringBuilder();
        public StringBuilder PasswordBuilder { get { return _PasswordBuilder; } }

        public string Password { get { return PasswordBuilder.ToString().ToLowerInvariant(); } }

        private StringBuilder _DisplayConfirmationPasswordBuilder = new StringBuilder();
        public StringBuilder DisplayConfirmationPasswordBuilder { get { return _DisplayConfirmationPasswordBuilder; } }

        private StringBuilder _ConfirmationPasswordBuilder = new StringBuilder();
        public StringBuilder ConfirmationPasswordBuilder { get { return _ConfirmationPasswordBuilder; } }

        public string ConfirmationPassword { get { return ConfirmationPasswordBuilder.ToString().ToLowerInvariant(); } }

        #endregion

        #region Initialization

        protected PasswordWindow()
        {
            InitializeComponent();
            LoadUi();
        }

        public PasswordWindow(string customTitle, string storehouseFileName,
            string currentPasswordToMatch, bool requiresConfirmation)
        {
            // The setters run before InitializeComponent, so a storehouse name or current password
            // that fails validation throws before any UI is built.
            CustomTitle = customTitle;
            StorehouseFileName = storehouseFileName;
            CurrentPasswordToMatch = currentPasswordToMatch;
            RequiresConfirmation = requiresConfirmation;

            InitializeComponent();
            LoadUi();
        }

        #endregion

        #region Events

        private void ViewWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Focuses the current-password box when one must be matched, otherwise the
            // new-password box.
            if (CurrentPasswordToMatch.HasContent()) CurrentPasswordTextBox.Focus();
            else PasswordTextBox.Focus();
        }

        private void PasswordTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // A true result stops the key's default editing; false lets it reach text input or
            // focus and dialog handling.
            e.Handled = HandleKey(sender as TextBox, e.Key);
            // Only keys in the new-password box are passed to AddKeyboardEntropy.
            if (sender == PasswordTextBox) ControlsUtils.AddKeyboardEntropy(e);
        }

        private void PasswordTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // The typed text is routed into the builders and marked handled so the box never
            // receives the real characters.
            InsertText(sender as TextBox, e.TextComposition.Text);
            e.Handled = true;
        }

        private void PasswordTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            InsertText(sender as TextBox, e.DataObject.GetData(typeof(string)) as string);
            e.Handled = true;
            // Cancelling the command keeps the pasted text itself out of the box; only its
            // substitute characters appear via InsertText.
            e.CancelCommand();
        }

        private void OkayButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Validation comes first so SaveUi only runs on accepted input, and DialogResult
                // is set, closing the dialog, only when both succeed.
                ValidateUi(ErrorPresenter);
                SaveUi(ErrorPresenter);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // Critical exceptions are rethrown; anything else is shown to the user and the
                // window stays open.
                if (ex.IsCritical()) throw ex.PreserveStackTrace();
                ControlsUtils.ShowException(ex);
            }
        }

        #endregion

        private char GetDisplayChar(StringBuilder passwordBuilder, char newChar)
        {
            ValidationUtils.ObjectHasContent(passwordBuilder, "passwordBuilder", null, null);
            // The position the new character will take is the builder's current length.
            int i = passwordBuilder.Length;
            if (passwordBuilder == CurrentPasswordBuilder || passwordBuilder == PasswordBuilder)
            {
                // For the current and new password builders nothing is compared, so the character
                // only alternates: lengths 0, 1, 2 give even, odd, even.
                if (i % 2 != 0) return MatchingPasswordsOddDisplayCharacter;
                else return MatchingPasswordsEvenDisplayCharacter;
            }
            else
            {
                // For the confirmation builder the new character is compared with the new password
                // at the same position: with PasswordBuilder "abc" and "ab" already confirmed, 'c'
                // at index 2 gives the even character and 'x' gives the different-password
                // character.
                if (i < PasswordBuilder.Length && newChar == PasswordBuilder[i])
                {
                    if (i % 2 != 0) return MatchingPasswordsOddDisplayCharacter;
                    else return MatchingPasswordsEvenDisplayCharacter;
                }
                else return DifferentPasswordsDisplayCharacter;
            }
        }

        #region General Managers

        private bool HandleKey(TextBox textBox, Key key)
        {
            ValidationUtils.ObjectHasContent(textBox, "textBox", null, null);
            // These keys pass through so Escape, Enter and Tab keep their dialog and focus
            // behaviour.
            if (key == Key.Escape || key == Key.Return || key == Key.Tab) return false;
            // Caret movement and in-place deletion are swallowed because the builders are only
            // ever appended to or trimmed at the end, so the caret must stay there.
            if (key == Key.Insert || key == Key.Delete || key == Key.Home || key == Key.End ||
                key == Key.PageUp || key == Key.PageDown ||
                key == Key.Left || key == Key.Right || key == Key.Up || key == Key.Down) return true;
            // Space is swallowed at key-down, so it can't be typed; pasted text is not filtered
            // this way.
            if (key == Key.Space) return true;

            StringBuilder displayBuilder = null;
            StringBuilder mainBuilder = null;
            string displayBuilderPropertyName = null;

            if (textBox == CurrentPasswordTextBox)
            {
                displayBuilder = DisplayCurrentPasswordBuilder;
                mainBuilder = CurrentPasswordBuilder;
                displayBuilderPropertyName = "DisplayCurrentPasswordBuilder";
            }
            else if (textBox == PasswordTextBox)
            {
                displayBuilder = DisplayPasswordBuilder;
                mainBuilder = PasswordBuilder;
                displayBuilderPropertyName = "DisplayPasswordBuilder";
            }
            else if (textBox == ConfirmationPasswordTextBox)
            {
                displayBuilder = DisplayConfirmationPasswordBuilder;
                mainBuilder = ConfirmationPasswordBuilder;
                displayBuilderPropertyName = "DisplayConfirmationPasswordBuilder";
            }
            else throw ValidationUtils.Unhandled(textBox.GetType().FullName, "textBox", null, null);

            // Backspace removes the last character from both builders together, keeping display
            // and real text the same length, then moves the caret back to the end; on an empty box
            // it does nothing but is still handled.
            if (key == Key.Back)
            {
                if (displayBuilder.Length >= 1)
                {
                    displayBuilder.Length--;
                    mainBuilder.Length--;
                    OnPropertyChanged(displayBuilderPropertyName);
                    textBox.CaretIndex = displayBuilder.Length;
                }
                return true;
            }
            else return false;
        }

        private void InsertText(TextBox textBox, string text)
        {
            ValidationUtils.ObjectHasContent(textBox, "textBox", null, null);
            // Null or empty text, such as a paste with no string data, changes nothing.
            if (text.NoContent()) return;
            int passwordBuilderLimit = 100;

            StringBuilder displayBuilder = null;
            StringBuilder mainBuilder = null;
            string displayBuilderPropertyName = null;

            if (textBox == CurrentPasswordTextBox)
            {
                displayBuilder = DisplayCurrentPasswordBuilder;
                mainBuilder = CurrentPasswordBuilder;
                displayBuilderPropertyName = "DisplayCurrentPasswordBuilder";
            }
            else if (textBox == PasswordTextBox)
            {
                displayBuilder = DisplayPasswordBuilder;
                mainBuilder = PasswordBuilder;
                displayBuilderPropertyName = "DisplayPasswordBuilder";
            }
            else if (textBox == ConfirmationPasswordTextBox)
            {
                displayBuilder = DisplayConfirmationPasswordBuilder;
                mainBuilder = ConfirmationPasswordBuilder;
                displayBuilderPropertyName = "DisplayConfirmationPasswordBuilder";
            }
            else throw ValidationUtils.Unhandled(textBox.GetType().FullName, "textBox", null, null);

            // The limit is checked once before the loop, against the display length, which equals
            // the real length.
            if (displayBuilder.Length >= passwordBuilderLimit) return;
            foreach (char newChar in text)
            {
                // The display character must be chosen before the real character is appended,
                // since GetDisplayChar uses the builder's length as the new character's position.
                char displayChar = GetDisplayChar(mainBuilder, newChar);
                displayBuilder.Append(displayChar);
                mainBuilder.Append(newChar);
            }
            // Raised once after the whole text is added, then the caret is put after the last
            // character.
            OnPropertyChanged(displayBuilderPropertyName);
            textBox.CaretIndex = displayBuilder.Length;
        }

        #endregion

        #region Validations

        protected override void ValidateUi(FrameworkElement errorPresenter)
        {
            base.ValidateUi(errorPresenter);

            // The box's text is checked only when non-empty, matching the rule that the storehouse
            // name is optional.
            if (StorehouseFileNameTextBox.Text.HasContent()) ValidationUtils.Text(StorehouseFileNameTextBox.Text, ControlsConsts.StorehouseFileMinimumNameLength,
                ControlsConsts.StorehouseFileMaximumNameLength, ControlsConsts.StorehouseFileNameValidations, "Storehouse", null, null, true);

            if (CurrentPasswordVisibility == Visibility.Visible)
            {
                ValidationUtils.Password(CurrentPassword, "CurrentPassword", CurrentPasswordTextBox, errorPresenter);
                // The lower-cased entry is compared with CurrentPasswordToMatch exactly as it was
                // passed in.
                if (CurrentPassword != CurrentPasswordToMatch) throw new PresentedValidationException(
                    "The current password doesn't match with the required one.", null, "Current password", CurrentPasswordTextBox, errorPresenter);
            }

            if (PasswordVisibility == Visibility.Visible)
            {
                // The new password is reported under CustomTitleDef as its field name.
                ValidationUtils.Password(Password, CustomTitleDef, PasswordTextBox, errorPresenter);
            }

            if (ConfirmationPasswordVisibility == Visibility.Visible)
            {
                ValidationUtils.Password(ConfirmationPassword, "ConfirmationPassword", ConfirmationPasswordTextBox, errorPresenter);
                // Checked only after the confirmation itself passes the password rules; it
                // compares the lower-cased new and confirmation passwords.
                ValidationUtils.PasswordConfirm(Password, ConfirmationPassword, "ConfirmationPassword",
                    ConfirmationPasswordTextBox, errorPresenter, true);
            }
        }

        #endregion
    }
}
