using System.ComponentModel;
using Solrovex.Kernel;
namespace Solrovex.ActionProcessor;
/// <summary>
/// Processing state of a cryptogram. Retry differs from Error only in that the failure may be
/// temporary.
/// </summary>
public enum ActionProcessingStates
{
    /// <summary>
    /// Cryptogram has not yet been sent or received.
    /// </summary>
    Pending = 0,
    /// <summary>
    /// Encryption or decryption of the cryptogram failed, may be temporary.
    /// </summary>
    Retry = 1,
    /// <summary>
    /// Encryption or decryption of the cryptogram failed.
    /// </summary>
    Error = 2,
    /// <summary>
    /// Cryptogram sent to the recipient.
    /// </summary>
    Sent = 3,
    /// <summary>
    /// Cryptogram received from the sender.
    /// </summary>
    Received = 4,
    /// <summary>
    /// Content has been fully imported.
    /// </summary>
    [Description("Imported")]
    RecipientImported = 5,

    // The names callers use for the states above: not processed yet, to be retried, failed for
    // good, delivered, and finished.
    Unknown = Pending,
    CreatedNoRequestSent = Pending,
    ReadyToBegin = Pending,
    MustRetry = Retry,
    Retrying = Retry,
    InProgress = Retry,
    RequestSentNoReplyReceived = Retry,
    Failed = Error,
    Obstructed = Error,
    RequestDeniedOrAnsweredNoOrError = Error,
    Certified = Sent,
    RequestCompleteNoRepliesSent = Sent,
    ReplyCompleteAndSent = Sent,
    Processed = RecipientImported,
    Completed = Received
}
