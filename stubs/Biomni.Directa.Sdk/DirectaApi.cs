// Stand-in for the Directa API (Biomni.Directa.Sdk), which can't be had here: only the members this project calls.
// Its answers come from the XML data file that the uri names (see stubs/directa.xml).
namespace Biomni.Directa.Sdk.V1.Request
{
    public class RequestType
    {
        public string Code { get; set; }
    }

    public class Request
    {
        public RequestType RequestType { get; set; }
    }
}

namespace Biomni.Directa.Sdk.V1.Services
{
    using System;
    using System.Xml;

    public class DirectaApi
    {
        private readonly XmlDocument data = new XmlDocument();

        private DirectaApi(string uri)
        {
            data.Load(uri);
        }

        public static DirectaApi CreateUsingAnonymousAuthentication(string uri)
        {
            return new DirectaApi(uri);
        }

        public Request.Request GetRequest(int requestId)
        {
            var node = FindRequest(requestId);
            return new Request.Request { RequestType = new Request.RequestType { Code = node.GetAttribute("RequestTypeCode") } };
        }

        public string GetRequestHeaderFieldValue(int requestId, string fieldCode)
        {
            var field = FindRequest(requestId).SelectSingleNode("HeaderField[@Code='" + fieldCode + "']");
            return field == null ? "" : field.InnerText;
        }

        public string GetIntegrationSettingValue(string section, string name)
        {
            return GetSetting("IntegrationSetting[@Section='" + section + "' and @Name='" + name + "' and not(@ClientId)]");
        }

        public string GetIntegrationSettingValueForClient(int clientId, string section, string name)
        {
            return GetSetting("IntegrationSetting[@Section='" + section + "' and @Name='" + name + "' and @ClientId='" + clientId + "']");
        }

        private XmlElement FindRequest(int requestId)
        {
            var node = (XmlElement)data.DocumentElement.SelectSingleNode("Request[@Id='" + requestId + "']");
            if (node == null)
            {
                throw new ApplicationException("Directa request " + requestId + " not found");
            }
            return node;
        }

        private string GetSetting(string xPath)
        {
            var node = data.DocumentElement.SelectSingleNode(xPath);
            return node == null ? "" : node.InnerText;
        }
    }
}
