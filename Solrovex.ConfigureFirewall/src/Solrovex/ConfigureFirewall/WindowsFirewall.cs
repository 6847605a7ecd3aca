/*
 * Wraps the Windows Firewall COM API to read and change per-profile state and to create or update
 * allow rules. The constructor creates the manager and policy objects by ProgID, and every public
 * method then works through the policy object. Rules are looked up by name, ignoring case,
 * together with direction, so one name can hold an inbound and an outbound rule at the same time.
 * AddRule edits a matching rule in place and adds a rule object to the policy only when none
 * matched.
 */
using System;

using NetFwTypeLib;

namespace Solrovex.ConfigureFirewall {
	/// <summary>
	/// Reconfigures the Windows Firewall.
	/// </summary>
	public class WindowsFirewall {

		#region private constants

		/// <summary>
		/// Written to LocalPorts or RemotePorts when the caller gives no ports, which leaves that
		/// side unrestricted.
		/// </summary>
		private const string AllPorts = "*";

		// Manager

		private const string ManagerProgId = "HNetCfg.FwMgr";

		// Policy

		private const string PolicyProgId = "HNetCfg.FwPolicy2";

		// Rule

		private const string RuleProgId = "HNetCfg.FWRule";

		#endregion

		#region private fields

		// Manager

		private INetFwMgr Manager;

		// Policy

		private INetFwPolicy2 Policy;

		#endregion

		#region constructors

		/// <summary>
		/// Both COM objects are created at construction, so a failure to create them surfaces from
		/// the constructor rather than from a later call.
		/// </summary>
		public WindowsFirewall() {

			Manager = GetManager();
			Policy = GetPolicy();
		}

		#endregion

		#region private static methods

		// Manager

		private static INetFwMgr GetManager() {

			// CreateObject instantiates the COM class by its ProgID at run time, and the result is
			// cast to the interop interface.
			return (INetFwMgr)Microsoft.VisualBasic.Interaction.CreateObject(ManagerProgId);
		}

		// Policy

		private static INetFwPolicy2 GetPolicy() {

			return (INetFwPolicy2)Microsoft.VisualBasic.Interaction.CreateObject(PolicyProgId);
		}

		#endregion

		#region private methods

