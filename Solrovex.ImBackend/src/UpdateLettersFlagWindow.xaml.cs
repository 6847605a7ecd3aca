/*
 * Replaces one flag with another on stored letters as a background operation and reports how many
 * were changed. The constructor records both flags. ExecuteCore passes them to the storehouse's
 * post-flag update together with the progress object and returns the count.
 * BackgroundOperationSuccessful then copies that count into UpdatedCount.
 */
using System.Windows;
using System.ComponentModel;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;
using Solrovex.ApplicationBackend;

namespace Solrovex.ImBackend
{
public partial class UpdateLettersFlagWindow: BackgroundOperationWindow
{
  //
  // Constructors and destructors.
  //

  protected UpdateLettersFlagWindow()
  {
    InitializeComponent();
    LoadUi();
  }

  public UpdateLettersFlagWindow(ApplicationModel applicationModel, string flagToUpdate, string newFlag)
    : base(applicationModel)
  {
    FlagToUpdate = flagToUpdate;
    NewFlag = newFlag;

    InitializeComponent();
    LoadUi();
  }

  //
  // Public properties.
  //

  public string FlagToUpdate
  {
    get
    {
      return _FlagToUpdate;
    }

    protected set
    {
      _FlagToUpdate = value;
      OnPropertyChanged("FlagToUpdate");
    }
  }

  public string NewFlag
  {
    get
    {
      return _NewFlag;
    }

    protected set
    {
      _NewFlag = value;
      OnPropertyChanged("NewFlag");
    }
  }

  public int UpdatedCount
  {
    get
    {
      return _UpdatedCount;
    }

    protected set
    {
      _UpdatedCount = value;
      OnPropertyChanged("UpdatedCount");
    }
  }

  //
  // Protected methods.
  //

  protected override void BackgroundOperationSuccessful(RunWorkerCompletedEventArgs e)
  {
    ValidationUtils.ObjectHasContent(e, "e");

    // Without a result UpdatedCount keeps its previous value.
    if (e.Result == null)
      return;

    UpdatedCount = (int)e.Result;
  }

  //
  // Protected methods.
  //

  protected override object ExecuteCore()
  {
    int updatedCount = 0;

    // An abort is absorbed, so a cancelled run returns whatever UpdatePostsFlag had written into
    // the out variable, or zero if it wrote nothing.
    try
    {
      // typeof(Letter) is passed as the post type, which restricts the update to letters.
      ApplicationBackendStorehouse.UpdatePostsFlag(StorehouseModel.StorehouseProvider, FlagToUpdate, NewFlag, typeof(Letter), LongOperationProgress, out updatedCount);
    }
    catch (AbortLongOperationException)
    {
    }

    return updatedCount;
  }

  //
  // Private context data.
  //

  private string _FlagToUpdate;
  private string _NewFlag;
  private int _UpdatedCount;
}
}
