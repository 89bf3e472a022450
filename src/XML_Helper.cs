/*
 * Wraps common System.Xml tasks: loading documents, validating a node against an XSD, reading
 * single element or attribute values by XPath, applying XSLT stylesheets, and looking up a request
 * header user field. The relative loader, the validator and the transform resolve their paths
 * through HttpContext.Current, so they work only during a web request. The value readers return an
 * empty string instead of throwing when a lookup fails.
 */
using System;
using System.Xml;
using System.Web;
using System.Data.SqlClient;

using System.Xml.Xsl;
using System.Xml.Schema;
using System.Web.UI;
using System.IO;
using System.Data.Common;
using System.Web.SessionState;
using System.ComponentModel.Design;
using System.Xml.XPath;

using System.Xml.Serialization;
using System.Web.Services.Description;

public class XmlHelper
{
    #region -------------------------XML Processing-----------------------------
    public XmlDocument GetXmlFileRelative( string fileName)
	{
        var xDoc = new XmlDocument();
		// Whitespace-only nodes are kept as they appear in the file rather than being dropped on
		// load.
		xDoc.PreserveWhitespace = true;
        
		xDoc.Load(HttpContext.Current.Request.MapPath(fileName));
		return xDoc;
	}

    public XmlDocument GetXmlFileAbsolute( string fileName)
    {
        var xDoc = new XmlDocument();
        xDoc.PreserveWhitespace = true;
        
        xDoc.Load(fileName);
        return xDoc;
    }

    public void ValidateXml( string xsdSchemaFile, XmlNode xmlNode)
	{
		string validationError = "";

        string strXsdPath = HttpContext.Current.Request.MapPath(xsdSchemaFile);

        XmlReaderSettings settings = new XmlReaderSettings();
		// The schema is registered for the same namespace that callers bind to the prefix n.
		settings.Schemas.Add("http://www.biomni.com/Schemas",strXsdPath);
		settings.ValidationType = ValidationType.Schema;
		// Every validation message is appended with a ; separator, instead of stopping at the
		// first one.
		settings.ValidationEventHandler += new ValidationEventHandler((sender, args) => validationError = validationError + args.Message + ";");

        System.IO.StringReader stringReader = new System.IO.StringReader(xmlNode.OuterXml);
		using (XmlReader xmlDocReader = XmlReader.Create(stringReader, settings))
		{
			// Reading to the end is what drives validation; the content that is read is discarded.
			while (xmlDocReader.Read()) { }
			xmlDocReader.Close();
		}

		if (validationError != "")
		{
			throw new ApplicationException("Error validating XML against schema " + strXsdPath + ":" + validationError);
		}
	}
    
	public string GetElement(string xPath, XmlNode xmlNode, XmlNamespaceManager nsmgr)
	{
		string eValue = "";

		try
		{
			// For a missing node SelectSingleNode returns null and the resulting exception is
			// swallowed, so an absent element and an empty one both give an empty string.
			eValue = xmlNode.SelectSingleNode(xPath, nsmgr).InnerText;
		}
		catch
		{
            //calling function need to handle error
        }

		return eValue;
	}

	public string GetElementAttribute(string xPath, XmlNode xmlNode, XmlNamespaceManager nsmgr)
	{
		string eValue = "";

		try
		{
			// Value is null on element nodes, so the XPath must point at an attribute or a text
			// node; otherwise the empty default is returned.
			eValue = xmlNode.SelectSingleNode(xPath, nsmgr).Value.Trim();
		}
		catch
		{
             //calling function need to handle error
        }

		return eValue;
	}
    private XslCompiledTransform getXslTransform(string transformName)
    {
        XslCompiledTransform transform = new XslCompiledTransform();
        XsltSettings settings = new XsltSettings();
        // Script blocks in the stylesheet are allowed to run, and the stylesheet is loaded and
        // compiled again on every call.
        settings.EnableScript = true;
        string path = HttpContext.Current.Request.MapPath(transformName);
        transform.Load(path, settings, null);
        return transform;
    }
    public XmlDocument getXslTransformation(string XsltName, XmlNode xNode, XsltArgumentList ArgList)
    {
        XmlDocument xDoc = new XmlDocument();

        XslCompiledTransform myXslTrans = getXslTransform(XsltName);

        // The transform writes straight into the new document through the navigator's AppendChild
        // writer.
        using (XmlWriter writer = xDoc.CreateNavigator().AppendChild())
        {
            myXslTrans.Transform(xNode, ArgList, writer);
        }

        return xDoc;
    }

    /// <summary>
    /// Field codes match case-insensitively across every RequestHeader, and when several match, the
    /// last one wins. mc selects n:FieldValue instead of n:SingleValueType/n:Value; an unmatched
    /// code gives an empty string.
    /// </summary>
    public string getHeaderUDF(XmlDocument xmlDoc, string fieldCode, XmlNamespaceManager nsmgr, bool mc)
    {
        var val = "";
        XmlNodeList hNodes = xmlDoc.GetElementsByTagName("RequestHeader");
        
        foreach (XmlNode header in hNodes)
        {
            XmlNodeList fields = header.SelectNodes("n:UserFields/n:UserField", nsmgr);
            foreach (XmlNode field in fields)
            {
                if (field.SelectSingleNode("n:FieldCode", nsmgr).InnerText.ToUpper() == fieldCode.ToUpper())
                {
                    if (!mc)
                    {
                        val = field.SelectSingleNode("n:SingleValueType/n:Value", nsmgr).InnerText;
                    }
                    else
                    {
                        val = field.SelectSingleNode("n:FieldValue", nsmgr).InnerText;
                    }
                }
            }
        }
        return val;
    }
   
    #endregion//End XML Processing
}//End of class
