using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;

namespace Solrovex.ActionService
{
  /// <summary>
  /// A vault served by the action service, with the UPNs under which requests reach it.
  /// </summary>
  public class ActionServiceVault
  {
    private Vault _Vault;
    private Upns _Upns = new Upns();

    protected ActionServiceVault() { }

    public ActionServiceVault(Vault vault)
    {
      Vault = vault;
    }

    public Vault Vault
    {
      get { return _Vault; }
      protected set { ValidationUtils.ObjectHasContent(value, nameof(Vault)); _Vault = value; }
    }

    /// <summary>
    /// Empty until GenerateUpns runs: the automated UPNs of the vault and its local UPN.
    /// </summary>
    public Upns Upns
    {
      get { return _Upns; }
    }

    public void GenerateUpns()
    {
      _Upns = Vault.GenerateUpns();
    }
  }
}
