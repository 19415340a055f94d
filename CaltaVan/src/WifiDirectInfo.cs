using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace CaltaVan
{
    /// <summary>
    /// WiFi Direct status
    /// </summary>
    public class WifiDirectInfo
    {
        /// <summary>
        /// Reference properties default to null, so searchpeer and connectedpeer may be absent from
        /// a freshly built instance.
        /// </summary>
        private PeerInfo _searchpeer;
        /// <summary>
        /// Device we are searching
        /// </summary>
        public PeerInfo searchpeer { get { return _searchpeer; } set { _searchpeer = value; } }

        private PeerInfo _connectedpeer;
        /// <summary>
        /// Device we are connected to
        /// </summary>
        public PeerInfo connectedpeer { get { return _connectedpeer; } set { _connectedpeer = value; } }

        private bool _active;
        /// <summary>
        /// True if WiFi direct is active
        /// </summary>
        public bool active { get { return _active; } set { _active = value; } }

        private string _status;
        /// <summary>
        /// Hotspot current status
        /// </summary>
        public string status { get { return _status; } set { _status = value; } }

        /// <summary>
        /// Defaults to 0 when unassigned, which a reader cannot distinguish from no retries
        /// remaining.
        /// </summary>
        private int _retrycount;
        /// <summary>
        /// Number of remaining retries for searching a device
        /// </summary>
        public int retrycount { get { return _retrycount; } set { _retrycount = value; } }

        private bool _found;
        /// <summary>
        /// True if a valid peer has been found
        /// </summary>
        public bool found { get { return _found; } set { _found = value; } }

        private bool _canBeActivated;
        /// <summary>
        /// True if the WiFi Direct can be activated
        /// </summary>
        public bool canBeActivated { get { return _canBeActivated; } set { _canBeActivated = value; } }

        private bool _connected;

        /// <summary>
        /// True if a network connection with the peer is established
        /// </summary>
        public bool connected { get { return _connected; } set { _connected = value; } }

        /// <summary>
        /// Starts null rather than empty, so readers must handle a missing list as well as an empty
        /// one; the list is stored and returned as the same instance, so changes made through the
        /// getter show up here.
        /// </summary>
        private List<PeerInfo> _discoveredpeers;
        /// <summary>
        /// Discovered peers
        /// A peer can become a group owner as well as a client.
        /// This is the mechanism deployed to insure connectivity by Android and
        /// conforming Wifi direct platforms.
        /// </summary>
        public List<PeerInfo> discoveredpeers { get { return _discoveredpeers; } set { _discoveredpeers = value; } }

        /// <summary>
        /// Has no matching message field in this class, unlike HotspotInfo, so the code stands
        /// alone here.
        /// </summary>
        private int _error;
        /// <summary>
        /// Error code
        /// Should be used in correspondance with the message
        /// </summary>
        public int error { get { return _error; } set { _error = value; } }

        /// <summary>
        /// Defaults to null when no trace has been assigned.
        /// </summary>
        private string _trace;
        public string trace { get { return _trace; } set { _trace = value; } }
    }
}
