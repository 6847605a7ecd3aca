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
    RecipientImported = 5
}
