/*
 * Deserializes a JSON command into JsonFromSmartphone and sends its requestJson to its url with a
 * JSON content type. Any failure in parsing or sending is caught and dropped, so the caller gets
 * no signal.
 */
using System;
using System.Net;
using System.Web.Script.Serialization;

namespace CaltaVan
{
    public class RequestService
    {
        SeltenoWifiServiceHost wifiService;

        public RequestService(SeltenoWifiServiceHost wifi)
        {
            wifiService = wifi;
        }

        public void handleSmartphoneCommand(string input)
        {
            var serializer = new JavaScriptSerializer();
            JsonFromSmartphone jfs = null;
            try
            {
                jfs = serializer.Deserialize<JsonFromSmartphone>(input);
                // Input of null or "null" leads to an exception that the empty catch swallows.
                requestThread(jfs.url, jfs.requestJson, jfs.type);
            }
            catch (Exception)
            {
            }
            
        }

        public void requestThread(string url, string data, int type)
        {
            WebClient wc = new WebClient();
            wc.Headers[HttpRequestHeader.ContentType] = "application/json";
            // UploadString uses POST by default and blocks until the response arrives.
            wc.UploadString(url, data);
        }
    }
}
