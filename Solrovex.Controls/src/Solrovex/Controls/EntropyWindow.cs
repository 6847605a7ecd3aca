namespace Solrovex.Controls
{
using Solrovex.Kernel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

/// <summary>Modal window to have the user help generate entropy with mouse and key events
/// while '<see cref="EntropyPanel"/>' shows the progress
/// </summary>
public partial class EntropyWindow : ViewWindow
{
	#region Constants

	/// <summary>'<see cref="EntropyEventCount"/>' minimum count</summary>
	/// <remarks>needed for the random entropy to be strong</remarks>
	public const int RequiredEntropyEventCountMin = 10;

	/// <summary>'<see cref="EntropyEventCount"/>' default and preset count,
	/// after this many key press or mouse moves events the '<see cref="MayAccept"/>' becomes true
	/// and the user may proceed
	/// 'EntropyEventCount' increases with mouse and key events only of at least '<see cref="TimespanBetweenAcceptedEvents" />'
	/// timespan distance, and therefore it's not that easy to get it unrealistically high by just pressing a key all the time
	/// </summary>
	public const int RequiredEntropyEventCountDef = 50;

	/// <summary>minimum timespan required to pass between two user entropy events to be accounted for,
	/// e.g. to prevent the user from repeatedly pressing a key to quickly
	/// increase '<see cref="EntropyEventCount"/>'
	/// </summary>
	public const double TimespanBetweenAcceptedEvents = 0.3; //s
	#endregion Constants



	#region Instance variables
	/// <summary>
	/// Defaults to 50 accepted events unless the constructor receives a positive value.
	/// </summary>
	int _RequiredEntropyEventCount = RequiredEntropyEventCountDef; // Required count of '<see cref="EntropyEventCount"/>'

	/// <summary>time of the last accepted entropy event, to help prevent the user from repeatedly pressing a key e.g.,
	/// to artificially increase '<see cref="EntropyEventCount"/>' quickly
	/// </summary>
	private DateTime TimeOfLastAcceptedEvent = DateTime.UtcNow;

	int _EntropyEventCount; // Count of user entropy events, which are moving the mouse and pressing a key

	bool _MayAccept; // True if user effectively helped generate entropy '<see cref="EntropyEventCount"/>' >= '<see cref="RequiredEntropyEventCount"/>'

	int _Progress; // Percent of required '<see cref="RequiredEntropyEventCount"/>' reached
	#endregion Instance variables



	#region Construction and destruction
	/// <summary>constructs '<see cref="RequiredEntropyEventCount"/>' with'<see cref="RequiredEntropyEventCountDef"/>'</summary>
	/// <remarks>This constructor is required to use '<see cref="Activator"/>' to create '<see cref="EntropyWindow"/>'
	/// subclasses
	/// </remarks>
	public EntropyWindow()
	{
		InitializeComponent();
	}

	/// <summary>constructs</summary>
	/// <param name="requiredEntropyEventCount">see '<see cref="RequiredEntropyEventCount"/>', only applied when greater than 0</param>
	public EntropyWindow(int requiredEntropyEventCount)
	{
		if (requiredEntropyEventCount > 0)
		{
			// Values from 1 to 9 pass this check, but the setter rejects anything below
			// 'RequiredEntropyEventCountMin'.
			RequiredEntropyEventCount = requiredEntropyEventCount;
		}
		// The requirement is set before InitializeComponent, so the progress binding starts
		// against the final divisor.
		InitializeComponent();
	}
	#endregion Construction and destruction



	#region Settable properties
	/// <summary>Required count of '<see cref="EntropyEventCount"/>' that grows with mouse plus keyboard user events from
	/// '<see cref="EntropyPanel"/>' to generate entropy,
	/// default '<see cref="RequiredEntropyEventCountDef"/>', but can be customized lighter,
	/// as low as '<see cref="RequiredEntropyEventCountMin"/>',
	/// since it depends on the required security and is not critical to always use the same value
	/// </summary>
	/// property must be 10 or more
	private int RequiredEntropyEventCount
	{
		get
		{
			return _RequiredEntropyEventCount;
		}
		set
		{
			ValidationUtils.Integer(value, RequiredEntropyEventCountMin, int.MaxValue, "RequiredEntropyEventCount", null, null);
			_RequiredEntropyEventCount = value;
			OnPropertyChanged("RequiredEntropyEventCount");
		}
	}
	#endregion Settable properties



	#region Public properties

	/// <summary>(unmodifiable) Count of user entropy events, default 0.
	/// Grows with mouse plus keyboard non-control key events but only of at least '<see cref="TimespanBetweenAcceptedEvents" />'
	/// time distance among them, once it reaches '<see cref="RequiredEntropyEventCount"/>',
	/// then the user may use the window
	/// </summary>
	/// property must be 0 or more
	public int EntropyEventCount
	{
		get
		{
			return _EntropyEventCount;
		}
		set
		{
			ValidationUtils.Integer(value, 0, int.MaxValue, "EntropyEventCount", null, null);
			_EntropyEventCount = value;
			// The count is stored first, so 'MayAccept' and 'Progress' are recomputed from the new
			// value on every change.
			MayAccept = EntropyEventCount >= RequiredEntropyEventCount;
			// This is an integer percent: 25 of 50 gives 50, and 60 of 50 gives 120, which the
			// progress bar clamps at its Maximum of 100.
			Progress = 100 * EntropyEventCount / RequiredEntropyEventCount;
			OnPropertyChanged("EntropyEventCount");
		}
	}

	/// <summary>(unmodifiable)</summary>
	/// <remarks>True if user helped generate entropy and now '<see cref="EntropyEventCount"/>' >= '<see cref="RequiredEntropyEventCount"/>'</remarks>
	public bool MayAccept
	{
		get
		{
			return _MayAccept;
		}
		protected set
		{
			_MayAccept = value;
			OnPropertyChanged("MayAccept");
		}
	}

	/// <summary>(unmodifiable)</summary>
	/// <remarks>Percent of required '<see cref="RequiredEntropyEventCount"/>' reached</remarks>
	public int Progress
	{
		get
		{
			return _Progress;
		}
		protected set
		{
			_Progress = value;
			OnPropertyChanged("Progress");
		}
	}
	#endregion Public properties



	#region Events

	void ViewWindow_PreviewMouseMove(object sender, MouseEventArgs e)
	{
		// A continuous mouse move stream counts at most once per 'TimespanBetweenAcceptedEvents'.
		if (MayAcceptEntropyEvent())
		{
			ControlsUtils.AddMouseEntropy(e);
			EntropyEventWasGenerated();
		}
	}

	/// <summary>
	/// Mouse moves, mouse buttons and keys share one timestamp, so combining them does not speed up
	/// the count.
	/// </summary>
	void ViewWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
	{
		if (MayAcceptEntropyEvent())
		{
			ControlsUtils.AddMouseEntropy(e);
			EntropyEventWasGenerated();
		}
	}

	void ViewWindow_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		// Every key press is subject to the same rate limit as the mouse events.
		if (MayAcceptEntropyEvent())
		{
			ControlsUtils.AddKeyboardEntropy(e);
			EntropyEventWasGenerated();
		}
	}

	void OkayButton_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			// DialogResult is set, which closes the window, only after both validation and saving
			// succeed. The OK button also stays disabled until 'MayAccept' is true.
			ValidateUi(ErrorPresenter);
			SaveUi(ErrorPresenter);
			DialogResult = true;
		}
		catch (Exception ex)
		{
			if (ex.IsCritical())
			{
				throw ex.PreserveStackTrace();
			}
			// Non-critical errors are shown to the user and the window stays open so they can
			// retry.
			ControlsUtils.ShowException(ex);
		}
	}
	#endregion Events



	#region Methods
	/// <summary>Checks if a new entropy event may be accounted for, namely if a timespan of at least
	/// '<see cref="TimespanBetweenAcceptedEvents" />' has passed since '<see cref="TimeOfLastAcceptedEvent"/>'
	/// </summary>
	/// <returns>true if an entropy event may be accounted for, false if it should be ignored</returns>
	bool MayAcceptEntropyEvent()
	{
		// The comparison is strict and uses UTC, so local clock changes do not affect it. Because
		// the timestamp starts at construction, the first event counts only 0.3 s after the window
		// is created.
		return DateTime.UtcNow > TimeOfLastAcceptedEvent.AddSeconds(TimespanBetweenAcceptedEvents);
	}

	/// <summary>adds to '<see cref="EntropyEventCount"/>' and sets the new time stamp for '<see cref="TimeOfLastAcceptedEvent"/>'</summary>
	void EntropyEventWasGenerated()
	{
		// Only accepted events move the timestamp, so ignored events do not extend the wait.
		TimeOfLastAcceptedEvent = DateTime.UtcNow;
		EntropyEventCount++;
	}
	#endregion Methods



	#region ViewWindow overrides

	/// <summary>(override)
	/// Validates the window's settable properties,
	/// expected to be called from '<see cref="SaveUi(FrameworkElement)"/>'
	/// Extend to also validate in case deriving subclasses add properties.
	/// </summary>
	/// <param name="errorPresenter">
	/// Label in GUI to present 'SaveUi' validation errors if any
	/// (may be overridden, e.g. when more than one control in the GUI uses the same error label)
	/// </param>
	protected override void ValidateUi(FrameworkElement errorPresenter)
	{
		base.ValidateUi(errorPresenter); // Validate everything on inheritance chain

		// The lower bound is the required count, so validation fails until enough events have been
		// accepted.
		ValidationUtils.Integer(EntropyEventCount, RequiredEntropyEventCount, int.MaxValue,
			"EntropyEventCount", errorPresenter, null);
	}
	#endregion ViewWindow overrides
}
}
