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

		public bool this[NET_FW_PROFILE_TYPE2_ profileType] {
			get { return (State.EnabledProfiles & (int)profileType) != 0; }
			set { State.EnabledProfiles = FirewallState.SetProfile(State.EnabledProfiles, profileType, value); State.Save(); }
		}

		public bool get_BlockAllInboundTraffic(NET_FW_PROFILE_TYPE2_ profileType) {
			return (State.BlockingProfiles & (int)profileType) != 0;
		}

		public void set_BlockAllInboundTraffic(NET_FW_PROFILE_TYPE2_ profileType, bool Block) {
			State.BlockingProfiles = FirewallState.SetProfile(State.BlockingProfiles, profileType, Block);
			State.Save();
		}

		public INetFwRules Rules => this;

		// INetFwRules

		public void Add(INetFwRule rule) {
			var fwRule = (FWRule)rule;
			fwRule.State = State;
			State.Rules.Add(fwRule);
			State.Save();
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

		private string name, applicationName, service, localPorts, remotePorts, localAddresses, remoteAddresses, interfaceTypes;
		private int protocol, profiles;
		private NET_FW_RULE_DIRECTION_ direction;
		private NET_FW_ACTION_ action;
		private bool enabled, edgeTraversal;

		private void Changed() {
			if (State != null)
				State.Save();
		}

		public string Name { get { return name; } set { name = value; Changed(); } }
		public string ApplicationName { get { return applicationName; } set { applicationName = value; Changed(); } }
		public string serviceName { get { return service; } set { service = value; Changed(); } }
		public int Protocol { get { return protocol; } set { protocol = value; Changed(); } }
		public string LocalPorts { get { return localPorts; } set { localPorts = value; Changed(); } }
		public string RemotePorts { get { return remotePorts; } set { remotePorts = value; Changed(); } }
		public string LocalAddresses { get { return localAddresses; } set { localAddresses = value; Changed(); } }
		public string RemoteAddresses { get { return remoteAddresses; } set { remoteAddresses = value; Changed(); } }
		public NET_FW_RULE_DIRECTION_ Direction { get { return direction; } set { direction = value; Changed(); } }
		public string InterfaceTypes { get { return interfaceTypes; } set { interfaceTypes = value; Changed(); } }
		public bool Enabled { get { return enabled; } set { enabled = value; Changed(); } }
		public int Profiles { get { return profiles; } set { profiles = value; Changed(); } }
		public bool EdgeTraversal { get { return edgeTraversal; } set { edgeTraversal = value; Changed(); } }
		public NET_FW_ACTION_ Action { get { return action; } set { action = value; Changed(); } }
	}

	/// <summary>
	/// The file's content: the profiles (bit masks of NET_FW_PROFILE_TYPE2_) that are enabled and that block all
	/// inbound traffic, as Windows starts (all enabled, none blocking), and the rules.
	/// </summary>
	[XmlRoot("WindowsFirewall")]
	public class FirewallState {

		private static readonly string FileName = Environment.GetEnvironmentVariable("WINDOWS_FIREWALL_FILE")
			?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "WindowsFirewall.xml");

		private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(FirewallState));

		public int EnabledProfiles = (int)(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_DOMAIN | NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE | NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC);

		public int BlockingProfiles;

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
