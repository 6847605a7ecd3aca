/*
 * Describes a peer endpoint as a textual address plus a processing port, and classifies that text
 * as an IP literal, a DNS host name, or neither. Host names may contain the two label
 * placeholders; the static checks replace each placeholder with "x" before asking
 * Uri.CheckHostName, and GetFormattedHostName later puts the real labels in their place. The
 * instance helpers pass the Address property to the static checks. An empty or unparsable Address
 * therefore makes every Has method return false and every Get method return null, except
 * GetFormattedHostName, which throws.
 */
using System;
using System.Net;
using Solrovex.Kernel.Serialization;
using SD = Solrovex.Kernel.Serialization.SerializeAttribute;

namespace Solrovex.Kernel {

  /*****************************************************************************
   * Class: AlternativePeerAddress
   * Role:
   *   
   * Notes:
   *   
   ****************************************************************************/
  public class AlternativePeerAddress: IDocument, IPortableType {
    /// <summary>
    /// Tokens that a host-name template may contain; the methods below only substitute them and
    /// never parse them.
    /// </summary>
    public const string UpnLongHostLabelPlaceholder = "{HostLabel}";
    public const string UpnShortHostLabelPlaceholder = "{ShortHostLabel}";


    // Properties ///////////////////////////////////////////////////////////

    private string _Address;
    [SD(MustBeDeserialized = false)]
    public string Address {
      get {
        return _Address;
      }
      set {
        // Validation runs before the assignment, so if it throws, the stored address stays as it
        // was.
        ValidationUtils.Text(value, -2, -1, TextValidations.AlternativePeerAddress, "Address");
        _Address = value;
      }
    }


    private ushort _ProcessingPort;
    [SD]
    public ushort ProcessingPort {
      get {
        return _ProcessingPort;
      }
      set {
        // The range covers every ushort, so any value passes; UpdateOverridingData treats 0 as "no
        // port given".
        ValidationUtils.Integer(value, 0, UInt16.MaxValue, "ProcessingPort");
        _ProcessingPort = value;
      }
    }


    // Constructors /////////////////////////////////////////////////////////

    public AlternativePeerAddress() {
    }


    /// <summary>
    /// Assigns through the property setters so the same validation applies as for later changes.
    /// </summary>
    public AlternativePeerAddress(string address, ushort processingPort) {
      Address = address;
      ProcessingPort = processingPort;
    }


    // Methods //////////////////////////////////////////////////////////////

    public static bool HasIpAddress(string address) {
      // Null or empty text is neither an IP address nor a host name.
      if (TextUtils.NoContent(address)) {
        return false;
      }

      IPAddress ipAddress;
      bool hasIpAddress = IPAddress.TryParse(address, out ipAddress);

      return hasIpAddress;
    }


    public static bool HasHostName(string address) {
      if (TextUtils.NoContent(address)) {
        return false;
      }

      IPAddress ipAddress;
      // The TryParse result is not kept; a failed parse leaves ipAddress null, which is what the
      // next check tests.
      IPAddress.TryParse(address, out ipAddress);

      // An IP literal is never reported as a host name.
      if (ipAddress != null) {
        return false;
      }

      // Each placeholder becomes "x", so a template such as {HostLabel} followed by a dot and a
      // domain is checked as the label x plus that domain; only a Dns result counts as a host
      // name.
      bool hasHostName = Uri.CheckHostName(TextUtils.Replace(TextUtils.Replace(address, UpnLongHostLabelPlaceholder, "x"), UpnShortHostLabelPlaceholder, "x")) == UriHostNameType.Dns;

      return hasHostName;
    }


    public static bool HasAddress(string address) {
      if (TextUtils.NoContent(address)) {
        return false;
      }

      IPAddress ipAddress;
      IPAddress.TryParse(address, out ipAddress);

      // An IP literal qualifies at once; otherwise the same host-name test as in HasHostName
      // decides.
      if (ipAddress != null) {
        return true;
      }

      bool hasHostName = Uri.CheckHostName(TextUtils.Replace(TextUtils.Replace(address, UpnLongHostLabelPlaceholder, "x"), UpnShortHostLabelPlaceholder, "x")) == UriHostNameType.Dns;

      return hasHostName;
    }


    public static string GetFormattedHostName(string address, string upnLongHostLabel, string upnShortHostLabel) {
      // IP literals and empty text also throw here, because HasHostName rejects them.
      if (!HasHostName(address)) {
        throw new ValidationException(string.Format("The alternative peer address \"{0}\" doesn't contain a host name.", address));
      }

      // The long placeholder is replaced first, then the short one; the given labels are inserted
      // as they are, without being checked again.
      return TextUtils.Replace(TextUtils.Replace(address, UpnLongHostLabelPlaceholder, upnLongHostLabel), UpnShortHostLabelPlaceholder, upnShortHostLabel);
    }


    /// <summary>
    /// Merges only the parts that newAddress actually sets: a null argument is ignored, and the
    /// address is copied only if it is an IP or host name. The port is copied only if it is
    /// non-zero, so a current port of 8080 stays when the new port is 0.
    /// </summary>
    public void UpdateOverridingData(AlternativePeerAddress newAddress) {
      if (newAddress == null) {
        return;
      }
      if (newAddress.HasAddress()) {
        Address = newAddress.Address;
      }
      if (newAddress.ProcessingPort > 0) {
        ProcessingPort = newAddress.ProcessingPort;
      }
    }


    public bool HasIpAddress() {
      bool result = HasIpAddress(Address);
      return result;
    }


    public bool HasHostName() {
      bool result = HasHostName(Address);
      return result;
    }


    public bool HasAddress() {
      bool result = HasAddress(Address);
      return result;
    }


    /// <summary>
    /// Returns null unless Address parses as an IP; the text is parsed again on every call.
    /// </summary>
    public IPAddress GetIpAddress() {
      if (!HasIpAddress()) {
        return null;
      }
      return IPAddress.Parse(Address);
    }


    /// <summary>
    /// The byte array is 4 bytes long for IPv4 and 16 bytes for IPv6, or null when Address is not
    /// an IP.
    /// </summary>
    public byte[] GetIpAddressBuffer() {
      if (!HasIpAddress()) {
        return null;
      }
      return IPAddress.Parse(Address).GetAddressBytes();
    }


    /// <summary>
    /// Returns the raw Address with any placeholders still in it; GetFormattedHostName gives the
    /// substituted form.
    /// </summary>
    public string GetHostName() {
      if (!HasHostName()) {
        return null;
      }
      return Address;
    }


    public string GetFormattedHostName(string upnLongHostLabel, string upnShortHostLabel) {
      return GetFormattedHostName(Address, upnLongHostLabel, upnShortHostLabel);
    }


  }

}
