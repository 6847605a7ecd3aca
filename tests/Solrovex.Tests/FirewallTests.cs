using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Solrovex.Tests
{
    /// <summary>
    /// Runs Solrovex.ConfigureFirewall as the messenger does, as a process, on the Windows Firewall stand-in.
    /// </summary>
    public class FirewallTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a state file of its own.
        /// </summary>
        private readonly string StateFile = Path.Combine(Path.GetTempPath(), "fw-" + Guid.NewGuid() + ".xml");

        private string Run(params string[] args)
        {
            var folder = Path.GetDirectoryName(typeof(FirewallTests).Assembly.Location);
            var tool = Path.Combine(folder, "Solrovex.ConfigureFirewall.exe");
            var arguments = string.Join(" ", args.Select(arg => "\"" + arg + "\""));
            // Under Mono the executable cannot be started directly. The mono runtime is started
            // instead, with the tool's path as its first argument.
            var onMono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(onMono ? "mono" : tool, onMono ? "\"" + tool + "\" " + arguments : arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            start.EnvironmentVariables["WINDOWS_FIREWALL_FILE"] = StateFile;
            using (var process = Process.Start(start))
            {
                // Closing standard input at once means a read of it by the tool ends instead of
                // waiting on the test.
                process.StandardInput.Close();
                // The output is read to its end before waiting. Waiting first could stall once the
                // pipe buffer fills.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// A state file that was never written counts as having no rules.
        /// </summary>
        private XElement[] Rules() => File.Exists(StateFile) ? XDocument.Load(StateFile).Descendants("Rule").ToArray() : new XElement[0];

        [Fact]
        public void AddsTheRulesAndOverwritesThemOnASecondRun()
        {
            // BlockingProfiles starts non-zero. The tool is expected to report it and set it to 0.
            File.WriteAllText(StateFile, "<WindowsFirewall><EnabledProfiles>7</EnabledProfiles><BlockingProfiles>2</BlockingProfiles></WindowsFirewall>");
            Assert.Contains("Blocks private inbound connections... reconfigured to use rules.", Run("Solrovex", "/opt/im/Solrovex.Im.exe"));
            Assert.Equal("0", XDocument.Load(StateFile).Root.Element("BlockingProfiles").Value);
            var rules = Rules();
            // Seven rules: two Internal rules for the application and the five others named below.
            Assert.Equal(7, rules.Length);
            Assert.Equal(2, rules.Count(rule => rule.Element("Name").Value == "Solrovex - Main - Internal" && rule.Element("ApplicationName").Value == "/opt/im/Solrovex.Im.exe"));
            Assert.Equal(new[] { "Solrovex - Main - UPnP", "Solrovex - PNRP", "Solrovex - PNRP", "Solrovex - Windows Time", "Solrovex - Windows Update" },
                rules.Select(rule => rule.Element("Name").Value).Where(name => !name.EndsWith("Internal")).OrderBy(name => name));
            Assert.All(rules.Where(rule => rule.Element("Name").Value.StartsWith("Solrovex - Windows")), rule => Assert.Equal("false", rule.Element("Enabled").Value));

            // A second run reports the rules it replaces, and the count staying at 7 shows nothing
            // was added twice.
            Assert.Contains("will be overwritten", Run("Solrovex", "/opt/im/Solrovex.Im.exe"));
            Assert.Equal(7, Rules().Length);
        }

        [Fact]
        public void OneArgumentPrintsTheUsageAndAddsNothing()
        {
            Assert.Contains("You must specify a rule name prefix and an application file name", Run("Solrovex"));
            Assert.Empty(Rules());
        }
    }
}
