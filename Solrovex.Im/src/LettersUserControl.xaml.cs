/*
 * Hosts the letters view: a paged, flag-filtered list of letters and a draft text box for writing
 * and queueing a new letter. Handlers route mouse, keyboard, menu and drag input to
 * ApplicationModel.StorehouseModel.LettersModel, and calls that change the list are wrapped in
 * ControlsUtils helpers that are handed LettersListBox. Context menus are refilled into
 * CompositeCollection properties each time they open, and their click handlers read back each
 * item's Header or Tag. A half-second DispatcherTimer created on Loaded asks the model to load
 * details for the visible letters while there is no recent user input. Newly added letters are
 * scrolled into view only when the list sat near its bottom.
 */
using System;
using System.Windows.Controls;
using Solrovex.Kernel;
using Solrovex.ImBackend;
using Solrovex.StarkDocuments;
using System.Collections.Specialized;
using System.Windows.Input;
using Solrovex.Controls;
using System.Windows;
using System.Windows.Threading;
using Solrovex.Crypto;
using System.Windows.Data;
using Solrovex.PeerDocuments;
using Solrovex.ActionProcessor;
using Solrovex.ApplicationBackend;

namespace Solrovex.Im
{
    [FunctionViewRegistration("500")]
    public partial class LettersUserControl : AppViewUserControl
    {
        /// <summary>
        /// Prefixed to a single letter to form the gesture text on flag menu items, matching the
        /// Shift+letter shortcuts in LettersListBox_PreviewKeyDown; "A" becomes "Shift + A".
        /// </summary>
        const string UpdateFlagShortcutKeyPrefix = "Shift + ";
        /// <summary>
        /// Keys for FindResource lookups of the context menus; each result is cast with as and used
        /// at once, so a menu must exist under its key.
        /// </summary>
        const string LetterMenuResourceKey = "LetterMenu";
        const string LettersListMenuResourceKey = "LettersListMenu";
        const string UpdateLetterFlagMenuResourceKey = "UpdateLetterFlagMenu";
        /// <summary>
        /// Character count of the lowercase random text that DraftInsertRandomText puts into the
        /// draft.
        /// </summary>
        const int InsertRandomTextSize = 15;
        /// <summary>
        /// Seconds between ticks of the timer that loads details for visible letters.
        /// </summary>
        const double LoadTimeConsumingInformationOfVisibleLettersTimerTimespan = 0.5;

        /// <summary>
        /// Near-bottom state recorded at the last scroll event; ScrollNewestLetterIntoView also
        /// accepts this value, so the position from before an added letter still counts.
        /// </summary>
        bool IsLettersScrolledNearBottom;
        /// <summary>
        /// True until the first Loaded that finds the letters model, so only that load jumps to the
        /// newest letter; later loads keep the scroll position.
        /// </summary>
        bool ScrollListBoxBottomIntoViewOnLoad = true;
        /// <summary>
        /// Stamped when the letter or list menu opens and passed to UpdateLettersFlag, tying a bulk
        /// flag change to the moment that menu was opened.
        /// </summary>
        DateTime ListOutOfSightTime;
        /// <summary>
        /// Replaced on every Loaded; the previous instance is stopped first so two timers never
        /// tick together.
        /// </summary>
        DispatcherTimer LoadTimeConsumingInformationOfVisibleLettersTimer;

        /// <summary>
        /// Backing stores for the menu collections exposed below; each is cleared and refilled when
        /// its menu is built, never replaced, so anything bound to a property keeps the same
        /// instance.
        /// </summary>
        CompositeCollection _UpdateLetterPredefinedFlagMenuItems = new CompositeCollection();
        CompositeCollection _ShowLettersWithFlagMenuItems = new CompositeCollection();
        CompositeCollection _UpdateLetterFlagMenuItems = new CompositeCollection();
        CompositeCollection _UpdateLettersFlagMenuItems = new CompositeCollection();
        CompositeCollection _LetterShortCommandsMenuItems = new CompositeCollection();
        CompositeCollection _MessageShortCommandsMenuItems = new CompositeCollection();

        protected LettersUserControl()
            : base()
        {
            // InitializeComponent builds the XAML-declared elements, and both constructors run it
            // before LoadUi.
            InitializeComponent();
            LoadUi();
        }

        public LettersUserControl(ApplicationModel applicationModel)
            : base(applicationModel)
        {
            InitializeComponent();
            LoadUi();
        }

        public static string Title { get { return "Letters"; } }
        public static string Tooltip { get { return "A letter contains text that you type and send to a contact of yours, or that a contact sends to you"; } }

        public CompositeCollection UpdateLetterPredefinedFlagMenuItems { get { return _UpdateLetterPredefinedFlagMenuItems; } }
        public CompositeCollection ShowLettersWithFlagMenuItems { get { return _ShowLettersWithFlagMenuItems; } }
        public CompositeCollection UpdateLetterFlagMenuItems { get { return _UpdateLetterFlagMenuItems; } }
        public CompositeCollection UpdateLettersFlagMenuItems { get { return _UpdateLettersFlagMenuItems; } }
        public CompositeCollection LetterShortCommandsMenuItems { get { return _LetterShortCommandsMenuItems; } }
        public CompositeCollection MessageShortCommandsMenuItems { get { return _MessageShortCommandsMenuItems; } }

        /// <summary>
        /// Pairs a short command with the text box it should read from, so one click handler serves
        /// both the letter summary menu and the draft message menu.
        /// </summary>
        private class ShortCommandMenuContext
        {
            public ShortCommand ShortCommand;
            public TextBox TextBox;

            public ShortCommandMenuContext(ShortCommand shortCommand, TextBox textBox)
            {
                ShortCommand = shortCommand;
                TextBox = textBox;
            }
        }

        #region Letters UI events

