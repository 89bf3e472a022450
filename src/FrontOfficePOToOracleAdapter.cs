/*
 * Turns one fulfilment request into Oracle INSERT statements, driven by an XML configuration file,
 * and runs them together in one transaction. ProcessFulfilmentHook picks the configuration block
 * that matches the request's type code and fetches a message id from Oracle. It then builds one
 * header insert, one line-header insert and one line insert per RequestItem element. ProcessField
 * resolves each mapping's Source to a raw string, and ProcessFieldValue turns that string into a
 * SQL literal according to the mapping's Type. Every statement is built before any of them runs,
 * so a mapping failure stops the work before anything is written.
 */
namespace FrontOfficePOToOracleAdapter
{
    using System;
    using System.Xml;
    using Biomni.Directa.Sdk.V1.Services;
    using Oracle.DataAccess.Client;
    using System.Collections.Generic;
    using System.Globalization;

    public class FrontOfficePOToOracleAdapterBusinessObjects
    {
        public void ProcessFulfilmentHook(string dapiUri, int requestId, XmlDocument xmlRequest)
        {
            var xmlHelper = new XmlHelper();
            var myHelper = new helper();
            var directaApi = DirectaApi.CreateUsingAnonymousAuthentication(dapiUri);
            // The request fetched here is used only for its type code, which selects the
            // configuration block.
            var Request = directaApi.GetRequest(requestId);
            var nsmgrRequest = new XmlNamespaceManager(xmlRequest.NameTable);
            // Mapping XPaths in both documents use the prefix n for this namespace, so each
            // namespace manager must bind it.
            nsmgrRequest.AddNamespace("n", "http://www.biomni.com/Schemas");

            // The configuration path is resolved against the current HTTP request, so this method
            // must run inside one.
            var xmlConfig = xmlHelper.GetXmlFileRelative("xml\\FulfilmentConfiguration.xml");
            var nsmgrConfig = new XmlNamespaceManager(xmlConfig.NameTable);
            nsmgrConfig.AddNamespace("n", "http://www.biomni.com/Schemas");

            var oracleConnectionString = directaApi.GetIntegrationSettingValue("OracleIntegration", "ConnectionString");
            // The type code is pasted directly into the XPath predicate. If no FulfilmentConfig
            // matches, no connection is opened, nothing is written and the method returns
            // normally.
            var currConfigNode = xmlConfig.SelectSingleNode("n:bXML/n:FulfilmentConfig[n:RequestTypeCode='" + Request.RequestType.Code + "']", nsmgrConfig);

            var insertSQL = new List<string>();

            if (currConfigNode != null)
            {
                using (var oracleDBConnection = new OracleConnection(oracleConnectionString))
                {
                    oracleDBConnection.Open();
                    // The configured query must return a single value. Its string form is shared
                    // by every mapping through the {**MID**} token, and the query runs before and
                    // outside the insert transaction.
                    var cmd = new OracleCommand(xmlHelper.GetElement("n:GetNextMessageIDSql", currConfigNode, nsmgrConfig), oracleDBConnection);
                    var messageId = cmd.ExecuteScalar().ToString();

                    myHelper.writeTrace("Oracle Message ID", messageId);

                    //Process Header.
                    var headerConfigNode = currConfigNode.SelectSingleNode("n:Header", nsmgrConfig);
                    var headerSQL = xmlHelper.GetElement("n:SQL", headerConfigNode, nsmgrConfig);
                    var headerMappings = headerConfigNode.SelectNodes("n:Mappings/n:Map", nsmgrConfig);
                    string headerSQLFields = "(";
                    string headerSQLFieldValues = "(";
                    foreach (XmlNode map in headerMappings)
                    {
                        string type = xmlHelper.GetElement("n:Type", map, nsmgrConfig);
                        string sqlFieldName = xmlHelper.GetElement("n:SQLFieldName", map, nsmgrConfig);
                        string source = xmlHelper.GetElement("n:Source", map, nsmgrConfig);
                        // Header and line-header sources are all resolved against the whole
                        // request, with a count of 0.
                        string sqlValue = ProcessField(source, xmlRequest, nsmgrRequest, requestId, directaApi, messageId, 0);

                        headerSQLFields = headerSQLFields + sqlFieldName + ",";
                        headerSQLFieldValues += ProcessFieldValue(type, sqlValue);
                    }
                    // Example: map A (type S, value O'Neil) and map B (type N, value 12.50)
                    // produce fields "(A,B," and values "('O''Neil',12.50,". Trimming the trailing
                    // commas and closing the lists gives "(A,B) VALUES ('O''Neil',12.50)", which
                    // is appended after the configured SQL prefix.
                    headerSQLFields = RemoveLastComma(headerSQLFields) + ")";
                    headerSQLFieldValues = RemoveLastComma(headerSQLFieldValues) + ")";
                    headerSQL = headerSQL + " " + headerSQLFields + " VALUES " + headerSQLFieldValues;

                    insertSQL.Add(headerSQL);
                    //End Process Header

                    //Process Lines and LineRecords.
                    var linesConfigNode = currConfigNode.SelectSingleNode("n:Lines", nsmgrConfig);
                    // LineSQL is the shared statement prefix for the line-header record and for
                    // every item record; only their mapping lists differ.
                    var linesHeaderSQL = xmlHelper.GetElement("n:LineSQL", linesConfigNode, nsmgrConfig);
                    var linesHeaderMappings = linesConfigNode.SelectNodes("n:HeaderRecord/n:Mappings/n:Map", nsmgrConfig);
                    string linesHeaderSQLFields = "(";
                    string linesHeaderSQLFieldValues = "(";

                    foreach (XmlNode map in linesHeaderMappings)
                    {
                        string type = xmlHelper.GetElement("n:Type", map, nsmgrConfig);
                        string sqlFieldName = xmlHelper.GetElement("n:SQLFieldName", map, nsmgrConfig);
                        string source = xmlHelper.GetElement("n:Source", map, nsmgrConfig);
                        string sqlValue = ProcessField(source, xmlRequest, nsmgrRequest, requestId, directaApi, messageId, 0);
                        linesHeaderSQLFields = linesHeaderSQLFields + sqlFieldName + ",";
                        linesHeaderSQLFieldValues += ProcessFieldValue(type, sqlValue);
                    }
                    linesHeaderSQLFields = RemoveLastComma(linesHeaderSQLFields) + ")";
                    linesHeaderSQLFieldValues = RemoveLastComma(linesHeaderSQLFieldValues) + ")";
                    linesHeaderSQL = linesHeaderSQL + " " + linesHeaderSQLFields + " VALUES " + linesHeaderSQLFieldValues;

                    insertSQL.Add(linesHeaderSQL);

                    //Now process the items in the request.
                    var requestNodes = xmlRequest.GetElementsByTagName("RequestItem");
                    // Item records are numbered from 2 upward and exposed through {**COUNT**};
                    // three items get 2, 3 and 4.
                    int itemCount = 2;
                    foreach (XmlNode item in requestNodes)
                    {
                        var linesLinesSQL = xmlHelper.GetElement("n:LineSQL", linesConfigNode, nsmgrConfig);
                        var linesLineMappings = linesConfigNode.SelectNodes("n:LineRecords/n:Mappings/n:Map", nsmgrConfig);
                        string linesSQLFields = "(";
                        string linesSQLFieldValues = "(";
                        foreach (XmlNode map in linesLineMappings)
                        {
                            string type = xmlHelper.GetElement("n:Type", map, nsmgrConfig);
                            string sqlFieldName = xmlHelper.GetElement("n:SQLFieldName", map, nsmgrConfig);
                            string source = xmlHelper.GetElement("n:Source", map, nsmgrConfig);
                            string sqlValue = "";
                            // Sources starting with {n:bXML are absolute paths evaluated on the
                            // whole request. Any other source, including a relative XPath such as
                            // {n:Quantity}, is evaluated with the current item as its context.
                            if (source.StartsWith("{n:bXML"))
                            {
                                sqlValue = ProcessField(source, xmlRequest, nsmgrRequest, requestId, directaApi, messageId, itemCount);
                            }
                            else
                            {
                                sqlValue = ProcessField(source, item, nsmgrRequest, requestId, directaApi, messageId, itemCount);
                            }
                            linesSQLFields = linesSQLFields + sqlFieldName + ",";
                            linesSQLFieldValues += ProcessFieldValue(type, sqlValue);
                        }
                        linesSQLFields = RemoveLastComma(linesSQLFields) + ")";
                        linesSQLFieldValues = RemoveLastComma(linesSQLFieldValues) + ")";
                        linesLinesSQL = linesLinesSQL + " " + linesSQLFields + " VALUES " + linesSQLFieldValues;

                        insertSQL.Add(linesLinesSQL);
                        itemCount++;
                    }

                    //Run the SQL
                    //lets start a SQL transaction
                    if (insertSQL.Count > 0)
                    {
                        var oracleCommand = new OracleCommand("", oracleDBConnection);
                        // All statements share one transaction, so either every row is committed
                        // or none is.
                        oracleCommand.Transaction = oracleDBConnection.BeginTransaction();

                        try
                        {
                            foreach (string statement in insertSQL)
                            {
                                myHelper.writeTrace("Running Insert Statement", statement);
                                oracleCommand.CommandText = statement;
                                oracleCommand.ExecuteNonQuery();
                            }
                            oracleCommand.Transaction.Commit();
                            myHelper.writeTrace("Records Sucessfully Committed", "");

                        }
                        catch (Exception exSQL)
                        {
                            //uh oh we failed, oh well
                            myHelper.writeTrace("SQL Error - Rolling Back", exSQL.Message);
                            // After the rollback the exception is thrown again, so the web method
                            // call fails. The using block still disposes the connection.
                            oracleCommand.Transaction.Rollback();
                            throw exSQL;
                        }
                    }
                    //Lets Finish
                    oracleDBConnection.Close();
                    //End Process Lines and LineRecords                    
                }
            }
        }

