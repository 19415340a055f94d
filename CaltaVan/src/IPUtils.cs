/*
 * Resolves a Wi-Fi peer's MAC address to its IPv4 address and host name by scanning the system ARP
 * table. GetPeer formats the MAC as uppercase hyphen-separated hex. LookupTask then polls the
 * table on background tasks until a matching row appears. GetPeerFromArpTable calls GetIpNetTable
 * twice, first for the buffer size and then to fill it, reads the rows from unmanaged memory, and
 * does a reverse DNS lookup on the matched address.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Threading.Tasks;
using log4net;

namespace CaltaVan
{
    public static class IPUtils
    {
        private static readonly ILog logger = log4net.LogManager.GetLogger("hotspot");

        /// <summary>
        /// Start reads peer, which the background task writes; Start returns with peer still null
        /// after MAX_TRIES misses.
        /// </summary>
        private class LookupTask
        {
            private const int MAX_TRIES = 60;

            private readonly String mac;
            public Peer peer;

            public LookupTask(string mac)
            {
                this.mac = mac;
            }
            public void Start()
            {
                int tries = 0;
                // Post-increment lets the loop run at most MAX_TRIES (60) passes, about a minute
                // if no entry ever appears.
                while(peer == null && (tries++) < MAX_TRIES)
                {
                    Task t = new Task(LookupMac);
                    t.Start();
                    // A new task starts on each pass; if one throws within the second, Wait
                    // rethrows it as an AggregateException out of Start.
                    if (peer == null)
                    {
                        t.Wait(1000);
                    }
                }
            }
            private void LookupMac()
            {
                peer = IPUtils.GetPeerFromArpTable(mac);
            }
        }

        
        public static string GetIpHostName(DOT11_MAC_ADDRESS macAddress)
        {
            Peer peer = GetPeer(macAddress);
            // A fixed placeholder text is returned when the lookup window ends without a match.
            return peer != null ? peer.hostName : "unknow host name";
        }

        public static Peer GetPeer(DOT11_MAC_ADDRESS macAddress)
        {
            String mac = MacToString(macAddress);
            LookupTask s = new LookupTask(mac);
            s.Start();
            return s.peer;
        }

        public static string MacToString(DOT11_MAC_ADDRESS macAddress)
        {
            // Each byte becomes two uppercase hex digits, e.g. 0A-1B-2C-3D-4E-5F, which must match
            // the string built from ARP rows.
            return macAddress.one.ToString("X2") + "-" + macAddress.two.ToString("X2") + "-" + macAddress.three.ToString("X2") + "-" + macAddress.four.ToString("X2") + "-" + macAddress.five.ToString("X2") + "-" + macAddress.six.ToString("X2");
        }

        private static Peer GetPeerFromArpTable(String mac)
        {

            // ARP TABLE
            int bytesNeeded = 0;
            // With a null buffer and size 0 the call only reports the needed size; 122 is
            // ERROR_INSUFFICIENT_BUFFER, and any other result throws.
            int result = WlanApi.GetIpNetTable(IntPtr.Zero, ref bytesNeeded, false);

            if (result != 122)
            {
                throw new Win32Exception(result);
            }
            IntPtr buffer = IntPtr.Zero;
            int entries;

            try
            {
                buffer = Marshal.AllocCoTaskMem(bytesNeeded);
                // If the table grew since the size query, this call does not return 0 and the
                // method throws.
                result = WlanApi.GetIpNetTable(buffer, ref bytesNeeded, false);
                if (result != 0)
                {
                    throw new Win32Exception(result);
                }

                // The table starts with a 32-bit entry count, so the rows begin right after
                // sizeof(int).
                entries = Marshal.ReadInt32(buffer);

                IntPtr currentBuffer = new IntPtr(buffer.ToInt64() + Marshal.SizeOf(typeof(int)));
                MIB_IPNETROW[] table = new MIB_IPNETROW[entries];

                for (int index = 0; index < entries; index++)
                {
                    // Row i lies at the row start plus i times the row size; with N-byte rows, row
                    // 2 starts 2N bytes in.
                    table[index] = (MIB_IPNETROW)Marshal.PtrToStructure(new IntPtr(currentBuffer.ToInt64() + (index * Marshal.SizeOf(typeof(MIB_IPNETROW)))), typeof(MIB_IPNETROW));
                }
                for (int index = 0; index < entries; index++)
                {
                    MIB_IPNETROW row = table[index];
                    String macAddress = row.mac0.ToString("X2") + '-' + row.mac1.ToString("X2") + '-' + row.mac2.ToString("X2") + '-' + row.mac3.ToString("X2") + '-' + row.mac4.ToString("X2") + '-' + row.mac5.ToString("X2");
                    if(mac.Equals(macAddress))
                    {
                        // dwAddr holds the address in network byte order, so its raw bytes give
                        // the dotted form in order on a little-endian host.
                        String ip = new IPAddress(BitConverter.GetBytes(row.dwAddr)).ToString();
                        // Without a reverse DNS entry the peer is known by its address.
                        String hostName = ip;
                        try
                        {
                            hostName = Dns.GetHostEntry(ip).HostName;
                        }
                        catch (SocketException)
                        {
                        }
                        return new Peer()
                        {
                            macAddress = macAddress,
                            iPAddress = ip,
                            hostName = hostName
                        };
                    }
                }

            }
            finally
            {
                // Runs on the match return and on exceptions; freeing IntPtr.Zero does nothing.
                Marshal.FreeCoTaskMem(buffer);
            }

            // Null means no matching row, which makes LookupTask try again.
            return null;
        }
    }
}
