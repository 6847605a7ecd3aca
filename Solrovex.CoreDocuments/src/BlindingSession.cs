/*
 * Extends the handshake session with a blinding configuration that must be present and is
 * serialized with the document. The base constructor fills the fingerprints, the expiration and a
 * fresh symmetric key before the configuration is set. The inherited GetPublicSession builds a
 * plain InteractionSession, so the configuration is not carried into that copy.
 */
using System;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
    public class BlindingSession: InteractionSession
    {
        private BlindingConfiguration _BlindingConfiguration;
		

		
		/// <summary>
		/// Leaves the configuration and every inherited field unset.
		/// </summary>
		protected BlindingSession(): base()
        {
        }
		

		public BlindingSession(
			Locator instanceLocator,
			Locator initiatorUpnFingerprint,
			Locator recipientUpnFingerprint,
            DateTime documentExpirationTime,
			int symmEncryptionKeySize,
			BlindingConfiguration blindingConfiguration
			):
			base(instanceLocator, initiatorUpnFingerprint, recipientUpnFingerprint, documentExpirationTime, symmEncryptionKeySize)
        {
            this.BlindingConfiguration = blindingConfiguration;
        }
		
		
		[Serialize]
        public BlindingConfiguration BlindingConfiguration
        {
			get { return this._BlindingConfiguration; }
			protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(BlindingConfiguration));
                this._BlindingConfiguration = value;
			}
		}
	}
}
