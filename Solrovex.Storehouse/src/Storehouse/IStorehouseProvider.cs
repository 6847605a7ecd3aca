using System;
using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.Storehouse
{
    /// <summary>
    /// Base storehouse provider; use this provider <see cref="IDocument"/> to store the storehouse information 
    /// that is needed in order to open the storehouse, manage it, etc.
    /// Call <see cref="OpenStorehouse"/> when making the initial connection.
    /// </summary>
    public interface IStorehouseProvider: IDocument
    {
        /// <summary>
        /// The attachment password maximum size in characters
        /// </summary>
        int StorehouseAttachmentsPasswordSize
        {
            // GetStorehouseAttachmentsPassword cuts the attachments password to at most this many
            // characters.
            get;
        }

        /// <summary>
        /// Returns whether the storehouse exists as a valid format
        /// </summary>
        bool StorehouseExists
        {
            // Checks both that the file exists and that the store can be queried.
            get;
        }

        /// <summary>
        /// Whether the provider uses a server engine
        /// </summary>
        bool UsesServerEngine
        {
            get;
        }

        /// <summary>
        /// The storehouse scripts
        /// </summary>
        IStorehouseScripts Scripts
        {
            get;
        }

        /// <summary>
        /// The storehouse script placeholders
        /// </summary>
        IStorehouseScriptPlaceholders ScriptPlaceholders
        {
            get;
        }

        /// <summary>
        /// The server storehouse name
        /// </summary>
        string ServerStorehouseName
        {
            get;
        }

        /// <summary>
        /// The storehouse access
        /// </summary>
        IStorehouseAccess Access
        {
            get;
        }

        /// <summary>
        /// The storehouse file name
        /// </summary>
        string FileName
        {
            get;
        }

        /// <summary>
        /// The <see cref="StorehouseHeader"/>'s user password; it is subject to be 
        /// changed with a call to <see cref="ChangeHeaderUserPassword(string)"/>
        /// </summary>
        string HeaderUserPassword
        {
            get;
        }

        /// <summary>
        /// The <see cref="IEncryptableDocument"/> of the header of the storehouse
        /// </summary>
        StorehouseHeader Header
        {
            // Provider implementations may load this on first access, and loading can fail with a
            // wrong password.
            get;
        }

        /// <summary>
        /// The serializer to use
        /// </summary>
        ISerializer Serializer
        {
            get;
        }

        /// <summary>
        /// Returns true if a given <paramref name="exception"/> occurs due to a timeout
        /// </summary>
        /// <param name="exception">The exception thrown while running any method using the open storehouse</param>
        bool IsTimeoutException(Exception exception);

        /// <summary>
        /// Creates/initializes a new storehouse using an <paramref name="adminConnectionString"/>;
        /// See <see cref="StorehouseUtils.CreateStorehouse(IStorehouseProvider, string, StorehouseEntropy, StorehouseConfiguration)"/>
        /// </summary>
        /// <param name="adminConnectionString">The database administrator connection string or null it is not needed or already exists</param>
        void CreateStorehouse(string adminConnectionString);

        /// <summary>
        /// Opens the storehouse; call it when making the initial connection
        /// </summary>
        void OpenStorehouse();

        /// <summary>
        /// Compacts the storehouse; the connections to the storehouse must be closed
        /// </summary>
        /// <param name="adminConnectionString">The administration connection string</param>
        /// <param name="alsoVerifyAndRepair">If true, the database will be also verified and repaired</param>
        void CompactStorehouse(string adminConnectionString, bool alsoVerifyAndRepair);

        /// <summary>
        /// Creates a new <see cref="IStorehouseTransaction"/> instance
        /// </summary>
        IStorehouseTransaction CreateTransaction();

        /// <summary>
        /// Returns the file name of the main storehouse attachment
        /// </summary>
        string GetStorehouseMainAttachmentFileName();

        /// <summary>
        /// Returns the current storehouse attachments password
        /// </summary>
        string GetStorehouseAttachmentsPassword();

        /// <summary>
        /// Saves a given <paramref name="header"/> with a given <paramref name="headerUserPassword"/> 
        /// and sets the internal <see cref="Header"/> and <see cref="HeaderUserPassword"/> to the given values
        /// </summary>
        /// <param name="header">The future header <see cref="IDocument"/> to use</param>
        /// <param name="headerUserPassword">The <see cref="HeaderUserPassword"/> to use</param>
        void SaveHeader(StorehouseHeader header, string headerUserPassword);

        /// <summary>
        /// Loads the header <see cref="IDocument"/> from the storehouse and sets it as the internal <see cref="Header"/> 
        /// if the internal header was null
        /// </summary>
        void LoadHeader();

        /// <summary>
        /// Changes the current header <see cref="IDocument"/>'s user password to a given 
        /// <paramref name="headerUserPassword"/>
        /// </summary>
        /// <param name="headerUserPassword">The <see cref="HeaderUserPassword"/> to use</param>
        void ChangeHeaderUserPassword(string headerUserPassword);
    }
}
