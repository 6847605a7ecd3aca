using System;
using System.IO;
using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Serialization;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Storehouse
{
    /// <summary>
    /// Base implementation of the storehouse provider
    /// </summary>
    public abstract class StorehouseProvider: IStorehouseProvider
    {
        /// <summary>
        /// Whether the existence of the storehouse has been confirmed
        /// </summary>
        private bool _StorehouseExists;

        /// <summary>
        /// The <see cref="Access"/> internal storage
        /// </summary>
        private IStorehouseAccess _Access;

        /// <summary>
        /// The <see cref="FileName"/> internal storage
        /// </summary>
        private string _FileName;

        /// <summary>
        /// The <see cref="HeaderUserPassword"/> internal storage
        /// </summary>
        private string _HeaderUserPassword;

        /// <summary>
        /// The <see cref="Header"/> internal storage
        /// </summary>
        private StorehouseHeader _Header;

        /// <summary>
        /// The <see cref="Serializer"/> internal storage
        /// </summary>
        private ISerializer _Serializer;

        #region Dependency Interface

        /// <summary>
        /// See base
        /// </summary>
        public abstract int StorehouseAttachmentsPasswordSize
        {
            get;
        }

        /// <summary>
        /// See base
        /// </summary>
        public abstract bool UsesServerEngine
        {
            get;
        }

        /// <summary>
        /// See base
        /// </summary>
        public abstract IStorehouseScripts Scripts
        {
            get;
            protected set;
        }

        /// <summary>
        /// See base
        /// </summary>
        public abstract IStorehouseScriptPlaceholders ScriptPlaceholders
        {
            get;
            protected set;
        }

        /// <summary>
        /// See base
        /// </summary>
        public abstract bool IsTimeoutException(Exception exception);

        /// <summary>
        /// See base
        /// </summary>
        public abstract void CreateStorehouse(string adminConnectionString);

        /// <summary>
        /// Creates the given storehouse realms
        /// </summary>
        public abstract void CreateStorehouseRealms(Strings storehouseRealms);

        /// <summary>
        /// See base
        /// </summary>
        public abstract void CompactStorehouse(string adminConnectionString, bool alsoVerifyAndRepair);

        /// <summary>
        /// See base
        /// </summary>
        public abstract IStorehouseTransaction CreateTransaction();

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        protected StorehouseProvider()
        {
        }

        /// <summary>
        /// Constructor of an existing storehouse
        /// </summary>
        /// <param name="access">The <see cref="Access"/> to use</param>
        /// <param name="fileName">The <see cref="FileName"/> to use</param>
        /// <param name="headerUserPassword">The <see cref="HeaderUserPassword"/> to use</param>
        /// <param name="header">The <see cref="Header"/> to use; if null, it is loaded on demand using <paramref name="headerUserPassword"/></param>
        /// <param name="serializer">The <see cref="Serializer"/> to use</param>
        protected StorehouseProvider(
            IStorehouseAccess   access,
            string              fileName,
            string              headerUserPassword,
            StorehouseHeader    header,
            ISerializer         serializer)
        {
            Access              = access;
            FileName            = fileName;
            HeaderUserPassword  = headerUserPassword;

            if (header != null)
            {
                Header          = header;
            }

            Serializer          = serializer;
        }

        /// <summary>
        /// See base
        /// </summary>
        public virtual bool StorehouseExists
        {
            get
            {
                // A missing file resets the cached flag, so a deleted and recreated store is
                // probed again.
                bool result = File.Exists(FileName);

                if (!result)
                {
                    _StorehouseExists = false;
                }

                if (result &&
                    !_StorehouseExists)
                {
                    // The configuration count is queried only to prove the store has a readable
                    // schema; the result is cached so later calls skip the query.
                    IStorehouseTransaction transaction = CreateTransaction();

                    try
                    {
                        int count = transaction.CountSpeckles(
                            new PortableTypes(typeof(StorehouseConfiguration)), null, "StorehouseConfiguration");

                        // Any non-negative count, zero included, counts as valid; only a failure
                        // marks the store as not existing.
                        _StorehouseExists = (count >= 0);

                        transaction.Commit();
                    }
                    catch (Exception exception)
                    {
                        // The transaction is rolled back before rethrowing so it is not left open.
                        transaction.Rollback();

                        throw exception.PreserveStackTrace();
                    }
                }

                return result && _StorehouseExists;
            }
        }

        /// <summary>
        /// See base
        /// </summary>
        public string ServerStorehouseName
        {
            get
            {
                return Path.GetFileNameWithoutExtension(FileName);
            }
        }

        /// <summary>
        /// See base
        /// </summary>
        [Serialize]
        public IStorehouseAccess Access
        {
            get
            {
                return _Access;
            }

            protected set
            {
                ValidationUtils.ObjectHasContent(value, "Access");
                _Access = value;
            }
        }

        /// <summary>
        /// See base
        /// </summary>
        [Serialize]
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
            }
        }

        /// <summary>
        /// See base
        /// </summary>
        [Serialize]
        public string HeaderUserPassword
        {
            get
            {
                return _HeaderUserPassword;
            }

            protected set
            {
                ValidationUtils.Password(value, "HeaderUserPassword");
                _HeaderUserPassword = value;
            }
        }

        /// <summary>
        /// See base
        /// </summary>
        [Serialize]
        public StorehouseHeader Header
        {
            get
            {
                // The header is loaded lazily from the file on first access.
                if (_Header != null)
                {
                    return _Header;
                }

                LoadHeader();
                // LoadHeader either sets _Header or throws, so this is not null after a normal
                // return.
                return _Header; 
            }

            protected set
            {
                ValidationUtils.ObjectHasContent(value, "Header");
                _Header = value;
            }
        }

        /// <summary>
        /// See base
        /// </summary>
        [Serialize]
        public ISerializer Serializer
        {
            get
            {
                return _Serializer;
            }

            protected set
            {
                ValidationUtils.ObjectHasContent(value, "Serializer");
                _Serializer = value;
            }
        }

        /// <summary>
        /// Returns the standard storehouse realms
        /// </summary>
        protected virtual Strings GetStandardStorehouseRealms()
        {
            return StorehouseUtils.GetStandardStorehouseRealms();
        }

        /// <summary>
        /// Replaces in a given <paramref name="text"/> the StorehouseFileName with a given <paramref name="storehouseFileName"/>,
        /// ServerStorehouseName with the given <paramref name="serverStorehouseName"/>, 
        /// and StorehouseAttachmentsPassword with a <paramref name="attachmentsPassword"/>
        /// </summary>
        /// <param name="text">The text in which to replace the placeholders</param>
        /// <param name="storehouseFileName">The storehouse file name</param>
        /// <param name="serverStorehouseName">The server storehouse name</param>
        /// <param name="attachmentsPassword">The attachments password</param>
        protected string ReplacePlaceholders(string text, string storehouseFileName, string serverStorehouseName, string attachmentsPassword)
        {
            ValidationUtils.TextHasContent(text, "text");
            ValidationUtils.TextHasContent(storehouseFileName, "storehouseFileName");
            ValidationUtils.TextHasContent(serverStorehouseName, "serverStorehouseName");
            ValidationUtils.TextHasContent(attachmentsPassword, "attachmentsPassword");

            text = TextUtils.Replace(text, "{StorehouseFileName}", storehouseFileName);
            text = TextUtils.Replace(text, "{ServerStorehouseName}", serverStorehouseName);
            text = TextUtils.Replace(text, "{StorehouseAttachmentsPassword}", attachmentsPassword);
            return text;
        }

        /// <summary>
        /// See base
        /// </summary>
        public virtual void OpenStorehouse()
        {
            CreateStorehouseRealms(GetStandardStorehouseRealms());
        }

        /// <summary>
        /// See base
        /// </summary>
        public virtual string GetStorehouseMainAttachmentFileName()
        {
            return Path.ChangeExtension(FileName, ".vstoreattach");
        }

        /// <summary>
        /// See base
        /// </summary>
        public virtual string GetStorehouseAttachmentsPassword()
        {
            // The password is the Base64 form of the attachments key, cut to at most
            // StorehouseAttachmentsPasswordSize characters.
            string text = Convert.ToBase64String(Header.AttachmentsKey);
            return text.Substring(0, Math.Min(text.Length, StorehouseAttachmentsPasswordSize));
        }

        /// <summary>
        /// See base
        /// </summary>
        public virtual void SaveHeader(StorehouseHeader header, string headerUserPassword)
        {
            ValidationUtils.ObjectHasContent(header, "header");
            ValidationUtils.Password(headerUserPassword, "headerUserPassword");

            // This value is used as the salt for the password blend and saved with the envelope.
            // It is separate from header.AttachmentsKey and does not change that key.
            byte[] attachmentsKey       = EntropyPool.GetBytes(header.SymmAlg.AlgSizeBytes, true);
            byte[] userPassword         = header.GenerateBlendedUserPassword(attachmentsKey, headerUserPassword);

            // The header is written and then verified, and only then are the cached header and
            // password replaced, so a failed save leaves the old state.
            SymmEncryptedEnvelope.SaveToFileVerify(
                header.InstanceLocator, header, attachmentsKey, userPassword,
                header.MacAlg, header.CompressionAlg, header.SymmAlg, header.PasswordBlenderAlg, 
                FileName, Serializer, true);

            _Header = header;
            HeaderUserPassword = headerUserPassword;
        }

        /// <summary>
        /// See base
        /// </summary>
        public virtual void LoadHeader()
        {
            // An already loaded or supplied header is kept; the file is not reread.
            if (_Header != null)
            {
                return;
            }

            try
            {
                IDeserializer fileDeserializer = null;
                SymmEncryptedEnvelope envelope = Serialization.SerializationUtils.LoadFromFile(
                    FileName, typeof(SymmEncryptedEnvelope), out fileDeserializer) as SymmEncryptedEnvelope;

                ValidationUtils.ObjectHasContent(envelope, "see");
                // The salt stored in the envelope is combined with the current password to rebuild
                // the key used when saving.
                byte[] userPassword = envelope.PasswordBlenderAlg.GenerateBlendedPassword(
                    envelope.Salt, HeaderUserPassword, true);
                IDeserializer envelopeDeserializer = null;
                EncryptedEnvelope.LoadFromEnvelope(envelope, userPassword, typeof(StorehouseHeader), out envelopeDeserializer);
                StorehouseHeader header = envelope.EncryptableDocument as StorehouseHeader;

                ValidationUtils.ObjectType<StorehouseHeader>(header, "header");
                _Header = header;
            }
            catch (Exception exception)
            {
                // Aborts pass through unchanged; any other failure, a wrong password included, is
                // reported as a failure to open the store.
                if (exception.IsAbort())
                {
                    throw exception.PreserveStackTrace();
                }

                throw new FailedOpenStorehouseException(
                    "Failed to open the storehouse. The header was not found. Ensure that the password is correct.", exception);
            }
        }

        /// <summary>
        /// See base
        /// </summary>
        public virtual void ChangeHeaderUserPassword(string headerUserPassword)
        {
            // The same header and keys are saved again, so only the password-derived envelope key
            // changes.
            SaveHeader(Header, headerUserPassword);
        }
    }
}
