// Stand-in for the Windows Firewall's HNetCfg COM objects (HNetCfg.FwMgr, HNetCfg.FwPolicy2, HNetCfg.FWRule), because
// away from Windows there is neither a Windows Firewall nor COM activation: Microsoft.VisualBasic.Interaction.CreateObject
// finds these [ProgId] classes in the program's folder. The profiles and the rules are kept in one file, the
// WINDOWS_FIREWALL_FILE environment variable or ~/WindowsFirewall.xml, written at each change.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

using NetFwTypeLib;

namespace HNetCfg {

	/// <summary>
	/// The firewall manager; the tool only creates it.
	/// </summary>
	[ProgId("HNetCfg.FwMgr")]
	public class FwMgr : INetFwMgr {
	}

	/// <summary>
	/// The firewall policy, read from the file when created.
	/// </summary>
	[ProgId("HNetCfg.FwPolicy2")]
	public class FwPolicy2 : INetFwPolicy2, INetFwRules {

		private readonly FirewallState State = FirewallState.Load();

		// The excluded interfaces of each profile, kept while this object lives.
		private readonly Dictionary<NET_FW_PROFILE_TYPE2_, object> ExcludedInterfaces = new Dictionary<NET_FW_PROFILE_TYPE2_, object>();

		public int CurrentProfileTypes => State.CurrentProfiles;

		public bool this[NET_FW_PROFILE_TYPE2_ profileType] {
			get { return (State.EnabledProfiles & (int)profileType) != 0; }
			set { State.EnabledProfiles = FirewallState.SetProfile(State.EnabledProfiles, profileType, value); State.Save(); }
		}

		public object get_ExcludedInterfaces(NET_FW_PROFILE_TYPE2_ profileType) {
			return ExcludedInterfaces.TryGetValue(profileType, out var interfaces) ? interfaces : null;
		}

		public void set_ExcludedInterfaces(NET_FW_PROFILE_TYPE2_ profileType, object interfaces) {
			ExcludedInterfaces[profileType] = interfaces;
		}

		public bool get_BlockAllInboundTraffic(NET_FW_PROFILE_TYPE2_ profileType) {
			return (State.BlockingProfiles & (int)profileType) != 0;
		}

		public void set_BlockAllInboundTraffic(NET_FW_PROFILE_TYPE2_ profileType, bool Block) {
			State.BlockingProfiles = FirewallState.SetProfile(State.BlockingProfiles, profileType, Block);
			State.Save();
		}

		public bool get_NotificationsDisabled(NET_FW_PROFILE_TYPE2_ profileType) {
			return (State.NotificationsDisabledProfiles & (int)profileType) != 0;
		}

		public void set_NotificationsDisabled(NET_FW_PROFILE_TYPE2_ profileType, bool disabled) {
			State.NotificationsDisabledProfiles = FirewallState.SetProfile(State.NotificationsDisabledProfiles, profileType, disabled);
			State.Save();
		}

		public bool get_UnicastResponsesToMulticastBroadcastDisabled(NET_FW_PROFILE_TYPE2_ profileType) {
			return (State.UnicastResponsesDisabledProfiles & (int)profileType) != 0;
		}

		public void set_UnicastResponsesToMulticastBroadcastDisabled(NET_FW_PROFILE_TYPE2_ profileType, bool disabled) {
			State.UnicastResponsesDisabledProfiles = FirewallState.SetProfile(State.UnicastResponsesDisabledProfiles, profileType, disabled);
			State.Save();
		}

		public INetFwRules Rules => this;

		// INetFwRules

		public int Count => State.Rules.Count;

		public void Add(INetFwRule rule) {
			var fwRule = (FWRule)rule;
			fwRule.State = State;
			State.Rules.Add(fwRule);
			State.Save();
		}

		public void Remove(string Name) {
			State.Rules.RemoveAll(rule => string.Equals(rule.Name, Name, StringComparison.OrdinalIgnoreCase));
			State.Save();
		}

		INetFwRule INetFwRules.Item(string Name) {
			return State.Rules.Find(rule => string.Equals(rule.Name, Name, StringComparison.OrdinalIgnoreCase))
				?? throw new FileNotFoundException("No rule has this name.", Name);
		}

