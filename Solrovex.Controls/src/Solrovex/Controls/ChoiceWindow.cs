namespace Solrovex.Controls
{
using Solrovex.Kernel;
using System;
using System.Windows;

/// <summary>Modal window asking the user to pick one of two choices
/// </summary>
public partial class ChoiceWindow : ViewWindow
{
	#region Construction and destruction

	/// <summary>constructs</summary>
	/// <param name="message">See '<see cref="Message"/>'</param>
	/// <param name="choice1Caption">See '<see cref="Choice1Caption"/>'</param>
	/// <param name="choice2Caption">See '<see cref="Choice2Caption"/>'</param>
	public ChoiceWindow(string message, string choice1Caption, string choice2Caption)
	{
		Message = message;
		Choice1Caption = choice1Caption;
		Choice2Caption = choice2Caption;
		InitializeComponent();
	}
	#endregion Construction and destruction



	#region Public properties

	/// <summary>(unmodifiable) Message explaining the choice</summary>
	public string Message { get; protected set; }

	/// <summary>(unmodifiable) Caption of the first choice's button</summary>
	public string Choice1Caption { get; protected set; }

	/// <summary>(unmodifiable) Caption of the second choice's button</summary>
	public string Choice2Caption { get; protected set; }

	/// <summary>(unmodifiable) Title of window, e.g. 'Query - Solrovex'</summary>
	public string WindowTitle
	{
		get
		{
			return string.Format(MessageWindow.TitleTemplate, "Query", AssemblyUtils.ApplicationBuildInfo.ProductDisplayName);
		}
	}

	/// <summary>
	/// Result of the window, '<see cref="ChoiceMessageResults.Cancel"/>' if it closes without a choice
	/// </summary>
	public ChoiceMessageResults Result { get; protected set; }

	#endregion Public properties



	#region Events

	void Choice1Button_Click(object sender, RoutedEventArgs e)
	{
		Result = ChoiceMessageResults.Left;
		DialogResult = true;
	}

	void Choice2Button_Click(object sender, RoutedEventArgs e)
	{
		Result = ChoiceMessageResults.Right;
		DialogResult = true;
	}

	#endregion Events



	#region Methods

	/// <summary>Show a choice window</summary>
	/// <param name="message">message explaining the choice</param>
	/// <param name="choice1Caption">caption of the first choice</param>
	/// <param name="choice2Caption">caption of the second choice</param>
	/// <returns>the choice, '<see cref="ChoiceMessageResults.Cancel"/>' if none was made or the app does not have a dispatcher</returns>
	public static ChoiceMessageResults ShowDialog(string message, string choice1Caption, string choice2Caption)
	{
		if (ControlsUtils.GetAppDispatcher() == null)
		{
			LogManager.Add(message, null, LogRecordModes.Info, false); // Logger is alternative, returns cancel
			return ChoiceMessageResults.Cancel;
		}

		ChoiceWindow window = new ChoiceWindow(message, choice1Caption, choice2Caption);
		ControlsUtils.ShowDialog(window);
		return window.Result;
	}

	#endregion Methods
}
}
