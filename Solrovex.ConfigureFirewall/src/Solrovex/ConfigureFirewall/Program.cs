/*
 * Configures the Windows Firewall for one application from the command line. Main requires exactly
 * two non-empty arguments, a rule name prefix and an application path, and passes them to
 * AddFirewallRules. AddFirewallRules first has ChangeState lift block-all-inbound on each enabled
 * profile, then creates or updates a fixed set of allow rules through WindowsFirewall. Each rule
 * name is the prefix joined with a fixed suffix, so running again with the same prefix updates the
 * same rules instead of adding copies. Errors are reported on the console, and the program waits
 * for a key before it exits.
 */
using System;
using System.Net.Sockets;

using Solrovex.Kernel;

namespace Solrovex.ConfigureFirewall {

	/// <summary>
	/// Represents the entry point to the application.
	/// </summary>
	public class Program {

		#region private constants

		/// <summary>
		/// Joins the prefix and a fixed suffix; for prefix "App" and suffix "PNRP" the rule name is
		/// "App - PNRP".
		/// </summary>
		private const string RuleNameTemplate = "{0} - {1}";

		#endregion

		#region private static methods

		/// <summary>
		/// Checks the private, domain and public profiles in turn. Where a profile is enabled and
		/// blocks all inbound traffic, it clears that block so the inbound allow rules added
		/// afterwards can apply. A disabled profile is only reported, and an enabled profile that
		/// is not blocking is left alone and prints nothing.
		/// </summary>
		private static void ChangeState(WindowsFirewall firewall) {

			ValidationUtils.ObjectHasContent(firewall, "firewall");

			Console.WriteLine("The Windows Firewall:");

			if (firewall.IsEnabledForPrivateProfile())
			{
				if (firewall.PrivateInboundConnectionsBlocked())
				{
					Console.Write("* Blocks private inbound connections... ");
					firewall.BlockPrivateInboundConnections(false);
					Console.WriteLine("reconfigured to use rules.");
				}
			}
			else
				Console.WriteLine("* Is not enabled for the private profile.");

			if (firewall.IsEnabledForDomainProfile())
			{
				if (firewall.DomainInboundConnectionsBlocked())
				{
					Console.Write("* Blocks domain inbound connections... ");
					firewall.BlockDomainInboundConnections(false);
					Console.WriteLine("reconfigured to use rules.");
				}
			}
			else
				Console.WriteLine("* Is not enabled for the domain profile.");

			if (firewall.IsEnabledForPublicProfile())
			{
				if (firewall.PublicInboundConnectionsBlocked())
				{
					Console.Write("* Blocks public inbound connections... ");
					firewall.BlockPublicInboundConnections(false);
					Console.WriteLine("reconfigured to use rules.");
				}
			}
			else
				Console.WriteLine("* Is not enabled for the public profile.");

			Console.WriteLine();
		}

		#endregion

		#region private methods

		/// <summary>
		/// The firewall is created inside the try, so an UnauthorizedAccessException raised while
		/// creating or changing it gives the administrator hint; any other exception leaves this
		/// method and is handled in Main.
		/// </summary>
		private static void AddFirewallRules(string ruleNamePrefix, string externalApplicationFileName) {

			ValidationUtils.TextHasContent(ruleNamePrefix, "ruleNamePrefix");
			ValidationUtils.TextHasContent(externalApplicationFileName, "externalApplicationFileName");

			try {

				var firewall = new WindowsFirewall();

				// Profiles are unblocked before any rule is written.
				ChangeState(firewall);

				Console.WriteLine(string.Format("Rule name prefix: {0}", ruleNamePrefix));
				Console.WriteLine(string.Format("Target application: {0}", externalApplicationFileName));
				Console.WriteLine();

				// Main

				var ruleName = string.Format(RuleNameTemplate, ruleNamePrefix, "Main - Internal");

				// The inbound and outbound rules share one name, and WindowsFirewall tells them
				// apart by direction, so both are kept. Every call here passes true for the public
				// profile.
				firewall.AddRule(ruleName, true, false, externalApplicationFileName, true, NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN, NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP);

				firewall.AddRule(ruleName, true, false, externalApplicationFileName, true, NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT, NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP);

				ruleName = string.Format(RuleNameTemplate, ruleNamePrefix, "Main - UPnP");

				// Outbound UDP from the application, limited to one remote address and port; the
				// local address and port stay unrestricted.
				firewall.AddRule(ruleName, true, false, externalApplicationFileName, true, NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT, NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP, null, null, "239.255.255.250", "1900");

				// PNRP

				ruleName = string.Format(RuleNameTemplate, ruleNamePrefix, "PNRP");

				// Service rules name a service instead of an executable. Inbound traffic is
				// limited to local port 3540 and outbound traffic to remote port 3540.
				firewall.AddRule(ruleName, true, true, "PNRPsvc", true, NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN, NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP, null, "3540");

				firewall.AddRule(ruleName, true, true, "PNRPsvc", true, NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT, NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP, null, null, null, "3540");

				// Windows Update

				ruleName = string.Format(RuleNameTemplate, ruleNamePrefix, "Windows Update");

				// Passed as disabled, so a new rule is created switched off, while an existing
				// rule of this name keeps its own enabled state. The path is stored with
				// %SystemRoot% unexpanded.
				firewall.AddRule(ruleName, false, false, "%SystemRoot%\\System32\\svchost.exe", true, NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT, NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP, null, null, null, "80,443");

				// Windows Time

				ruleName = string.Format(RuleNameTemplate, ruleNamePrefix, "Windows Time");

				// Also passed as disabled: outbound UDP for the W32Time service to remote port
				// 123.
				firewall.AddRule(ruleName, false, true, "W32Time", true, NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT, NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP, null, null, null, "123");

			}
			catch (UnauthorizedAccessException) {
				// Changes made before the failure are not undone.
				Console.WriteLine("Restart the application as an administrator.");
			}
		}

		#endregion

		#region public static methods

		/// <summary>
		/// Starts execution of the application.
		/// </summary>
		public static void Main(string[] args) {

			try {

				AssemblyUtils.ApplicationBuildInfo = new ConfigureFirewallBuildInfo();

				// Only a warning: the rules, the PNRP ones included, are still added when IPv6 is
				// missing.
				if (!Socket.OSSupportsIPv6)
					Console.WriteLine("This computer doesn't support IPv6, so the PNRP can't be used to resolve UPNs.");

				// Any other argument count, or an empty argument, prints the usage line and adds
				// nothing; three arguments are rejected even if the first two are valid.
				if (args != null && args.Length == 2 && TextUtils.HasContent(args[0]) && TextUtils.HasContent(args[1]))
					AddFirewallRules(args[0], args[1]);
				else
					Console.WriteLine("You must specify a rule name prefix and an application file name for which to configure the firewall.");
			}
			catch (Exception exc) {

				// Exceptions that ExceptionUtils.IsCritical flags are rethrown through
				// PreserveStackTrace, which skips the key prompt. All others are printed, and the
				// prompt below still runs.
				if (ExceptionUtils.IsCritical(exc))
					throw ExceptionUtils.PreserveStackTrace(exc);

				Console.WriteLine(exc.ToString());
			}

			// Keeps the console window open until a key is pressed; ReadKey(true) does not echo
			// the key.
			Console.Write("\nPress a key to finish...");
			Console.ReadKey(true);
		}

		#endregion
	}
}
