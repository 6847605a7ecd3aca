/*
 * Holds an attestation over another document's data without storing that data, keeping only its
 * MAC, its size and the fingerprint of the initiator. Process computes the MAC of a seekable
 * stream and records OriginalDataSize as it goes. It returns the MAC without storing it, so
 * AttestedMacValue is set separately through its public setter. Every verification overload first
 * compares a caller-supplied MAC with AttestedMacValue and only then hands over to the
 * SignedDocument signature checks. A changed attested document therefore fails before any
 * signature is looked at.
 */
using System;
using System.Collections.Generic;
using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Mac;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;

namespace Solrovex.StarkDocuments
{
	// DOES NOT INCLUDE ATTESTED PROPERTIES ON PURPOSE, ONLY ATTESTING PROPERTIES.
	// ABOUT THE DOCUMENT THAT IS ATTESTED (BUT NOT INCLUDED IN THIS CLASS) ONLY THE MAC VALUE IS INCLUDED.

	public class AttestingDocument : SignedDocument
	{
		#region construction and destruction

		protected AttestingDocument()
		{
			// THIS CONSTRUCTOR SHOULD BE USED ONLY BY DESERIALIZERS USING REFLECTION.
		}

		/// <summary>
		/// The MAC and signing algorithms go to the base class, and the initiator fingerprint
		/// passes through its validating setter.
		/// </summary>
		public AttestingDocument( Locator instanceLocator, MacAlg macAlg, IAsymmSigningPaddingAlg asymmSigningPaddingAlg,
									IHashSerializer signatureHashSerializer, Locator initiatorUpnFingerprint )
			: base( instanceLocator, macAlg, asymmSigningPaddingAlg, signatureHashSerializer )
		{
			InitiatorUpnFingerprint = initiatorUpnFingerprint;
		}

		#endregion
		#region attributes

		/// <summary>
		/// The filter identifier constant is referenced by the SpeckleFilter attribute on
		/// InitiatorUpnFingerprint below.
		/// </summary>
		public const string InitiatorUpnFingerprintFilterIdentifier = "AttestingDocument.InitiatorUpnFingerprint#4";
		private Locator _InitiatorUpnFingerprint;

		[Serialize]
		[SpeckleFilter( InitiatorUpnFingerprintFilterIdentifier )]
		public Locator InitiatorUpnFingerprint {
			get { return _InitiatorUpnFingerprint; }
			protected set {
				// A fingerprint without content is rejected, because Process feeds its Value into
				// the MAC initialization hash.
				ValidationUtils.ObjectHasContent( value, "InitiatorUpnFingerprint" );
				_InitiatorUpnFingerprint = value;
			}
		}

		private long _OriginalDataSize;
		[Serialize]
		public long OriginalDataSize
		{
			get => _OriginalDataSize;
			protected set
			{
				// The range is 0 to long.MaxValue, but Process only ever assigns a positive stream
				// length.
				ValidationUtils.Integer( value, 0L, long.MaxValue, "OriginalDataSize" );
				_OriginalDataSize = value;
			}
		}

		/// <summary>
		/// This is the only data kept about the attested document. Unlike the other properties its
		/// setter is public, because Process returns the MAC rather than storing it here.
		/// </summary>
		private byte[] _AttestedMacValue;
		[Serialize]
		public byte[] AttestedMacValue
		{
			get => _AttestedMacValue;
			set
			{
				ValidationUtils.ArrayHasContent( value, "AttestedMacValue" );
				_AttestedMacValue = value;
			}
		}

		private string _Description;
		/// <summary>
		/// The description has no validation and may be null; the Serialize attribute marks it as
		/// not required when deserializing.
		/// </summary>
		[Serialize( MustBeDeserialized = false )]
		public string Description
		{
			get => _Description;
			set => _Description = value;
		}

		#endregion
		#region signatures validation

		/// <summary>
		/// The caller computes attestedMacValue, for instance with Process over the attested data.
		/// A byte mismatch throws a ValidationException that carries the text forms of both MACs as
		/// details.
		/// </summary>
		private void VerifyDocumentMac( byte[] attestedMacValue )
		{
			ValidationUtils.ArrayHasContent( attestedMacValue, "attestedMacValue" );
			if ( !BufferUtils.Equals( attestedMacValue, AttestedMacValue ) ) {
				throw new ValidationException( "The MAC of the attested document is different than the one from the attesting document.", null, null,
												new ExceptionDetail( "Computed MAC", TextUtils.ArrayToMoteText16( attestedMacValue ) ),
												new ExceptionDetail( "Stored MAC", TextUtils.ArrayToMoteText16( AttestedMacValue ) ) );
			}
		}

