using System.Web.Script.Serialization;

namespace CaltaVan
{
    /// <summary>
    /// Info on a peer
    /// </summary>
    public class PeerInfo
    {
        /// <summary>
        /// Both fields are free-form strings with no checks, so null or duplicate ids are accepted.
        /// </summary>
        private string _id;
        /// <summary>
        /// Id of the peer.
        /// </summary>
        public string id { get { return _id; } set { _id = value; } }

        private string _name;

        /// <summary>
        /// Name of the peer.
        /// </summary>
        public string name { get { return _name; } set { _name = value; } }
    }
}