        /// <summary>
        /// Resolves one mapping Source to a raw string. {n:...} is an XPath on xmlRequest, and
        /// {**MID**} and {**COUNT**} give the message id and the count. {Code} reads request header
        /// field Code through the API, and {Code\Elem} parses that field's value as XML and takes
        /// the text of its last Elem element. Anything that does not start with { is returned as a
        /// literal.
        /// </summary>
        private string ProcessField(string fieldSource, XmlNode xmlRequest, XmlNamespaceManager nsMgrRequest, int requestId, DirectaApi directaApi, string messageId, int count)
        {
            var fieldValue = "";
            var xmlHelper = new XmlHelper();
            var myHelper = new helper();

            if (fieldSource.StartsWith("{"))
            {
                //We start with an N so it must be XML.
                if (fieldSource.StartsWith("{n:"))
                {
                    // Example: {n:bXML/n:X} loses its braces and becomes the XPath n:bXML/n:X. A
                    // missing node yields an empty string, because GetElement swallows the
                    // failure.
                    fieldValue = xmlHelper.GetElement(CleanFieldSource(fieldSource), xmlRequest, nsMgrRequest);
                }
                else if ((fieldSource == "{**MID**}") || (fieldSource == "{**COUNT**}"))
                {
                    if (fieldSource == "{**MID**}")
                    {
                        fieldValue = messageId;
                    }
                    else
                    {
                        fieldValue = count.ToString();
                    }
                }
                else
                {
                    //Not XML So must be UDF
                    if (!fieldSource.Contains("\\"))
                    {
                        fieldValue = directaApi.GetRequestHeaderFieldValue(requestId, CleanFieldSource(fieldSource));
                    }
                    else
                    {
                        // Only the first two backslash-separated parts are read, and both have
                        // their braces stripped.
                        var parts = fieldSource.Split('\\');
                        fieldValue = myHelper.getUDFFromXml("", directaApi.GetRequestHeaderFieldValue(requestId, CleanFieldSource(parts[0])), CleanFieldSource(parts[1]));
                    }
                }
            }
            else
            {
                fieldValue = fieldSource;
            }

            return fieldValue;
        }

