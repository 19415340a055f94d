/*
 * Defines hosted-network event types and static Notify entry points for reporting them. It also
 * has instance helpers that open a TCP connection, send text over it, and format an event as a
 * small JSON string. The one-argument Notify forwards to the two-argument overload with null info.
 * Send needs ConnectSocket to have stored a connected socket first; otherwise it logs and returns.
 */
using log4net;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CaltaVan
{
    public class HotspotMessenger
    {
        private static readonly ILog logger = log4net.LogManager.GetLogger("hotspotmsg");
        public enum MESSAGE_TYPE
        {
            WLAN_HOSTED_NETWORK_EVENT_PEER_JOIN = 0,
            WLAN_HOSTED_NETWORK_EVENT_PEER_LEAVE = 1,
            WLAN_HOSTED_NETWORK_EVENT_STARTED = 2,
            WLAN_HOSTED_NETWORK_EVENT_STOPPED = 3,
            WLAN_HOSTED_NETWORK_EVENT_UNAVAILABLE = 4,
            WLAN_HOSTED_NETWORK_EVENT_DISABLED = 5,
            WLAN_HOSTED_NETWORK_EVENT_PEER_UNKNOWN = 6,
        };
        private Socket socket = null;
        public static void Notify(MESSAGE_TYPE type)
        {
            HotspotMessenger.Notify(type, null);
        }

        public static void Notify(MESSAGE_TYPE type, string info)
        {
        }

        private void ConnectSocket(string host, int port)
        {
            // DNS may return several addresses, which are tried in the order given.
            IPHostEntry ipHostEntry = Dns.GetHostEntry(host);

            foreach (IPAddress ipAddress in ipHostEntry.AddressList)
            {
                IPEndPoint ipEndPoint = new IPEndPoint(ipAddress, port);

                Socket tempSocket = new Socket(ipEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    // A SocketException on any address closes that socket and rethrows, so later
                    // addresses are not tried.
                    tempSocket.Connect(ipEndPoint);
                }
                catch (SocketException)
                {
                    tempSocket.Close();
                    throw;
                }

                // Only a connected socket is kept, and the loop stops at the first one.
                if (tempSocket.Connected)
                {
                    socket = tempSocket;
                    break;
                }
            }
        }

        private void Send(string info)
        {
            if (socket == null)
            {
                logger.Debug("No connection");
                return;
            }
            // Encoding.ASCII turns each non-ASCII character into '?', so such text does not arrive
            // as written.
            Byte[] byteString = Encoding.ASCII.GetBytes(info);
            socket.Send(byteString, byteString.Length, SocketFlags.None);
        }

        private static string MessageToJson(MESSAGE_TYPE type, string info)
        {
            if (info == null)
            {
                // PEER_JOIN with null info gives
                // {"MESSAGE_TYPE":"WLAN_HOSTED_NETWORK_EVENT_PEER_JOIN"}; the enum name is used,
                // not its number.
                return "{\"MESSAGE_TYPE\":\""+type.ToString()+ "\"}";
            } else
            {
                // Info is concatenated verbatim between quotes, with no escaping.
                return "{\"MESSAGE_TYPE\":\"" + type.ToString()+ "\", \"INFO\":\"" + info+ "\"}";
            }
        }

    }
}