		public IEnumerator GetEnumerator() {
			return State.Rules.GetEnumerator();
		}
	}

	/// <summary>
	/// A rule; once added to the policy, each change is saved.
	/// </summary>
	[ProgId("HNetCfg.FWRule")]
	public class FWRule : INetFwRule {

		internal FirewallState State;

		private string name, description, applicationName, service, localPorts, remotePorts, localAddresses, remoteAddresses, icmpTypesAndCodes, interfaceTypes, grouping;
		private int protocol, profiles;
		private NET_FW_RULE_DIRECTION_ direction;
		private NET_FW_ACTION_ action;
		private bool enabled, edgeTraversal;
		private object interfaces;

		private void Changed() {
			if (State != null)
				State.Save();
		}

		public string Name { get { return name; } set { name = value; Changed(); } }
		public string Description { get { return description; } set { description = value; Changed(); } }
		public string ApplicationName { get { return applicationName; } set { applicationName = value; Changed(); } }
		public string serviceName { get { return service; } set { service = value; Changed(); } }
		public int Protocol { get { return protocol; } set { protocol = value; Changed(); } }
		public string LocalPorts { get { return localPorts; } set { localPorts = value; Changed(); } }
		public string RemotePorts { get { return remotePorts; } set { remotePorts = value; Changed(); } }
		public string LocalAddresses { get { return localAddresses; } set { localAddresses = value; Changed(); } }
		public string RemoteAddresses { get { return remoteAddresses; } set { remoteAddresses = value; Changed(); } }
		public string IcmpTypesAndCodes { get { return icmpTypesAndCodes; } set { icmpTypesAndCodes = value; Changed(); } }
		public NET_FW_RULE_DIRECTION_ Direction { get { return direction; } set { direction = value; Changed(); } }
		[XmlIgnore]
		public object Interfaces { get { return interfaces; } set { interfaces = value; Changed(); } }
		public string InterfaceTypes { get { return interfaceTypes; } set { interfaceTypes = value; Changed(); } }
		public bool Enabled { get { return enabled; } set { enabled = value; Changed(); } }
		public string Grouping { get { return grouping; } set { grouping = value; Changed(); } }
		public int Profiles { get { return profiles; } set { profiles = value; Changed(); } }
		public bool EdgeTraversal { get { return edgeTraversal; } set { edgeTraversal = value; Changed(); } }
		public NET_FW_ACTION_ Action { get { return action; } set { action = value; Changed(); } }
	}

	/// <summary>
	/// The file's content: the profiles (bit masks of NET_FW_PROFILE_TYPE2_) of the machine's networks (a private one),
	/// and those that are enabled, block all inbound traffic, have notifications or unicast responses to multicast and
	/// broadcast disabled, as Windows starts (all enabled, none blocking or disabled), and the rules.
	/// </summary>
	[XmlRoot("WindowsFirewall")]
	public class FirewallState {

		private static readonly string FileName = Environment.GetEnvironmentVariable("WINDOWS_FIREWALL_FILE")
			?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "WindowsFirewall.xml");

		private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(FirewallState));

		public int EnabledProfiles = (int)(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_DOMAIN | NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE | NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC);

		public int CurrentProfiles = (int)NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE;

		public int BlockingProfiles;

		public int NotificationsDisabledProfiles;

		public int UnicastResponsesDisabledProfiles;

		[XmlArrayItem("Rule")]
		public List<FWRule> Rules = new List<FWRule>();

		internal static int SetProfile(int profiles, NET_FW_PROFILE_TYPE2_ profileType, bool value) {
			return value ? profiles | (int)profileType : profiles & ~(int)profileType;
		}

		internal static FirewallState Load() {
			if (!File.Exists(FileName))
				return new FirewallState();

			using (var stream = File.OpenRead(FileName)) {
				var state = (FirewallState)Serializer.Deserialize(stream);
				state.Rules.ForEach(rule => rule.State = state);
				return state;
			}
		}

		internal void Save() {
			using (var stream = File.Create(FileName))
				Serializer.Serialize(stream, this);
		}
	}
}
