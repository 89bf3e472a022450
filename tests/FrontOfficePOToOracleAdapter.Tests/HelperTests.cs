/*
 * Tests XmlHelper and helper, running code that needs an ASP.NET request through Site and other
 * code directly against absolute paths. Site.Run builds the host on first use: it copies every DLL
 * of the output folder into bin, where ASP.NET loads application assemblies from, then creates an
 * application domain rooted at that folder and keeps a proxy to the Site object living there. Each
 * Run passes the delegate to that proxy, which sets a new HttpContext and calls it inside the
 * hosted domain. The delegate crosses the domain boundary, and the lambdas given to Run here
 * capture no locals. Test data comes from data/ under the output folder and from the Directa stub
 * file.
 */
using System;
using System.Data;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using System.Xml.Xsl;
using Biomni.Directa.Sdk.V1.Services;
using Xunit;

// Runs calls inside the ASP.NET hosting environment over a site made of this output folder
// (the service's Web.config, the DLLs copied into its bin/, the test data), as the service's own requests do.
public class Site : MarshalByRefObject
{
    public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Created once and shared by every test in the process.
    /// </summary>
    static Site host;

    public static T Run<T>(Func<T> call)
    {
        if (host == null)
        {
            Directory.CreateDirectory(Path.Combine(Dir, "bin"));
            foreach (var dll in Directory.GetFiles(Dir, "*.dll"))
            {
                // Overwrites, so a rebuild replaces stale copies.
                File.Copy(dll, Path.Combine(Dir, "bin", Path.GetFileName(dll)), true);
            }
            // Returns a proxy to a Site instance created inside the new domain, with "/" as the
            // virtual root over Dir.
            host = (Site)ApplicationHost.CreateApplicationHost(typeof(Site), "/", Dir);
        }
        return host.Call(call);
    }

    public T Call<T>(Func<T> call)
    {
        // A fresh context for page x.asmx with an empty query, its output discarded into a
        // StringWriter, so code reading HttpContext.Current finds a request.
        HttpContext.Current = new HttpContext(new SimpleWorkerRequest("x.asmx", "", new StringWriter()));
        return call();
    }
}

public class HelperTests
{
    static XmlNamespaceManager Namespaces(XmlDocument doc)
    {
        var nsmgr = new XmlNamespaceManager(doc.NameTable);
        // The prefix n maps to the bXML namespace used in every XPath below.
        nsmgr.AddNamespace("n", "http://www.biomni.com/Schemas");
        return nsmgr;
    }

    static XmlDocument Request()
    {
        // An absolute path, so this works outside the hosted domain too.
        return new XmlHelper().GetXmlFileAbsolute(Path.Combine(Site.Dir, "data", "request.xml"));
    }

    [Fact]
    public void XmlFilesLoadRelativeAbsoluteAndCached()
    {
        Assert.Equal("R-1001", Request().GetElementsByTagName("RequestNumber")[0].InnerText);
        // The relative path is resolved inside the hosted site.
        Assert.Equal("bXML", Site.Run(() => new XmlHelper().GetXmlFileRelative("data/request.xml").DocumentElement.LocalName));
        // getXMLDoc caches: the same path gives the same instance; a missing file gives
        // ApplicationException naming the file.
        Assert.True(Site.Run(() => ReferenceEquals(helper.getXMLDoc("data/request.xml"), helper.getXMLDoc("data/request.xml"))));
        var missing = Assert.Throws<ApplicationException>(() => Site.Run(() => helper.getXMLDoc("data/missing.xml")));
        Assert.Contains("missing.xml", missing.Message);
    }

    [Fact]
    public void ValidateXmlPassesValidNodeAndRejectsInvalidOne()
    {
        Site.Run(() =>
        {
            // The first RequestItem passes item.xsd; with Quantity set to "lots" validation fails
            // with a message naming Quantity.
            new XmlHelper().ValidateXml("data/item.xsd", Request().GetElementsByTagName("RequestItem")[0]);
            return true;
        });
        var invalid = Assert.Throws<ApplicationException>(() => Site.Run(() =>
        {
            var doc = Request();
            doc.GetElementsByTagName("Quantity")[0].InnerText = "lots";
            new XmlHelper().ValidateXml("data/item.xsd", doc.GetElementsByTagName("RequestItem")[0]);
            return true;
        }));
        Assert.Contains("Quantity", invalid.Message);
    }

    [Fact]
    public void XPathReadsGiveValueOrEmpty()
    {
        var doc = Request();
        var xHelper = new XmlHelper();
        Assert.Equal("R-1001", xHelper.GetElement("n:bXML/n:Request/n:RequestHeader/n:RequestNumber", doc, Namespaces(doc)));
        // A path that matches nothing gives an empty string, for elements and for attributes
        // alike.
        Assert.Equal("", xHelper.GetElement("n:bXML/n:Missing", doc, Namespaces(doc)));
        Assert.Equal("1001", xHelper.GetElementAttribute("n:bXML/n:Request/@Id", doc, Namespaces(doc)));
        Assert.Equal("", xHelper.GetElementAttribute("n:bXML/n:Request/@Missing", doc, Namespaces(doc)));
    }

