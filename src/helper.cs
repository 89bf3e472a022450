/*
 * Provides shared web utilities: path normalisation, SqlParameter building, trace logging to a
 * daily file controlled by configuration, cached XML loading and XSLT transformation. It also
 * holds a small template engine that fills {...} tags with values from the request XML,
 * integration settings or header user fields. ParseCommandLine finds each tag and passes it to
 * ProcessTag, which chooses the value's source from the tag's shape. GetParts and getUDFFromXml
 * support ProcessTag, and the business object also calls getUDFFromXml directly for backslash
 * sources.
 */
using System;
using System.ComponentModel.Design;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using System.Web.Caching;
using System.Web.SessionState;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Xml.Serialization;
using Biomni.Directa.Sdk.V1.Request;
using Biomni.Directa.Sdk.V1.Services;

public class helper
{
    #region -------------------------PAth and Messages Processing-----------------------------
    /// <summary>
    /// Example: "logs" becomes "logs\"; a path that already ends in a backslash is returned
    /// unchanged.
    /// </summary>
    public string NormalisePath(string PathName)
    {
        // ensure the pathname ends with a \ character.
        if (!PathName.EndsWith("\\"))
        {
            PathName = PathName + "\\";
        }
        return PathName;
    }

    /// <summary>
    /// Size is applied only for VarChar and Char; other types keep the default size, and
    /// parameterSize is ignored for them.
    /// </summary>
    public SqlParameter CreateParameter<T>(string parameterName, SqlDbType parameterType, T parameterValue, Int32 parameterSize)
    {
        SqlParameter parameter = new SqlParameter();
        parameter.ParameterName = parameterName;
        parameter.SqlDbType = parameterType;

        parameter.Value = parameterValue;
        if (parameterType == SqlDbType.VarChar || parameterType == SqlDbType.Char)
        {
            parameter.Size = parameterSize;
        }
        return parameter;
    }

    public void writeTrace(string Description, string Message)
    {
        // Tracing runs only when the TraceLog setting is exactly the lowercase string true.
        if (System.Configuration.ConfigurationManager.AppSettings["TraceLog"] == "true")
        {

            writeToLog("\r\n---------------------------------------------------------------------\r\n" + DateTime.Now.ToLongTimeString() + " " + Description + ":\r\n" + Message + "\r\n---------------------------------------------------------------------\r\n");
        }
    }

    public void writeToLog(string LogText)
    {
        // Writes one file per day, named from the LogPath setting plus the server's local yyyyMMdd
        // date and .log, and mapped through the current request.
        string TempLogPath = System.Configuration.ConfigurationManager.AppSettings["LogPath"] + DateTime.Now.ToString("yyyyMMdd") + ".log";
        string sPath = HttpContext.Current.Request.MapPath(TempLogPath);
        TextWriter tw;
        try
        {
            tw = File.AppendText(sPath);
            tw.WriteLine(LogText);
            tw.Close();
        }
        catch (Exception ex)
        {
            // Any write failure becomes an ApplicationException, so a logging problem during
            // writeTrace makes its caller fail.
            throw new ApplicationException("Error logging :" + ex.Message);

        }
    }

    /// <summary>
    /// Documents are cached under their physical path with a file dependency, so editing the file
    /// evicts the entry. Every caller gets the same cached XmlDocument instance.
    /// </summary>
    public static XmlDocument getXMLDoc(string _file)
    {
        XmlDocument xDoc;
        string XafName = HttpContext.Current.Request.MapPath(_file);
        if (HttpContext.Current.Cache[XafName] == null)
        {
            xDoc = new XmlDocument();

            try
            {
                xDoc.Load(XafName);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error loading XML document from file " + XafName + ":" + ex.Message);

            }

            CacheDependency txmlfile = new CacheDependency(XafName);
            HttpContext.Current.Cache.Insert(XafName, xDoc, txmlfile);
        }
        else
        {
            xDoc = (XmlDocument)HttpContext.Current.Cache[XafName];
        }

        return xDoc;
    }