		/// <summary>
		/// Uses the same matching as FindRule but only reports whether a match exists.
		/// </summary>
		private bool HasRule(string ruleName, NET_FW_RULE_DIRECTION_ direction) {

			foreach (INetFwRule rule in Policy.Rules) {
				if (string.Compare(rule.Name, ruleName, StringComparison.OrdinalIgnoreCase) == 0 && rule.Direction == direction)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Walks every rule in the policy and returns the first one whose name matches, ignoring
		/// case, and whose direction is the same. A rule with the same name but the other direction
		/// does not match. Null means no match, and AddRule then creates a new rule.
		/// </summary>
		private INetFwRule FindRule(string ruleName, NET_FW_RULE_DIRECTION_ direction) {

			foreach (INetFwRule rule in Policy.Rules) {
				if (string.Compare(rule.Name, ruleName, StringComparison.OrdinalIgnoreCase) == 0 && rule.Direction == direction)
					return rule;
			}

			return null;
		}

		#endregion

		#region public methods

		// Policy

		public bool IsEnabledForPrivateProfile() {
			// Indexing the policy by profile type tells whether the firewall is on for that
			// profile; the domain and public methods below do the same for their profiles.
			return Policy[NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE];
		}

		public bool IsEnabledForDomainProfile() {
			return Policy[NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_DOMAIN];
		}

		public bool IsEnabledForPublicProfile() {
			return Policy[NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC];
		}

		public bool PrivateInboundConnectionsBlocked() {
			// When this flag is true for a profile, inbound traffic on it is blocked regardless of
			// allow rules.
			return Policy.get_BlockAllInboundTraffic(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE);
		}

		public void BlockPrivateInboundConnections(bool block) {
			// Passing false lets this profile's inbound allow rules apply again; passing true
			// blocks all inbound traffic for it.
			Policy.set_BlockAllInboundTraffic(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE, block);
		}

		public bool DomainInboundConnectionsBlocked() {
			return Policy.get_BlockAllInboundTraffic(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_DOMAIN);
		}

		public void BlockDomainInboundConnections(bool block) {
			Policy.set_BlockAllInboundTraffic(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_DOMAIN, block);
		}

		public bool PublicInboundConnectionsBlocked() {
			return Policy.get_BlockAllInboundTraffic(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC);
		}

		public void BlockPublicInboundConnections(bool block) {
			Policy.set_BlockAllInboundTraffic(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC, block);
		}

		/// <summary>
		/// isEnabled applies only to new rules, because a matching rule keeps its current Enabled
		/// value. Every other property set below is rewritten on a matching rule, so values changed
		/// there by hand are replaced with the arguments.
		/// </summary>
		public void AddRule(string ruleName, bool isEnabled, bool isService, string applicationFileName, bool alsoPublicProfile, NET_FW_RULE_DIRECTION_ direction, NET_FW_IP_PROTOCOL_ protocol, string localIpAddresses = null, string localPorts = null, string remoteIpAddresses = null, string remotePorts = null) {

			var directionName = (direction == NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN) ? "inbound" : "outbound";
			var rule = FindRule(ruleName, direction);
			bool isNewRule = false;

			if (rule != null) {
				Console.WriteLine(string.Format("The {0} rule \"{1}\" will be overwritten.", directionName, ruleName));
				isEnabled = rule.Enabled;
			}
			else {
				Console.WriteLine(string.Format("The {0} rule \"{1}\" will be added.", directionName, ruleName));
				rule = (INetFwRule)Microsoft.VisualBasic.Interaction.CreateObject(RuleProgId);
				isNewRule = true;
			}

			rule.Name = ruleName;
			// Exactly one of ApplicationName and serviceName receives applicationFileName, and the
			// other is set to null.
			rule.ApplicationName = isService ? null : applicationFileName;
			rule.serviceName = isService ? applicationFileName : null;
			rule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
			rule.Direction = direction;
			rule.InterfaceTypes = "All";
			rule.Protocol = (int)protocol;
			// int.MaxValue sets every profile bit and so covers all profiles; otherwise the rule
			// covers only the domain and private profiles.
			rule.Profiles = alsoPublicProfile ? int.MaxValue : (int)(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_DOMAIN | NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE);

			// EdgeTraversal is set only for inbound rules; an outbound rule keeps whatever value
			// it already had, or the default of a new rule.
			if (direction == NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN)
				rule.EdgeTraversal = true;

			rule.LocalAddresses = localIpAddresses;
			rule.RemoteAddresses = remoteIpAddresses;
			// Null or empty ports become "*": localPorts "3540" stays as given, while a null
			// remotePorts becomes "*".
			rule.LocalPorts = string.IsNullOrEmpty(localPorts) ? AllPorts : localPorts;
			rule.RemotePorts = string.IsNullOrEmpty(remotePorts) ? AllPorts : remotePorts;
			rule.Enabled = isEnabled;

			// A matching rule was taken from Policy.Rules and has already been edited there.
			// Adding only new rules avoids a second rule with the same name and direction.
			if (isNewRule)
				Policy.Rules.Add(rule);
		}

		/// <summary>
		/// Creates or updates the inbound rule and then the outbound rule for an executable, both
		/// under the same name.
		/// </summary>
		public void AddApplicationRules(string ruleName, bool isEnabled, string applicationFileName, bool alsoPublicProfile, NET_FW_IP_PROTOCOL_ protocol) {

			AddRule(ruleName, isEnabled, false, applicationFileName, alsoPublicProfile, NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN, protocol);

			AddRule(ruleName, isEnabled, false, applicationFileName, alsoPublicProfile, NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT, protocol);
		}

		/// <summary>
		/// Same as AddApplicationRules, but the rules target a service by name instead of an
		/// executable.
		/// </summary>
		public void AddServiceRules(string ruleName, bool isEnabled, string serviceName, bool alsoPublicProfile, NET_FW_IP_PROTOCOL_ protocol) {

			AddRule(ruleName, isEnabled, true, serviceName, alsoPublicProfile, NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN, protocol);

			AddRule(ruleName, isEnabled, true, serviceName, alsoPublicProfile, NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT, protocol);
		}

		#endregion
	}
}
