/*
 * Runs the BribeVio program end to end through the Host helper. Each test starts the program with
 * command-line arguments, sometimes with adapter lines, and then checks its console output, exit
 * code, saved configuration, firewall rule file or HTTP answers. Tests that keep the program
 * running wait for its ready line before calling the service and stop it afterwards.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class BribeVioTests
    {
        [Fact]
        public void TestStartsTheServiceInTheConsoleAndStopsOnEnter()
        {
            // One interface with both radios On and one unpaired peer, in the line formats that
            // the stub adapter reads.
            using (var host = new Host("interface Wi-Fi|Stand-in wireless adapter|On|On\npeer P-1|Phone one|0\n"))
            {
                host.Start("test").WaitFor("BribeVio.BribeVio::ready (ENTER to exit)");
                var status = host.Get("/wifidirect/status");
                Assert.True(status["active"]);
                Assert.Equal("Disconnected", status["status"]);
                host.Stop();
            }
        }

        [Fact]
        public void HelpPrintsTheUsage()
        {
            using (var host = new Host())
            {
                Assert.Equal(0, host.Start("help").Exit());
                Assert.Contains("BribeVio install serviceport=1339 allowport=1337", host.Output);
                Assert.Contains("BribeVio uninstall", host.Output);
            }
        }

        [Fact]
        public void InstallWritesThePortAndPasswordOrRefusesABadPort()
        {
            using (var host = new Host())
            {
                // A '#' inside the password must survive. A later install that gives no
                // hotspotpassword keeps the stored one, and a port that does not parse exits with
                // 255.
                Assert.Equal(0, host.Start("install serviceport=1400 hotspotpassword=pass#id#").Exit());
                Assert.Equal("http://localhost:1400/hotspot", host.Config("baseAddress"));
                Assert.Equal("pass#id#", host.Config("hotspotPassword"));
                Assert.Equal(0, host.Start("install serviceport=1401").Exit());
                Assert.Equal("pass#id#", host.Config("hotspotPassword"));
                Assert.Equal(255, host.Start("install serviceport=abc").Exit());
                Assert.Contains("Invalid port: ", host.Output);
                // Without serviceport, install writes host.Url as the base address; once
                // host.Registry is cleared, the same command exits with 255.
                Assert.Equal(0, host.Start("install").Exit());
                Assert.Equal(host.Url, host.Config("baseAddress"));
                host.Registry.Clear();
                Assert.Equal(255, host.Start("install").Exit());
            }
        }

        [Fact]
        public void InstallAddsTheFirewallRuleAndUninstallRemovesItOnlyWhenAskedInOrder()
        {
            using (var host = new Host())
            {
                string rules = Path.Combine(host.Dir, "netsh-rules.txt");
                host.Start("install serviceport=1400 allowport=1337 allowprogram=/opt/web/server").Exit();
                Assert.Equal("name=BribeVio dir=in action=allow protocol=TCP localport=1337 program=/opt/web/server\n", File.ReadAllText(rules));
                // removefirewall takes effect only when it comes after uninstall. An install
                // without allowport or allowprogram writes the rule with neither.
                host.Start("removefirewall uninstall").Exit();
                Assert.Contains("localport=1337", File.ReadAllText(rules));
                host.Start("uninstall removefirewall").Exit();
                Assert.Equal("", File.ReadAllText(rules));
                host.Start("install serviceport=1400").Exit();
                Assert.Equal("name=BribeVio dir=in action=allow\n", File.ReadAllText(rules));
            }
        }

        [Fact]
        public void RunsAsAServiceUntilSigterm()
        {
            using (var host = new Host())
            {
                string lockFile = Path.Combine(host.Dir, "lock"), log = Path.Combine(host.Dir, "hotspot.log");
                // The program runs under mono-service. Its process id comes from the lock file,
                // the plain kill sends SIGTERM, and afterwards the log must show OnStop.
                Assert.Equal(0, host.Start("", "mono-service -l:" + lockFile + " -d:" + host.Dir).Exit());
                Host.Until(() => File.Exists(lockFile), 30, () => "no lock file");
                string pid = File.ReadAllText(lockFile).Trim();
                try
                {
                    // The service may not be listening yet when the lock file appears, so a
                    // WebException counts as not ready and the request is retried.
                    Host.Until(() => { try { return host.Get("/wifidirect/status") != null; } catch (System.Net.WebException) { return false; } }, 30, () => "no answer");
                }
                finally
                {
                    System.Diagnostics.Process.Start("kill", pid).WaitForExit();
                }
                Host.Until(() => !Directory.Exists("/proc/" + pid), 30, () => "not stopped");
                Assert.Contains("OnStop", File.ReadAllText(log));
            }
        }

        [Fact]
        public void TheFirstStartWithSetupSetsTheHostedNetworkUpAndClearsTheFlag()
        {
            using (var host = new Host())
            {
                // With setup=true, the first run calls /setup?ssid= and saves setup=false, so the
                // second run must not call it again.
                host.Config("setup", "true");
                host.Start("test").WaitFor("::ready");
                Assert.Contains("/setup?ssid=", host.Output);
                Assert.Equal("false", host.Config("setup"));
                host.Stop();
                host.Start("test").WaitFor("::ready");
                host.Stop();
                Assert.DoesNotContain("/setup?ssid=", host.Output);
            }
        }
    }
}
