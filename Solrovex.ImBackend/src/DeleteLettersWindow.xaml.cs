/*
 * Deletes the stored letters that carry a given flag as a background operation and reports how
 * many were removed. The public constructor records the flag and a Locator callback before
 * building the UI. ExecuteCore, run by the background window base, hands both to the storehouse
 * together with the progress object and returns the count. BackgroundOperationSuccessful then
 * copies that count into DeletedCount.
 */
using System;
using System.Windows;
using System.ComponentModel;
using Solrovex.Kernel;
using Solrovex.CoreDocuments;
using Solrovex.PeerDocuments;
using Solrovex.ApplicationBackend;

namespace Solrovex.ImBackend
{
public partial class DeleteLettersWindow: BackgroundOperationWindow
{
  //
  // Constructors and destructors.
  //

  protected DeleteLettersWindow()
  {
    InitializeComponent();
    LoadUi();
  }

  public DeleteLettersWindow(ApplicationModel applicationModel, string flagToDelete, Action<Locator> afterDeleteAction)
    : base(applicationModel)
  {
    FlagToDelete = flagToDelete;
    AfterDeleteAction = afterDeleteAction;

    InitializeComponent();
    LoadUi();
  }

  //
  // Public properties.
  //

  public string FlagToDelete
  {
    get
    {
      return _FlagToDelete;
    }

    protected set
    {
      _FlagToDelete = value;
      OnPropertyChanged("FlagToDelete");
    }
  }

  public int DeletedCount
  {
    get
    {
      return _DeletedCount;
    }

    protected set
    {
      _DeletedCount = value;
      OnPropertyChanged("DeletedCount");
    }
  }

  //
  // Protected methods.
  //

  protected override void BackgroundOperationSuccessful(RunWorkerCompletedEventArgs e)
  {
    ValidationUtils.ObjectHasContent(e, "e");

    // Without a result DeletedCount keeps its previous value.
    if (e.Result == null)
      return;

    DeletedCount = (int)e.Result;
  }

  //
  // Protected methods.
  //

  protected override object ExecuteCore()
  {
    int deletedCount = 0;

    // An abort is absorbed so a cancelled run still finishes normally, returning whatever
    // DeleteLetters had written into the out variable, or zero if it wrote nothing.
    try
    {
      StorehouseModel storehouseModel = StorehouseModel;
      ApplicationBackendStorehouse.DeleteLetters(storehouseModel.StorehouseProvider, FlagToDelete, AfterDeleteAction, LongOperationProgress,
        storehouseModel.ActionServiceManager, storehouseModel.ActionClientManager, out deletedCount);
    }
    catch (AbortLongOperationException)
    {
    }

    return deletedCount;
  }

  //
  // Private context data.
  //

  private Action<Locator> AfterDeleteAction;

  private string _FlagToDelete;
  private int _DeletedCount;
}
}
