using System;
using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Mac;
using Solrovex.Kernel;

namespace Solrovex.CoreDocuments
{
    /// <summary>Utility operations for core documents.</summary>
    public static class CoreDocumentsUtils
    {
        /// <summary>Extracts the UpnAlg global instance.</summary>
        /// <param name="data">The algorithm value to extract from.</param>
        /// <returns>The output.</returns>
        public static UpnAlg ExtractUpnAlg
          (object data)
          => RegistrableAlgorithmUtils.GetParser(data,
            typeof(UpnAlg)) as UpnAlg;

        /// <summary>Collects public identities to the dictionaries.</summary>
        /// <param name="sheafs">The sheafs.</param>
        /// <param name="includeRemotelyNamed">Indicator of including remotely named
        /// sheaves (with <see cref="Upri"/> values).</param>
        /// <param name="identityPublishers">The identity publishers.</param>
        /// <param name="identities">The identities.</param>
        /// <exception cref="ArgumentNullException">Thrown when a required argument is
        /// <c>null</c>.</exception>
        public static void CollectIdentities(this Sheafs sheafs, bool includeRemotelyNamed,
          System.Collections.Generic.Dictionary<Locator, IIdentityPublisher> identityPublishers,
          System.Collections.Generic.Dictionary<Locator, PublicIdentity> identities)
        {
            ValidationUtils.ObjectHasContent(identityPublishers, nameof(identityPublishers));
            ValidationUtils.ObjectHasContent(identities, nameof(identities));

            // A null or empty sheaf list leaves the dictionaries unchanged.
            if (ListUtils.NoContent(sheafs))
            { return; }

            // The remotely named option takes every public identity sheaf; otherwise only the
            // locally named ones are used.
            if (includeRemotelyNamed)
            {
                foreach (ISheaf sheaf in sheafs)
                {
                    if (sheaf is IPublicProcessingIdentitySheaf)
                    {
                        ((IPublicProcessingIdentitySheaf)sheaf).CollectIdentities(
                          identityPublishers, identities);
                    }
                }
            }
            else
            {
                foreach (ISheaf sheaf in sheafs)
                {
                    // The double cast routes the call to the public processing interface's
                    // CollectIdentities.
                    if (sheaf is ILocallyNamedPublicProcessingIdentitySheaf)
                    {
                        ((IPublicProcessingIdentitySheaf)
                          (ILocallyNamedPublicProcessingIdentitySheaf)sheaf).CollectIdentities(
                            identityPublishers, identities);
                    }
                }
            }

            return;
        }

        /// <summary>Collects private identities to the dictionaries.</summary>
        /// <param name="sheafs">The sheafs.</param>
        /// <param name="identities">The identities.</param>
        /// <exception cref="ArgumentNullException">Thrown when a required argument is
        /// <c>null</c>.</exception>
        public static void CollectPrivateIdentities(this Sheafs sheafs,
          System.Collections.Generic.Dictionary<Locator, PrivateIdentity> identities)
        {
            ValidationUtils.ObjectHasContent(identities, nameof(identities));

            if (ListUtils.NoContent(sheafs))
            { return; }

            foreach (ISheaf sheaf in sheafs)
            {
                // Only locally named private identity sheaves add entries; other sheaves are
                // skipped.
                if (sheaf is ILocallyNamedPrivateProcessingIdentitySheaf)
                {
                    ((ILocallyNamedPrivateProcessingIdentitySheaf)sheaf).CollectPrivateIdentities(
                          identities);
                }
            }

            return;
        }

        /// <summary>Verifies that at least one identity (<see cref="SolitaryIdentityPublisher"/>
        /// or <see cref="PublicIdentity"/>) matches a fingerprint.</summary>
        /// <param name="sheaf">The sheaf.</param>
        /// <param name="upnFingerprints">The UPN fingerprints.</param>
        /// <exception cref="ArgumentNullException">Thrown when a required argument is
        /// <c>null</c>.</exception>
        /// <exception cref="ArgumentInvalidException">Thrown when one or more arguments
        /// have invalid values.</exception>
        public static bool HasIdentityWithUpnFingerprint(
          this ILocallyNamedPublicProcessingIdentitySheaf sheaf, Locators upnFingerprints)
        {
            ValidationUtils.ObjectHasContent(sheaf, nameof(sheaf));
            ValidationUtils.ObjectHasContent(upnFingerprints, nameof(upnFingerprints));

            // collect identities
            var identityPublishers = new System.Collections.Generic.Dictionary<Locator, IIdentityPublisher>();
            // The dictionaries start empty for each call, so earlier results cannot leak into the
            // match.
            var identities = new System.Collections.Generic.Dictionary<Locator, PublicIdentity>();
            ((IPublicProcessingIdentitySheaf)sheaf).CollectIdentities(
              identityPublishers, identities);

            // match fingerprints
            foreach (Locator upnFingerprint in upnFingerprints)
            {
                // The match is true as soon as any fingerprint is held by a publisher or is a
                // public identity's UPN; an empty fingerprint list gives false.
                foreach (System.Collections.Generic.KeyValuePair<Locator, IIdentityPublisher> kvp in identityPublishers)
                {
                    if (kvp.Value.Identities.ContainsKey(upnFingerprint))
                        { return true; }
                }

                foreach (System.Collections.Generic.KeyValuePair<Locator, PublicIdentity> kvp in identities)
                {
                    if (kvp.Value.Upn.Fingerprint.Equals(upnFingerprint))
                        { return true; }
                }
            }

            return false;
        }

        /// <summary>Converts an identity into a solitary identity publisher.</summary>
        /// <param name="identity">The identity.</param>
        /// <exception cref="ArgumentNullException">Thrown when a required argument is
        /// <c>null</c>.</exception>
        public static SolitaryIdentityPublisher GetSolitaryIdentity(PrivateIdentity identity)
        {
            ValidationUtils.ObjectHasContent(identity, nameof(identity));
            SolitaryIdentityPublisher sip = new SolitaryIdentityPublisher(
              identity.GetPublicIdentity());
            return sip;
        }

        /// <summary>Finds a solitary identity publisher inside the identity publisher.</summary>
        /// <param name="identityPublisher">The identity publisher.</param>
        /// <exception cref="ArgumentNullException">Thrown when a required argument is
        /// <c>null</c>.</exception>
        /// <exception cref="ValidationException">Thrown when the argument value is
        /// invalid.</exception>
        /// <returns>The solitary identity publisher instance.</returns>
        public static SolitaryIdentityPublisher
          GetSolitaryIdentity(IIdentityPublisher identityPublisher)
          {
            ValidationUtils.ObjectHasContent(identityPublisher, nameof(identityPublisher));

            // trivial case
            if (identityPublisher is SolitaryIdentityPublisher)
            { return (SolitaryIdentityPublisher)identityPublisher; }

            // other
            if (identityPublisher.IdentityCount == 1)
            { return identityPublisher.Identities.GetFirstItem(); }

            throw new ValidationException("The identity publisher must contain " +
                "one (and only one) solitary identity publisher.", null, null,
                new ExceptionDetail("Identity publisher UPN", identityPublisher.Upn.ToString()));
        }
    }
}
