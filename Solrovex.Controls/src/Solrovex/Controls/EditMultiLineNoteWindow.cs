namespace Solrovex.Controls
{
using Solrovex.Kernel;
using System;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Edit or view the lines of a note text
/// </summary>
public partial class EditMultiLineNoteWindow : EditNoteWindow
{
	#region Construction and destruction

	/// <summary>constructs</summary>
	/// <remarks>The defaults of the last three parameters show any text, e.g. a read-only log message.</remarks>
	/// <param name="customTitle">See '<see cref="EditNoteWindow(string, string, string, bool, TextValidations, bool, int)"/>'</param>
	/// <param name="comment">See '<see cref="EditNoteWindow(string, string, string, bool, TextValidations, bool, int)"/>'</param>
	/// <param name="note">See '<see cref="EditNoteWindow(string, string, string, bool, TextValidations, bool, int)"/>'</param>
	/// <param name="readOnly">See '<see cref="EditNoteWindow(string, string, string, bool, TextValidations, bool, int)"/>'</param>
	/// <param name="contentType">See '<see cref="EditNoteWindow(string, string, string, bool, TextValidations, bool, int)"/>'</param>
	/// <param name="mustHaveContent">See '<see cref="EditNoteWindow(string, string, string, bool, TextValidations, bool, int)"/>'</param>
	/// <param name="noteSizeMax">See '<see cref="EditNoteWindow(string, string, string, bool, TextValidations, bool, int)"/>'</param>
	public EditMultiLineNoteWindow(string customTitle,
		string comment,
		string note,
		bool readOnly,
		TextValidations contentType = TextValidations.Any,
		bool mustHaveContent = false,
		int noteSizeMax = int.MaxValue) :

		base(customTitle, comment, note, readOnly, contentType, mustHaveContent, noteSizeMax)
	{
		InitializeComponent();
	}
	#endregion Construction and destruction



	#region Overridden properties

	/// <summary>(unmodifiable) (override) See '<see cref="EditNoteWindow.OverriddenTextBox"/>'</summary>
	protected override TextBox OverriddenTextBox
	{
		get
		{
			return MultiLineNoteTextBox;
		}
	}

	/// <summary>(unmodifiable) (override) See '<see cref="EditNoteWindow.OverriddenErrorPresenter"/>'</summary>
	protected override FrameworkElement OverriddenErrorPresenter
	{
		get
		{
			return ErrorPresenter;
		}
	}

	#endregion Overridden properties



	#region Events

	void ViewWindow_Loaded(object sender, RoutedEventArgs e)
	{
		ControlsUtils.FocusTextBox(MultiLineNoteTextBox, true);
	}

	void MultiLineNoteTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
	{
		// May block pasting text that would make the content longer than '<see cref="NoteSizeMax"/>'
		ControlsUtils.BlockPasteIfTooLong((TextBox)sender, e);
	}

	void OkayButton_Click(object sender, RoutedEventArgs e)
	{
		AcceptChanges();
	}

	#endregion Events



	#region Methods

	/// <summary>Present a GUI to interact with '<see cref="EditNoteWindow.Note"/>' modally
	/// </summary>
	/// <returns>result is null if user did not accept the note by clicking 'OK'</returns>
	public static string ShowDialog(string customTitle,
		string comment,
		string note,
		bool readOnly,
		TextValidations contentType,
		bool mustHaveContent,
		int noteSizeMax)
	{
		EditMultiLineNoteWindow window = new EditMultiLineNoteWindow(customTitle,
			comment,
			note,
			readOnly,
			contentType,
			mustHaveContent,
			noteSizeMax);

		if (!ControlsUtils.ShowDialog(window))
		{
			return null; // Aborted
		}
		return window.Note;
	}

	#endregion Methods
}
}