        /// <summary>
        /// Renders a raw value as a SQL literal followed by a comma. S quotes the text and doubles
        /// embedded apostrophes, and N reformats it as an invariant-culture decimal. D wraps a
        /// YYYY-MM-DD string in to_date unless the value is SYSDATE. Any other type code yields an
        /// empty string.
        /// </summary>
        private string ProcessFieldValue(string fieldType, string fieldValue)
        {
            var returnValue = "";

            if (fieldType == "S")
            {
                returnValue = returnValue + "'" + fieldValue.Replace("'", "''") + "',";
            }
            if (fieldType == "N")
            {
                // Parsing uses NumberStyles.Float with the invariant culture, so "12.50" keeps its
                // scale. A comma decimal separator is not accepted, and empty or non-numeric text
                // throws FormatException.
                returnValue = returnValue + decimal.Parse(fieldValue, NumberStyles.Float, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) + ",";
            }
            if (fieldType == "D")
            {
                // SYSDATE is matched exactly and emitted unquoted, so Oracle supplies the current
                // date.
                if (fieldValue != "SYSDATE")
                {
                    returnValue = returnValue + "to_date('" + fieldValue.Replace("'", "''") + "','YYYY-MM-DD'),";
                }
                else
                {
                    returnValue = returnValue + "SYSDATE,";
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Drops the final character unconditionally. Callers pass strings that end in a comma, or
        /// a bare "(" when a mapping list is empty, in which case the parenthesis itself is
        /// removed. An empty string would make Substring throw.
        /// </summary>
        private string RemoveLastComma(string sqlString)
        {
            return sqlString.Substring(0, sqlString.Length - 1);
        }

        /// <summary>
        /// Removes every brace in the string, not only the outer pair.
        /// </summary>
        private string CleanFieldSource(string fieldSource)
        {
            return fieldSource.Replace("{", "").Replace("}", "");
        }
    }
}
