/*
 * Transforms one file into another in the background through a supplied SecuringDocument, and
 * keeps the byte value that Process returns as MacValue. IsEncrypt is handed to Process to choose
 * the direction. The setters require a non-empty action name, non-empty source and destination
 * names and a present document. ExecuteCore refuses a missing or empty source and opens both
 * streams. It lets Process copy between them under the shared progress object, logs the source
 * size and elapsed time, and returns the bytes for BackgroundOperationSuccessful to store.
 */
using System;
using System.Windows;
using System.IO;
using System.ComponentModel;
using Solrovex.Kernel;
using Solrovex.StarkDocuments;

namespace Solrovex.ImBackend
{
public partial class ProcessSecuringDocumentWindow: BackgroundOperationWindow
{
  //
  // Constructors and destructors.
  //

  protected ProcessSecuringDocumentWindow()
  {
    InitializeComponent();
    LoadUi();
  }

  public ProcessSecuringDocumentWindow(string actionName, string sourceFileName, string destinationFileName, SecuringDocument securingDocument, bool isEncrypt)
  {
    ActionName = actionName;
    SourceFileName = sourceFileName;
    DestinationFileName = destinationFileName;
    SecuringDocument = securingDocument;
    IsEncrypt = isEncrypt;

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
      ValidationUtils.TextHasContent(value, "ActionName");
      _ActionName = value;
      OnPropertyChanged("ActionName");
    }
  }

  public string SourceFileName
  {
    get
    {
      return _SourceFileName;
    }

    protected set
    {
      ValidationUtils.TextHasContent(value, "SourceFileName");
      _SourceFileName = value;
      OnPropertyChanged("SourceFileName");
    }
  }

  public string DestinationFileName
  {
    get
    {
      return _DestinationFileName;
    }

    protected set
    {
      ValidationUtils.TextHasContent(value, "DestinationFileName");
      _DestinationFileName = value;
      OnPropertyChanged("DestinationFileName");
    }
  }

  public SecuringDocument SecuringDocument
  {
    get
    {
      return _SecuringDocument;
    }

    protected set
    {
      ValidationUtils.ObjectHasContent(value, "SecuringDocument");
      _SecuringDocument = value;
    }
  }

  public bool IsEncrypt
  {
    get
    {
      return _IsEncrypt;
    }

    // IsEncrypt has no validation and, unlike the other properties, raises no change notification.
    protected set
    {
      _IsEncrypt = value;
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

    // A result that is not a byte array becomes null here and meets ArrayHasContent in the setter.
    MacValue = e.Result as byte[];
  }

  //
  // Protected methods.
  //

  protected override object ExecuteCore()
  {
    // Only the source is checked. A zero-length source is refused the same way as a missing one,
    // before the destination is touched.
    if ((!File.Exists(SourceFileName)) || (FileUtils.GetFileSize(SourceFileName, false) <= 0))
      throw new ValidationException("Can't process the file because it's missing or is empty.", null, null, new ExceptionDetail("File name", SourceFileName));

    byte[] macValue;
    // The destination opens only after the source opened successfully. FileMode.Create truncates
    // an existing file or makes a new one. FileShare.None keeps others out of it until both
    // streams are disposed at the end of the using block.
    using (FileStream sourceFileStream = new FileStream(SourceFileName, FileMode.Open, FileAccess.Read, FileShare.Read, 16384, FileOptions.SequentialScan))
    using (FileStream destinationFileStream = new FileStream(DestinationFileName, FileMode.Create, FileAccess.Write, FileShare.None, 16384, FileOptions.SequentialScan))
      macValue = SecuringDocument.Process(sourceFileStream, destinationFileStream, IsEncrypt, LongOperationProgress);

    // The size in the log line is the source file's, not the destination's.
    LogManager.Add(String.Format("{0}: File \"{1}\" of size {2} was processed in {3:0.0} seconds.", ActionName, SourceFileName, FileUtils.GetFileSize(SourceFileName, false), LongOperationProgress.ElapsedTime), false);

    return macValue;
  }

  //
  // Private context data.
  //

  private string _ActionName;
  private string _SourceFileName;
  private string _DestinationFileName;
  private SecuringDocument _SecuringDocument;
  private bool _IsEncrypt;
  private byte[] _MacValue;
}
}