        /// <summary>
        /// Returns at once while the storehouse or letters model is missing, which leaves the
        /// one-time bottom scroll pending for a later load.
        /// </summary>
        void AppViewUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (ApplicationModel.StorehouseModel == null || ApplicationModel.StorehouseModel.LettersModel == null) { return; }

            ApplicationModel.StorehouseModel.LettersModel.LoadLettersFirstTime();

            if (ScrollListBoxBottomIntoViewOnLoad)
            {
                ControlsUtils.ScrollListBoxBottomIntoView(LettersListBox);
            }
            ScrollListBoxBottomIntoViewOnLoad = false;

            // Loads details for the letters visible right after the scroll instead of waiting for
            // the first tick; the collection handler is then removed before being added, so
            // repeated Loaded events leave exactly one subscription.
            LoadTimeConsumingInformationOfLetters();

            ((INotifyCollectionChanged)LettersListBox.Items).CollectionChanged -= LettersListBox_CollectionChanged;
            ((INotifyCollectionChanged)LettersListBox.Items).CollectionChanged += LettersListBox_CollectionChanged;

            ControlsUtils.FocusTextBox(DraftMessageTextBox, true);

            // Stopping the old timer before replacing it keeps a timer from an earlier load from
            // ticking beside the new one; setting IsEnabled starts the new timer.
            if (LoadTimeConsumingInformationOfVisibleLettersTimer != null) { LoadTimeConsumingInformationOfVisibleLettersTimer.Stop(); }
            LoadTimeConsumingInformationOfVisibleLettersTimer = new DispatcherTimer();
            LoadTimeConsumingInformationOfVisibleLettersTimer.Interval = TimeSpan.FromSeconds(LoadTimeConsumingInformationOfVisibleLettersTimerTimespan);
            LoadTimeConsumingInformationOfVisibleLettersTimer.Tick += LoadTimeConsumingInformationOfVisibleLettersTimer_Tick;
            LoadTimeConsumingInformationOfVisibleLettersTimer.IsEnabled = true;
        }

        /// <summary>
        /// Skips a tick while the user is giving input, so the load does not compete with typing or
        /// scrolling; the next chance comes half a second later.
        /// </summary>
        void LoadTimeConsumingInformationOfVisibleLettersTimer_Tick(object sender, EventArgs e)
        {
            if (MayLoadTimeConsumingInformationOfVisibleLetters())
            {
                LoadTimeConsumingInformationOfLetters();
            }
        }

        /// <summary>
        /// Refreshes the tooltip's binding targets just before it shows, so it displays current
        /// values.
        /// </summary>
        void Tooltip_Opening(object sender, ToolTipEventArgs e)
        {
            ControlsUtils.UpdateBindingTargets(((FrameworkElement)sender).ToolTip as FrameworkElement);
        }

        void DeleteLetterButton_Click(object sender, RoutedEventArgs e)
        {
            DeleteLetter();
        }

        void DeleteLettersButton_Click(object sender, RoutedEventArgs e)
        {
            DeleteLetters();
        }

