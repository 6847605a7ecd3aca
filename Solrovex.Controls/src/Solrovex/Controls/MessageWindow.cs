namespace Solrovex.Controls
{
using Solrovex.Kernel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

/// <summary>Modal window to query user input for a limited number of very specific standard messages from
/// '<see cref="MessageWindowModes"/>'
/// </summary>
public partial class MessageWindow : ViewWindow
{
	#region Constants

	/// <summary>Message to be placed in taskbar: '<see cref="MessageWindowModes"/>' parameters being translated
	/// to (Error, Info, Query, Warning) and Solrovex.
	/// Example: 'Error - Solrovex', 'Query - Solrovex'
	/// </summary>
	public const string TitleTemplate = "{0} - {1}";

	#endregion Constants



	#region Instance variables
	string _Message; // Message explains the reason, the message window appears with an image according to mode

	MessageWindowModes _Mode; // Mode of the window that may require querying user input
	BitmapSource _ModeImage; // Image according to mode

	/// <summary>
	/// This default stays the result when the window closes without a button being clicked, e.g.
	/// through the title bar.
	/// </summary>
	QueryMessageResults _Result = default(QueryMessageResults); // Stores the result of the message window
	#endregion Instance variables



	#region Construction and destruction

	/// <summary>constructs</summary>
	/// <remarks>This constructor is required to use '<see cref="Activator"/>' to create '<see cref="MessageWindow"/>'
	/// subclasses
	/// </remarks>
	protected MessageWindow()
	{
		InitializeComponent();
	}

	/// <summary>constructs</summary>
	/// <param name="message">See '<see cref="Message"/>'</param>
	/// <param name="mode">See '<see cref="Mode"/>'</param>
	public MessageWindow(string message, MessageWindowModes mode)
	{
		// Both values are set before InitializeComponent, so the title, image and button bindings
		// read the final mode.
		Message = message;
		Mode = mode;
		InitializeComponent();
	}
	#endregion Construction and destruction



	#region Public properties

	/// <summary>(unmodifiable)</summary>
	/// <remarks>Message explaining the reason, the message window appears with an image according to mode</remarks>
	public string Message
	{
		get
		{
			return _Message;
		}
		protected set
		{
			_Message = value;
			OnPropertyChanged("Message");
		}
	}

	/// <summary>(unmodifiable)</summary>
	/// <remarks>Mode of the window that may require querying user input</remarks>
	public MessageWindowModes Mode
	{
		get
		{
			return _Mode;
		}
		protected set
		{
			_Mode = value;
			_ModeImage = null;
			OnPropertyChanged("Mode");
			// The title, image and both button visibilities are derived from 'Mode', so all of
			// them are raised when it changes.
			OnPropertyChanged("WindowTitle");
			OnPropertyChanged("ModeImage");
			OnPropertyChanged("YesNoButtonsVisibility");
			OnPropertyChanged("OkayButtonVisibility");
		}
	}

	/// <summary>(unmodifiable)
	/// Title of window derived from '<see cref="Mode"/>'
	/// </summary>
	public string WindowTitle
	{
		get
		{
			// For example, Warning gives "Warning - " followed by the product display name.
			switch (Mode)
			{
			case MessageWindowModes.Error:
				return string.Format(TitleTemplate, "Error", AssemblyUtils.ApplicationBuildInfo.ProductDisplayName);

			case MessageWindowModes.Info:
				return string.Format(TitleTemplate, "Info", AssemblyUtils.ApplicationBuildInfo.ProductDisplayName);

			case MessageWindowModes.Query:
				return string.Format(TitleTemplate, "Query", AssemblyUtils.ApplicationBuildInfo.ProductDisplayName);

			case MessageWindowModes.Warning:
				return string.Format(TitleTemplate, "Warning", AssemblyUtils.ApplicationBuildInfo.ProductDisplayName);

			default:
				throw ValidationUtils.Unhandled(Mode, "Mode", null, null);
			}
		}
	}

	/// <summary>(unmodifiable)
	/// Image according to mode
	/// </summary>
	public BitmapSource ModeImage
	{
		get
		{
			if (_ModeImage != null)
			{
				return _ModeImage;
			}

			switch (Mode)
			{
			case MessageWindowModes.Error:
			case MessageWindowModes.Info:
			case MessageWindowModes.Query:
			case MessageWindowModes.Warning:
				{
					// For example, Query gives ".../ThumbSized/Query.png".
					string resourceName = string.Format("pack://application:,,,/Solrovex.Resources;component/Images/ThumbSized/{0}.png",
						Mode);
					_ModeImage = ImagePreviewsCache.GetCachedOrLoadFirstFrame(resourceName, resourceName, false); // null
					break;
				}

			default:
				throw ValidationUtils.Unhandled(Mode, "Mode", null, null);
			}

			// A null result is not cached, so every later read tries the load again.
			if (_ModeImage != null)
			{
				OnPropertyChanged("ModeImage"); // Initialize image, may be null
			}
			return _ModeImage;
		}
		protected set
		{
			_ModeImage = value;
			OnPropertyChanged("ModeImage");
		}
	}

	/// <summary>(unmodifiable)
	/// Display visibility of 'YesButton' and 'NoButton' in GUI, derived from '<see cref="Mode"/>',
	/// and note that they are the direct opposite to '<see cref="OkayButtonVisibility"/>'
	/// </summary>
	public Visibility YesNoButtonsVisibility
	{
		get
		{
			// Only Query shows Yes and No. This must stay the exact opposite of
			// 'OkayButtonVisibility', or both button sets or neither would show.
			switch (Mode)
			{
			case MessageWindowModes.Error:
			case MessageWindowModes.Info:
			case MessageWindowModes.Warning:
				return Visibility.Collapsed;

			case MessageWindowModes.Query:
				return Visibility.Visible;

			default:
				throw ValidationUtils.Unhandled(YesNoButtonsVisibility, "YesNoButtonsVisibility", null, null);
			}
		}
	}

	/// <summary>(unmodifiable)
	/// Display visibility of 'OkayButton' in GUI, derived from '<see cref="Mode"/>',
	/// and note that this is the direct opposite to '<see cref="YesNoButtonsVisibility"/>'
	/// </summary>
	public Visibility OkayButtonVisibility
	{
		get
		{
			switch (Mode)
			{
			case MessageWindowModes.Error:
			case MessageWindowModes.Info:
			case MessageWindowModes.Warning:
				return Visibility.Visible;

			case MessageWindowModes.Query:
				return Visibility.Collapsed;

			default:
				throw ValidationUtils.Unhandled(OkayButtonVisibility, "OkayButtonVisibility", null, null);
			}
		}
	}

	/// <summary>
	/// Result of the message window, default value of '<see cref="QueryMessageResults"/>'
	/// </summary>
	public QueryMessageResults Result
	{
		get
		{
			return _Result;
		}
		protected set
		{
			_Result = value;
			OnPropertyChanged("Result");
		}
	}

	#endregion Public properties



	#region Events

	void YesButton_Click(object sender, RoutedEventArgs e)
	{
		Result = QueryMessageResults.Yes;
		// Setting DialogResult closes the modal window. No and OK both give false, so callers must
		// read 'Result' to tell them apart.
		DialogResult = true;
	}

	void NoButton_Click(object sender, RoutedEventArgs e)
	{
		Result = QueryMessageResults.No;
		DialogResult = false;
	}

	void OkayButton_Click(object sender, RoutedEventArgs e)
	{
		Result = QueryMessageResults.Okay;
		DialogResult = false;
	}

	#endregion Events



	#region Methods

	/// <summary>Show a message window with '<see cref="QueryMessageResults.Okay"/>' '<see cref="OkayButton"/>' button
	/// or display a standard WPF message box, asking the user for action or presenting information.
	/// In either case, error if it occurs.
	/// </summary>
	/// <param name="message">message explaining the reason</param>
	/// <param name="mode">mode of the message window, which may require querying user input</param>
	/// <returns>result is '<see cref="QueryMessageResults.Okay"/>' if the app does not have a dispatcher</returns>
	public static QueryMessageResults ShowDialog(string message, MessageWindowModes mode)
	{
		if (ControlsUtils.GetAppDispatcher() == null)
		{
			// Without a dispatcher the text is logged as Info whatever the mode, and a Query is
			// answered Okay, which is neither Yes nor No.
			LogManager.Add(message, null, LogRecordModes.Info, false); // Logger is alternative, returns okay
			return QueryMessageResults.Okay;
		}
		else
		{
			try
			{
				MessageWindow window = new MessageWindow(message, mode);
				// The returned boolean is ignored, because 'Result' carries the answer.
				ControlsUtils.ShowDialog(window);
				return window.Result;
			}
			catch (Exception ex)
			{
				LogManager.Add(ex); // May occur in any situation
				// Critical exceptions are rethrown with their stack trace. Others are shown in a
				// plain MessageBox, which does not depend on this window, and are reported as
				// Okay.
				if (ex.IsCritical())
				{
					throw ex.PreserveStackTrace();
				}
				MessageBox.Show(ex.ToString());
				return QueryMessageResults.Okay;
			}
		}
	}

	#endregion Methods
}
}
