namespace Solrovex.Controls
{
using Solrovex.Kernel;
using System;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Edit a single line of note text
/// </summary>
public partial class EditSingleLineNoteWindow : EditNoteWindow
{
	#region Construction and destruction

	/// <summary>constructs</summary>
	/// <remarks>This constructor is required to use '<see cref="Activator"/>' to create '<see cref="EditSingleLineNoteWindow"/>'
	/// subclasses
	/// </remarks>
	protected EditSingleLineNoteWindow()
	{
		InitializeComponent();
	}

	/// <summary>constructs</summary>
	/// <param name="customTitle">See '<see cref="EditNoteWindow(string, string, string, bool, TextValidations, bool, int)"/>'</param>
	/// <param name="comment">See '<see cref="EditNoteWindow(string, string, string, bool, TextValidations, bool, int)"/>'</param>
	/// <param name="note">See '<see cref="EditNoteWindow(string, string, string, bool, TextValidations, bool, int)"/>'</param>
	/// <param name="readOnly">See '<see cref="EditNoteWindow(string, string, string, bool, TextValidations, bool, int)"/>'</param>
	/// <param name="contentType">See '<see cref="EditNoteWindow(string, string, string, bool, TextValidations, bool, int)"/>'</param>
	/// <param name="mustHaveContent">See '<see cref="EditNoteWindow(string, string, string, bool, TextValidations, bool, int)"/>'</param>
	/// <param name="noteSizeMax">See '<see cref="EditNoteWindow(string, string, string, bool, TextValidations, bool, int)"/>'</param>
	public EditSingleLineNoteWindow(string customTitle,
		string comment,
		string note,
		bool readOnly,
		TextValidations contentType,
		bool mustHaveContent,
		int noteSizeMax) :

		base(customTitle, comment, note, readOnly, contentType, mustHaveContent, noteSizeMax)
	{
		InitializeComponent();
	}
	#endregion Construction and destruction



	#region Overridden properties

	/// <summary>(unmodifiable) (override)
	/// Text box in GUI to interact with the note text (may be overridden, e.g. when more than one text box exists)
	/// </summary>
	protected override TextBox OverriddenTextBox
	{
		get
		{
			// Base class note handling reaches the text through this property, and the field is
			// null until InitializeComponent has run.
			return SingleLineNoteTextBox;
		}
	}

	/// <summary>(unmodifiable) (override)
	/// Label in GUI to present 'Note' validation errors if any
	/// (may be overridden, e.g. in case the GUI uses a different label presenting errors)
	/// </summary>
	protected override FrameworkElement OverriddenErrorPresenter
	{
		get
		{
			// Validation errors from the base class appear on this label, which is set up in the
			// XAML.
			return ErrorPresenter;
		}
	}

	#endregion Overridden properties



	#region Events

	void ViewWindow_Loaded(object sender, RoutedEventArgs e)
	{
		// Focus is set once the window is loaded, so the user can type right away.
		ControlsUtils.FocusTextBox(SingleLineNoteTextBox, true);
	}

	/// <summary>
	/// Pasting is checked separately because a single paste can insert many characters at once.
	/// </summary>
	void SingleLineNoteTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
	{
		// May block pasting text that would make the content longer than '<see cref="NoteSizeMax"/>'
		ControlsUtils.BlockPasteIfTooLong((TextBox)sender, e);
	}

	void OkayButton_Click(object sender, RoutedEventArgs e)
	{
		// The OK button is IsDefault, so pressing Enter also ends up here.
		AcceptChanges();
	}

	#endregion Events



	#region Methods

	/// <summary>Present a GUI to interact with '<see cref="Note"/>' modally
	/// </summary>
	/// <param name="customTitle">custom title of the dialogue window, null or empty uses '<see cref="ViewWindow.WindowTitle"/>()'</param>
	/// <param name="comment">See '<see cref="Note"/>'</param>
	/// <param name="note">See '<see cref="Note"/>'</param>
	/// <param name="readOnly">See '<see cref="Note"/>'</param>
	/// <param name="contentType">See '<see cref="Note"/>'</param>
	/// <param name="mustHaveContent">See '<see cref="Note"/>'</param>
	/// <param name="maxNoteTextLength">See '<see cref="Note"/>'</param>
	/// <returns>result is null if user did not execute '<see cref="AcceptChanges()"/>' by clicking
	/// 'Save' or by pressing 'Enter'
	/// </returns>
	/// <remarks>The defaults ask for a short text to type, e.g. to confirm a deletion.</remarks>
	public static string ShowDialog(string customTitle,
		string comment,
		string note = null,
		bool readOnly = false,
		TextValidations contentType = TextValidations.NonWhitespaceOnly,
		bool mustHaveContent = true,
		int maxNoteTextLength = 100)
	{
		EditSingleLineNoteWindow window = new EditSingleLineNoteWindow(customTitle,
			comment,
			note,
			readOnly,
			contentType,
			mustHaveContent,
			maxNoteTextLength);

		// A cancelled dialog returns null, which the caller can tell apart from an empty note
		// accepted when 'mustHaveContent' is false.
		if (!ControlsUtils.ShowDialog(window))
		{
			return null; // Aborted
		}

		// The note is read after the dialog has closed, so the caller gets the value that
		// AcceptChanges stored.
		return window.Note;
	}

	#endregion Methods
}
}
