/*
 * One shared floating window that collects command-line output text. The static Show methods
 * create a single instance on first use, owned by the main window, then make it visible and append
 * text. Closing or pressing Escape only hides it, so the instance and its text are kept for later
 * calls. The four-argument overload builds a timestamped block with separator lines before
 * appending it.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Solrovex.Controls;
using Solrovex.Kernel;

namespace Solrovex.ImBackend;

public partial class CommandLinesOutputWindow : AppViewWindow, IFloatingWindow
{
    protected CommandLinesOutputWindow()
    {
        InitializeComponent();
    }

    public CommandLinesOutputWindow(ApplicationModel applicationModel)
        : base(applicationModel)
    {
        InitializeComponent();
    }

    /// <summary>
    /// A line of 80 '=' characters ends each command block; a line of 80 '-' characters separates a
    /// command line from its output.
    /// </summary>
    public static readonly string CommandLinesSeparator = new('=', 80);
    public static readonly string CommandLineBodyOutputSeparator = new('-', 80);

    private void AppViewWindow_Loaded(object sender, RoutedEventArgs e)
    {
        OutputTextBox.Focus();
    }

    private void AppViewWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling the close keeps the cached Instance usable, because a WPF window cannot be
        // shown again once it has closed.
        e.Cancel = true;
        ControlsUtils.SetWindowVisibility(this, ApplicationVisibilities.Hidden);
    }

    private void AppViewWindow_KeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Escape)
        {
            ControlsUtils.SetWindowVisibility(this, ApplicationVisibilities.Hidden);
            e.Handled = true;
            return;
        }
    }

    /// <summary>
    /// Created on the first Show and reused by every later call.
    /// </summary>
    private static CommandLinesOutputWindow Instance;

    public static void Show(ApplicationModel applicationModel, string text)
    {
        // Without an application dispatcher there is no UI to show into, so the call does nothing.
        if (ControlsUtils.GetAppDispatcher() == null)
            return;

        if (Instance == null)
        {
            Instance = new CommandLinesOutputWindow(applicationModel);
            ControlsUtils.SetWindowOwnerToMainWindow(Instance);
        }

        ControlsUtils.SetWindowVisibility(Instance, ApplicationVisibilities.Normal);
        ControlsUtils.AppendText(Instance.OutputTextBox, text);
        ControlsUtils.FocusTextBox(Instance.OutputTextBox, true);
    }

    public static void Show(ApplicationModel applicationModel, DateTime creationTime, string commandLine, string commandLineOutput)
    {
        if (TextUtils.HasContent(commandLineOutput) == true)
        {
            StringBuilder sb = new StringBuilder();
            // The quoted separators keep the timestamp layout fixed whatever the culture's time
            // separator is.
            sb.AppendLine(creationTime.ToLocalTime().ToString("yyyy'-'MM'-'dd HH':'mm':'ss"));
            sb.AppendLine(commandLine);
            sb.AppendLine(CommandLineBodyOutputSeparator);
            sb.AppendLine(commandLineOutput.Trim());
            sb.AppendLine(CommandLinesSeparator);
            Show(applicationModel, sb.ToString());
        }
        else
        {
            // Output without content still shows and focuses the window, passing null as the text
            // to append.
            Show(applicationModel, null!);
        }
    }
}