        /// <summary>
        /// Guards against the event arriving before LettersListBox is set; in every case focus
        /// returns to the draft.
        /// </summary>
        void FlagFiltersListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LettersListBox != null)
            {
                ControlsUtils.ScrollListBoxBottomIntoView(LettersListBox);
            }
            ControlsUtils.FocusTextBox(DraftMessageTextBox, true);
        }

        /// <summary>
        /// Oldest and newest pages jump to the far end of the list, while older and newer pages
        /// land next to the page just left: older scrolls to the bottom and newer to the top.
        /// </summary>
        void ShowOldestPageButton_Click(object sender, RoutedEventArgs e)
        {
            ApplicationModel.StorehouseModel.LettersModel.ShowOldestPage();
            ControlsUtils.ScrollListBoxTopIntoView(LettersListBox);
        }

        void ShowOlderPageButton_Click(object sender, RoutedEventArgs e)
        {
            ApplicationModel.StorehouseModel.LettersModel.ShowOlderPage();
            ControlsUtils.ScrollListBoxBottomIntoView(LettersListBox);
        }

        void ShowNewerPageButton_Click(object sender, RoutedEventArgs e)
        {
            ApplicationModel.StorehouseModel.LettersModel.ShowNewerPage();
            ControlsUtils.ScrollListBoxTopIntoView(LettersListBox);
        }

        void ShowNewestPageButton_Click(object sender, RoutedEventArgs e)
        {
            ApplicationModel.StorehouseModel.LettersModel.ShowNewestPage();
            ControlsUtils.ScrollListBoxBottomIntoView(LettersListBox);
        }

        /// <summary>
        /// Left single click places the caret with no modifier or opens the URL under the pointer
        /// with Control; left double click opens a clicked image attachment or else the letter in a
        /// window; right opens a menu; middle replies. Other modifiers on a single left click only
        /// focus the item.
        /// </summary>
        void LettersListBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject clickTarget = e.OriginalSource as DependencyObject;

            // Mouse down in the scroll bar should not result in anything else.
            if (ControlsUtils.FindVisualParent<System.Windows.Controls.Primitives.ScrollBar>(clickTarget) != null)
            {
                return;
            }

            ControlsUtils.FocusParentListBoxItem(LettersListBox, clickTarget);

            if (e.ChangedButton == MouseButton.Left)
            {
                if (e.ClickCount == 1)
                {
                    if (Keyboard.Modifiers == ModifierKeys.None)
                    {
                        ControlsUtils.SetCaretAtClick(sender as TextBox, e);
                        return;
                    }
                    else if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        // The point is taken relative to the current letter's summary text box, so
                        // the character index found from it refers to that box's text.
                        VisitLetterUrl(e.GetPosition(GetCurrentLetterMessageSummaryTextBox()));
                        return;
                    }
                }
                else if (e.ClickCount == 2)
                {
                    // A double click on an attached image opens that file and stops there;
                    // anywhere else it opens the letter in a window.
                    if (!ViewClickedAttachedImageFile(clickTarget as AnimatedImage))
                    {
                        ApplicationModel.StorehouseModel.LettersModel.ViewLetterInWindow();
                        return;
                    }
                }
            }
            else if (e.ChangedButton == MouseButton.Right)
            {
                // The menu code stamps ListOutOfSightTime before choosing between the letter menu
                // and the list menu.
                ShowCurrentLetterMenu();
            }
            else if (e.ChangedButton == MouseButton.Middle)
            {
                Reply();
            }
        }

        /// <summary>
        /// Each recognised combination is marked handled so the list box does not also act on it.
        /// Modifiers are compared exactly, so Ctrl+Shift+C reaches only the secondary processing
        /// state copy and never the plain Ctrl+C summary copy.
        /// </summary>
        void LettersListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            ModifierKeys modifiers = Keyboard.Modifiers;

            if (modifiers == ModifierKeys.None)
            {
                if (e.Key == Key.F2 || e.Key == Key.Return)
                {
                    ApplicationModel.StorehouseModel.LettersModel.ViewLetterInWindow();
                    e.Handled = true;
                    return;
                }
                else if (e.Key == Key.Delete)
                {
                    DeleteLetter();
                    e.Handled = true;
                    return;
                }
            }
            if (modifiers == ModifierKeys.Control)
            {
                if (e.Key == Key.C)
                {
                    ClipLetterMessageSummary();
                    e.Handled = true;
                    return;
                }
                else if (e.Key == Key.R)
                {
                    Reply();
                    e.Handled = true;
                    return;
                }
            }
            if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.C)
            {
                ClipLetterSecondaryProcessingStateMessage();
                e.Handled = true;
                return;
            }
            // Shift with A, F, M, O or T sets the focused letter's flag; CreateFlagFilterMenuItems
            // shows these same letters as gesture text.
            if (modifiers == ModifierKeys.Shift)
            {
                if (e.Key == Key.A)
                {
                    UpdateLetterFlag(PostFlags.Archive);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.F)
                {
                    UpdateLetterFlag(PostFlags.Favorite);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.M)
                {
                    UpdateLetterFlag(PostFlags.Main);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.O)
                {
                    UpdateLetterFlag(PostFlags.Ongoing);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.T)
                {
                    UpdateLetterFlag(PostFlags.Trash);
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Only additions count; removals and resets leave the scroll position alone.
        /// </summary>
        void LettersListBox_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                ScrollNewestLetterIntoView();
            }
        }

        void LettersListBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Recomputed on every scroll change so the value is current when the next letter is
            // added.
            IsLettersScrolledNearBottom = ControlsUtils.IsListBoxScrolledNearBottom(LettersListBox);
        }

        /// <summary>
        /// A left click on a letter's flag label opens the predefined-flag menu at the pointer for
        /// that letter; marking the event handled stops it from bubbling further.
        /// </summary>
        void UpdateLetterFlagLabel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            TextBlock label = sender as TextBlock;
            if (label == null || e.ChangedButton != MouseButton.Left) { return; }

            ControlsUtils.FocusParentListBoxItem(LettersListBox, label);

            // Predefined flags only and no gesture text; the item equal to the active flag filter
            // is disabled.
            CreateFlagFilterMenuItems(UpdateLetterPredefinedFlagMenuItems, UpdateLetterFlagMenuItem_Click, false, false);
            ContextMenu contextMenu = FindResource(UpdateLetterFlagMenuResourceKey) as ContextMenu;
            contextMenu.PlacementTarget = label;
            contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            contextMenu.IsOpen = true;

            e.Handled = true;
        }

        /// <summary>
        /// Forwards keys from a letter's summary text box to its parent ListBox, so the list
        /// shortcuts still apply while the caret sits in a letter.
        /// </summary>
        void LettersListBox_MessageSummary_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            ControlsUtils.PassKeyDownEventToParent<ListBox>(sender as TextBox, e);
        }

        void ReplyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Reply();
        }

        void ExploreAttachedFilesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ApplicationModel.StorehouseModel.LettersModel.ExploreAttachedFiles();
        }

        void PlayAttachedMediaFilesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ApplicationModel.StorehouseModel.LettersModel.PlayAttachedMediaFiles();
        }

        void ViewLetterInWindowMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ApplicationModel.StorehouseModel.LettersModel.ViewLetterInWindow();
        }

        /// <summary>
        /// The header is the flag string set by CreateFlagFilterMenuItems, which is why the cast to
        /// string holds for these items.
        /// </summary>
        void ShowLettersWithFlagMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ShowLettersWithFlag((string)((MenuItem)sender).Header);
        }

        void UpdateLetterFlagMenuItem_Click(object sender, RoutedEventArgs e)
        {
            UpdateLetterFlag((string)((MenuItem)sender).Header);
        }

        void UpdateLettersFlagMenuItem_Click(object sender, RoutedEventArgs e)
        {
            UpdateLettersFlag((string)((MenuItem)sender).Header);
        }

        void VisitLetterUrlMenuItem_Click(object sender, RoutedEventArgs e)
        {
            VisitLetterUrl();
        }

        void ClipAllLettersMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ApplicationModel.StorehouseModel.LettersModel.ClipAllLetters();
        }

        /// <summary>
        /// Both export handlers call the same model method and differ only in the boolean: false
        /// here, true in the next handler.
        /// </summary>
        void ExportLetterMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ApplicationModel.StorehouseModel.LettersModel.ExportLetter(false);
        }

        void ExportObfuscatedLetterMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ApplicationModel.StorehouseModel.LettersModel.ExportLetter(true);
        }

        void ImportLettersMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ApplicationModel.StorehouseModel.LettersModel.ImportLetters();
        }

        void ClipLetterMessageSummaryMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ClipLetterMessageSummary();
        }

        void ClipLetterSecondaryProcessingStateMessageMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ClipLetterSecondaryProcessingStateMessage();
        }

        void DeleteLetterMenuItem_Click(object sender, RoutedEventArgs e)
        {
            DeleteLetter();
        }

        void DeleteLettersMenuItem_Click(object sender, RoutedEventArgs e)
        {
            DeleteLetters();
        }

        void ViewAttachedFilesNamesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ApplicationModel.StorehouseModel.LettersModel.ViewAttachedFilesNames();
        }

        void ChangeWallpaperMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ApplicationModel.StorehouseModel.LettersModel.ChangeWallpaper();
        }

        void UpdateWithCustomEmoticonsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ApplicationModel.StorehouseModel.LettersModel.UpdateWithCustomEmoticons();
        }

        void RetrySendLetterMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ApplicationModel.StorehouseModel.LettersModel.RetrySendLetter();
        }
        #endregion

        #region Draft Message UI events

        /// <summary>
        /// Caps the message area so the list area keeps at least its minimum height beside the
        /// splitter; for a grid 600 high, a list minimum of 100 and a splitter 5 high, the message
        /// row may grow to 495.
        /// </summary>
        void SplittableGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            LetterMessageAreaRow.MaxHeight = e.NewSize.Height - (LettersListAreaRow.MinHeight + AreaSplitter.Height);
        }

        /// <summary>
        /// Any click in the draft calls ClearLastReceivedLetterTime; with Control held it also
        /// opens the URL at the clicked character.
        /// </summary>
        void DraftMessageTextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ClearLastReceivedLetterTime();

            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                DraftMessageVisitUrl(e.GetPosition(DraftMessageTextBox));
            }
        }

        /// <summary>
        /// Enter depends on SendDraftLetterWithPlainEnter: when set, plain Enter sends and
        /// Ctrl+Enter inserts a new line; when not set, plain Enter is left to the text box and
        /// Ctrl+Enter sends.
        /// </summary>
        void DraftMessageTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            ModifierKeys modifiers = Keyboard.Modifiers;

            if (modifiers == ModifierKeys.None)
            {
                if (e.Key == Key.Return && ApplicationModel.Configuration.SendDraftLetterWithPlainEnter)
                {
                    DraftQueueSendLetter();
                    e.Handled = true;
                    return;
                }
                else if (e.Key == Key.F2)
                {
                    EditDraftMessageInWindow();
                    e.Handled = true;
                    return;
                }
            }
            else if (modifiers == ModifierKeys.Control)
            {
                if (e.Key == Key.Return)
                {
                    if (ApplicationModel.Configuration.SendDraftLetterWithPlainEnter)
                    {
                        DraftInsertNewLine();
                    }
                    else
                    {
                        DraftQueueSendLetter();
                    }
                    e.Handled = true;
                    return;
                }
                else if (e.Key == Key.E)
                {
                    SelectEmoticon();
                    e.Handled = true;
                    return;
                }
                else if (e.Key == Key.H)
                {
                    DraftAttachFileNames();
                    e.Handled = true;
                    return;
                }
                else if (e.Key == Key.V)
                {
                    // Handled follows whether anything was attached from the clipboard, so when
                    // nothing was the text box's own paste still runs.
                    e.Handled = DraftAttachClipboardImage().HasContent();
                    return;
                }
                else if (e.Key == Key.W)
                {
                    DraftVisitMessageUrl();
                    e.Handled = true;
                    return;
                }
                else if (e.Key == Key.M)
                {
                    DraftInsertRandomText();
                    e.Handled = true;
                    return;
                }
            }
            else if(modifiers == ModifierKeys.Alt ||  modifiers == (ModifierKeys.Alt | ModifierKeys.Control))
            {
                // Both Key and SystemKey are passed because, with Alt held, WPF reports the key as
                // Key.System and puts the pressed key in SystemKey.
                char key = ControlsUtils.ConvertKeyToAlpha(e.Key, e.SystemKey);
                ShortCommand shortCommand = ApplicationModel.Configuration.ShortCommands.FindByShortcutKey(key);
                if (shortCommand != null)
                {
                    // Control held alongside Alt passes true for useAllText. The event is left
                    // unhandled here.
                    RunShortCommand(shortCommand.Command, DraftMessageTextBox, modifiers.HasFlag(ModifierKeys.Control));
                    return;
                }
            }
        }

        void DraftMessageTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Every key press in the draft is fed to ControlsUtils.AddKeyboardEntropy.
            ControlsUtils.AddKeyboardEntropy(e);
        }

        void DraftMessageTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Skips events with no recorded changes; any real edit refreshes the storehouse's
            // account model from the account alias read out of the draft text.
            if (e.Changes.Count <= 0) { return; }

            ClearLastReceivedLetterTime();
            SetAccountModelBasedOnDraftMessageAccountAlias();
        }

        void DraftMessageTextBox_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Rebuilt on every opening, so the menu reflects the current short command
            // configuration and targets the draft box.
            CreateShortCommandMenuItems(MessageShortCommandsMenuItems, DraftMessageTextBox);
        }

        /// <summary>
        /// Offers a link effect only for file drops while an account model is selected; other data
        /// keep the default effects.
        /// </summary>
        void DraftMessageTextBox_PreviewDragEnter(object sender, DragEventArgs e)
        {
            if (DraftMayAttachDroppableFileNames(e.Data))
            {
                e.Effects = DragDropEffects.Link;
            }
        }

        /// <summary>
        /// Marking drag-over handled keeps the text box's own drag-over handling from running, so
        /// the effect chosen on drag enter stands.
        /// </summary>
        void DraftMessageTextBox_PreviewDragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Failures while attaching dropped files are shown to the user instead of escaping the
        /// drop handler.
        /// </summary>
        void DraftMessageTextBox_Drop(object sender, DragEventArgs e)
        {
            try
            {
                DraftAttachDroppedFileNames(e.Data);
                ControlsUtils.FocusTextBox(DraftMessageTextBox, false);
            }
            catch (Exception exc)
            {
                ControlsUtils.ShowException(exc);
            }
        }

        void DraftMessageTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            ControlsUtils.BlockPasteIfTooLong((TextBox)sender, e);
        }

        void DraftQueueSendLetterMenuItem_Click(object sender, RoutedEventArgs e)
        {
            DraftQueueSendLetter();
        }

        void DraftEditMessageInWindowMenuItem_Click(object sender, RoutedEventArgs e)
        {
            EditDraftMessageInWindow();
        }

        void DraftAttachFileNamesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            DraftAttachFileNames();
        }

        void DraftRemoveAttachedFilesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            DraftRemoveAttachedFiles();
        }

        void DraftVisitUrlMenuItem_Click(object sender, RoutedEventArgs e)
        {
            DraftVisitMessageUrl();
        }

        void ShortCommandMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = (MenuItem)sender;
            // Tag was set to a ShortCommandMenuContext by CreateShortCommandMenuItems; Control
            // held at click time selects whole-text mode, as with the Ctrl+Alt shortcut.
            ShortCommandMenuContext menuContext = menuItem.Tag as ShortCommandMenuContext;
            RunShortCommand(menuContext.ShortCommand.Command, menuContext.TextBox, Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
        }

        void SelectEmoticonMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SelectEmoticon();
        }

        void DraftInsertRandomTextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            DraftInsertRandomText();
        }

        void DraftAttachClipboardImageMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Calls the model directly, so unlike the Ctrl+V path it adds no attached-files
            // indicator to the draft.
            ApplicationModel.StorehouseModel.LettersModel.DraftAttachClipboardImage();
        }

        void DraftAttachCustomEmoticonsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            DraftAttachCustomEmoticons();
        }

        void DraftViewAttachedFilesNamesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ApplicationModel.StorehouseModel.LettersModel.ViewDraftAttachedFilesNames();
        }

        void SelectEmoticonButton_Click(object sender, RoutedEventArgs e)
        {
            SelectEmoticon();
        }

        void DraftQueueSendLetterButton_Click(object sender, RoutedEventArgs e)
        {
            DraftQueueSendLetter();
        }

        #endregion

        bool MayLoadTimeConsumingInformationOfVisibleLetters()
        {
            // Timer ticks load letter details only when RecentUserInputGlobalManager reports no
            // recent input.
            return !RecentUserInputGlobalManager.Instance.HasRecentUserInput();
        }

        /// <summary>
        /// Returns the visible item count and gives the first and last visible indices through out
        /// parameters; the caller here uses only the indices.
        /// </summary>
        int GetVisibleItems(out int firstVisibleItemIndex, out int lastVisibleItemIndex)
        {
            return ControlsUtils.GetVisibleItems(LettersListBox, out firstVisibleItemIndex, out lastVisibleItemIndex);
        }

        /// <summary>
        /// Hands the visible index range to the model so the load can be limited to letters on
        /// screen.
        /// </summary>
        void LoadTimeConsumingInformationOfLetters()
        {
            int firstVisibleItemIndex;
            int lastVisibleItemIndex;
            GetVisibleItems(out firstVisibleItemIndex, out lastVisibleItemIndex);
            ApplicationModel.StorehouseModel.LettersModel.LoadTimeConsumingInformationOfLetters(firstVisibleItemIndex, lastVisibleItemIndex);
        }

        void ScrollNewestLetterIntoView()
        {
            // Runs for each added list item and does nothing without the letters model.
            if (ApplicationModel.StorehouseModel == null || ApplicationModel.StorehouseModel.LettersModel == null) { return; }

            // Scrolls only when the model says a newly received letter may be present and the list
            // was near its bottom, either at the last scroll event or now, so a reader of older
            // letters is not pulled away.
            if (ApplicationModel.StorehouseModel.LettersModel.MayContainNewlyReceivedLetter())
            {
                if (IsLettersScrolledNearBottom || ControlsUtils.IsListBoxScrolledNearBottom(LettersListBox))
                {
                    ControlsUtils.ScrollListBoxBottomIntoView(LettersListBox);
                }
            }
        }

        /// <summary>
        /// Finds the text box inside the list item of the model's current letter; returns null when
        /// the models are missing, and the callers that use its text check for null.
        /// </summary>
        TextBox GetCurrentLetterMessageSummaryTextBox()
        {
            if (ApplicationModel.StorehouseModel == null ||  ApplicationModel.StorehouseModel.LettersModel == null)
            {
                return null;
            }
            return ControlsUtils.GetListBoxItemChild<TextBox>(LettersListBox, ApplicationModel.StorehouseModel.LettersModel.CurrentLetter);
        }

        void ClearLastReceivedLetterTime()
        {
            if (ApplicationModel.StorehouseModel == null || ApplicationModel.StorehouseModel.LettersModel == null) { return; }
            // Passes 2d to the model; does nothing while the storehouse or letters model is
            // missing.
            ApplicationModel.StorehouseModel.LettersModel.ClearLastReceivedLetterTime(2d);
        }

        void Reply()
        {
            // The lambda returns the bool from SetAccountModel, which
            // ExecuteAndMaintainListBoxScrollIfActionSuccessful receives with the list box; focus
            // then moves to the draft so the reply can be typed.
            ControlsUtils.ExecuteAndMaintainListBoxScrollIfActionSuccessful(
                (LettersModel lettersModel) => { return lettersModel.SetAccountModel(); }, 
                ApplicationModel.StorehouseModel.LettersModel, 
                LettersListBox);

            ControlsUtils.FocusTextBox(DraftMessageTextBox, true);
        }

        void SetAccountModelBasedOnDraftMessageAccountAlias()
        {
            if (ApplicationModel.StorehouseModel == null) { return; }

            // Reads an account alias from the draft text and hands it to the storehouse; this runs
            // on every draft edit.
            AccountAlias accountAlias
                = AccountAlias.FromPostMessage(DraftMessageTextBox.Text);

            ApplicationModel.StorehouseModel.SetAccountModel(accountAlias);
        }

        void ShowCurrentLetterMenu()
        {
            // Stamped before the menus open, so a bulk flag update later uses the time the list
            // was covered by the menu.
            ListOutOfSightTime = DateTime.UtcNow;

            // Both bulk menus are filled with every available flag before the branch, so they are
            // ready whichever menu opens.
            CreateFlagFilterMenuItems(ShowLettersWithFlagMenuItems, ShowLettersWithFlagMenuItem_Click, true, false);
            CreateFlagFilterMenuItems(UpdateLettersFlagMenuItems, UpdateLettersFlagMenuItem_Click, true, false);

            TextBox currentLetterMessageSummaryTextBox = GetCurrentLetterMessageSummaryTextBox();
            ListBoxItem currentListBoxItem = ControlsUtils.FindVisualParent<ListBoxItem>(currentLetterMessageSummaryTextBox);
            // When the current letter's list item cannot be found, the list menu opens at the
            // pointer instead of the letter menu.
            if (currentListBoxItem != null)
            {
                // Only the single-letter menu gets flag gesture text and short commands, which run
                // against that letter's summary text box.
                CreateFlagFilterMenuItems(UpdateLetterFlagMenuItems, UpdateLetterFlagMenuItem_Click, true, true);
                CreateShortCommandMenuItems(LetterShortCommandsMenuItems, currentLetterMessageSummaryTextBox);
                ContextMenu letterContextMenu = FindResource(LetterMenuResourceKey) as ContextMenu;
                letterContextMenu.PlacementTarget = currentListBoxItem;
                letterContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                letterContextMenu.IsOpen = true;
            }
            else
            {
                ContextMenu lettersListContextMenu = FindResource(LettersListMenuResourceKey) as ContextMenu;
                lettersListContextMenu.PlacementTarget = LettersListBox;
                lettersListContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                lettersListContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Old items lose their Click handler before the collection is cleared, so discarded items
        /// keep no link to the handler. Items come from all flags or only the predefined ones.
        /// </summary>
        void CreateFlagFilterMenuItems(CompositeCollection menuItems, RoutedEventHandler menuItemHandler, bool useAllAvailableFlags, bool showShortcutKey)
        {
            foreach (MenuItem item in menuItems)
            {
                item.Click -= menuItemHandler;
            }
            menuItems.Clear();

            Strings popupFlags = useAllAvailableFlags ? ApplicationModel.StorehouseModel.LettersModel.PostFlags : ApplicationModel.StorehouseModel.LettersModel.PredefinedPostFlags;
            string currentFlag = ApplicationModel.StorehouseModel.LettersModel.FlagFilter;
            foreach (string flag in popupFlags)
            {
                MenuItem flagMenuItem = new MenuItem();
                flagMenuItem.Header = flag;
                // The item equal to the active flag filter is disabled.
                flagMenuItem.IsEnabled = !Post.EqualFlags(currentFlag, flag);
                flagMenuItem.Click += menuItemHandler;

                // A flag with a Shift shortcut shows it, so Favorite gets "Shift + F"; flags
                // matching none of the five get no gesture text.
                if (showShortcutKey)
                {
                    string shortcutKey = null;
                    if(Post.EqualFlags(flag, PostFlags.Archive.ToString()))
                    {
                        shortcutKey = "A";
                    }
                    else if (Post.EqualFlags(flag, PostFlags.Favorite.ToString()))
                    {
                        shortcutKey = "F";
                    }
                    else if (Post.EqualFlags(flag, PostFlags.Main.ToString()))
                    {
                        shortcutKey = "M";
                    }
                    else if (Post.EqualFlags(flag, PostFlags.Ongoing.ToString()))
                    {
                        shortcutKey = "O";
                    }
                    else if (Post.EqualFlags(flag, PostFlags.Trash.ToString()))
                    {
                        shortcutKey = "T";
                    }

                    if (shortcutKey.HasContent())
                    {
                        flagMenuItem.InputGestureText = UpdateFlagShortcutKeyPrefix + shortcutKey;
                    }
                }
                menuItems.Add(flagMenuItem);
            }
        }

        void ShowLettersWithFlag(string flagFilter)
        {
            ApplicationModel.StorehouseModel.LettersModel.FlagFilter = flagFilter;
        }

        void UpdateLetterFlag(string flag)
        {
            // Wrapped in ControlsUtils.ExecuteAndMaintainListBoxScroll with LettersListBox, as are
            // the bulk flag and delete actions below.
            ControlsUtils.ExecuteAndMaintainListBoxScroll<LettersModel>(
                (LettersModel lettersModel) => { lettersModel.UpdateLetterFlag(flag); },
                ApplicationModel.StorehouseModel.LettersModel,
                LettersListBox);
        }

        void UpdateLetterFlag(PostFlags flag)
        {
            UpdateLetterFlag(flag.ToString());
        }

        void UpdateLettersFlag(string flag)
        {
            // Passes ListOutOfSightTime, stamped when the menu opened, along with the flag.
            ControlsUtils.ExecuteAndMaintainListBoxScroll<LettersModel>(
                (LettersModel lettersModel) => { lettersModel.UpdateLettersFlag(flag, ListOutOfSightTime); },
                ApplicationModel.StorehouseModel.LettersModel,
                LettersListBox);
        }

        void UpdateLettersFlag(PostFlags flag)
        {
            UpdateLettersFlag(flag.ToString());
        }

        void DeleteLetter()
        {
            ControlsUtils.ExecuteAndMaintainListBoxScroll<LettersModel>(
                (LettersModel lettersModel) => { lettersModel.DeleteLetter(); },
                ApplicationModel.StorehouseModel.LettersModel,
                LettersListBox);
        }

        void DeleteLetters()
        {
            ControlsUtils.ExecuteAndMaintainListBoxScroll<LettersModel>(
                (LettersModel lettersModel) => { lettersModel.DeleteLetters(); },
                ApplicationModel.StorehouseModel.LettersModel,
                LettersListBox);
        }

        /// <summary>
        /// Opens the URL at the caret of the current letter's summary; nothing happens when that
        /// text box cannot be found.
        /// </summary>
        void VisitLetterUrl()
        {
            TextBox textBox = GetCurrentLetterMessageSummaryTextBox();
            if (textBox == null) { return; }
            ApplicationBackendUtils.VisitUrl(textBox.Text, textBox.CaretIndex);
        }

        void VisitLetterUrl(Point clickPoint)
        {
            TextBox textBox = GetCurrentLetterMessageSummaryTextBox();
            if (textBox == null) { return; }
            // With snapToText false, GetCharacterIndexFromPoint yields -1 when the point is not
            // over a character, and that index is passed on unchanged.
            int caretIndex = textBox.GetCharacterIndexFromPoint(clickPoint, false);
            ApplicationBackendUtils.VisitUrl(textBox.Text, caretIndex);
        }

        /// <summary>
        /// The image's Tag holds the attached file path; returning true tells the double-click
        /// handler the click was used, so the letter window is not opened.
        /// </summary>
        bool ViewClickedAttachedImageFile(AnimatedImage imagePreview)
        {
            if (imagePreview == null || imagePreview.Tag == null) { return false; }

            string attachedFile = imagePreview.Tag.ToString();
            FileUtils.RunFile(attachedFile);
            return true;
        }

        /// <summary>
        /// Old items lose their handler before the list is cleared. Only commands marked ShowInMenu
        /// appear, and when several visible commands share a display name each shows its full
        /// display name so the items stay distinct.
        /// </summary>
        void CreateShortCommandMenuItems(CompositeCollection list, TextBox targetTextBox)
        {
            ValidationUtils.ObjectHasContent(list, "list", null, null);

            foreach (MenuItem item in list)
            {
                item.Click -= ShortCommandMenuItem_Click;
            }
            list.Clear();

            ShortCommands shortCommands = ApplicationModel.Configuration.ShortCommands;
            foreach (ShortCommand shortCommand in shortCommands)
            {
                if (shortCommand.ShowInMenu)
                {
                    MenuItem item = new MenuItem();
                    item.Header = shortCommands.HasMultipleVisibleDisplayNames(shortCommand.DisplayName) ? shortCommand.FullDisplayName : shortCommand.DisplayName;
                    item.InputGestureText = shortCommand.DisplayShortcutKey;
                    item.Tag = new ShortCommandMenuContext(shortCommand, targetTextBox);
                    item.Click += ShortCommandMenuItem_Click;
                    list.Add(item);
                }
            }
        }

        void RunShortCommand(string shortCommand, TextBox textBox, bool useAllText)
        {
            // Nothing runs without a text box; the text, the useAllText flag, the selection and
            // the caret index all go to ApplicationBackendUtils.RunShortCommand.
            if (textBox == null) { return; }
            ApplicationBackendUtils.RunShortCommand(shortCommand, textBox.Text, useAllText, textBox.SelectedText, textBox.CaretIndex);
        }

        void ClipLetterMessageSummary()
        {
            TextBox textBox = GetCurrentLetterMessageSummaryTextBox();
            if (textBox == null) { return; }

            string selectedText = textBox.SelectedText;
            // Copies the selection when there is one, otherwise the whole summary, and confirms
            // with a tooltip naming which was copied.
            if (selectedText.HasContent())
            {
                System.Windows.Clipboard.SetText(selectedText);
                TooltipWindow.ShowTooltip("The selected message summary of the focused letter has been copied to the clipboard.", TooltipWindowModes.OnceMouseScrollsOnly);
            }
            else
            {
                System.Windows.Clipboard.SetText(textBox.Text);
                TooltipWindow.ShowTooltip("The message summary of the focused letter has been copied to the clipboard.", TooltipWindowModes.OnceMouseScrollsOnly);
            }
        }

        void ClipLetterSecondaryProcessingStateMessage()
        {
            if (ApplicationModel.StorehouseModel == null || ApplicationModel.StorehouseModel.LettersModel == null) { return; }
            ApplicationModel.StorehouseModel.LettersModel.ClipCurrentLetterSecondaryProcessingStateMessage();
        }

        void EditDraftMessageInWindow()
        {
            // The dialog gets the draft text and a 100000 character limit.
            EditMultiLineNoteWindow editMessageWindow
                = new EditMultiLineNoteWindow(
                    "Letter", null, DraftMessageTextBox.Text, false,
                    TextValidations.Length_1_to_100000_characters_and_printable_and_non_blank_starting_ending, true,
                    100000);

            // The draft is replaced only when the dialog reports success, so cancelling keeps the
            // current text.
            if (!ControlsUtils.ShowDialog(editMessageWindow)) { return; }

            DraftMessageTextBox.Text = editMessageWindow.Note;
        }

        void AddDraftMessageIndicatorToShowAttachedFiles(AttachedFileNames attachedFileNames)
        {
            // Adds an indicator only when files were attached and the draft is empty, so existing
            // text is never altered; the indicator is padded with a space on each side.
            if (attachedFileNames.NoContent() || ApplicationModel.EmoticonManager.ContainsSendWallpaperEmoticonSymbol(DraftMessageTextBox.Text) ||
                DraftMessageTextBox.Text.HasContent())
            {
                return;
            }

            string indicator = AttachedFilesUtils.GetDraftMessageIndicatorToShowAttachedFiles(attachedFileNames);
            ControlsUtils.AppendText(DraftMessageTextBox, string.Format(" {0} ", indicator));
        }

        AttachedFileNames DraftAttachFileNames()
        {
            // Returns null without an account model; otherwise returns the model's result after
            // the indicator step, as do the other attach helpers.
            if (!ApplicationModel.StorehouseModel.HasAccountModel) { return null; }
            AttachedFileNames attachedFileNames = ApplicationModel.StorehouseModel.LettersModel.DraftAttachFileNames();
            AddDraftMessageIndicatorToShowAttachedFiles(attachedFileNames);
            return attachedFileNames;
        }

        AttachedFileNames DraftAttachClipboardImage()
        {
            if (!ApplicationModel.StorehouseModel.HasAccountModel) { return null; }
            AttachedFileNames attachedFileNames = ApplicationModel.StorehouseModel.LettersModel.DraftAttachClipboardImage();
            AddDraftMessageIndicatorToShowAttachedFiles(attachedFileNames);
            return attachedFileNames;
        }

        bool DraftMayAttachDroppableFileNames(IDataObject dropData)
        {
            // A drop is offered only with an account model and file-drop data;
            // DraftAttachDroppedFileNames rechecks this before reading the data.
            return ApplicationModel.StorehouseModel.HasAccountModel && dropData != null && dropData.GetDataPresent(DataFormats.FileDrop);
        }

        AttachedFileNames DraftAttachDroppedFileNames(IDataObject dropData)
        {
            if (!DraftMayAttachDroppableFileNames(dropData)) { return null; }

            // FileDrop data is a string array of dropped paths.
            string[] droppedFileNames = (string[])dropData.GetData(DataFormats.FileDrop);
            AttachedFileNames attachedFileNames = ApplicationModel.StorehouseModel.LettersModel.DraftAttachDroppedFileNames(droppedFileNames);
            AddDraftMessageIndicatorToShowAttachedFiles(attachedFileNames);
            return attachedFileNames;
        }

        void DraftRemoveAttachedFiles()
        {
            if (!ApplicationModel.StorehouseModel.HasAccountModel) { return; }
            ApplicationModel.StorehouseModel.LettersModel.DraftRemoveAttachedFiles();
        }

        void DraftVisitMessageUrl()
        {
            ApplicationBackendUtils.VisitUrl(DraftMessageTextBox.Text, DraftMessageTextBox.CaretIndex);
        }

        void DraftMessageVisitUrl(Point clickPoint)
        {
            int caretIndex = DraftMessageTextBox.GetCharacterIndexFromPoint(clickPoint, false);
            ApplicationBackendUtils.VisitUrl(DraftMessageTextBox.Text, caretIndex);
        }

        void SelectEmoticon()
        {
            // The dialog opens before the account check, so without an account model the chosen
            // symbol is discarded.
            SelectEmoticonWindow window = new SelectEmoticonWindow(ApplicationModel.EmoticonManager.Configuration, MayShowSensualEmoticons(), 
                ApplicationModel.UpdateWithCustomEmoticons);
            if (!ControlsUtils.ShowDialog(window)) { return; }
            if (!ApplicationModel.StorehouseModel.HasAccountModel) { return; }
            // The symbol is appended padded with spaces; a tooltip then shows the full-sized image
            // file name the emoticon manager finds in the updated draft.
            DraftMessageTextBox.AppendText(string.Format(" {0} ", window.SelectedSymbol));

            ControlsUtils.FocusTextBox(DraftMessageTextBox, false);

            string imageFileName = ApplicationModel.EmoticonManager.GetEmoticonFullSizedImageFileName(DraftMessageTextBox.Text);
            if (imageFileName.HasContent())
            {
                TooltipWindow.ShowTooltip(imageFileName, TooltipWindowModes.WhileMouseOver);
            }
        }

        void DraftInsertRandomText()
        {
            // Inserts InsertRandomTextSize lowercase characters taken from EntropyPool.
            DraftMessageTextBox.InsertText(EntropyPool.GetLowercaseText(InsertRandomTextSize, true));
        }

        void DraftInsertNewLine()
        {
            // Reached through Ctrl+Enter when plain Enter is set to send.
            DraftMessageTextBox.InsertText(Environment.NewLine);
        }

        AttachedFileNames DraftAttachCustomEmoticons()
        {
            if (!ApplicationModel.StorehouseModel.HasAccountModel) { return null; }

            AttachedFileNames attachedFileNames = ApplicationModel.StorehouseModel.LettersModel.DraftAttachCustomEmoticons();
            // Appends the custom emoticons symbol only when the model attached something; returns
            // null otherwise.
            if (attachedFileNames.NoContent()) { return null; }

            ControlsUtils.AppendText(DraftMessageTextBox, string.Format(" {0} ", ImBackendConsts.UpdateWithCustomEmoticonsEmoticon));
            ControlsUtils.FocusTextBox(DraftMessageTextBox, false);

            return attachedFileNames;
        }

        void DraftQueueSendLetter()
        {
            // Nothing is sent without an account model.
            if (!ApplicationModel.StorehouseModel.HasAccountModel) { return; }

            string message = DraftMessageTextBox.Text;

            // A draft that is blank after trimming only regains focus and is not sent.
            if (message.Trim().NoContent())
            {
                ControlsUtils.FocusTextBox(DraftMessageTextBox, false);
                return;
            }

            string emoticonSymbol = ApplicationModel.EmoticonManager.GetEmoticonSymbol(message);

            // The emoticon symbol found in the message and the account's transient interaction
            // setting go with the message.
            bool success = ApplicationModel.StorehouseModel.LettersModel.DraftQueueSendLetter(
                message,
                emoticonSymbol, 
                ApplicationModel.StorehouseModel.AccountModel.Tally.UseTransientInteraction
                );

            // The draft is cleared only when queueing succeeds, so a failed message stays for
            // another try; focus returns to the draft either way.
            if (success)
            {
                DraftMessageTextBox.Clear();
            }

            ControlsUtils.FocusTextBox(DraftMessageTextBox, false);
        }

        bool MayShowSensualEmoticons()
        {
            AccountModel accountModel = ApplicationModel.StorehouseModel.AccountModel;
            // False when no account model is selected.
            return accountModel != null && accountModel.MayShowSensualEmoticons();
        }
    }
}
