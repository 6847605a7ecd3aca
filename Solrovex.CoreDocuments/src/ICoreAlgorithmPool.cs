using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
    public interface ICoreAlgorithmPool
    {
        CompressionAlg GetCompressionAlg();
        PasswordBlenderAlg GetPasswordBlender();

        SymmEncryptedEnvelope GetSymmEncryptedEnvelope();
        UpnEncryptedEnvelope GetUpnEncryptedEnvelope(Locator recipientUpnFingerprint);
        AsymmEncryptedEnvelope GetAsymmEncryptedEnvelope();

        /// <summary>
        /// Picks the UPN algorithm for the given security level.
        /// </summary>
        UpnAlg GetUpnAlg(AlgorithmSecurityLevel algorithmSecurityLevel);

        int GetExportedDocumentEnvelopeEncryptedDocumentBlockSize();
        int GetActionRequestEnvelopeEncryptedDocumentBlockSize();
        int GetSecuredDocumentBlockSize();
    }
}
