/*
 * Holds the fields a smartphone message is deserialized into: target URL, request body and type.
 */
namespace CaltaVan
{
    public class JsonFromSmartphone
    {
	    public string url;
        public string requestJson;
        public int type;
    }
}
