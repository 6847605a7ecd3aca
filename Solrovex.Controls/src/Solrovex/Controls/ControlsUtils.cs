using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

using Solrovex.Crypto;
using Solrovex.Kernel;

namespace Solrovex.Controls
{
    /// <summary>
    /// Helpers for the WPF windows and controls of the application
    /// </summary>
    public static class ControlsUtils
    {
        #region Dialogs
        /// <summary>
        /// Shows a window modally, owned by the main window when that is visible
        /// </summary>
        /// <returns>true if the window closed accepted (DialogResult true)</returns>
        public static bool ShowDialog(Window window)
        {
            ValidationUtils.ObjectHasContent(window, "window");
            Window mainWindow = GetAppMainWindow();
            if (window.Owner == null && mainWindow != null && mainWindow != window && mainWindow.IsVisible)
                window.Owner = mainWindow;
            return window.ShowDialog() == true;
        }

        /// <summary>
        /// Shows a file dialog modally, owned by the main window when that is visible
        /// </summary>
        /// <returns>true if the user picked a file</returns>
        public static bool ShowDialog(CommonDialog dialog)
        {
            ValidationUtils.ObjectHasContent(dialog, "dialog");
            Window mainWindow = GetAppMainWindow();
            if (mainWindow != null && mainWindow.IsVisible)
                return dialog.ShowDialog(mainWindow) == true;
            return dialog.ShowDialog() == true;
        }

        /// <summary>
        /// Asks for the name of a file to save
        /// </summary>
        /// <param name="defaultExtension">added to a name typed without one, may be null</param>
        /// <param name="initialDirectory">null for the dialog's own choice</param>
        /// <param name="defaultFileName">name proposed, may be null</param>
        /// <param name="fileName">the name picked, null if none</param>
        /// <returns>true if the user picked a name</returns>
        public static bool ShowSaveFileDialog(string title, string defaultExtension, string filter, string initialDirectory,
            string defaultFileName, bool overwritePrompt, out string fileName)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Title = title;
            dialog.AddExtension = defaultExtension.HasContent();
            dialog.DefaultExt = defaultExtension;
            dialog.Filter = filter;
            dialog.InitialDirectory = initialDirectory;
            dialog.FileName = defaultFileName;
            dialog.OverwritePrompt = overwritePrompt;

            fileName = ShowDialog(dialog) ? dialog.FileName : null;
            return fileName != null;
        }

        /// <summary>
        /// Logs the exception if it should be logged, and shows it if it should be shown: on the error
        /// presenter of a PresentedValidationException (focusing its control), otherwise in a message window
        /// </summary>
        public static void ShowException(Exception exception)
        {
            if (exception == null)
                return;
            if (ExceptionUtils.ShouldLog(exception))
                LogManager.Add(exception);
            if (!ExceptionUtils.ShouldShow(exception))
                return;

            string message = ExceptionUtils.GetPresenterMessage(null, exception, false);
            PresentedValidationException presented = ExceptionUtils.FindException<PresentedValidationException>(exception);
            if (presented != null && SetPresenterText(presented.ErrorPresenter, message))
            {
                UIElement errorControl = presented.ErrorControl as UIElement;
                if (errorControl != null)
                    errorControl.Focus();
                return;
            }
            MessageWindow.ShowDialog(message, MessageWindowModes.Error);
        }

        /// <summary>
        /// Puts the text on a label or text block; false for any other presenter
        /// </summary>
        private static bool SetPresenterText(object errorPresenter, string text)
        {
            if (errorPresenter is ContentControl)
                ((ContentControl)errorPresenter).Content = text;
            else if (errorPresenter is TextBlock)
                ((TextBlock)errorPresenter).Text = text;
            else
                return false;
            return true;
        }
        #endregion Dialogs

        #region Application and windows
        /// <summary>
        /// Gets the dispatcher of the application, null when no WPF application runs
        /// </summary>
        public static Dispatcher GetAppDispatcher()
        {
            Application application = Application.Current;
            return application == null ? null : application.Dispatcher;
        }

