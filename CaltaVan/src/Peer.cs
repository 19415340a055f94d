using System.Web.Script.Serialization;

namespace CaltaVan
{
    /// <summary>
    /// Distinct from PeerInfo: holds the addresses of a connected device rather than an id and
    /// name.
    /// </summary>
    public class Peer
    {
        /// <summary>
        /// Stored as given; the colon-separated format in the example is not enforced.
        /// </summary>
        private string _macAddress;
        /// <summary>
        /// MAC Address of the peer
        /// Exemple d4:f0:10:ad:ea:3c
        /// </summary>
        public string macAddress { get { return _macAddress; } set { _macAddress = value; } }

        /// <summary>
        /// Kept as a string, so IPv4 and IPv6 forms are not checked here.
        /// </summary>
        private string _iPAddress;
        /// <summary>
        /// Ip adress of the peer
        /// </summary>
        public string iPAddress { get { return _iPAddress; } set { _iPAddress = value; } }

        private string _hostName;
        /// <summary>
        /// hostName of the peer
        /// </summary>
        public string hostName { get { return _hostName; } set { _hostName = value; } }
    }
}
