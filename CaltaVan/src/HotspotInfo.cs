using System.Web.Script.Serialization;

namespace CaltaVan
{
    /// <summary>
    /// Hotspot status
    /// </summary>
    public class HotspotInfo
    {
        /// <summary>
        /// Plain get/set properties with backing fields and no validation, so every field defaults
        /// to null, zero or false until a caller assigns it.
        /// </summary>
        private string _ssid;
        /// <summary>
        /// Hotspot name (SSID)
        /// </summary>
        public string ssid { get { return _ssid; } set { _ssid = value; } }

        private string _password;
        /// <summary>
        /// Hotspot password
        /// </summary>
        public string password { get { return _password; } set { _password = value; } }

        private string _ip;
        /// <summary>
        /// Hotspot Ip Address
        /// </summary>
        public string ip { get { return _ip; } set { _ip = value; } }

        /// <summary>
        /// The port is carried as a string, not a number, so any parsing or range check happens
        /// outside this class.
        /// </summary>
        private string _port;
        /// <summary>
        /// Tcp port used for socket communication
        /// </summary>
        public string port { get { return _port; } set { _port = value; } }

        private string _status;
        /// <summary>
        /// Hotspot current status
        /// </summary>
        public string status { get { return _status; } set { _status = value; } }

        private string _message;
        /// <summary>
        /// Hotspot message or error description
        /// </summary>
        public string message { get { return _message; } set { _message = value; } }

        /// <summary>
        /// Defaults to 0 when never assigned, so a reader cannot tell an unset code from an
        /// explicit 0 by this field alone.
        /// </summary>
        private int _error;
        /// <summary>
        /// Error code
        /// Should be used in correspondance with the message
        /// </summary>
        public int error { get { return _error; } set { _error = value; } }

        private string _trace;
        /// <summary>
        /// Trace
        /// </summary>
        public string trace { get { return _trace; } set { _trace = value; } }

        /// <summary>
        /// Set by the caller rather than derived from a list of peers, so nothing here keeps it in
        /// step with actual connections.
        /// </summary>
        private int _peersCount;
        /// <summary>
        /// Number of peers connected
        /// </summary>
        public int peersCount { get { return _peersCount; } set { _peersCount = value; } }

        private string _prefix;
        /// <summary>
        /// Ip Prefix
        /// </summary>
        public string prefix { get { return _prefix; } set { _prefix = value; } }

        /// <summary>
        /// Defaults to false, so a HotspotInfo built without setting this reads as not using WiFi
        /// Direct.
        /// </summary>
        private bool _wifiDirectMode;
        /// <summary>
        /// WiFi direct mode: true if WiFi Direct is used
        /// </summary>
        public bool wifiDirectMode { get { return _wifiDirectMode; } set { _wifiDirectMode = value; } }
    }
}