        /// <summary>
        /// Gets the main window of the application, or null
        /// </summary>
        public static Window GetAppMainWindow()
        {
            Application application = Application.Current;
            return application == null ? null : application.MainWindow;
        }

        /// <summary>
        /// Gets the visibility of the main window; Hidden without one. A hidden main window has no
        /// taskbar button and is reached through the tray icon.
        /// </summary>
        public static ApplicationVisibilities GetApplicationVisibility()
        {
            Window window = GetAppMainWindow();
            if (window == null || !window.IsVisible)
                return ApplicationVisibilities.Hidden;
            if (window.WindowState == WindowState.Minimized)
                return ApplicationVisibilities.Minimized;
            return ApplicationVisibilities.Normal;
        }

        /// <summary>
        /// Shows, minimizes or hides the main window
        /// </summary>
        public static void SetApplicationVisibility(ApplicationVisibilities visibility)
        {
            Window window = GetAppMainWindow();
            if (window != null)
                SetWindowVisibility(window, visibility);
        }

        /// <summary>
        /// Shows and activates (Normal), minimizes or hides a window; a maximized window stays maximized
        /// when shown
        /// </summary>
        public static void SetWindowVisibility(Window window, ApplicationVisibilities visibility)
        {
            ValidationUtils.ObjectHasContent(window, "window");
            switch (visibility)
            {
                case ApplicationVisibilities.Normal:
                    window.Show();
                    if (window.WindowState == WindowState.Minimized)
                        window.WindowState = WindowState.Normal;
                    window.Activate();
                    break;

                case ApplicationVisibilities.Minimized:
                    window.Show();
                    window.WindowState = WindowState.Minimized;
                    break;

                case ApplicationVisibilities.Hidden:
                    window.Hide();
                    break;

                default:
                    throw ValidationUtils.Unhandled(visibility, "visibility");
            }
        }

        /// <summary>
        /// Makes the main window the owner of the window, if the main window has been shown
        /// </summary>
        public static void SetWindowOwnerToMainWindow(Window window)
        {
            ValidationUtils.ObjectHasContent(window, "window");
            Window mainWindow = GetAppMainWindow();
            if (mainWindow != null && mainWindow != window && mainWindow.IsLoaded)
                window.Owner = mainWindow;
        }

        /// <summary>
        /// Closes the main window, which goes through its closing handling, and so the application
        /// </summary>
        public static void CloseApplication()
        {
            Window window = GetAppMainWindow();
            if (window != null)
                window.Close();
        }

