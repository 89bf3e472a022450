/*
 * Integration tests that post hand-built SOAP Execute envelopes over HTTP to the service on port
 * 8086, then count or read the rows it left in the interface tables through MySqlConnector.
 * Execute wraps one RequestItem per quantity in a bXML request, HTML-encodes that request into the
 * envelope, and returns the text between the ExecuteResult tags, which each test expects to parse
 * as a GUID. The database connection string comes from the Directa stub file, and the same file
 * path is sent as directaUrl. Each request number carries the clock's ticks, so rows from earlier
 * runs never match a query.
 */
using System;
using System.IO;
using System.Net;
using Biomni.Directa.Sdk.V1.Services;
using MySqlConnector;
using Xunit;

// Calls Execute on the site that ./run started, over SOAP as Directa does, and reads back the Oracle stand-in.
public class FulfilmentHookTests
{
    /// <summary>
    /// Goes five folders above the test output folder, to the folder expected to hold stubs and
    /// src.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
    /// <summary>
    /// A plain file path, not a URL; the stub DirectaApi loads it with XmlDocument.Load on both
    /// sides.
    /// </summary>
    static readonly string DirectaUrl = Path.Combine(Root, "stubs", "directa.xml");

    static string Execute(int directaRequestId, string requestNumber, params string[] quantities)
    {
        var items = "";
        foreach (var quantity in quantities)
        {
            // The part number repeats the quantity, so "2" gives P-2, and the description holds a
            // quote and a backslash, which the line check below expects to come through unchanged.
            items += "<RequestItem><Quantity>" + quantity + "</Quantity><PartNumber>P-" + quantity + "</PartNumber><PartDescription>Part 'A' 1\\2</PartDescription></RequestItem>";
        }
        var requestXml = "<bXML xmlns=\"http://www.biomni.com/Schemas\"><Request><RequestHeader><RequestNumber>" + requestNumber
            + "</RequestNumber></RequestHeader><RequestItems>" + items + "</RequestItems></Request></bXML>";
        // The request is HTML-encoded so it travels as the text of requestXml rather than as child
        // elements; activeTaskId is fixed at 1 and connectaUrl is empty.
        var envelope = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
            + "<Execute xmlns=\"http://www.biomni.com/RequestFulfillment/\"><activeTaskId>1</activeTaskId><directaRequestId>" + directaRequestId
            + "</directaRequestId><directaUrl>" + DirectaUrl + "</directaUrl><connectaUrl /><requestXml>" + WebUtility.HtmlEncode(requestXml)
            + "</requestXml></Execute></soap:Body></soap:Envelope>";
        using (var client = new WebClient())
        {
            client.Headers["Content-Type"] = "text/xml; charset=utf-8";
            client.Headers["SOAPAction"] = "\"http://www.biomni.com/RequestFulfillment/Execute\"";
            // UploadString throws WebException on an error status such as the 500 of a SOAP fault,
            // which the second test relies on.
            var response = client.UploadString("http://127.0.0.1:8086/FrontOfficePOToOracleAdapter.asmx", envelope);
            // The result is taken as raw text between the first opening and closing ExecuteResult
            // tags, with no XML unescaping.
            var start = response.IndexOf("<ExecuteResult>") + "<ExecuteResult>".Length;
            return response.Substring(start, response.IndexOf("</ExecuteResult>") - start);
        }
    }

    static MySqlConnection Oracle()
    {
        // Reads the OracleIntegration ConnectionString setting that has no ClientId; the caller
        // owns and disposes the open connection.
        var connection = new MySqlConnection(DirectaApi.CreateUsingAnonymousAuthentication(DirectaUrl).GetIntegrationSettingValue("OracleIntegration", "ConnectionString"));
        connection.Open();
        return connection;
    }

    static long Rows(string table, string requestNumber)
    {
        using (var connection = Oracle())
        {
            // MariaDB's COUNT(*) comes back as a 64-bit integer, hence the cast to long.
            return (long)new MySqlCommand("SELECT COUNT(*) FROM " + table + " WHERE REQUEST_NUMBER = '" + requestNumber + "'", connection).ExecuteScalar();
        }
    }

