using Solrovex.ActionProcessor;
using Solrovex.BinarySerialization;
using Solrovex.Crypto;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Hash;
using Solrovex.Crypto.Mac;
using Solrovex.Crypto.Symmetric;
using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.Serialization;
using Solrovex.Storehouse;
using Solrovex.XmlSerialization;

namespace Solrovex.ApplicationBackend
	{
	/// <summary>
	/// Chooses algorithms to select the best implementations and ensure the correct node compatibility and the platform independence of the application.
	/// </summary>
	public class AlgorithmPool : IKernelAlgorithmPool, ISerializationAlgorithmPool, ICryptoAlgorithmPool, ICoreAlgorithmPool
		{
		/// <summary>
		/// Created lazily. Every read takes the lock, so only one instance is ever built.
		/// </summary>
		private static AlgorithmPool _Instance;
		private static readonly object InstanceLock = new object();

		/// <summary>
		/// AlgorithmPool objects are immutable and therefore, we implement the Singleton pattern for this class.
		/// </summary>
		public static AlgorithmPool Instance
			{
			get
				{
				lock (InstanceLock)
					{
					if (_Instance != null)
						return _Instance;

					_Instance = new AlgorithmPool();

					return _Instance;
					}
				}
			}

		/// <summary>
		/// Returns the default name of the folder with the custom emoticons.
		/// </summary>
		public static string GetCustomEmoticonsFolderName ()
			{
			return AssemblyUtils.GetApplicationDataFolderName("CustomEmoticons");
			}

		/// <summary>
		/// Returns the default name of the root folder to save downloaded and received attachments.
		/// </summary>
		public static string GetDefaultRootSaveFolderName ()
			{
			return AssemblyUtils.GetApplicationDataFolderName("Downloaded");
			}

		/// <summary>
		/// Gets the default EntropyAlg object.
		/// </summary>
		public static EntropyAlg GetDefaultEntropyAlg ()
			{
			// Static, so callers can get it without an instance. Its PKCS7 padding does not follow
			// GetSymmPadding.
			return new Mash(new Utf8(), new Sha512(), new Rijndael256(SymmPaddings.None));
			}

		/// <summary>
		/// Returns the TextEncoding object supported by the current AlgorithmPool.
		/// </summary>
		public virtual TextEncoding GetTextEncoding ()
			{
			// The serializers, paddings, password blender and storehouse header all take this
			// encoding, so an override changes them together.
			return new Utf8();
			}

		/// <summary>
		/// Returns the ICommunicationFrameAlg object supported by the current AlgorithmPool.
		/// </summary>
		public virtual ICommunicationFrameAlg GetCommunicationFrameAlg ()
			{
			return new Cofa();
			}

		/// <summary>
		/// Returns the ISerializer object of the binary algorithm supported by the current AlgorithmPool.
		/// </summary>
		public virtual ISerializer GetBinarySerializer ()
			{
			return new BinarySerializer(GetTextEncoding());
			}

		/// <summary>
		/// Returns the ISerializer object of the XML algorithm supported by the current AlgorithmPool.
		/// </summary>
		public virtual ISerializer GetXmlSerializer ()
			{
			return new XmlSerializer(GetTextEncoding());
			}

		/// <summary>
		/// Returns the ISerializer object supported by the current AlgorithmPool.
		/// </summary>
		public virtual ISerializer GetSerializer ()
			{
			// The same binary format as GetBinarySerializer, and it pairs with BinaryDeserializer
			// in GetDeserializer. Changing one without the other makes serialized data unreadable
			// here.
			return new BinarySerializer(GetTextEncoding());
			}

		/// <summary>
		/// Returns the IDeserializer object supported by the current AlgorithmPool.
		/// </summary>
		public virtual IDeserializer GetDeserializer ()
			{
			return new BinaryDeserializer(GetTextEncoding());
			}

		/// <summary>
		/// Returns the IHashSerializer object supported by the current AlgorithmPool.
		/// </summary>
		public virtual IHashSerializer GetHashSerializer (bool serializeValueTypeName)
			{
			return new BinaryHashSerializer(GetTextEncoding(), serializeValueTypeName);
			}

		/// <summary>
		/// Returns the IHashSerializer that is suitable for obtaining hash with equality semantics.
		/// </summary>
		public virtual IHashSerializer GetHashSerializerForEquality ()
			{
			// Value type names are always included in the hash input.
			return new BinaryHashSerializer(GetTextEncoding(), serializeValueTypeName: true);
			}

		/// <summary>
		/// Returns the ISerializer object to export data in the node's visible format.
		/// </summary>
		/// <remarks>
		/// For a specific algorithm pool, this could be the same as GetSerializer.
		/// </remarks>
		public virtual ISerializer GetSerializerForExport ()
			{
			// Export uses XML while internal serialization is binary.
			return GetXmlSerializer();
			}

		/// <summary>
		/// Returns the EntropyAlg object supported by the current AlgorithmPool.
		/// </summary>
		public virtual EntropyAlg GetEntropyAlg ()
			{
			return GetDefaultEntropyAlg();
			}

		/// <summary>
		/// Returns the HashAlg object supported by the current AlgorithmPool.
		/// </summary>
		public virtual HashAlg GetHashAlg ()
			{
			return new Sha512();
			}

		/// <summary>
		/// Returns the MacAlg object supported by the current AlgorithmPool.
		/// </summary>
		public virtual MacAlg GetMacAlg ()
			{
			return new Bck(new Sha512());
			}

		/// <summary>
		/// Returns the SymmPaddings value supported by the current AlgorithmPool.
		/// </summary>
		public virtual SymmPaddings GetSymmPadding ()
			{
			// GetSymmAlg reads this and GetSymmChaining, so overriding either changes the cipher
			// used by every envelope and the storehouse header.
			return SymmPaddings.Zeros;
			}

		/// <summary>
		/// Returns the SymmChainings value supported by the current AlgorithmPool.
		/// </summary>
		public virtual SymmChainings GetSymmChaining ()
			{
			return SymmChainings.SerialNoFeedback;
			}

		/// <summary>
		/// Returns the SymmAlg object supported by the current AlgorithmPool.
		/// </summary>
		public virtual SymmAlg GetSymmAlg ()
			{
			return new Rijndael256(GetSymmPadding(), GetSymmChaining());
			}

		/// <summary>
		/// Returns the IAsymmEncryptionPaddingAlg object supported by the current AlgorithmPool.
		/// </summary>
		public IAsymmEncryptionPaddingAlg GetAsymmEncryptionPadding ()
			{
			// This method is not virtual, but it follows the virtual GetTextEncoding and
			// GetHashAlg. The same holds for GetAsymmSigningPadding.
			return new Vshe(GetTextEncoding(), GetHashAlg());
			}

		/// <summary>
		/// Returns the IAsymmSigningPaddingAlg object supported by the current AlgorithmPool.
		/// </summary>
		public IAsymmSigningPaddingAlg GetAsymmSigningPadding ()
			{
			return new Vshs(GetTextEncoding(), GetHashAlg());
			}

		/// <summary>
		/// Returns the AsymmAlg object supported by the current AlgorithmPool.
		/// </summary>
		public virtual AsymmAlg GetAsymmAlg (AlgorithmSecurityLevel algorithmSecurityLevel)
			{
			// Each level maps to a fixed RSA key size. An unlisted level throws.
			switch (algorithmSecurityLevel)
				{
				case AlgorithmSecurityLevel.Normal:
					return new Rsa2048();

				case AlgorithmSecurityLevel.High:
					return new Rsa4096();

				case AlgorithmSecurityLevel.Maximum:
					return new Rsa8192();

				default:
					throw ValidationUtils.Unhandled(algorithmSecurityLevel, nameof(algorithmSecurityLevel));
				}
			}

		/// <summary>
		/// Returns a new AsymmAlg object already containing a key pair, created by the current AlgorithmPool.
		/// </summary>
		public virtual AsymmAlg GenerateAsymmAlg (AlgorithmSecurityLevel algorithmSecurityLevel, LongOperationProgress lop)
			{
			var asymmAlg = GetAsymmAlg(algorithmSecurityLevel);
			// Key generation runs here and reports progress through lop.
			asymmAlg.GenerateKeyPair(lop);
			return asymmAlg;
			}

		/// <summary>
		/// Returns the CompressionAlg object supported by the current AlgorithmPool.
		/// </summary>
		public virtual CompressionAlg GetCompressionAlg ()
			{
			return new Gzip();
			}

		/// <summary>
		/// Returns the PasswordBlenderAlg object supported by the current AlgorithmPool.
		/// </summary>
		public virtual PasswordBlenderAlg GetPasswordBlender ()
			{
			// The MAC is built here directly rather than taken from GetMacAlg, so overriding
			// GetMacAlg does not change password blending.
			return new Hpb(GetTextEncoding(), new Bck(new Sha512()), 14, 1000000, 4);
			}

		/// <summary>
		/// Returns a SymmEncryptedEnvelope object supported by the current AlgorithmPool.
		/// </summary>
		public SymmEncryptedEnvelope GetSymmEncryptedEnvelope ()
			{
			// Every call builds new algorithm objects and a new locator, so nothing is shared
			// between envelopes.
			return new(CryptoUtils.GetLocator(), GetMacAlg(), GetCompressionAlg(), GetSymmAlg(), GetPasswordBlender());
			}

		/// <summary>
		/// Returns a UpnEncryptedEnvelope object supported by the current AlgorithmPool, using the specified recipient's UPN fingerprint.
		/// </summary>
		public UpnEncryptedEnvelope GetUpnEncryptedEnvelope (Locator recipientUpnFingerprint)
			{
			return new(CryptoUtils.GetLocator(), GetMacAlg(), GetCompressionAlg(), GetSymmAlg(), GetPasswordBlender(), recipientUpnFingerprint);
			}

		/// <summary>
		/// Returns a AsymmEncryptedEnvelope object supported by the current AlgorithmPool.
		/// </summary>
		public AsymmEncryptedEnvelope GetAsymmEncryptedEnvelope ()
			{
			return new(CryptoUtils.GetLocator(), GetMacAlg(), GetCompressionAlg(), GetSymmAlg(), GetAsymmEncryptionPadding());
			}

		/// <summary>
		/// Returns the UPN algorithms supported by the current AlgorithmPool, depending on the specified AlgorithmSecurityLevel.
		/// </summary>
		public virtual UpnAlg GetUpnAlg (AlgorithmSecurityLevel algorithmSecurityLevel)
			{
			switch (algorithmSecurityLevel)
				{
				case AlgorithmSecurityLevel.Normal:
					return new Pream16();

				case AlgorithmSecurityLevel.High:
					return new Pream32();

				case AlgorithmSecurityLevel.Maximum:
					return new Pream0();

				default:
					throw ValidationUtils.Unhandled(algorithmSecurityLevel, nameof(algorithmSecurityLevel));
				}
			}

		/// <summary>
		/// Returns the encrypted document block size of ExportedDocumentEnvelope.
		/// </summary>
		public virtual int GetExportedDocumentEnvelopeEncryptedDocumentBlockSize ()
			{
			// The three block sizes are all 1024 but are kept as separate virtuals so each can be
			// overridden alone.
			return 1024;
			}

		/// <summary>
		/// Returns the steganographic disalignment size of ExportedDocumentEnvelope (maximum).
		/// </summary>
		public virtual int GetExportedDocumentSteganographicDisalignmentSizeZenith ()
			{
			return 65536;
			}

		/// <summary>
		/// Returns the encrypted document block size of ActionRequestEnvelope.
		/// </summary>
		public virtual int GetActionRequestEnvelopeEncryptedDocumentBlockSize ()
			{
			return 1024;
			}

		/// <summary>
		/// Returns the secured document block size of stored documents.
		/// </summary>
		public virtual int GetSecuredDocumentBlockSize ()
			{
			return 1024;
			}

		/// <summary>
		/// Returns the StorehouseHeader object supported by the current AlgorithmPool.
		/// </summary>
		public virtual StorehouseHeader GetStorehouseHeader ()
			{
			return new(CryptoUtils.GetLocator(), GetTextEncoding(), GetMacAlg(), GetCompressionAlg(), GetSymmAlg(), GetPasswordBlender());
			}

		/// <summary>
		/// Returns the ActionProcessorConfiguration object supported by the current AlgorithmPool.
		/// </summary>
		public ActionProcessorConfiguration GetActionProcessorConfiguration ()
			{
			return new(useUpnResolvers: true, forwardPorts: true, GetDefaultRootSaveFolderName(), GetActionClientConfiguration(), GetActionServiceConfiguration());
			}

		/// <summary>
		/// Returns the ActionClientConfiguration object supported by the current AlgorithmPool.
		/// </summary>
		public virtual ActionClientConfiguration GetActionClientConfiguration ()
			{
			return new(new RecipientAccessStatesManagerConfiguration(new ActionClientRetryScheduleAlg()));
			}

		/// <summary>
		/// Returns the ActionServiceConfiguration object supported by the current AlgorithmPool.
		/// </summary>
		public virtual ActionServiceConfiguration GetActionServiceConfiguration ()
			{
			return new();
			}

		/// <summary>
		/// Returns the ActionServiceListenerConfiguration object supported by the current AlgorithmPool.
		/// </summary>
		public virtual ActionServiceListenerConfiguration GetActionServiceListenerConfiguration ()
			{
			// The processing port is requested again on every call.
			return new(GetCommunicationFrameAlg(), ActionProcessorUtils.GetRandomServiceProcessingPort());
			}
		}
	}