		/// <summary>
		/// The MAC check runs first, so modified attested data is reported before the base class
		/// verifies the signatures through the identity publisher.
		/// </summary>
		public void VerifySignature( IIdentityPublisher identityPublisher, byte[] attestedMacValue )
		{
			// IF NO ERROR THE DOCUMENT IS VERIFIED. ERRORS CAN BE DUE TO DATA THAT IS MODIFIED OR SIGNATURES THAT ARE NOT VALID.
			VerifyDocumentMac( attestedMacValue );
			VerifySignature( identityPublisher );
		}

		/// <summary>
		/// This overload is the same as the one above, except that signatures are checked against
		/// one given public identity.
		/// </summary>
		public void VerifySignature( PublicIdentity identity, byte[] attestedMacValue )
		{
			// IF NO ERROR THE DOCUMENT IS VERIFIED. ERRORS CAN BE DUE TO DATA THAT IS MODIFIED OR SIGNATURES THAT ARE NOT VALID.
			VerifyDocumentMac( attestedMacValue );
			VerifySignature( identity );
		}

		/// <summary>
		/// After the MAC check passes, the base overload collects the signatures that verify into
		/// signingLocatorTimes.
		/// </summary>
		public void CollectValidSignatures( Dictionary<Locator, IIdentityPublisher> identityPublishers, byte[] attestedMacValue,
											LocatorTimes signingLocatorTimes )
		{
			VerifyDocumentMac( attestedMacValue );
			CollectValidSignatures( identityPublishers, signingLocatorTimes );
		}

		public void CollectValidSignatures( Dictionary<Locator, PublicIdentity> identities, byte[] attestedMacValue, LocatorTimes signingLocatorTimes )
		{
			VerifyDocumentMac( attestedMacValue );
			CollectValidSignatures( identities, signingLocatorTimes );
		}

		#endregion
		#region file validation

		/// <summary>
		/// The stream must be non-null and seekable with a length above zero, otherwise a
		/// ValidationException is thrown before any hashing.
		/// </summary>
		public virtual byte[] Process( System.IO.Stream stream, LongOperationProgress lop )
		{
			ValidationUtils.ObjectHasContent( stream, "stream" );
			if ( !stream.CanSeek || stream.Length <= 0 ) {
				throw new ValidationException( "The stream whose MAC to compute is empty or its size is unknown." );
			}

			lop?.Progress( 0, null, false );
			// The size is recorded before hashing because it is also the first input to the MAC
			// and the denominator for progress.
			OriginalDataSize = stream.Length;
			// The MAC is seeded with a hash of this document's locator and the initiator
			// fingerprint, so the same data attested by another instance or initiator yields a
			// different MAC.
			byte[] initializationValue = MacAlg.HashAlg.Compute( null, true, InstanceLocator, InitiatorUpnFingerprint.Value );
			MacAlgStreamWorker worker = MacAlg.CreateStreamWorker( initializationValue );
			long totalSize = 0;
			// BitConverter gives the 8 bytes of the long in machine byte order, which binds the
			// data length into the MAC ahead of the content.
			byte[] dataSizeBuffer = BitConverter.GetBytes( OriginalDataSize );
			worker.Process( dataSizeBuffer );

			// The buffer holds 16,384 bytes.
			byte[] buffer = new byte[ 16 * 1024 ];
			int currentSize;
			// A read shorter than the buffer ends the loop. For a 40,000-byte stream the reads are
			// 16384, 16384 and 7232, so the total is 40000. For exactly 32,768 bytes a third read
			// returns 0 and adds nothing.
			do {
				currentSize = stream.Read( buffer, 0, buffer.Length );
				worker.Process( buffer, 0, currentSize );
				totalSize += currentSize;
				lop?.Progress( (double)totalSize / OriginalDataSize, null, false );
			} while ( currentSize >= buffer.Length );
			// Bytes read must equal the recorded length. This catches a loop that ended on a short
			// read before the end of the stream.
			if ( OriginalDataSize != totalSize ) {
				throw new ValidationException( string.Format( "The size of the data must be {0} not {1}.", OriginalDataSize, totalSize ) );
			}
			// Progress is reported as 1 only after the final MAC has been computed.
			byte[] macValue = worker.ProcessFinal();
			lop?.Progress( 1, null, false );
			return macValue;
		}
		#endregion
	}
}
