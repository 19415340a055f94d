/*
 * Exercises the hosted-network side of the service. Each test builds a Host from an adapter
 * description and sets ForceHotspotMode, then starts it and waits for "::ready" before querying
 * its HTTP routes and checking the JSON fields they return. The routes must keep their state
 * across calls: stop and start switch the status, setup and setpwd change what allinfos reports.
 * The last test calls IPUtils directly, pointing it at an ARP table file through the ARP_TABLE
 * environment variable.
 */
using System;
using System.IO;
using CaltaVan;
using Xunit;

namespace Tests
{
    public class HotspotTests
    {
        /// <summary>
        /// One interface line with '|'-separated fields, then two station lines, one with dashes
        /// and one with colons in the MAC; both are expected back upper-case and dash-separated.
        /// </summary>
        private const string Adapter = "interface Wi-Fi|Stand-in wireless adapter|On|On\nstation 3c-a0-67-11-22-33\nstation 3c:a0:67:44:55:66\n";

        /// <summary>
        /// ForceHotspotMode must be in the registry before Start; callers add their own registry
        /// and config entries to the returned host before starting it too.
        /// </summary>
        private static Host Forced(string adapter)
        {
            var host = new Host(adapter);
            host.Registry["ForceHotspotMode"] = "True";
            return host;
        }

        [Fact]
        public void HostedNetworkRoutesStartStopSetUpAndCountTheStations()
        {
            using (var host = Forced(Adapter))
            {
                // The host placeholder is expected to become "localhost", and the id placeholder
                // in the password to become six lowercase letters, as the regex below checks.
                host.Registry["HotspotWindowsServiceSSIDTemplate"] = "net@#host#";
                host.Config("hotspotPassword", "pass#id#");
                host.Start("test").WaitFor("::ready");
                var info = host.Get("/requirehotspot");
                Assert.Equal("wlan_hosted_network_active", info["status"]);
                Assert.Equal("net@localhost", info["ssid"]);
                Assert.Matches("^pass[a-z]{6}$", info["password"]);
                Assert.Equal("192.168.137.1", info["ip"]);
                Assert.Equal(host.Port.ToString(), info["port"]);
                Assert.Equal("error: DefaultIP False@" + host.Port, info["prefix"]);
                Assert.False(info["wifiDirectMode"]);
                var peers = host.Get("/GetPeers");
                Assert.Equal("3C-A0-67-11-22-33", peers[0]["macAddress"]);
                Assert.Equal("3C-A0-67-44-55-66", peers[1]["macAddress"]);
                Assert.Equal(2, host.Get("/peersCount")["peersCount"]);

                // Stopping sets the status to idle and drops peersCount to 0; starting again
                // brings back both stations from the same adapter description.
                host.Get("/stop");
                Assert.Equal("wlan_hosted_network_idle", host.Get("/allinfos")["status"]);
                Assert.Equal(0, host.Get("/peersCount")["peersCount"]);
                host.Get("/start");
                Assert.Equal("wlan_hosted_network_active", host.Get("/allinfos")["status"]);
                Assert.Equal(2, host.Get("/peersCount")["peersCount"]);

                Assert.Equal(0, host.Get("/setup?ssid=NAME")["error"]);
                Assert.Equal("NAME", host.Get("/allinfos")["ssid"]);
                // %23 decodes to '#', so the new template is "other#id#"; after resetpwd the
                // password must be "other" plus the same six letters as before (Substring(4) drops
                // "pass"), so the id stays the same across the reset.
                host.Get("/setpwd?pwd=other%23id%23");
                host.Get("/resetpwd");
                Assert.Equal("other" + info["password"].Substring(4), host.Get("/allinfos")["password"]);
                host.Stop();
            }
        }

        [Fact]
        public void TheAdaptersRefusalReachesTheAnswer()
        {
            using (var host = Forced(Adapter))
            {
                host.Start("test").WaitFor("::ready");
                // A password this short makes the next setup fail with error 2, and the adapter's
                // reason string is passed back as the message.
                host.Get("/setpwd?pwd=short");
                var info = host.Get("/setup?ssid=NAME");
                Assert.Equal(2, info["error"]);
                Assert.Equal("wlan_hosted_network_reason_bad_parameters", info["message"]);
                host.Stop();
            }
        }

        [Fact]
        public void WithoutAnInterfaceTheHostedNetworkIsUnavailable()
        {
            // An empty description gives no interface, so requirehotspot answers error 12 with the
            // reason after "Init hotspot failed: ".
            using (var host = Forced(""))
            {
                host.Start("test").WaitFor("::ready");
                var info = host.Get("/requirehotspot");
                Assert.Equal(12, info["error"]);
                Assert.Equal("Init hotspot failed: wlan_hosted_network_reason_interface_unavailable", info["message"]);
                host.Stop();
            }
        }

        [Fact]
        public void WithoutTheRegistryPortTheConfigAddressServesAndThePrefixIsTheDefaultPorts()
        {
            using (var host = Forced(Adapter))
            {
                // With the port key removed and baseAddress set to the host URL, the routes still
                // answer at that URL, while allinfos reports port "8447", prefix "en" and the
                // default SSID.
                host.Registry.Remove("HotspotWindowsServicePort");
                host.Config("baseAddress", host.Url);
                host.Start("test").WaitFor("::ready");
                var info = host.Get("/allinfos");
                Assert.Equal("8447", info["port"]);
                Assert.Equal("en", info["prefix"]);
                Assert.Equal("selteno@localhost", info["ssid"]);
                host.Stop();
            }
        }

        [Fact]
        public void IPUtilsFindsAPeerInTheArpTable()
        {
            string arp = Path.GetTempFileName();
            // Rows follow the column layout of /proc/net/arp; only the second row's hardware
            // address matches the MAC below, lowercase and colon-separated.
            File.WriteAllText(arp, "IP address       HW type     Flags       HW address            Mask     Device\n"
                + "127.0.0.2        0x1         0x2         aa:bb:cc:dd:ee:01     *        lo\n"
                + "127.0.0.1        0x1         0x2         3c:a0:67:11:22:33     *        lo\n");
            Environment.SetEnvironmentVariable("ARP_TABLE", arp);
            var mac = new DOT11_MAC_ADDRESS { one = 0x3c, two = 0xa0, three = 0x67, four = 0x11, five = 0x22, six = 0x33 };
            Peer peer = IPUtils.GetPeer(mac);
            Assert.Equal("127.0.0.1", peer.iPAddress);
            Assert.Equal("3C-A0-67-11-22-33", peer.macAddress);
            Assert.Equal("localhost", IPUtils.GetIpHostName(mac));
            Environment.SetEnvironmentVariable("ARP_TABLE", null);
            File.Delete(arp);
        }
    }
}
