using Solrovex.Crypto.Asymmetric;
using Solrovex.Crypto.Mac;
using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Serialization;
using System;
using System.Collections.Generic;

namespace Solrovex.PeerDocuments;

/// <summary>
/// Presenter.
/// </summary>
public class Presenter
: SignedDocument
, INamedEntity
, IPublicProcessingIdentitySheaf
, ISheaf
, ICreatorUpnFingerprintContainer
{
	/// <summary>
	/// Creator UPN fingerprint filter identifier for queries.
	/// </summary>
	public const string CreatorUpnFingerprintFilterIdentifier
	= "Sheaf.ProcessingIdentityUpnFingerprint#3";
	/// <summary>
	/// Entity name filter identifier for queries.
	/// </summary>
	public const string EntityNameFilterIdentifier
	= "Presenter.EntityName#4";

	/// <summary>
	/// Both fields are set only through protected setters that demand content, so a constructed
	/// presenter never holds null here.
	/// </summary>
	private IIdentityPublisher _ProcessingIdentity;
	private Appendix _Appendix;
	/// <summary>
	/// An empty constructor.
	/// </summary>
	protected Presenter()
	{
	}
	/// <summary>
	/// A constructor with all properties.
	/// </summary>
	public Presenter
	(
		Locator instanceLocator
	,	MacAlg macAlg
	,	IAsymmSigningPaddingAlg asymmSigningPaddingAlg
	,	IHashSerializer signatureHashSerializer
	,	IIdentityPublisher processingIdentity
	,	Appendix appendix
	,	Photo photo
	)
	:base
	(
		instanceLocator
	,	macAlg
	,	asymmSigningPaddingAlg
	,	signatureHashSerializer
	)
	{
		// The identity must be assigned before anything reads CreatorUpn, EntityName or
		// ExpirationTime, since those read it with no null check.
		ProcessingIdentity = processingIdentity;
		Appendix = appendix;
		Photo = photo;
	}
	/// <summary>
	/// Identity creator.
	/// </summary>
	public Upn CreatorUpn
	{
		get
		{
			return ProcessingIdentity.Upn;
		}
	}
	/// <summary>
	/// Identity creator fingerprint.
	/// </summary>
	[SpeckleFilter(Presenter.CreatorUpnFingerprintFilterIdentifier)]
	public Locator CreatorUpnFingerprint
	{
		get
		{
			return CreatorUpn.Fingerprint;
		}
	}
	/// <summary>
	/// Entity name.
	/// </summary>
	[SpeckleFilter(Presenter.EntityNameFilterIdentifier)]
	public string EntityName
	{
		get
		{
			return Appendix.EntityName;
		}
	}
	/// <summary>
	/// Expiration time.
	/// </summary>
	public override DateTime ExpirationTime
	{
		get
		{
			// A presenter expires at the earliest of its own, its processing identity's and its
			// appendix's expiration times, so it is never valid beyond any of them.
			return KernelUtils.MinTime
			(
				base.ExpirationTime
			,	ProcessingIdentity.ExpirationTime
			,	Appendix.ExpirationTime
			);
		}
	}
	/// <summary>
	/// Profile processing identity.
	/// </summary>
	[SerializeAttribute]
	public IIdentityPublisher ProcessingIdentity
	{
		get
		{
			return _ProcessingIdentity;
		}
		protected set
		{
			ValidationUtils.ObjectHasContent(value, "ProcessingIdentity");
			_ProcessingIdentity = value;
		}
	}
	/// <summary>
	/// The appendix.
	/// </summary>
	[SerializeAttribute]
	public Appendix Appendix
	{
		get
		{
			return _Appendix;
		}
		protected set
		{
			ValidationUtils.ObjectHasContent(value, "Appendix");
			_Appendix = value;
		}
	}
	/// <summary>
	/// Photo is optional: it is not required on deserialization and its setter does no validation,
	/// so callers must handle null.
	/// </summary>
	private Photo _Photo;
	/// <summary>
	/// The photo.
	/// </summary>
	[SerializeAttribute(MustBeDeserialized = false)]
	public Photo Photo
	{
		get
		{
			return _Photo;
		}
		set
		{
			_Photo = value;
		}
	}
	/* Functions.
	 */
	/// <inheritdoc/>
	public void VerifySelfSignature()
	{
		VerifySignature(ProcessingIdentity);
	}
	/// <inheritdoc/>
	public void CollectIdentities
	(
		Dictionary<Locator, IIdentityPublisher> identityPublishers
	,	Dictionary<Locator, PublicIdentity> identities
	)
	{
		ValidationUtils.ObjectHasContent(identityPublishers, "identityPublishers");
		ValidationUtils.ObjectHasContent(identities, "identities");

		// Dictionary.Add throws on a duplicate key, so collecting the same presenter twice into
		// one dictionary fails; the identities dictionary is checked but left unchanged.
		identityPublishers.Add(InstanceLocator, ProcessingIdentity);
	}
	/// <summary>
	/// Generates <see cref="Upns"/> for the appendix 
	/// <see cref="PublicLabel"/>s that are <see cref="PublicLabel.IsAutomatic"/>.
	/// </summary>
	public Upns GenerateAutomatedUpns()
	{
		return Appendix.GenerateAutomatedUpns(CreatorUpn.UpnAlg);
	}
	/// <summary>
	/// Generates <see cref="Upns"/> for the creator and appendix 
	/// <see cref="PublicLabel"/>s that are <see cref="PublicLabel.IsAutomatic"/>.
	/// </summary>
	public Upns GenerateUpns()
	{
		var candidate = GenerateAutomatedUpns();
		// A null result from the appendix becomes an empty list so the creator UPN is still added.
		if(candidate is null)
		{
			candidate = [];
		}
		// The creator UPN is added after the automatic ones, so it is always the last item
		// returned.
		candidate.Add(CreatorUpn);
		
		// Lazy parts are generated eagerly for every returned UPN, the creator's included.
		foreach(Upn item in candidate)
		{
			item.GenerateAllLazyLoaded();
		}
		return candidate;
	}
}