        /// <summary>
        /// Places the window at the top right corner of its owner, or of the screen's work area when it
        /// has no owner in normal state
        /// </summary>
        public static void RepositionTopRightToOwner(Window window)
        {
            ValidationUtils.ObjectHasContent(window, "window");
            Window owner = window.Owner;
            // Left and Top of a maximized or minimized window give its restored place, not where it is.
            Rect area = owner != null && owner.WindowState == WindowState.Normal
                ? new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight)
                : SystemParameters.WorkArea;
            window.Left = area.Right - window.ActualWidth;
            window.Top = area.Top;
        }

        /// <summary>
        /// Places the window at the bottom right corner of the screen's work area, the given margins away
        /// </summary>
        public static void RepositionBottomRightToScreen(Window window, double marginRight, double marginBottom)
        {
            ValidationUtils.ObjectHasContent(window, "window");
            Rect area = SystemParameters.WorkArea;
            window.Left = area.Right - window.ActualWidth - marginRight;
            window.Top = area.Bottom - window.ActualHeight - marginBottom;
        }

        /// <summary>
        /// Centres the window on the screen's work area, moved by the given offsets; a null window is
        /// ignored
        /// </summary>
        public static void CenterWindowOnScreen(Window window, int offsetX, int offsetY)
        {
            if (window == null)
                return;
            Rect area = SystemParameters.WorkArea;
            window.Left = area.Left + (area.Width - window.ActualWidth) / 2 + offsetX;
            window.Top = area.Top + (area.Height - window.ActualHeight) / 2 + offsetY;
        }
        #endregion Application and windows

        #region Focus, caret and text
        /// <summary>
        /// Focuses the text box, optionally with the caret and the view at the end of its text
        /// </summary>
        public static void FocusTextBox(TextBox textBox, bool moveCaretToEnd)
        {
            ValidationUtils.ObjectHasContent(textBox, "textBox");
            textBox.Focus();
            if (moveCaretToEnd)
            {
                textBox.CaretIndex = textBox.Text.Length;
                textBox.ScrollToEnd();
            }
        }

        /// <summary>
        /// Appends the text, null is ignored, and moves the caret and the view to the end
        /// </summary>
        public static void AppendText(TextBox textBox, string text)
        {
            ValidationUtils.ObjectHasContent(textBox, "textBox");
            if (text.NoContent())
                return;
            textBox.AppendText(text);
            textBox.CaretIndex = textBox.Text.Length;
            textBox.ScrollToEnd();
        }

        /// <summary>
        /// Puts the text at the caret in place of the selection, and the caret after it
        /// </summary>
        public static void InsertText(this TextBox textBox, string text)
        {
            ValidationUtils.ObjectHasContent(textBox, "textBox");
            if (text.NoContent())
                return;
            int caretIndex = textBox.SelectionStart + text.Length;
            textBox.SelectedText = text;
            textBox.CaretIndex = caretIndex;
        }

        /// <summary>
        /// Puts the caret of the text box where the mouse was clicked; a null text box is ignored
        /// </summary>
        public static void SetCaretAtClick(TextBox textBox, MouseButtonEventArgs e)
        {
            if (textBox == null)
                return;
            int caretIndex = textBox.GetCharacterIndexFromPoint(e.GetPosition(textBox), true);
            if (caretIndex >= 0)
                textBox.CaretIndex = caretIndex;
        }

        /// <summary>
        /// Cancels a paste that would make the text longer than the text box's MaxLength (0 is no limit),
        /// rather than letting the text box cut it
        /// </summary>
        public static void BlockPasteIfTooLong(TextBox textBox, DataObjectPastingEventArgs e)
        {
            ValidationUtils.ObjectHasContent(textBox, "textBox");
            string pastedText = e.DataObject.GetData(typeof(string)) as string;
            if (textBox.MaxLength > 0 && pastedText != null &&
                textBox.Text.Length - textBox.SelectionLength + pastedText.Length > textBox.MaxLength)
                e.CancelCommand();
        }

        /// <summary>
        /// Gets the letter or digit of a key, which is the system key while Alt is down, e.g. 'A' for
        /// Key.A; '\0' for other keys
        /// </summary>
        public static char ConvertKeyToAlpha(Key key, Key systemKey)
        {
            if (key == Key.System)
                key = systemKey;
            if (key >= Key.A && key <= Key.Z)
                return (char)('A' + (key - Key.A));
            if (key >= Key.D0 && key <= Key.D9)
                return (char)('0' + (key - Key.D0));
            return '\0';
        }

        /// <summary>
        /// Raises the key as a KeyDown event on the nearest parent of type T of the text box, which would
        /// otherwise not see keys the text box handles itself; the key is handled if the parent handled it
        /// </summary>
        public static void PassKeyDownEventToParent<T>(TextBox textBox, KeyEventArgs e) where T : UIElement
        {
            T parent = FindVisualParent<T>(textBox);
            if (parent == null)
                return;
            KeyEventArgs parentArgs = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, e.Key);
            parentArgs.RoutedEvent = UIElement.KeyDownEvent;
            parent.RaiseEvent(parentArgs);
            e.Handled = parentArgs.Handled;
        }
        #endregion Focus, caret and text

        #region List boxes
        /// <summary>
        /// Gets the scroll viewer of the list box, null before its template is applied
        /// </summary>
        private static ScrollViewer GetScrollViewer(ListBox listBox)
        {
            return FindVisualChild<ScrollViewer>(listBox);
        }

        public static void ScrollListBoxBottomIntoView(ListBox listBox)
        {
            ValidationUtils.ObjectHasContent(listBox, "listBox");
            if (listBox.Items.Count > 0)
                listBox.ScrollIntoView(listBox.Items[listBox.Items.Count - 1]);
        }

        public static void ScrollListBoxTopIntoView(ListBox listBox)
        {
            ValidationUtils.ObjectHasContent(listBox, "listBox");
            if (listBox.Items.Count > 0)
                listBox.ScrollIntoView(listBox.Items[0]);
        }

        /// <summary>
        /// Tells if the list box is scrolled to within one scroll unit (an item, or a pixel) of its bottom,
        /// true if it cannot scroll
        /// </summary>
        public static bool IsListBoxScrolledNearBottom(ListBox listBox)
        {
            ValidationUtils.ObjectHasContent(listBox, "listBox");
            ScrollViewer scrollViewer = GetScrollViewer(listBox);
            return scrollViewer == null || scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight - 1;
        }

        /// <summary>
        /// Finds the items shown in the list box
        /// </summary>
        /// <param name="firstVisibleItemIndex">index of the first item shown, -1 if none</param>
        /// <param name="lastVisibleItemIndex">index of the last item shown, -1 if none</param>
        /// <returns>count of items from the first to the last shown</returns>
        public static int GetVisibleItems(ListBox listBox, out int firstVisibleItemIndex, out int lastVisibleItemIndex)
        {
            ValidationUtils.ObjectHasContent(listBox, "listBox");
            firstVisibleItemIndex = -1;
            lastVisibleItemIndex = -1;
            for (int i = 0; i < listBox.Items.Count; i++)
            {
                // Only realized containers can be shown, and a virtualizing list box realizes few.
                ListBoxItem item = listBox.ItemContainerGenerator.ContainerFromIndex(i) as ListBoxItem;
                if (item == null || !item.IsVisible || !listBox.IsAncestorOf(item))
                    continue;
                Rect bounds = item.TransformToAncestor(listBox).TransformBounds(new Rect(0, 0, item.ActualWidth, item.ActualHeight));
                if (bounds.Bottom > 0 && bounds.Top < listBox.ActualHeight)
                {
                    if (firstVisibleItemIndex < 0)
                        firstVisibleItemIndex = i;
                    lastVisibleItemIndex = i;
                }
            }
            return firstVisibleItemIndex < 0 ? 0 : lastVisibleItemIndex - firstVisibleItemIndex + 1;
        }

        /// <summary>
        /// Finds the first child of type T in the container of the item, null if the item has no realized
        /// container
        /// </summary>
        public static T GetListBoxItemChild<T>(ListBox listBox, object item) where T : DependencyObject
        {
            ValidationUtils.ObjectHasContent(listBox, "listBox");
            if (item == null)
                return null;
            ListBoxItem listBoxItem = listBox.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
            return listBoxItem == null ? null : FindVisualChild<T>(listBoxItem);
        }

        /// <summary>
        /// Focuses the item's container, scrolling it into view, without changing the selection; a null
        /// item means the selected one. Without either, or without a container, the list box gets the focus.
        /// </summary>
        public static void FocusListBoxItem(ListBox listBox, object item)
        {
            ValidationUtils.ObjectHasContent(listBox, "listBox");
            if (item == null)
                item = listBox.SelectedItem;
            ListBoxItem listBoxItem = null;
            if (item != null)
            {
                listBox.ScrollIntoView(item);
                // The container of an item scrolled into view is created by the next layout pass.
                listBox.UpdateLayout();
                listBoxItem = listBox.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
            }
            if (listBoxItem != null)
                listBoxItem.Focus();
            else
                listBox.Focus();
        }

        /// <summary>
        /// Selects and focuses the list box item that contains the element, if any
        /// </summary>
        public static void FocusParentListBoxItem(ListBox listBox, DependencyObject element)
        {
            ValidationUtils.ObjectHasContent(listBox, "listBox");
            ListBoxItem listBoxItem = FindVisualParent<ListBoxItem>(element);
            if (listBoxItem == null)
                return;
            object item = listBox.ItemContainerGenerator.ItemFromContainer(listBoxItem);
            if (item == DependencyProperty.UnsetValue)
                return;
            listBox.SelectedItem = item;
            listBoxItem.Focus();
        }

        /// <summary>
        /// Runs the action on the model and scrolls the list box back to where it was
        /// </summary>
        public static void ExecuteAndMaintainListBoxScroll<T>(Action<T> action, T model, ListBox listBox)
        {
            ExecuteAndMaintainListBoxScrollIfActionSuccessful<T>((T m) => { action(m); return true; }, model, listBox);
        }

        /// <summary>
        /// Runs the action on the model and, if it returns true, scrolls the list box back to where it was
        /// </summary>
        /// <returns>the action's result</returns>
        public static bool ExecuteAndMaintainListBoxScrollIfActionSuccessful<T>(Func<T, bool> action, T model, ListBox listBox)
        {
            ValidationUtils.ObjectHasContent(action, "action");
            ValidationUtils.ObjectHasContent(listBox, "listBox");
            ScrollViewer scrollViewer = GetScrollViewer(listBox);
            double verticalOffset = scrollViewer == null ? 0 : scrollViewer.VerticalOffset;

            bool success = action(model);

            if (success && scrollViewer != null)
            {
                // The items changed by the action are laid out first, or the offset is clamped to the old extent.
                listBox.UpdateLayout();
                scrollViewer.ScrollToVerticalOffset(verticalOffset);
            }
            return success;
        }
        #endregion List boxes

        #region Visual tree
        /// <summary>
        /// Finds the element, or its nearest parent, of type T; null if none or the element is null
        /// </summary>
        public static T FindVisualParent<T>(DependencyObject element) where T : DependencyObject
        {
            while (element != null && !(element is T))
            {
                // Content elements, e.g. a Run clicked in a text block, are not visuals.
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }
            return (T)element;
        }

        /// <summary>
        /// Finds the first visual child, depth first, of type T; null if none
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject element) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(element, i);
                T found = child as T ?? FindVisualChild<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Gets the element and all its logical descendants, e.g. a window's controls, including hidden ones
        /// </summary>
        private static List<DependencyObject> GetLogicalTree(DependencyObject element)
        {
            List<DependencyObject> elements = new List<DependencyObject>();
            elements.Add(element);
            for (int i = 0; i < elements.Count; i++)
            {
                foreach (object child in LogicalTreeHelper.GetChildren(elements[i]))
                {
                    if (child is DependencyObject)
                        elements.Add((DependencyObject)child);
                }
            }
            return elements;
        }

        /// <summary>
        /// Gets the binding expressions set on the element's properties
        /// </summary>
        private static List<BindingExpressionBase> GetBindingExpressions(DependencyObject element)
        {
            List<BindingExpressionBase> expressions = new List<BindingExpressionBase>();
            LocalValueEnumerator localValues = element.GetLocalValueEnumerator();
            while (localValues.MoveNext())
            {
                BindingExpressionBase expression = BindingOperations.GetBindingExpressionBase(element, localValues.Current.Property);
                if (expression != null)
                    expressions.Add(expression);
            }
            return expressions;
        }
        #endregion Visual tree

        #region Bindings and validation
        /// <summary>
        /// Clears the validation errors of the bindings in the element's logical tree, and the error
        /// presenter's text
        /// </summary>
        public static void ClearErrorPresenter(FrameworkElement element, FrameworkElement errorPresenter)
        {
            ValidationUtils.ObjectHasContent(element, "element");
            foreach (DependencyObject child in GetLogicalTree(element))
            {
                foreach (BindingExpressionBase expression in GetBindingExpressions(child))
                    Validation.ClearInvalid(expression);
            }
            SetPresenterText(errorPresenter, null);
        }

        /// <summary>
        /// Writes the values of the bindings in the element's logical tree to their sources, e.g. those
        /// with an explicit update trigger
        /// </summary>
        /// <exception cref="PresentedValidationException">on the first binding whose value fails
        /// validation, with its control and the error presenter (ValidationException without a presenter)</exception>
        public static void UpdateBindingSources(FrameworkElement element, FrameworkElement errorPresenter)
        {
            ValidationUtils.ObjectHasContent(element, "element");
            foreach (DependencyObject child in GetLogicalTree(element))
            {
                foreach (BindingExpressionBase expression in GetBindingExpressions(child))
                {
                    expression.UpdateSource();
                    if (expression.HasError)
                    {
                        string message = Convert.ToString(expression.ValidationError.ErrorContent);
                        string errorContext = child is FrameworkElement ? ((FrameworkElement)child).Name : null;
                        if (errorPresenter == null)
                            throw new ValidationException(message, expression.ValidationError.Exception, errorContext);
                        throw new PresentedValidationException(message, expression.ValidationError.Exception, errorContext, child, errorPresenter);
                    }
                }
            }
        }

        /// <summary>
        /// Reads again from their sources the bindings in the element's logical tree, e.g. of a tooltip
        /// about to open; a null element is ignored
        /// </summary>
        public static void UpdateBindingTargets(this FrameworkElement element)
        {
            if (element == null)
                return;
            foreach (DependencyObject child in GetLogicalTree(element))
            {
                foreach (BindingExpressionBase expression in GetBindingExpressions(child))
                    expression.UpdateTarget();
            }
        }

        /// <summary>
        /// Makes the element's text boxes read-only and disables its check boxes, radio buttons and combo
        /// boxes, so that a window only shows its values
        /// </summary>
        public static void MakeReadOnly(FrameworkElement element)
        {
            ValidationUtils.ObjectHasContent(element, "element");
            foreach (DependencyObject child in GetLogicalTree(element))
            {
                if (child is TextBoxBase)
                    ((TextBoxBase)child).IsReadOnly = true;
                else if (child is ToggleButton || child is ComboBox)
                    ((UIElement)child).IsEnabled = false;
            }
        }
        #endregion Bindings and validation

        #region Entropy
        /// <summary>
        /// Feeds the pointer's position, buttons and time to the entropy pool
        /// </summary>
        public static void AddMouseEntropy(MouseEventArgs e)
        {
            Point position = e.GetPosition(null);
            MouseButtonEventArgs buttonArgs = e as MouseButtonEventArgs;
            AddInputEntropy(position.X, position.Y, e.Timestamp,
                buttonArgs == null ? -1 : (int)buttonArgs.ChangedButton);
        }

        /// <summary>
        /// Feeds the key and the time to the entropy pool
        /// </summary>
        public static void AddKeyboardEntropy(KeyEventArgs e)
        {
            AddInputEntropy(0, 0, e.Timestamp, (int)e.Key);
        }

        /// <summary>
        /// The high resolution clock changes between any two events, so every event adds some entropy.
        /// </summary>
        private static void AddInputEntropy(double x, double y, int timestamp, int code)
        {
            byte[] buffer = new byte[28];
            BitConverter.GetBytes(x).CopyTo(buffer, 0);
            BitConverter.GetBytes(y).CopyTo(buffer, 8);
            BitConverter.GetBytes(timestamp ^ code).CopyTo(buffer, 16);
            BitConverter.GetBytes(Stopwatch.GetTimestamp()).CopyTo(buffer, 20);
            EntropyPool.Add(buffer);
        }
        #endregion Entropy

        /// <summary>
        /// Gets the colour of a name, e.g. "White", or of a hexadecimal text, e.g. "#FFFFFFFF"
        /// </summary>
        public static Color GetColorFromText(string text)
        {
            ValidationUtils.TextHasContent(text, "text");
            return (Color)ColorConverter.ConvertFromString(text);
        }
    }
}
