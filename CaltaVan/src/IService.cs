/*
 * Declares the hotspot web service as a WCF REST contract: each operation is bound by WebGet to a
 * URI template under the service's base address, and its result is serialized as JSON.
 * Placeholders in braces take their values from the query string and bind by name to the method's
 * string parameters. The operations that start, stop or change settings are GET requests too, so
 * fetching the URL is enough to trigger each one. The void operations answer with an empty body.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace CaltaVan
{
    /// <summary>
    /// The hotspot web service: every operation is a GET under the base address and answers JSON.
    /// </summary>
    [ServiceContract]
    public interface IService
    {
        [OperationContract]
        [WebGet(UriTemplate = "/requirehotspot", ResponseFormat = WebMessageFormat.Json)]
        HotspotInfo RequireHotspot();

        [OperationContract]
        [WebGet(UriTemplate = "/allinfos", ResponseFormat = WebMessageFormat.Json)]
        HotspotInfo GetAllInfos();

        [OperationContract]
        [WebGet(UriTemplate = "/start", ResponseFormat = WebMessageFormat.Json)]
        HotspotInfo Start();

        [OperationContract]
        [WebGet(UriTemplate = "/stop", ResponseFormat = WebMessageFormat.Json)]
        HotspotInfo Stop();

        /// <summary>
        /// A request without ssid= still matches this template, and the parameter then arrives as
        /// null.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/setup?ssid={ssid}", ResponseFormat = WebMessageFormat.Json)]
        HotspotInfo Setup(string ssid);

        /// <summary>
        /// As with ssid, a request that leaves out the pwd key binds null.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/setpwd?pwd={pwd}", ResponseFormat = WebMessageFormat.Json)]
        void SetHotspotDefaultPassword(string pwd);

        [OperationContract]
        [WebGet(UriTemplate = "/resetpwd", ResponseFormat = WebMessageFormat.Json)]
        void ResetHotspotPassword();

        [OperationContract]
        [WebGet(UriTemplate = "/GetPeers", ResponseFormat = WebMessageFormat.Json)]
        List<Peer> GetPeers();

        [OperationContract]
        [WebGet(UriTemplate = "/peersCount", ResponseFormat = WebMessageFormat.Json)]
        HotspotInfo GetConnectedPeersCount();

        /// <summary>
        /// The query keys are id and name, while the braces hold the parameter names, so
        /// /wifidirect/setup?id=X&amp;name=Y calls SetupWifiDirectID(X, Y).
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/wifidirect/setup?id={wifidirectid}&name={wifidirectname}", ResponseFormat = WebMessageFormat.Json)]
        HotspotInfo SetupWifiDirectID(string wifidirectid, string wifidirectname);

        [OperationContract]
        [WebGet(UriTemplate = "/wifidirect/status", ResponseFormat = WebMessageFormat.Json)]
        WifiDirectInfo GetWifiDirectInfo();

        [OperationContract]
        [WebGet(UriTemplate = "/wifidirect/start", ResponseFormat = WebMessageFormat.Json)]
        void StartWifiDirect();

        [OperationContract]
        [WebGet(UriTemplate = "/wifidirect/stop", ResponseFormat = WebMessageFormat.Json)]
        void StopWifiDirect();

        [OperationContract]
        [WebGet(UriTemplate = "/wifidirect/terminate", ResponseFormat = WebMessageFormat.Json)]
        HotspotInfo TerminateConnection();

        [OperationContract]
        [WebGet(UriTemplate = "/wifidirect/activate", ResponseFormat = WebMessageFormat.Json)]
        void ActivateWifiDirect();

        [OperationContract]
        [WebGet(UriTemplate = "/wifidirect/deactivate", ResponseFormat = WebMessageFormat.Json)]
        void DeactivateWifiDirect();
    }
}
