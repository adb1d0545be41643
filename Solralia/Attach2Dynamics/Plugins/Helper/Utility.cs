/*
 * Static helpers for a Dynamics plugin that reshape path and name strings, build a label
 * dictionary from an XML web resource chosen by the user's locale, check product licenses, and set
 * the status of a bulk migration job record. Every method takes a PluginConfig whose Service,
 * Tracing and PluginContext carry all outside state, so the class keeps none of its own. Label
 * lookup runs RetrieveLanguageLabelCollection, GetWebResourceName with GetUserLCID,
 * ReadWebResource, GetEntityCollection, ConvertContentToXMLString and CreateLanguageCollection in
 * that order. License checking runs ValidateLicense over the product list that GetLicenseRecords
 * returns. Each method traces its steps and rethrows any failure as
 * InvalidPluginExecutionException.
 */
using System;
using System.Xml;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Solralia.SharePointSecuritySync.Workflows.Helper;

using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Solralia.Attach2Dynamics.Plugins.Helper
{
    /// <summary>
    /// This class is used for maintaining Utility methods.
    /// </summary>
    internal static class Utility
    {
        #region Internal Methods

        /// <summary>
        /// This method is used for removing trailing slashes.
        /// </summary>
        /// <param name="value">Type: String</param>
        /// <param name="config">Type: PluginConfig</param>
        /// <returns>Type: String</returns>
        internal static string RemoveTrailingSlash(string value, PluginConfig config)
        {
            // The method name only tags trace lines, so entries from this helper can be told apart
            // in the plugin trace log.
            string methodName = "RemoveTrailingSlash";

            string returnValue = string.Empty;

            // The three catch blocks below follow the pattern used throughout the class: trace the
            // exit, then throw a new InvalidPluginExecutionException. Its message is the inner
            // exception's message when there is one, and the caught exception's own message
            // otherwise. The new exception carries only that text, not the original type or stack.
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));

                config.Tracing.Trace(string.Format("{0}: Before Formatting: {1}.", methodName, value));

                // Only one trailing slash is removed, so "sites/docs//" becomes "sites/docs/". An
                // empty string comes back unchanged. A null value throws here, and that surfaces
                // through the catch below as InvalidPluginExecutionException.
                returnValue = value.EndsWith("/") ? value.Substring(0, value.Length - 1) : value;

                config.Tracing.Trace(string.Format("{0}: After Formatting: {1}.", methodName, returnValue));
            }
            catch (InvalidPluginExecutionException error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (FaultException<OrganizationServiceFault> error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (Exception error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }

            // returnValue is only reached after the try completes, because every catch block
            // rethrows, so its empty starting value is never returned on failure.
            return returnValue;
        }

        /// <summary>
        /// This method is used for removing starting slashes.
        /// </summary>
        /// <param name="value">Type: String</param>
        /// <param name="config">Type: PluginConfig</param>
        /// <returns>Type: String</returns>
        internal static string RemoveStartingSlash(string value, PluginConfig config)
        {
            string methodName = "RemoveStartingSlash";

            string returnValue = string.Empty;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));

                config.Tracing.Trace(string.Format("{0}: Before Formatting: {1}.", methodName, value));

                // Substring(1, Length - 1) keeps everything after the first character, so
                // "/sites/docs" becomes "sites/docs" and "/" becomes an empty string. Only one
                // slash is stripped, so "//a" becomes "/a".
                returnValue = value.StartsWith("/") ? value.Substring(1, value.Length - 1) : value;

                config.Tracing.Trace(string.Format("{0}: After Formatting: {1}.", methodName, returnValue));
            }
            catch (InvalidPluginExecutionException error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (FaultException<OrganizationServiceFault> error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (Exception error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }

            return returnValue;
        }

        /// <summary>
        /// This method is used for removing special characters.
        /// </summary>
        /// <param name="value">Type: String</param>
        /// <param name="config">Type: PluginConfig</param>
        /// <returns>Type: String</returns>
        internal static string RemoveSpecialCharacters(string value, PluginConfig config)
        {
            string methodName = "RemoveSpecialCharacters";

            string returnValue = string.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                config.Tracing.Trace(string.Format("{0}: Original String: {1}", methodName, value));

                // Each character in the set . & \ / ~ # % * : < > ? { } | and the double quote is
                // replaced one for one by a hyphen, so the length is unchanged. In the verbatim
                // pattern a doubled backslash matches a backslash, and the doubled quote yields an
                // escaped quote.
                returnValue = Regex.Replace(value, @"[.&\\/~#%*:<>?{}|\""]", "-");

                config.Tracing.Trace(string.Format("{0}: Beautified String: {1}", methodName, value));

                StringBuilder stringBuilder = new StringBuilder(returnValue);

                // The dot before a file extension was itself turned into a hyphen, so the last
                // hyphen is switched back to a dot to restore the extension. For example, "Q1:
                // Sales.xlsx" becomes "Q1- Sales-xlsx" and then "Q1- Sales.xlsx". The last hyphen
                // is used wherever it came from, so "my-report" with no extension comes back as
                // "my.report".
                int indexValue = returnValue.LastIndexOf("-");
                // LastIndexOf returns -1 when the string has no hyphen, and in that case the
                // replaced string is returned as it is.
                if (indexValue >= 0)
                {
                    stringBuilder[indexValue] = '.';
                    returnValue = stringBuilder.ToString();
                }
            }
            catch (InvalidPluginExecutionException error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (FaultException<OrganizationServiceFault> error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (Exception error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }

            return returnValue;
        }

        /// <summary>
        /// This method is used to return beautified GUID.
        /// </summary>
        /// <param name="guid">Type: String</param>
        /// <param name="config">Type: PluginConfig</param>
        /// <returns>Type: String</returns>
        internal static string BeautifyGUID(string guid, PluginConfig config)
        {
            string methodName = "BeautifyGUID";
            string returnValue = string.Empty;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));

                config.Tracing.Trace(string.Format("{0}: GUID: {1}.", methodName, guid));

                // Every hyphen is removed and the rest is upper-cased, so "ab12-cd34" gives
                // "AB12CD34". The input is not checked to be a GUID, so any string passes through
                // the same way.
                returnValue = guid.Replace("-", string.Empty).ToUpper();

                config.Tracing.Trace(string.Format("{0}: Beautified String: {1}.", methodName, returnValue));
            }
            catch (InvalidPluginExecutionException error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (FaultException<OrganizationServiceFault> error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (Exception error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }

            return returnValue;
        }

        /// <summary>
        /// This method is used to create folder trail array.
        /// </summary>
        /// <param name="folderPath">Type: string</param>
        /// <param name="config">Type: PluginConfig</param>
        /// <returns>Type: string[]</returns>
        internal static string[] CreateFolderTrail(string folderPath, PluginConfig config)
        {
            string methodName = "CreateFolderTrail";

            // Collects the cumulative paths. Its count equals the loop index at the top of each
            // pass, which the lookup of the previous entry depends on.
            List<string> paths = new List<string>();

            string[] items = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));

                // Splitting on '/' keeps empty entries, so a leading slash yields an empty first
                // segment: "/a" produces "" and "/a". An empty folderPath produces one empty
                // segment.
                string[] folderTrail = folderPath.Split(new char[] { '/' });

                config.Tracing.Trace(string.Format("{0}: Formatted Folder Path Array Length: {1}", methodName, folderTrail.Length));

                for (int index = 0; index < folderTrail.Length; index++)
                {
                    config.Tracing.Trace(string.Format("{0}: Index: {1}", methodName, index));

                    // Each entry after the first is the previous entry plus the next segment, so
                    // "a/b/c" yields "a", "a/b", "a/b/c". paths[index - 1] is always present
                    // because exactly one entry is added per pass.
                    if (index == 0)
                    {
                        paths.Add(folderTrail[index]);
                    }
                    else
                    {
                        paths.Add(string.Format("{0}/{1}", paths[index - 1], folderTrail[index]));
                    }
                }

                items = paths.ToArray();
            }
            catch (InvalidPluginExecutionException error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (FaultException<OrganizationServiceFault> error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (Exception error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }

            return items;
        }

        /// <summary>
        /// Retrieves language label collection
        /// </summary>
        /// <param name="mapTypes">Type: List<string></param>
        /// <param name="config">Type: PluginConfig</param>
        /// <param name="localeId">Type: string</param>
        /// <param name="counter">Type: integer</param>
        /// <returns>Type: Dictionary<string, string></returns>
        internal static Dictionary<string, string> RetrieveLanguageLabelCollection(List<string> mapTypes, PluginConfig config, string localeId = null, int counter = 0)
        {
            string methodName = "RetrieveLanguageLabelCollection";

            // The dictionary starts empty, so a call that finds no content in either web resource
            // returns an empty dictionary. Content that parses but has no /langlabels/maptype
            // nodes makes CreateLanguageCollection return null instead.
            Dictionary<string, string> dictionary = new Dictionary<string, string>();

            EntityCollection entityCollection = null;

            ColumnSet columnSet = null;

            string webResourceName = string.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                entityCollection = new EntityCollection();

                // Only name and content are fetched: content is what ConvertContentToXMLString
                // decodes, and name is the column the query filters on.
                columnSet = new ColumnSet(new string[] { "name", "content" });

                // counter marks the pass. At 0 the resource name is resolved from the calling
                // user's locale, and at 1, the fallback pass, the "1033" resource is asked for
                // directly.
                if (counter == 0)
                {
                    webResourceName = GetWebResourceName(string.Empty, config);
                }
                else
                {
                    webResourceName = GetWebResourceName("1033", config);
                }

                // An empty result means the resource was not found, had no content attribute, or
                // decoded to an empty string.
                string webResourceContent = ReadWebResource(webResourceName, columnSet, config);

                if (!string.IsNullOrEmpty(webResourceContent))
                {
                    dictionary = CreateLanguageCollection(webResourceContent, "/langlabels/maptype", mapTypes, config);
                }
                else
                {
                    // The fallback runs only from the first pass, so recursion stops after one
                    // extra call. A user whose locale resource is missing gets the 1033 labels,
                    // and if that resource is also missing the empty dictionary is returned.
                    if (counter == 0)
                    {
                        dictionary = RetrieveLanguageLabelCollection(mapTypes, config, "1033", 1);
                    }
                }
            }
            catch (InvalidPluginExecutionException error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (FaultException<OrganizationServiceFault> error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (Exception error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }

            // Depending on the path taken, the result is an empty dictionary, null, or labels
            // keyed by each child node's name attribute.
            return dictionary;
        }

        /// <summary>
        /// Gets user language
        /// </summary>
        /// <param name="config">Type: PluginConfig</param>
        /// <returns>Type: string</returns>
        private static string GetUserLCID(PluginConfig config)
        {
            string methodName = "GetUserLCID";

            string localeId = string.Empty;

            string fetchXml = string.Empty;

            Guid userId = Guid.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                // The lookup uses the UserId from the execution context, so labels follow that
                // user's settings.
                userId = config.PluginContext.UserId;

                // count='1' limits the fetch to a single usersettings row, the one whose
                // systemuserid equals the id formatted into the condition.
                fetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' count='1'>
                              <entity name='usersettings'>
                                <attribute name='systemuserid' />
                                <attribute name='localeid' />
                                <filter type='and'>
                                  <condition attribute='systemuserid' operator='eq' value='{0}' />
                                </filter>
                              </entity>
                            </fetch>", userId);

                config.Tracing.Trace(string.Format("{0}: Before Retrieve.", methodName));
                EntityCollection results = config.Service.RetrieveMultiple(new FetchExpression(fetchXml));
                config.Tracing.Trace(string.Format("{0}: After Retrieve.", methodName));

                // When no row comes back, the empty string is returned. GetWebResourceName then
                // builds a name with nothing after the underscore, and that resource is read like
                // any other.
                if (results != null && results.Entities != null && results.Entities.Count > 0)
                {
                    Entity entity = results.Entities.First();
                    // GetAttributeValue<int> yields 0 when localeid is absent from the row, which
                    // gives "0" rather than an empty string.
                    localeId = entity.GetAttributeValue<int>("localeid").ToString();
                    config.Tracing.Trace(string.Format("{0}: Locale Id: {1}", methodName, localeId));
                }
            }
            catch (InvalidPluginExecutionException error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (FaultException<OrganizationServiceFault> error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (Exception error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }

            return localeId;
        }

        /// <summary>
        /// Gets web resource name as per language code
        /// </summary>
        /// <param name="localeId">Type: string</param>
        /// <param name="config">Type: PluginConfig</param>
        /// <returns>Type: string</returns>
        private static string GetWebResourceName(string localeId, PluginConfig config)
        {
            string methodName = "GetWebResourceName";

            string returnValue = string.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                // A null, empty or whitespace locale is replaced by the current user's locale, so
                // the first pass of RetrieveLanguageLabelCollection, which passes an empty string,
                // always reaches GetUserLCID.
                if (string.IsNullOrEmpty(localeId) || string.IsNullOrWhiteSpace(localeId))
                {
                    localeId = GetUserLCID(config);
                }

                // With locale "1033" the name is
                // "lorleza_/Attach2Dynamics/Languages/LanguageLabel_1033.xml". It must match the
                // stored web resource name exactly, because the query uses an equality condition.
                returnValue = string.Format("lorleza_/Attach2Dynamics/Languages/LanguageLabel_{0}.xml", localeId);

                config.Tracing.Trace(string.Format("{0}: {1}", methodName, returnValue));
            }
            catch (InvalidPluginExecutionException error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (FaultException<OrganizationServiceFault> error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (Exception error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }

            return returnValue;
        }

        /// <summary>
        /// Reads web resource
        /// </summary>
        /// <param name="webResourceName">Type: string</param>
        /// <param name="columnSet">Type: ColumnSet</param>
        /// <param name="config">Type: PluginConfig</param>
        /// <returns>Type: string</returns>
        private static string ReadWebResource(string webResourceName, ColumnSet columnSet, PluginConfig config)
        {
            string methodName = "ReadWebResource";

            string returnValue = string.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                // Queries web resources whose name equals the built name. Only the first returned
                // row is decoded later.
                EntityCollection entityCollection = GetEntityCollection("webresource", "name", webResourceName, columnSet, config);

                // The Attributes.Count check skips a row that came back with no columns.
                // ConvertContentToXMLString still checks separately for the content attribute
                // itself.
                if (entityCollection != null && entityCollection.Entities.Count > 0 && entityCollection.Entities[0].Attributes.Count > 0)
                {
                    returnValue = ConvertContentToXMLString(entityCollection, config);
                }
            }
            catch (InvalidPluginExecutionException error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (FaultException<OrganizationServiceFault> error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (Exception error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }

            // The empty string returned when the resource is absent or lacks content is what
            // RetrieveLanguageLabelCollection takes as the signal to fall back.
            return returnValue;
        }

        /// <summary>
        /// Retrieves entity collection
        /// </summary>
        /// <param name="entityName">Type: string</param>
        /// <param name="attributeName">Type: string</param>
        /// <param name="attributeValue">Type: string</param>
        /// <param name="columnSet">Type: ColumnSet</param>
        /// <param name="config">Type: PluginConfig</param>
        /// <returns>Type: EntityCollection</returns>
        private static EntityCollection GetEntityCollection(string entityName, string attributeName, string attributeValue, ColumnSet columnSet, PluginConfig config)
        {
            string methodName = "GetEntityCollection";

            EntityCollection entityCollection = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                entityCollection = new EntityCollection();
                // Builds a query with a single equality condition on one attribute and the
                // caller's column set. The empty collection created just above is replaced by the
                // service result.
                QueryExpression query = new QueryExpression
                {
                    EntityName = entityName,
                    ColumnSet = columnSet,
                    Criteria = new FilterExpression
                    {
                        Conditions =
                                {
                                    new ConditionExpression
                                    {
                                        AttributeName = attributeName,
                                        Operator = ConditionOperator.Equal,
                                        Values ={attributeValue}
                                    },
                                }
                    }
                };

                config.Tracing.Trace(string.Format("{0}: Before Retrieving.", methodName));
                // An empty collection comes back when nothing matches, and callers check the
                // count. A service fault is caught below and rethrown with the fault's message.
                entityCollection = config.Service.RetrieveMultiple(query);
                config.Tracing.Trace(string.Format("{0}: After Retrieving.", methodName));
            }
            catch (InvalidPluginExecutionException error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (FaultException<OrganizationServiceFault> error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (Exception error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }

            return entityCollection;
        }

        /// <summary>
        /// Converts base64 content into xml string
        /// </summary>
        /// <param name="entCol">Type: EntityCollection</param>
        /// <param name="config">Type: PluginConfig</param>
        /// <returns>Type: string</returns>
        private static string ConvertContentToXMLString(EntityCollection entCol, PluginConfig config)
        {
            string methodName = "ConvertContentToXMLString";

            Entity entity = null;

            string returnValue = string.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                // Only the first entity is read. ReadWebResource has already checked that the
                // collection is not empty before calling here.
                entity = entCol.Entities[0];

                if (entity.Attributes.Contains("content"))
                {
                    // Web resource content is stored as base64 text, which is decoded to bytes and
                    // read as UTF-8, so "PGE+" becomes "<a>". Malformed base64 throws
                    // FormatException, and that surfaces as InvalidPluginExecutionException.
                    byte[] contentBytes = Convert.FromBase64String(entity.Attributes["content"].ToString());
                    returnValue = Encoding.UTF8.GetString(contentBytes);
                }
                else
                {
                    config.Tracing.Trace(string.Format("{0}: Web Resource doesn't have content attribute", methodName));
                }
            }
            catch (InvalidPluginExecutionException error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (FaultException<OrganizationServiceFault> error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (Exception error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            return returnValue;
        }

        /// <summary>
        /// Retrieves language labels based on web resource content as string.
        /// </summary>
        /// <param name="webResourceContent">Type: string</param>
        /// <param name="nodeString">Type: string</param>
        /// <param name="mapTypes">Type: List<string></param>
        /// <param name="config">Type: PluginConfig</param>
        /// <returns>Type: Dictionary<string, string></returns>
        private static Dictionary<string, string> CreateLanguageCollection(string webResourceContent, string nodeString, List<string> mapTypes, PluginConfig config)
        {
            string methodName = "CreateLanguageCollection";

            Dictionary<string, string> dictionary = null;

            XmlDocument xdoc;

            XmlNodeList nodeList;

            string dataName, dataLabel;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                config.Tracing.Trace(string.Format("{0}: Node String: {1}", methodName, nodeString));

                xdoc = new XmlDocument();

                // LoadXml throws on content that is not well formed. That failure propagates out
                // of the whole label lookup instead of triggering the 1033 fallback, which only
                // reacts to empty content.
                xdoc.LoadXml(webResourceContent);

                // nodeString is an absolute XPath. With "/langlabels/maptype", only maptype
                // elements directly under a langlabels root element match.
                nodeList = xdoc.SelectNodes(nodeString);

                // When no node matches, the dictionary stays null and null is returned.
                if (nodeList.Count > 0)
                {
                    config.Tracing.Trace(string.Format("{0}: Node List Count greater than 0", methodName));

                    dictionary = new Dictionary<string, string>();

                    foreach (XmlNode node in nodeList)
                    {
                        // Every selected maptype node must carry a name attribute. Without it,
                        // Attributes["name"] is null and reading Value throws, failing the call.
                        string mapTypeName = node.Attributes["name"].Value;

                        // Names are trimmed before comparison, but the match against mapTypes is
                        // an exact, case-sensitive string equality.
                        mapTypeName = (!string.IsNullOrEmpty(mapTypeName) && !string.IsNullOrWhiteSpace(mapTypeName)) ? mapTypeName.Trim() : mapTypeName;

                        config.Tracing.Trace(string.Format("{0}: Map Type Name: {1}", methodName, mapTypeName));

                        if (mapTypes.Any(x => x == mapTypeName))
                        {
                            config.Tracing.Trace(string.Format("{0}: Map Type Name matched", methodName));

                            // Walks the maptype's child nodes. For example, <maptype name=" Grid
                            // "><label name="save"> Save </label></maptype> with mapTypes
                            // containing "Grid" adds the entry save mapped to Save.
                            foreach (XmlNode data in node)
                            {
                                // Every child node needs a name attribute. A child without one, or
                                // a node kind that has no attribute collection such as a comment,
                                // makes this line throw.
                                dataName = data.Attributes["name"].Value;

                                dataName = (!string.IsNullOrEmpty(dataName) && !string.IsNullOrWhiteSpace(dataName)) ? dataName.Trim() : dataName;

                                config.Tracing.Trace(string.Format("{0}: Data Name: {1}", methodName, dataName));

                                dataLabel = data.InnerText;

                                dataLabel = (!string.IsNullOrEmpty(dataLabel) && !string.IsNullOrWhiteSpace(dataLabel)) ? dataLabel.Trim() : dataLabel;

                                config.Tracing.Trace(string.Format("{0}: Data Name: {1}", methodName, dataLabel));

                                // The indexer assignment overwrites a repeated key instead of
                                // throwing. When two selected map types define the same name, the
                                // one later in the document wins.
                                dictionary[dataName] = dataLabel;
                            }
                        }
                    }
                }
            }
            catch (InvalidPluginExecutionException error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (FaultException<OrganizationServiceFault> error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (Exception error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }

            return dictionary;
        }

        /// <summary>
        /// This method is used for retrieving licensed product names
        /// </summary>
        /// <param name="config">Type: PluginConfig</param>
        internal static List<string> GetLicenseRecords(PluginConfig config)
        {
            string methodName = "GetLicenseRecords";
            List<string> Products = new List<string>();

            string fetchXml = string.Empty;


            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                // The fetch returns every license record whose product name equals one of the two
                // names below, sorted ascending by lorleza_name. No count limit is set.
                fetchXml = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>" +
                                      @"<entity name='lorleza_inogiclicensedetails'>" +
                                        @"<attribute name='lorleza_inogiclicensedetailsid' />" +
                                       @"<attribute name='lorleza_name' />" +
                                        @"<attribute name='lorleza_productname' />" +
                                        @"<attribute name='createdon' />" +
                                        @"<order attribute='lorleza_name' descending='false' />" +
                                        @"<filter type='and'>" +
                                            @"<filter type='or'>" +
                                              @"<condition attribute='lorleza_productname' operator='eq' value='Attach2Dynamics' />" +
                                              @"<condition attribute='lorleza_productname' operator='eq' value='SharePointSecuritySync' />" +
                                            @"</filter>" +
                                        @"</filter>" +
                                      @"</entity>" +
                                    @"</fetch>";

                config.Tracing.Trace(string.Format("{0}: Before Retrieve.", methodName));
                EntityCollection results = config.Service.RetrieveMultiple(new FetchExpression(fetchXml));
                config.Tracing.Trace(string.Format("{0}: After Retrieve.", methodName));

                // When nothing matches, the list is returned empty, and ValidateLicense then has
                // no product to check and does not throw.
                if (results != null && results.Entities != null && results.Entities.Count > 0)
                {

                    // One entry is added per record, so duplicate product names are kept.
                    // Products[entition] is the item just added, because the list grows in step
                    // with the loop index.
                    for (int entition = 0; entition < results.Entities.Count; entition++)
                    {
                        Entity entity = results.Entities[entition];
                        // The product name is present on every returned row, because the fetch
                        // filter only matches records that hold one of the two given values.
                        Products.Add(entity.GetAttributeValue<string>("lorleza_productname").ToString());
                        config.Tracing.Trace(string.Format("{0}: Product Name: {1}", methodName, Products[entition]));
                    }
                }

            }
            catch (InvalidPluginExecutionException error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (FaultException<OrganizationServiceFault> error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (Exception error)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }

            return Products;
        }

        /// <summary>
        /// This method is used for validating license
        /// </summary>
        /// <param name="config">Type: PluginConfig</param>
        internal static void ValidateLicense(PluginConfig config)
        {
            string methodName = "ValidateLicense : ";
            Dictionary<string, string> licenseResponce = null;
            int count = 0;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));
                licenseResponce = new Dictionary<string, string>();
                // A null or empty organization name is passed on as an empty string.
                string organizationName = (!string.IsNullOrEmpty(config.PluginContext.OrganizationName)) ? config.PluginContext.OrganizationName : string.Empty;
                // The list can hold a product name more than once, and then that product is
                // validated once per record.
                List<string> Products = GetLicenseRecords(config);
                SharePointSecuritySync.Workflows.Helper.LicenseValidations licensevalidation = new SharePointSecuritySync.Workflows.Helper.LicenseValidations();
                for (int index = 0; index < Products.Count; index++)
                {
                    // A non-empty response is counted and its "Message" entry is traced, so any
                    // non-empty response must contain that key. An empty response is not counted.
                    licenseResponce = licensevalidation.LicenseValidation(config.Service, organizationName, config.Tracing, Products[index]);

                    if (licenseResponce.Count > 0)
                    {
                        count++;
                        config.Tracing.Trace(string.Format("License Message : [{0}] : {1}", Products[index], licenseResponce["Message"]));
                        // The throw happens only when every product returned a non-empty response.
                        // Because count can reach Products.Count only on the last pass, the thrown
                        // message is the last product's. With two products where only the first
                        // responds, nothing is thrown; when both respond, the second one's message
                        // is thrown.
                        if (Products.Count == count)
                        {
                            throw new InvalidPluginExecutionException(licenseResponce["Message"]);
                        }
                    }
                }


            }
            catch (InvalidPluginExecutionException error)
            {
                // The exception thrown above lands here, is traced, and is rethrown with the same
                // message, since it has no inner exception.
                config.Tracing.Trace(string.Format("error message- {0}", error.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (FaultException<OrganizationServiceFault> error)
            {
                config.Tracing.Trace(string.Format("error message- {0}", error.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (Exception error)
            {
                config.Tracing.Trace(string.Format("error message- {0}", error.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }

        }

        #endregion

        #region Attach2SharePoint Specific Utility Methods

        /// <summary>
        /// Update Bulk Migration Job Record
        /// </summary>
        /// <param name="config">Type: PluginConfig</param>
        /// <param name="bmjId">Type: Guid</param>

        internal static void UpdateBulkMigrationJobRecord(PluginConfig config, Guid bmjId)
        {

            string methodName = "UpdateBulkMigrationJobRecord : ";

            Entity entity = null;
            // These two values are written as they stand into statuscode and statecode below.
            int processCode = 2;
            int inProgressCode = 1;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));


                // A new Entity holding only the id and the two status attributes is sent, so
                // Update changes just statecode and statuscode and leaves the record's other
                // columns as they are.
                entity = new Entity("lorleza_bulkmigrationjobstatus");
                entity.Id = bmjId;

                // State and status are set together in one update. A pair the platform does not
                // accept, or a bmjId with no matching record, makes Update fault, and that is
                // rethrown below.
                entity["statecode"] = new OptionSetValue(inProgressCode);
                entity["statuscode"] = new OptionSetValue(processCode);

                config.Service.Update(entity);

                config.Tracing.Trace("BMJ record updated successfully");

            }
            catch (InvalidPluginExecutionException error)
            {
                config.Tracing.Trace(string.Format("error message- {0}", error.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (FaultException<OrganizationServiceFault> error)
            {
                config.Tracing.Trace(string.Format("error message- {0}", error.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
            catch (Exception error)
            {
                config.Tracing.Trace(string.Format("error message- {0}", error.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException((error.InnerException != null && error.InnerException.Message != null) ? error.InnerException.Message : error.Message);
            }
        }

        #endregion
    }
}
