namespace Solrovex.Controls
{
using Solrovex.Kernel;
using System;
using System.Windows;
using System.Windows.Controls;

/// <summary>Base of the windows to edit or view the text of a note, which is validated as
/// '<see cref="ContentType"/>' when the user accepts it
/// </summary>
public abstract class EditNoteWindow : ViewWindow
{
	#region Constants

	/// <summary>'<see cref="WindowTitle"/>' when no custom title is given</summary>
	public const string WindowTitleDef = "Note";

	#endregion Constants



	#region Construction and destruction

	/// <summary>constructs</summary>
	/// <remarks>This constructor is required to use '<see cref="Activator"/>' to create '<see cref="EditNoteWindow"/>'
	/// subclasses
	/// </remarks>
	protected EditNoteWindow()
	{
	}

	/// <summary>constructs</summary>
	/// <param name="customTitle">custom title of the window, null or empty uses '<see cref="WindowTitleDef"/>'</param>
	/// <param name="comment">text shown above the note, e.g. what to type, may be null</param>
	/// <param name="note">See '<see cref="Note"/>'</param>
	/// <param name="readOnly">true to only show the note, which is then not validated</param>
	/// <param name="contentType">kind of text the note must be</param>
	/// <param name="mustHaveContent">false lets the note be empty</param>
	/// <param name="noteSizeMax">maximum count of characters of the note</param>
	protected EditNoteWindow(string customTitle,
		string comment,
		string note,
		bool readOnly,
		TextValidations contentType,
		bool mustHaveContent,
		int noteSizeMax)
	{
		// Set before the subclass runs InitializeComponent, so the first binding pass reads them.
		CustomTitle = customTitle;
		Comment = comment;
		Note = note;
		ReadOnly = readOnly;
		ContentType = contentType;
		MustHaveContent = mustHaveContent;
		NoteSizeMax = noteSizeMax;
	}
	#endregion Construction and destruction



	#region Public properties

	/// <summary>(unmodifiable) custom title of the window, may be null</summary>
	public string CustomTitle { get; protected set; }

	/// <summary>(unmodifiable) title of the window</summary>
	public string WindowTitle
	{
		get
		{
			return CustomTitle.HasContent() ? CustomTitle : WindowTitleDef;
		}
	}

	/// <summary>(unmodifiable) text shown above the note, may be null</summary>
	public string Comment { get; protected set; }

	/// <summary>(unmodifiable) text of the note, set by '<see cref="AcceptChanges()"/>' once the user accepts it</summary>
	public string Note { get; protected set; }

	/// <summary>(unmodifiable) true if the note is only shown</summary>
	public bool ReadOnly { get; protected set; }

	/// <summary>(unmodifiable) kind of text the note must be</summary>
	public TextValidations ContentType { get; protected set; }

	/// <summary>(unmodifiable) false if the note may be empty</summary>
	public bool MustHaveContent { get; protected set; }

	/// <summary>(unmodifiable) maximum count of characters of the note, also the text box's maximum length</summary>
	public int NoteSizeMax { get; protected set; }

	#endregion Public properties



	#region Overridable properties

	/// <summary>(unmodifiable) Text box in GUI to interact with the note text</summary>
	protected abstract TextBox OverriddenTextBox { get; }

	/// <summary>(unmodifiable) Label in GUI to present 'Note' validation errors if any</summary>
	protected abstract FrameworkElement OverriddenErrorPresenter { get; }

	#endregion Overridable properties



	#region Methods

	/// <summary>Validates the text of '<see cref="OverriddenTextBox"/>', stores it in '<see cref="Note"/>'
	/// and closes the window accepting it; a validation error is shown and the window stays open
	/// </summary>
	protected void AcceptChanges()
	{
		try
		{
			string note = OverriddenTextBox.Text;
			if (!ReadOnly)
			{
				ValidateUi(OverriddenErrorPresenter);
				// 0 lets the note be empty; -1 takes the content type's minimum, which is at least 1.
				ValidationUtils.Text(note, MustHaveContent ? -1 : 0, NoteSizeMax, ContentType,
					"Note", OverriddenTextBox, OverriddenErrorPresenter);
			}
			Note = note;
			DialogResult = true;
		}
		catch (Exception ex)
		{
			if (ex.IsCritical())
			{
				throw ex.PreserveStackTrace();
			}
			ControlsUtils.ShowException(ex);
		}
	}

	#endregion Methods
}
}