    [Fact]
    public void ExecuteWritesHeaderLinesHeaderAndOneLinePerItem()
    {
        var requestNumber = "T" + DateTime.Now.Ticks;

        // Directa request 1001 with two items of quantity 2 and 5.
        Assert.True(Guid.TryParse(Execute(1001, requestNumber, "2", "5"), out _));

        using (var connection = Oracle())
        {
            // None of the supplier, delivery and need-by values appear in the posted XML, so they
            // must come from what the service looks up for request 1001; CREATED_DATE is checked
            // only for its date.
            var header = new MySqlCommand("SELECT MESSAGE_ID, SUPPLIER, DELIVER_TO, NEED_BY_DATE, CREATED_DATE, SOURCE FROM PO_HEADERS_IFACE WHERE REQUEST_NUMBER = '" + requestNumber + "'", connection).ExecuteReader();
            Assert.True(header.Read());
            var messageId = header.GetDecimal(0);
            Assert.Equal("O'Brien & Sons", header.GetString(1));
            Assert.Equal("Dock 4, St John's Wood", header.GetString(2));
            Assert.Equal(new DateTime(2026, 12, 24), header.GetDateTime(3));
            Assert.Equal(DateTime.Today, header.GetDateTime(4).Date);
            Assert.Equal("DIRECTA", header.GetString(5));
            // Exactly one header row is expected for the request number.
            Assert.False(header.Read());
            header.Close();

            var lines = new MySqlCommand("SELECT MESSAGE_ID, LINE_NUM, RECORD_TYPE, COALESCE(QUANTITY, 0), COALESCE(PART_NUMBER, ''), COALESCE(DESCRIPTION, '') FROM PO_LINES_IFACE WHERE REQUEST_NUMBER = '" + requestNumber + "' ORDER BY LINE_NUM", connection).ExecuteReader();
            var expected = new[] { "1 H 0  ", "2 L 2 P-2 Part 'A' 1\\2", "3 L 5 P-5 Part 'A' 1\\2" };
            foreach (var line in expected)
            {
                Assert.True(lines.Read());
                // Every line must carry the header's MESSAGE_ID.
                Assert.Equal(messageId, lines.GetDecimal(0));
                Assert.Equal(line, lines.GetDecimal(1) + " " + lines.GetString(2) + " " + lines.GetDecimal(3) + " " + lines.GetString(4) + " " + lines.GetString(5));
            }
            Assert.False(lines.Read());
        }

        // The service must also have logged the request number in today's yyyyMMdd.log under
        // src/logs.
        Assert.Contains(requestNumber, File.ReadAllText(Path.Combine(Root, "src", "logs", DateTime.Now.ToString("yyyyMMdd") + ".log")));
    }

    [Fact]
    public void RequestTypeWithoutConfigOrFailingLineWritesNothing()
    {
        var unknownType = "U" + DateTime.Now.Ticks;
        // Request 1002 has a request type with no configuration, yet the call still returns a GUID
        // and writes no rows.
        Assert.True(Guid.TryParse(Execute(1002, unknownType, "1"), out _));
        Assert.Equal(0, Rows("PO_HEADERS_IFACE", unknownType));
        Assert.Equal(0, Rows("PO_LINES_IFACE", unknownType));

        // An empty quantity or "2-3" makes the second line fail; the test expects a 500 and no
        // rows at all, not even the header or the valid first line.
        foreach (var quantity in new[] { "", "2-3" })
        {
            // Fresh ticks each pass, so the two cases never share a request number.
            var badQuantity = "E" + DateTime.Now.Ticks;
            var fault = Assert.Throws<WebException>(() => Execute(1001, badQuantity, "1", quantity));
            Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)fault.Response).StatusCode);
            Assert.Equal(0, Rows("PO_HEADERS_IFACE", badQuantity));
            Assert.Equal(0, Rows("PO_LINES_IFACE", badQuantity));
        }
    }
}
