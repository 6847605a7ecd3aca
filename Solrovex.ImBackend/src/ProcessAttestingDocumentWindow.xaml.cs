/*
 * Runs a supplied AttestingDocument over a file's contents in the background and keeps the
 * resulting bytes as MacValue. The property setters require a non-empty action name and file name
 * and a present document. ExecuteCore refuses a missing or zero-length file, streams it read-only
 * through AttestingDocument.Process under the shared progress object, logs the timing and returns
 * the bytes. BackgroundOperationSuccessful then stores them in MacValue.
 */
using System;
using System.Windows;
using System.IO;
using System.ComponentModel;
using Solrovex.Kernel;
using Solrovex.StarkDocuments;

namespace Solrovex.ImBackend
{
public partial class ProcessAttestingDocumentWindow: BackgroundOperationWindow
{
  //
  // Constructors and destructors.
  //

  protected ProcessAttestingDocumentWindow()
  {
    InitializeComponent();
    LoadUi();
  }

  public ProcessAttestingDocumentWindow(string actionName, string fileName, AttestingDocument attestingDocument)
  {
    ActionName = actionName;
    FileName = fileName;
    AttestingDocument = attestingDocument;

    InitializeComponent();
    LoadUi();
  }

  //
  // Public properties.
  //

  public string ActionName
  {
    get
    {
      return _ActionName;
    }

    protected set
    {
      // ActionName is only used as the prefix of the log line written after processing.
      ValidationUtils.TextHasContent(value, "ActionName");
      _ActionName = value;
      OnPropertyChanged("ActionName");
    }
  }

  public string FileName
  {
    get
    {
      return _FileName;
    }

    protected set
    {
      ValidationUtils.TextHasContent(value, "FileName");
      _FileName = value;
      OnPropertyChanged("FileName");
    }
  }

  public AttestingDocument AttestingDocument
  {
    get
    {
      return _AttestingDocument;
    }

    protected set
    {
      ValidationUtils.ObjectHasContent(value, "AttestingDocument");
      _AttestingDocument = value;
    }
  }

  public byte[] MacValue
  {
    get
    {
      return _MacValue;
    }

    protected set
    {
      ValidationUtils.ArrayHasContent(value, "MacValue");
      _MacValue = value;
      OnPropertyChanged("MacValue");
    }
  }

  //
  // Protected methods.
  //

  protected override void BackgroundOperationSuccessful(RunWorkerCompletedEventArgs e)
  {
    ValidationUtils.ObjectHasContent(e, "e");

    if (e.Result == null)
      return;

    // The as cast gives null for anything that is not a byte array, and the setter then passes
    // that through ArrayHasContent.
    MacValue = e.Result as byte[];
  }

  //
  // Protected methods.
  //

  protected override object ExecuteCore()
  {
    // The check runs when the work starts, not at construction. A zero-length file is refused just
    // like a missing one, and the file name is attached as exception detail.
    if ((!File.Exists(FileName)) || (FileUtils.GetFileSize(FileName, false) <= 0))
      throw new ValidationException("Can't process the file because it's missing or is empty.", null, null, new ExceptionDetail("File name", FileName));

    byte[] macValue;
    // FileShare.Read lets other readers keep the file open. The 16384-byte buffer and
    // sequential-scan hint suit a single forward pass.
    using (FileStream fileStream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read, 16384, FileOptions.SequentialScan))
      macValue = AttestingDocument.Process(fileStream, LongOperationProgress);

    // The file size is read again for the log, and the elapsed seconds are printed with one
    // decimal, for example "Verify: File "a.txt" of size 2048 was processed in 1.3 seconds."
    LogManager.Add(String.Format("{0}: File \"{1}\" of size {2} was processed in {3:0.0} seconds.", ActionName, FileName, FileUtils.GetFileSize(FileName, false), LongOperationProgress.ElapsedTime), false);

    return macValue;
  }

  //
  // Private context data.
  //

  private string _ActionName;
  private string _FileName;
  private AttestingDocument _AttestingDocument;
  private byte[] _MacValue;
}
}