    [Fact]
    public void XslTransformationsMakeNewDocument()
    {
        var expected = "<Parts by=\"me\"><Part>P-100</Part><Part>P-200</Part></Parts>";
        Assert.Equal(expected, Site.Run(() =>
        {
            var args = new XsltArgumentList();
            // Parameter by in the empty namespace, which the stylesheet copies into the Parts
            // root; the instance and the static call must give the same document.
            args.AddParam("by", "", "me");
            return new XmlHelper().getXslTransformation("data/parts.xsl", Request(), args).OuterXml;
        }));
        Assert.Equal(expected, Site.Run(() =>
        {
            var args = new XsltArgumentList();
            args.AddParam("by", "", "me");
            return helper.getXslTransformation("data/parts.xsl", Request(), args).OuterXml;
        }));
    }

    [Fact]
    public void HeaderUserFields()
    {
        var doc = Request();
        var xHelper = new XmlHelper();
        // The last argument changes the answer for the same field: lower-case supplier with false
        // gives O'Brien, upper-case SUPPLIER with true gives Acme; an unknown field gives "".
        Assert.Equal("O'Brien", xHelper.getHeaderUDF(doc, "supplier", Namespaces(doc), false));
        Assert.Equal("Acme", xHelper.getHeaderUDF(doc, "SUPPLIER", Namespaces(doc), true));
        Assert.Equal("", xHelper.getHeaderUDF(doc, "UNKNOWN", Namespaces(doc), false));
        // The user field value is HTML-escaped XML, and the named child element's text is
        // returned.
        Assert.Equal("Dock 4", new helper().getUDFFromXml("DELIVERY", "&lt;Delivery&gt;&lt;Location&gt;Dock 4&lt;/Location&gt;&lt;/Delivery&gt;", "Location"));
    }

    [Fact]
    public void TagsAreSubstituted()
    {
        var doc = Request();
        var nsmgr = Namespaces(doc);
        var dapi = DirectaApi.CreateUsingAnonymousAuthentication(Path.GetFullPath(Path.Combine(Site.Dir, "../../../../../stubs/directa.xml")));
        var h = new helper();
        Assert.Equal("R-1001", h.ProcessTag(doc, "n:bXML/n:Request/n:RequestHeader/n:RequestNumber", nsmgr, false, dapi, 0));
        // A braced tag names a user field and an element inside it, here delivery and Location.
        Assert.Equal("Dock 4", h.ProcessTag(doc, "{delivery\\Location}", nsmgr, false, dapi, 0));
        var noUserFields = new XmlDocument();
        noUserFields.LoadXml("<bXML xmlns=\"http://www.biomni.com/Schemas\"><Request><RequestHeader /></Request></bXML>");
        // With an empty header and client 0 *Server* gives the general setting; with the request
        // and client 7 it gives client 7's own.
        Assert.Equal("backup.example.com", h.ProcessTag(noUserFields, "*Server*", nsmgr, false, dapi, 0));
        Assert.Equal("client7-backup.example.com", h.ProcessTag(doc, "*Server*", nsmgr, false, dapi, 7));
        // NEEDBY: formats the need-by date with the pattern after the colon.
        Assert.Equal("24/12/2026", h.ProcessTag(doc, "NEEDBY:dd/MM/yyyy", nsmgr, false, dapi, 0));
        Assert.Equal("Acme", h.ProcessTag(doc, "Supplier", nsmgr, true, dapi, 0));
        // An unknown tag comes back unchanged.
        Assert.Equal("UNKNOWN", h.ProcessTag(doc, "UNKNOWN", nsmgr, false, dapi, 0));
        // PARTS lists each item as quantity, part and description, with "\n\r" before each item
        // and after the last.
        Assert.Equal("\n\r2,P-100,Widget\n\r5,P-200,Gadget\n\r", h.ProcessTag(doc, "PARTS", nsmgr, false, dapi, 0));
        // Each braced tag in the text is replaced by what ProcessTag gives for it.
        Assert.Equal("copy to backup.example.com for O'Brien by 20261224", h.ParseCommandLine(doc, nsmgr, "copy to {*Server*} for {SUPPLIER} by {NEEDBY:yyyyMMdd}", dapi, 0));
    }

    [Fact]
    public void TraceIsWrittenToLogPathAndFailureReported()
    {
        var logs = Path.Combine(Site.Dir, "logs");
        // With the logs folder gone, writeToLog fails with a message starting "Error logging :".
        if (Directory.Exists(logs)) Directory.Delete(logs, true);
        var failure = Assert.Throws<ApplicationException>(() => Site.Run(() => { new helper().writeToLog("lost"); return true; }));
        Assert.StartsWith("Error logging :", failure.Message);

        Directory.CreateDirectory(logs);
        Site.Run(() => { new helper().writeTrace("Traced", "a message"); return true; });
        // Once the folder exists, the trace lands in today's yyyyMMdd.log as the title, a colon,
        // CRLF and the message.
        Assert.Contains(" Traced:\r\na message", File.ReadAllText(Path.Combine(logs, DateTime.Now.ToString("yyyyMMdd") + ".log")));
    }

    [Fact]
    public void ParametersAndPaths()
    {
        var h = new helper();
        Assert.Equal(20, h.CreateParameter("@name", SqlDbType.VarChar, "x", 20).Size);
        // The size is kept for VarChar but not for Int, which gives 0.
        Assert.Equal(0, h.CreateParameter("@count", SqlDbType.Int, 3, 20).Size);
        Assert.Equal("C:\\logs\\", h.NormalisePath("C:\\logs"));
        // A trailing backslash is added only when missing.
        Assert.Equal("C:\\logs\\", h.NormalisePath("C:\\logs\\"));
    }
}