    static private XslCompiledTransform getXslTransform(string transformName)
    {
        XslCompiledTransform transform = new XslCompiledTransform();
        XsltSettings settings = new XsltSettings();
        // Script blocks are enabled, and each call loads and compiles the stylesheet afresh.
        settings.EnableScript = true;
        string path = HttpContext.Current.Request.MapPath(transformName);
        transform.Load(path, settings, null);
        return transform;
    }

    public static XmlDocument getXslTransformation(string XsltName, XmlNode xNode, XsltArgumentList ArgList)
    {
        XmlDocument xDoc = new XmlDocument();

        XslCompiledTransform myXslTrans = getXslTransform(XsltName);

        using (XmlWriter writer = xDoc.CreateNavigator().AppendChild())
        {
            myXslTrans.Transform(xNode, ArgList, writer);
        }

        return xDoc;
    }

    /// <summary>
    /// Resolves one tag name, usually without braces when it comes from ParseCommandLine. A name
    /// starting with n:bXML, in any case, is an XPath on the request. A name containing * but no
    /// backslash is an integration setting, read for the client when clientId is above zero. Any
    /// other name is matched against header user fields: Code\Elem reads an element from an XML
    /// value, and Code:fmt reformats a date. A name that matches nothing returns itself.
    /// </summary>
    public string ProcessTag(XmlDocument xmlDoc, string fieldCode, XmlNamespaceManager nsmgr, bool mc, DirectaApi dapi, int clientId)
    {

        XmlHelper xHelper = new XmlHelper();
        string val = fieldCode;

        //Lets check if the source is coming from the bXML portion of the xml.
        if (fieldCode.ToUpper().StartsWith("N:BXML"))
        {
            val = xHelper.GetElement(fieldCode.Replace("{", "").Replace("}", ""), xmlDoc, nsmgr);
        }
        else if (fieldCode.Contains("*") && !fieldCode.Contains("\\"))
        {
            // Example: *Server* becomes Server before the setting lookup.
            string ifieldCode = fieldCode.Replace("*", "").Replace("{", "").Replace("}", "");

            if (clientId > 0)
            {
                val = dapi.GetIntegrationSettingValueForClient(clientId, "NetBackup", ifieldCode);
            }
            else
            {
                val = dapi.GetIntegrationSettingValue("NetBackup", ifieldCode);
            }
        }
        else
        {
            XmlNodeList hNodes = xmlDoc.GetElementsByTagName("RequestHeader");

            foreach (XmlNode header in hNodes)
            {
                XmlNodeList fields = header.SelectNodes("n:UserFields/n:UserField", nsmgr);
                foreach (XmlNode field in fields)
                {
                    if (fieldCode.Contains("\\"))
                    {
                        string[] parts = fieldCode.Split('\\');
                        parts[0] = parts[0].Replace("{", "");
                        parts[1] = parts[1].Replace("}", "");

                        if (field.SelectSingleNode("n:FieldCode", nsmgr).InnerText.ToUpper() == parts[0].ToUpper())
                        {
                            if (mc)
                            {
                                val = getUDFFromXml(parts[0], field.SelectSingleNode("n:FieldValue", nsmgr).InnerText, parts[1]);
                            }
                            else
                            {
                                val = getUDFFromXml(parts[0], field.SelectSingleNode("n:SingleValueType/n:Value", nsmgr).InnerText, parts[1]);
                            }
                        }
                    }
                    else if (fieldCode.Contains(":"))
                    {
                        // Example: {Due:yyyy-MM-dd} splits into the field code Due and the format
                        // yyyy-MM-dd.
                        string[] parts = fieldCode.Replace("{", "").Replace("}", "").Split(':');

                        if (field.SelectSingleNode("n:FieldCode", nsmgr).InnerText.ToUpper() == parts[0].ToUpper())
                        {
                            if (mc)
                            {
                                val = field.SelectSingleNode("n:FieldValue", nsmgr).InnerText;
                            }
                            else
                            {
                                val = field.SelectSingleNode("n:SingleValueType/n:Value", nsmgr).InnerText;
                            }

                            // DateTime.Parse uses the current culture and throws if the field text
                            // is not a date.
                            DateTime udfDate = DateTime.Parse(val);
                            val = udfDate.ToString(parts[1]);
                        }
                    }
                    else
                    {
                        if (field.SelectSingleNode("n:FieldCode", nsmgr).InnerText.ToUpper() == fieldCode.Replace("{", "").Replace("}", "").ToUpper())
                        {
                            if (mc)
                            {
                                val = field.SelectSingleNode("n:FieldValue", nsmgr).InnerText;
                            }
                            else
                            {
                                val = field.SelectSingleNode("n:SingleValueType/n:Value", nsmgr).InnerText;
                            }

                        }
                    }
                }
            }
        }

        // A resolved value of exactly PARTS is expanded into the item list, whichever branch
        // produced it.
        if (val == "PARTS")
        {
            val = GetParts(xmlDoc, nsmgr);
        }
        
        return val;
    }

