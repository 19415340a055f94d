/*
 * Exercises the Wi-Fi Direct side, which runs when ForceHotspotMode is not set. The host discovers
 * the peers listed in the adapter description, and the tests drive the /wifidirect routes (setup,
 * status, terminate, activate, deactivate, start, stop). They check the status JSON, the host's
 * output, the adapter text after pairing and the registry file written on stop. One test runs the
 * ZallaLix executable against a peer list. Another calls RequestService directly, with a local
 * HttpListener as the target.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CaltaVan;
using Xunit;

namespace Tests
{
    public class WifiDirectTests
    {
        /// <summary>
        /// Peer lines are "peer id|name|flag"; pairing sets the flag to 1 and unpairing sets it to
        /// 0, so P-1234 starts unpaired and P-5678 paired.
        /// </summary>
        private const string Peers = "interface Wi-Fi|Stand-in wireless adapter|On|On\npeer P-1234|Phone one|0\npeer P-5678|Phone two|1\n";

        /// <summary>
        /// Setup takes the id or name as Base64 of UTF-8 text; EscapeDataString escapes '+', '/'
        /// and '=' so the value survives the query string.
        /// </summary>
        private static string Base64(string text)
        {
            return Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// Polls until status reports connected, failing with the host output if Host.Until's limit
        /// of 30 runs out, then fetches a fresh status for the caller.
        /// </summary>
        private static dynamic Connected(Host host)
        {
            Host.Until(() => host.Get("/wifidirect/status")["connected"], 30, () => "not connected:\n" + host.Output);
            return host.Get("/wifidirect/status");
        }

        [Fact]
        public void RequireHotspotAnswersTheWifiDirectStatusOfTheAdapter()
        {
            using (var host = new Host(Peers))
            {
                host.Start("test").WaitFor("::ready");
                var info = host.Get("/requirehotspot");
                Assert.Equal("wlan_wifi_direct_available", info["status"]);
                Assert.True(info["wifiDirectMode"]);
                // The description is swapped while the host runs, and requirehotspot answers from
                // the new one on its next call: an interface whose last field is Off gives
                // deactivated, and no interface gives unavailable.
                host.Adapter = "interface Wi-Fi|Stand-in wireless adapter|On|Off\n";
                Assert.Equal("wlan_interface_deactivated", host.Get("/requirehotspot")["status"]);
                host.Adapter = "";
                Assert.Equal("wlan_hosted_network_unavailable", host.Get("/requirehotspot")["status"]);
                host.Stop();
            }
        }

        [Fact]
        public void SetupPairsAndConnectsThePeerAndTerminateAsksTheHelperToResetThePairing()
        {
            using (var host = new Host(Peers))
            {
                // PathHotspot points at a copy of the helper stub, with a trailing slash.
                // Terminate is later checked through the helper's pythonlog.txt, which must show a
                // resetPairing GET for the peer that was connected.
                string helper = Path.Combine(host.Dir, "helper");
                Host.CopyDirectory(Path.Combine(Host.Root, "stubs/hotspot"), helper);
                host.Registry["PathHotspot"] = helper + "/";
                host.Registry["WebapplicationPort"] = Host.FreePort();
                host.Start("test").WaitFor("::ready");
                host.Get("/wifidirect/setup?id=" + Base64("P-1234"));
                var status = Connected(host);
                Assert.True(status["found"]);
                Assert.Equal("Connected", status["status"]);
                Assert.Equal("P-1234", status["connectedpeer"]["id"]);
                Assert.Equal("Phone one", status["connectedpeer"]["name"]);
                Assert.Equal(2, status["discoveredpeers"].Length);
                Assert.Contains("peer P-1234|Phone one|1", host.Adapter);
                Assert.Contains("device Phone one not yet paired. pairing now", host.Output);
                // CPU ticks may grow by fewer than 100 over a 2 s sleep, so staying connected must
                // not keep the process busy.
                long ticks = host.CpuTicks;
                Thread.Sleep(2000);
                Assert.True(host.CpuTicks - ticks < 100, "busy while connected");

                host.Get("/wifidirect/terminate");
                Assert.False(host.Get("/wifidirect/status")["connected"]);
                string log = Path.Combine(helper, "Python/pythonlog.txt");
                Host.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("GET /selteno/hotspot/resetPairing?id=P-1234"), 10, () => "no reset");

                // The partial name "two" selects "Phone two", whose flag is already 1, so the
                // output must report it as already paired rather than pairing it.
                host.Get("/wifidirect/setup?name=" + Base64("two"));
                Assert.Equal("P-5678", Connected(host)["connectedpeer"]["id"]);
                Assert.Contains("device Phone two is already paired", host.Output);
                host.Stop();
            }
        }

        [Fact]
        public void AnIdThatIsNotBase64OrAPeerNotInRangeConnectsNothing()
        {
            using (var host = new Host(Peers))
            {
                host.Start("test").WaitFor("::ready");
                // An id that is not Base64 gives error -1 and leaves searchpeer empty. An id that
                // decodes but matches no peer is recorded as searchpeer, yet after enumeration and
                // a 3 s wait found and connected are both still false.
                Assert.Equal(-1, host.Get("/wifidirect/setup?id=not-base64!")["error"]);
                Assert.Equal("", host.Get("/wifidirect/status")["searchpeer"]["id"]);
                host.Get("/wifidirect/setup?id=" + Base64("P-9999"));
                host.WaitFor("device enumeration completed", 10);
                Thread.Sleep(3000);
                var status = host.Get("/wifidirect/status");
                Assert.Equal("P-9999", status["searchpeer"]["id"]);
                Assert.False(status["found"]);
                Assert.False(status["connected"]);
                host.Stop();
            }
        }

        [Fact]
        public void DeactivateForcesTheHostedNetworkAcrossRestartsAndActivateEndsIt()
        {
            using (var host = new Host(Peers))
            {
                host.Start("test").WaitFor("::ready");
                // Deactivate leaves Wi-Fi Direct inactive but able to be activated, and the
                // following stop must write ForceHotspotMode True to the registry file.
                host.Get("/wifidirect/deactivate");
                var status = host.Get("/wifidirect/status");
                Assert.False(status["active"]);
                Assert.True(status["canBeActivated"]);
                host.Stop();
                Assert.Contains("<value name=\"ForceHotspotMode\"\ntype=\"string\">True</value>", File.ReadAllText(host.RegistryFile));

                // With the flag set, the next start runs the hosted network; activate switches
                // back to Wi-Fi Direct, restarts discovery, and the next stop writes False.
                host.Registry["ForceHotspotMode"] = "True";
                host.Start("test").WaitFor("::ready");
                Assert.Equal("wlan_hosted_network_active", host.Get("/requirehotspot")["status"]);
                host.Get("/wifidirect/activate");
                Assert.True(host.Get("/wifidirect/status")["active"]);
                host.WaitFor("starting new discovery");
                host.Stop();
                Assert.Contains("<value name=\"ForceHotspotMode\"\ntype=\"string\">False</value>", File.ReadAllText(host.RegistryFile));
            }
        }

        [Fact]
        public void StopAndStartEndAndResumeTheDiscovery()
        {
            using (var host = new Host(Peers))
            {
                // Counts discovery starts: Split returns one more piece than there are
                // occurrences, and 0 is StringSplitOptions.None.
                Func<int> scans = () => host.Output.Split(new[] { "starting new discovery" }, 0).Length;
                host.Start("test").WaitFor("::ready");
                host.Get("/wifidirect/stop");
                int stopped = scans();
                // No new discovery may start in the 4 s after stop; after start the count must
                // rise within the Until limit of 10.
                Thread.Sleep(4000);
                Assert.Equal(stopped, scans());
                host.Get("/wifidirect/start");
                Host.Until(() => scans() > stopped, 10, () => "no discovery");
                host.Stop();
            }
        }

        [Fact]
        public void ZallaLixUnpairsThePeersWhoseIdContainsTheArgument()
        {
            // The argument "P-123" must unpair both ids that contain it, P-1234 and P-1235, and
            // leave Q-1 paired. An empty argument must unpair nothing and print no "unpair".
            string zallaLix = Path.Combine(Host.Root, "ZallaLix/bin/Debug/net48/ZallaLix.exe");
            using (var host = new Host("peer P-1234|Phone one|1\npeer P-1235|Phone two|1\npeer Q-1|Other|1\n"))
            {
                host.Start("P-123", exe: zallaLix).Exit();
                Assert.Contains("Unpair completed", host.Output);
                Assert.Contains("peer P-1234|Phone one|0", host.Adapter);
                Assert.Contains("peer P-1235|Phone two|0", host.Adapter);
                Assert.Contains("peer Q-1|Other|1", host.Adapter);
            }
            using (var host = new Host("peer P-1234|Phone one|1\n"))
            {
                host.Start("", exe: zallaLix).Exit(5);
                Assert.DoesNotContain("unpair", host.Output);
            }
        }

        [Fact]
        public async Task RequestServiceRelaysTheCommandAsAJsonPost()
        {
            var listener = new HttpListener();
            string url = "http://localhost:" + Host.FreePort() + "/command/";
            listener.Prefixes.Add(url);
            listener.Start();
            // Malformed JSON must return without throwing, otherwise the test fails here before
            // any request is sent.
            new RequestService(null).handleSmartphoneCommand("{not json");
            // requestJson is itself a JSON string, and its text must arrive unchanged as the body
            // of a POST with content type application/json. The call runs on another task because
            // it may wait for the response, which is closed below so that it can finish before it
            // is awaited.
            var sent = Task.Run(() => new RequestService(null).handleSmartphoneCommand("{\"url\":\"" + url + "\",\"requestJson\":\"{\\\"on\\\":true}\",\"type\":1}"));
            var received = listener.GetContextAsync();
            Assert.Same(received, await Task.WhenAny(received, Task.Delay(10000)));
            var context = await received;
            Assert.Equal("POST", context.Request.HttpMethod);
            Assert.Equal("application/json", context.Request.ContentType);
            Assert.Equal("{\"on\":true}", new StreamReader(context.Request.InputStream).ReadToEnd());
            context.Response.Close();
            await sent;
            listener.Stop();
        }
    }
}
