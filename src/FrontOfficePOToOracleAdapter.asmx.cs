/*
 * Receives a fulfilment request through an ASMX web method, traces the raw XML, parses it, and
 * passes it to ProcessFulfilmentHook with the request id and API address. ProcessFulfilmentHook
 * builds and runs the Oracle inserts.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using System.Web.Services;
using System.Xml;
using Biomni.Directa.Sdk.V1.Services;
using Biomni.Directa.Sdk.V1.Request;
using Oracle.DataAccess.Client;

using FrontOfficePOToOracleAdapter;

namespace FrontOfficePOToOracleAdapter
{
    [WebService(Namespace = "http://www.biomni.com/RequestFulfillment/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class FrontOfficePOToOracleAdapter : System.Web.Services.WebService
    {

        [WebMethod]
        public string Execute(int activeTaskId, int directaRequestId, string directaUrl, string connectaUrl, string requestXml)
        {
            var helper = new helper();
            helper.writeTrace("Received", requestXml);

            var request = new XmlDocument();
            // A null resolver stops LoadXml from fetching any external DTD or entity that the
            // payload refers to.
            request.XmlResolver = null;

            request.LoadXml(requestXml);

            var busObj = new FrontOfficePOToOracleAdapterBusinessObjects();

            busObj.ProcessFulfilmentHook(directaUrl, directaRequestId, request);

            // Returns a fresh GUID that is unrelated to the inserted rows. If processing fails,
            // the exception propagates and no GUID is returned.
            return Guid.NewGuid().ToString();

        }

    }
}