    /// <summary>
    /// Example: items (2, A100, Cable) and (1, B200, Plug) give
    /// "\n\r2,A100,Cable\n\r1,B200,Plug\n\r". Each item needs all three child elements; otherwise
    /// SelectSingleNode returns null and reading InnerText throws.
    /// </summary>
    private string GetParts(XmlDocument xDoc, XmlNamespaceManager nsmgr)
    {
        string kittedParts = "" + "\n\r";
        XmlNodeList itemNodes = xDoc.GetElementsByTagName("RequestItem");
        foreach (XmlNode item in itemNodes)
        {
            kittedParts += item.SelectSingleNode("n:Quantity", nsmgr).InnerText + ",";
            kittedParts += item.SelectSingleNode("n:PartNumber", nsmgr).InnerText + ",";
            kittedParts += item.SelectSingleNode("n:PartDescription", nsmgr).InnerText + "\n\r";
        }
        return kittedParts;
    }

    public string getUDFFromXml(string UDFCode, string xDoc, string element)
    {
        string UDFValue = "";

        XmlDocument xBody = new XmlDocument();
        xBody.XmlResolver = null;
        // Only &lt; and &gt; are unescaped, so a field value stored as escaped XML can be parsed.
        // Other entities are left to the parser, and text that is not XML throws.
        xBody.LoadXml(xDoc.Replace("&lt;", "<").Replace("&gt;", ">"));

        XmlNodeList xEle = xBody.GetElementsByTagName(element);
        // When several elements match, the last one's text wins; if none match, the result is an
        // empty string.
        foreach (XmlNode Ele in xEle)
        {
            UDFValue = Ele.InnerText;
        }

        return UDFValue;
    }
    
    /// <summary>
    /// Replaces each {name} in commandLine with ProcessTag's value, reading fields as single
    /// values. The scan walks the unchanged original one character at a time while replacements go
    /// into a working copy. Each Replace swaps every copy of a tag, so a repeated tag is resolved
    /// at its first occurrence.
    /// </summary>
    public string ParseCommandLine(XmlDocument xDoc, XmlNamespaceManager nsMgr, string commandLine, DirectaApi dapi, int clientId)
    {
        XmlHelper xHelper = new XmlHelper();

        //Find all instances of {} and retrieve the field and replace the {} with the value
        bool end = true;
        int start = 0;
        string sub;
        string strCommandLine = commandLine;
        // An empty command line skips the scan and is returned as it is.
        if (strCommandLine.Length > 0)
        {
            string full = strCommandLine;
            while (end)
            {
                //eg if ({
                if (full.Substring(start, 1) == "{")
                {
                    start++;
                    //get the name within the {}
                    sub = full.Substring(start, full.IndexOf("}", start) - start);

                    strCommandLine = strCommandLine.Replace("{" + sub + "}", ProcessTag(xDoc, sub, nsMgr, false, dapi, clientId));
                }
                else
                {
                    start++;
                }

                if (start >= full.Length) { end = false; }
            }
        }
        //Return string for execution.
        return strCommandLine;
    }
    #endregion
}//End of class
