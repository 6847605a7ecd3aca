using System;
using System.Collections.Generic;
using Solrovex.ApplicationBackend;
using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;
using Solrovex.Serialization;
using Solrovex.Storehouse;

namespace Solrovex.ImBackend
{
    public partial class QueuePushUpdatePresenterEngine
    {
        #region Instance Methods

        /// <summary>
        /// Queues, for every account of the vault, a request that pushes the vault's current presenter to
        /// the remote peer, in one transaction; blocked peers get none. The requests reach the action
        /// client manager only once they are committed.
        /// </summary>
        private void QueueActionRequests()
        {
            var requestLocators = new List<Locator>();
            IStorehouseTransaction transaction = this.StorehouseProvider.CreateTransaction();
            try
            {
                IDeserializer deserializer;
                // A vault deleted in the meantime leaves nothing to push.
                Vault vault = transaction.LoadSheaf(this.VaultLocator, StorehouseRealms.ProcessingIdentityContainers, typeof(Vault), SheafLocks.None, out deserializer) as Vault;
                if (vault != null)
                {
                    SpeckleFilter localUpnFingerprintFilter = new SpeckleFilter(Account.LocalUpnFingerprintFilterIdentifier, vault.LocalUpnFingerprint);
                    Sheafs accounts = (Sheafs)transaction.CollectSheafs(PortableTypes.FindAllDerived(typeof(Account)), new SpeckleFilters(localUpnFingerprintFilter), StorehouseRealms.Accounts, null, SheafLocks.None, null, out deserializer);
                    foreach (Account account in accounts)
                    {
                        Locator requestLocator = ApplicationBackendStorehouse.QueuePushUpdatePresenter(transaction, vault, account.RemoteUpnFingerprint, this.CryptoAlgorithmPool.GetMacAlg(),
                            this.CryptoAlgorithmPool.GetAsymmSigningPadding(), this.StorehouseProvider.Serializer.GetHashSerializer(false), this.ActionClientManager);
                        if (requestLocator != null)
                            requestLocators.Add(requestLocator);
                    }
                }
                transaction.Commit();
            }
            catch (Exception exception)
            {
                transaction.Rollback();
                throw ExceptionUtils.PreserveStackTrace(exception);
            }

            foreach (Locator requestLocator in requestLocators)
                this.ActionClientManager.Add(requestLocator, true);
        }

        #endregion
    }
}
