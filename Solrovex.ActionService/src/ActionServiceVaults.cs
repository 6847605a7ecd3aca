using Solrovex.Kernel;

namespace Solrovex.ActionService
{
  /// <summary>
  /// The vaults served by the action service, keyed by the UPN fingerprint of their processing
  /// identity.
  /// </summary>
  public class ActionServiceVaults : KernelSortedList<Locator, ActionServiceVault>
  {
    public ActionServiceVaults()
      : base(LocatorComparer.Instance) { }

    public override Locator GetKey(ActionServiceVault item)
    {
      ValidationUtils.ObjectHasContent(item, nameof(item));
      return item.Vault.LocalUpnFingerprint;
    }

    public void GenerateUpns()
    {
      foreach (ActionServiceVault actionServiceVault in this)
        actionServiceVault.GenerateUpns();
    }

    /// <summary>
    /// Returns the vault that has a UPN (automated or local) with the fingerprint, or null.
    /// </summary>
    public ActionServiceVault FindByAnyUpnFingerprint(Locator upnFingerprint)
    {
      ValidationUtils.ObjectHasContent(upnFingerprint, nameof(upnFingerprint));
      foreach (ActionServiceVault actionServiceVault in this)
      {
        if (actionServiceVault.Upns.ContainsKey(upnFingerprint)) return actionServiceVault;
      }
      return null;
    }
  }
}
