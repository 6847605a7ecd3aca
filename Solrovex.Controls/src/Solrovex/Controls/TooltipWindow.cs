namespace Solrovex.Controls
{
using Solrovex.Kernel;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

/// <summary>Floating tooltip window with auto close.
/// </summary>
public partial class TooltipWindow : ViewWindow, IFloatingWindow
{
	#region Constants

	/// <summary>Default and preset '<see cref="Message"/>' property.
	/// </summary>
	public const string MessageDef = "Done";

	/// <summary>Maximum width of the 'MessageLabel' label.
	/// </summary>
	public const int MessageLabelWidthMaxDef = 400;

	/// <summary>Timespan of an open window without text on its '<see cref="Message"/>' property before auto close.
	/// </summary>
	public const double NoMessageAutoCloseTimespan = 1.5; //s

	/// <summary>Timespan of an open window with text on its '<see cref="Message"/>' property before auto close.
	/// </summary>
	public const double WithMessageAutoCloseTimespan = 7; //s

	#endregion Constants



	#region Instance variables
	/// <summary>eternal floating instance (to close this window when opening a new one) or null</summary>
	private static TooltipWindow Instance;

	string _Message = MessageDef; // Message to display on tooltip window body
	DispatcherTimer AutoCloseTimer; // State of tooltip window timer

	TooltipWindowModes _Mode; // Mode selector
	BitmapSource _ModeImage; // Image according to mode
	#endregion Instance variables



	#region Construction and destruction

	/// <summary>constructs</summary>
	/// <remarks>This constructor is required to use '<see cref="Activator"/>' to create '<see cref="TooltipWindow"/>'
	/// subclasses
	/// </remarks>
	protected TooltipWindow()
	{
		// Only the subclass path uses this constructor, so 'Message' keeps 'MessageDef' and 'Mode'
		// keeps its default value.
		InitializeComponent();
	}

	/// <summary>constructs</summary>
	/// <param name="message">See '<see cref="Message"/>'</param>
	/// <param name="mode">See '<see cref="Mode"/>'</param>
	public TooltipWindow(string message, TooltipWindowModes mode)
	{
		// A message without content keeps 'MessageDef', so this constructor never leaves the
		// tooltip without text.
		if (message.HasContent())
		{
			Message = message;
		}
		// Both values are set before InitializeComponent, so the XAML bindings read the final
		// message and mode when they are first evaluated.
		Mode = mode;
		InitializeComponent();
	}
	#endregion Construction and destruction



	#region Public properties

	/// <summary>(unmodifiable)
	/// Message to display on tooltip window body, default '<see cref="MessageDef"/>' is never null nor empty
	/// </summary>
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

	/// <summary>(unmodifiable)
	/// Maximum width of the 'MessageLabel' label
	/// </summary>
	public int MessageLabelWidthMax
	{
		get
		{
			return MessageLabelWidthMaxDef;
		}
	}


	/// <summary>
	/// Mode selector, default '<see cref="TooltipWindowModes.Done"/>'
	/// </summary>
	public TooltipWindowModes Mode
	{
		get
		{
			return _Mode;
		}
		protected set
		{
			_Mode = value;
			// Clearing the cached image makes the 'ModeImage' getter load the image for the new
			// mode on its next read.
			_ModeImage = null;
			OnPropertyChanged("Mode");
			OnPropertyChanged("ModeImage");
		}
	}

	/// <summary>
	/// Image according to mode, may be null
	/// </summary>
	public BitmapSource ModeImage
	{
		get
		{
			if (_ModeImage != null)
			{
				return _ModeImage;
			}

			// Done, Info and Warning load a packaged thumb named after the enum value, e.g. Info
			// gives ".../ThumbSized/Info.png"; the two image modes read 'Message' as the image
			// source instead of display text.
			switch (Mode)
			{
			case TooltipWindowModes.Done:
			case TooltipWindowModes.Info:
			case TooltipWindowModes.Warning:
				{
					string resourceName = string.Format("pack://application:,,,/Solrovex.Resources;component/Images/ThumbSized/{0}.png",
						Mode);
					_ModeImage = ImagePreviewsCache.GetCachedOrLoadFirstFrame(resourceName, resourceName, false); // null
					break;
				}

			case TooltipWindowModes.Image:
				// In Image mode 'Message' names the image, which is loaded with the bounds 576 by
				// 192.
				_ModeImage = GraphicUtils.LoadResizeImage(Message,
					576, 192, false); // null
				break;

			case TooltipWindowModes.CachedImage:
				_ModeImage = ImagePreviewsCache.GetCachedOrLoadFirstFrame(Message, Message, true); // null
				break;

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


	/// <summary>
	/// Timespan of an open window before auto close, in seconds, which is longer if '<see cref="Message"/>' has content
	/// </summary>
	public double AutoCloseTimespan
	{
		get
		{
			// The public constructor never leaves 'Message' empty, so the shorter timespan applies
			// only when a subclass sets empty text.
			if (Message.NoContent())
			{
                return NoMessageAutoCloseTimespan;
			}
			return WithMessageAutoCloseTimespan;
		}
	}

	#endregion Public properties



	#region Events

	void ViewWindow_Loaded(object sender, RoutedEventArgs e)
	{
		// This runs on Loaded, so the window has been laid out before it is placed against its
		// owner.
		ControlsUtils.RepositionTopRightToOwner(this);

		// Start auto close timer in case it was specified (after window is displayed)
		if (AutoCloseTimespan > 0)
		{
			// A DispatcherTimer ticks on the UI thread, so the Close call in the Tick handler runs
			// on the window's own thread.
			AutoCloseTimer = new DispatcherTimer();
			AutoCloseTimer.Interval = TimeSpan.FromSeconds(AutoCloseTimespan);
			AutoCloseTimer.Tick += AutoCloseTimer_Tick;
			AutoCloseTimer.IsEnabled = true;
		}
	}

	void ViewWindow_Closing(object sender, CancelEventArgs e)
	{
		// Stop auto close timer in case it is running (when closing window by clicking)
		if (AutoCloseTimer != null)
		{
			// Stopping the timer keeps a later Tick from calling Close again on a window that is
			// already closed.
			AutoCloseTimer.Stop();
		}
	}

	void ViewWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
	{
		// Any mouse button closes the tooltip, and the preview event catches clicks on the child
		// elements too.
		Close();
	}

	void AutoCloseTimer_Tick(object sender, EventArgs e)
	{
		Close();
	}

	#endregion Events



	#region Methods

	/// <summary>
	/// Show modeless '<see cref="ViewWindow"/>' '<see cref="TooltipWindow.Instance"/>'
	/// </summary>
	/// <param name="message">tooltip window's body message, null defaults to '<see cref="MessageDef"/>',
	/// with content, the window is shown longer '<see cref="WithMessageAutoCloseTimespan"/>',
	/// without, it is shown shorter '<see cref="NoMessageAutoCloseTimespan"/>'
	/// </param>
	/// <param name="mode">mode selector, default '<see cref="TooltipWindowModes.Done"/>'
	/// to show image preview according to mode or an image in '<see cref="Message"/>'</param>
	public static void ShowTooltip(string message = null,
		TooltipWindowModes mode = TooltipWindowModes.Done)
	{
		// Without an application dispatcher the call silently does nothing.
		if (ControlsUtils.GetAppDispatcher() == null)
		{
			return; // Abort here if a dispatcher is not available
		}

		// Only one tooltip exists at a time: the previous one is closed before the new window
		// becomes 'Instance'.
		CloseTooltip();

		Instance = new TooltipWindow(message, mode);
		ControlsUtils.SetWindowOwnerToMainWindow(Instance);
		Instance.Show();
	}

	/// <summary>
	/// Close '<see cref="TooltipWindow.Instance"/>'
	/// </summary>
	public static void CloseTooltip()
	{
		if (ControlsUtils.GetAppDispatcher() == null)
		{
			return; // Abort here if a dispatcher is not available
		}

		// Close possibly existing tooltip window
		if (Instance != null)
		{
			Instance.Close();
		}
		Instance = null;
	}

	#endregion Methods
}
}
