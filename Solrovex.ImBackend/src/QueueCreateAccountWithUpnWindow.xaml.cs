/*
 * Dialog for entering, or viewing read-only, a contact's UPN together with tally entity name,
 * approval and alternative peer address for an account-creation request. The parameterless
 * constructor gives an editable form. The other constructor copies values from an existing request
 * and its progress, builds the UI and then makes the window read-only. Pressing OK validates the
 * text boxes, parses the UPN into Upn through an algorithm chosen from the text, and sets
 * DialogResult to true. Any non-critical failure is shown to the user and leaves the dialog open.
 */
using System;
using System.Windows;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;
using Solrovex.ActionProcessor;
using Solrovex.CoreDocuments;
using Solrovex.Controls;

namespace Solrovex.ImBackend
{
public partial class QueueCreateAccountWithUpnWindow: ViewWindow
{
  //
  // Constructors and destructors.
  //

  public QueueCreateAccountWithUpnWindow()
  {
    InitializeComponent();
    LoadUi();
  }

  public QueueCreateAccountWithUpnWindow(CreateAccountAnonymousActionRequest accountRequestToView,
    CreateAccountClientProgress accountRequestProgress)
  {
    ValidationUtils.ObjectHasContent(accountRequestToView, "accountRequestToView");
    ValidationUtils.ObjectHasContent(accountRequestProgress, "accountRequestProgress");

    // ReadOnly is set before the UI is built; the Loaded handler passes its negation to the focus
    // call.
    ReadOnly = true;
    UpnText = accountRequestToView.RecipientTextualUpn;
    TallyEntityName = accountRequestProgress.TallyEntityName;
    Approval = accountRequestProgress.Approval;
    AlternativePeerAddress = accountRequestProgress.AlternativePeerAddress;

    InitializeComponent();
    LoadUi();
    // This runs after LoadUi, so the copied values are already in the controls before they are
    // locked.
    ControlsUtils.MakeReadOnly(this);
  }

  //
  // Public properties.
  //

  public bool ReadOnly
  {
    get
    {
      return _ReadOnly;
    }

    private set
    {
      _ReadOnly = value;
    }
  }

  public string UpnText
  {
    get
    {
      return _UpnText;
    }

    set
    {
      // This is the same UPN rule that ValidateUi applies to the UPN text box.
      ValidationUtils.Text(value, -1, -1, TextValidations.Upn, "UpnText", null, null, true);
      _UpnText = value;
      OnPropertyChanged("UpnText");
    }
  }

  public Upn Upn
  {
    get
    {
      return _Upn;
    }

    protected set
    {
      ValidationUtils.ObjectHasContent(value, "Upn");
      _Upn = value;
      OnPropertyChanged("Upn");
    }
  }

  public string TallyEntityName
  {
    get
    {
      return _TallyEntityName;
    }

    set
    {
      // This is the same entity-name rule, with the same length arguments, that ValidateUi applies
      // to the tally entity name box.
      ValidationUtils.Text(value, -2, -1, TextValidations.EntityName, "TallyEntityName", null, null, true);
      _TallyEntityName = value;
      OnPropertyChanged("TallyEntityName");
    }
  }

  public TallyApprovals Approval
  {
    get
    {
      return _Approval;
    }

    set
    {
      _Approval = value;
      OnPropertyChanged("Approval");
    }
  }

  public AlternativePeerAddress AlternativePeerAddress
  {
    get
    {
      return _AlternativePeerAddress;
    }

    protected set
    {
      ValidationUtils.ObjectHasContent(value, "AlternativePeerAddress");
      _AlternativePeerAddress = value;
      OnPropertyChanged("AlternativePeerAddress");
    }
  }

  //
  // Event handling.
  //

  private void ViewWindow_Loaded(object sender, RoutedEventArgs e)
  {
    ControlsUtils.FocusTextBox(UpnOfContactTextBox, !ReadOnly);
  }

  private void OkayButton_Click(object sender, RoutedEventArgs e)
  {
    try
    {
      // Validation runs before saving. An exception from either step skips setting DialogResult,
      // so the dialog stays open.
      ValidateUi(ErrorPresenter);
      SaveUi(ErrorPresenter);
      DialogResult = true;
    }
    catch (Exception exception)
    {
      // Critical exceptions are rethrown with their stack trace kept; all others are only
      // displayed.
      if (ExceptionUtils.IsCritical(exception))
        throw ExceptionUtils.PreserveStackTrace(exception);

      ControlsUtils.ShowException(exception);
    }
  }

  //
  // Protected methods.
  //

  protected override void ValidateUi(FrameworkElement errorPresenter)
  {
    base.ValidateUi(errorPresenter);

    ValidationUtils.Text(UpnOfContactTextBox.Text, -1, -1, TextValidations.Upn, "UPN of contact", UpnOfContactTextBox, errorPresenter, true);
    ValidationUtils.Text(TallyEntityNameTextBox.Text, -2, -1, TextValidations.EntityName, "Tally entity name", TallyEntityNameTextBox, errorPresenter, true);
    ValidationUtils.Text(AlternativePeerAddressTextBox.Text, -2, -1, TextValidations.DomainName, "Alternative peer address", AlternativePeerAddressTextBox, errorPresenter, true);
    // The port text must be an integer from 0 to 65535. Unlike the checks above, it is given no
    // control or error presenter to mark.
    ValidationUtils.Integer(OverridingProcessingPortTextBox.Text, 0, 65535, "OverridingProcessingPort", null, null);
  }

  protected override void SaveUi(FrameworkElement errorPresenter)
  {
    base.SaveUi(errorPresenter);

    try
    {
      // The parse algorithm is picked from the UPN text itself, and that algorithm then parses the
      // same text.
      UpnAlg upnAlg = CoreDocumentsUtils.ExtractUpnAlg(UpnOfContactTextBox.Text);
      Upn = upnAlg.Parse(UpnOfContactTextBox.Text);
    }
    catch (Exception exception)
    {
      // Any failure, whether from picking the algorithm or from parsing, becomes a
      // ValidationException that wraps the original.
      throw new ValidationException("The UPN is invalid. Make sure that you and your contacts are using the newest version of the application.", exception, null);
    }
  }

  //
  // Private context data.
  //

  private bool _ReadOnly;
  private string _UpnText;
  private Upn _Upn;
  private string _TallyEntityName;
  /// <summary>
  /// These defaults apply to the editable form. An approval of UserApproved and a fresh address
  /// object mean neither property starts out null.
  /// </summary>
  private TallyApprovals _Approval = TallyApprovals.UserApproved;
  private AlternativePeerAddress _AlternativePeerAddress = new AlternativePeerAddress();
}
}
