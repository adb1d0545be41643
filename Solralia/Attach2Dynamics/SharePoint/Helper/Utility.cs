/*
 * Static helpers used by plugin code: trimming slashes, compacting GUID text, replacing a fixed
 * set of punctuation with hyphens, expanding a folder path into the list of its ancestor paths,
 * and reading license records through config.Service. The string and path helpers write each step
 * to config.Tracing and append the same lines to a StringBuilder the caller owns, so the caller
 * keeps a copy of the trace. Every method catches any failure, writes an exit line and rethrows an
 * InvalidPluginExecutionException whose message is the inner exception's message when one exists.
 * No method keeps state between calls.
 */
using Solralia.Attach2Dynamics.SharePoint.BusinessEntity;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace Solralia.Attach2Dynamics.SharePoint.Helper
{
    internal static class Utility
    {
        #region Public Member functions

        /// <summary>
        /// Strips a single trailing slash: "a/b/" becomes "a/b", "a//" becomes "a/", "/" becomes
        /// the empty string, and a value with no trailing slash is returned unchanged. A null value
        /// makes EndsWith throw, and the general catch turns that into
        /// InvalidPluginExecutionException.
        /// </summary>
        internal static string RemoveTrailingSlash(string value, Config config, ref StringBuilder traceLog)
        {
            string methodName = "RemoveTrailingSlash";
            string beautifiedValue = string.Empty;

            try
            {
                // Each message goes to both config.Tracing and traceLog in the same order, so the
                // two logs match line for line; the helpers below follow the same pattern.
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));
                traceLog.AppendLine(string.Format("Inside {0}.", methodName));

                config.Tracing.Trace(string.Format("{0}: Before Formatting: {1}.", methodName, value));
                traceLog.AppendLine(string.Format("{0}: Before Formatting: {1}.", methodName, value));

                beautifiedValue = value.EndsWith("/") ? value.Substring(0, value.Length - 1) : value;

                config.Tracing.Trace(string.Format("{0}: After Formatting: {1}.", methodName, beautifiedValue));
                traceLog.AppendLine(string.Format("{0}: After Formatting: {1}.", methodName, beautifiedValue));
            }
            catch (InvalidPluginExecutionException ex)
            {
                // The exit line is written only on failure, just before the rethrow, so a trace
                // whose last line is an exit marks the method that failed.
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                traceLog.AppendLine(string.Format("Exited from {0}.", methodName));

                // The rethrown exception carries only text: the inner exception's message when
                // there is one, otherwise the caught message. It has no InnerException of its own,
                // so callers see one flattened message.
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                traceLog.AppendLine(string.Format("Exited from {0}.", methodName));

                // Organization service faults get the same handling; this clause and the one above
                // must stay ahead of catch (Exception), because C# rejects a more specific catch
                // placed after a general one.
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                traceLog.AppendLine(string.Format("Exited from {0}.", methodName));

                // Everything else, such as the NullReferenceException from a null value, ends up
                // here.
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return beautifiedValue;
        }

        /// <summary>
        /// Returns the server text of the first active license record whose product name matches
        /// either productName entry, or an empty string when nothing matches or that record lacks
        /// the attribute. It takes no trace log and traces only its entry and its errors. It has no
        /// separate service-fault clause, so faults reach the general catch.
        /// </summary>
        public static string ReadLicenseRecord(Config config)
        {
            string serverName = "";
            string text = " ReadLicenseRecord ";
            FetchExpression fetchExpression = null;
            EntityCollection licenseCollection = null;
            Entity licenseRecord = null;
            string serverUrl = string.Empty;
            string[] productName = new string[] { "SharePointSecuritySync", "Attach2Dynamics" };
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", text));
                // serverName holds FetchXML, not a name. The query puts an or-filter over both
                // product names, lowercased as they are concatenated, inside an and-filter that
                // also requires statecode 0, and it requests only the server attribute.
                serverName = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                   <entity name='lorleza_inogiclicensedetails'>
                   <attribute name='lorleza_server' />
                   <filter type='and'>
                    <filter type='or'>
                    <condition attribute='lorleza_productname' operator='eq' value='" + productName[0].ToLowerInvariant() + @"' />
                    <condition attribute='lorleza_productname' operator='eq' value='" + productName[1].ToLowerInvariant() + @"' />
                    </filter>
                    <condition attribute='statecode' operator='eq' value='0' />
                    </filter>
                   </entity>
                   </fetch>";
                fetchExpression = new FetchExpression(serverName);
                licenseCollection = config.Service.RetrieveMultiple(fetchExpression);
                // The fetch has no order element, so when several records match, the service
                // decides which one arrives as Entities[0].
                if (licenseCollection != null && licenseCollection.Entities.Count > 0)
                {
                    licenseRecord = licenseCollection.Entities[0];
                    // Contains guards against a missing attribute; ToString turns whatever value
                    // type the attribute holds into text.
                    serverUrl = licenseCollection.Entities[0].Contains("lorleza_server") ? licenseCollection.Entities[0].Attributes["lorleza_server"].ToString() : string.Empty;
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                // Unlike the string helpers, this method traces the error text before the exit
                // line, then flattens the message the same way.
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + text);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message

                );
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + text);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message
                );
            }
            return serverUrl;
        }

        /// <summary>
        /// Drops a single leading slash: "/a/b" gives "a/b", "//a" gives "/a", "/" gives the empty
        /// string, and other values return unchanged. Null input is rethrown as
        /// InvalidPluginExecutionException.
        /// </summary>
        internal static string RemoveStartingSlash(string value, Config config, ref StringBuilder traceLog)
        {
            string methodName = "RemoveStartingSlash";
            string beautifiedValue = string.Empty;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));
                traceLog.AppendLine(string.Format("Inside {0}.", methodName));

                config.Tracing.Trace(string.Format("{0}: Before Formatting: {1}.", methodName, value));
                traceLog.AppendLine(string.Format("{0}: Before Formatting: {1}.", methodName, value));

                // Substring(1, Length - 1) runs from index 1 to the end, so for "/" it is
                // Substring(1, 0), the empty string, and never goes out of range.
                beautifiedValue = value.StartsWith("/") ? value.Substring(1, value.Length - 1) : value;

                config.Tracing.Trace(string.Format("{0}: After Formatting: {1}.", methodName, beautifiedValue));
                traceLog.AppendLine(string.Format("{0}: After Formatting: {1}.", methodName, beautifiedValue));
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                traceLog.AppendLine(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                traceLog.AppendLine(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                traceLog.AppendLine(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return beautifiedValue;
        }

        /// <summary>
        /// Removes every hyphen and uppercases the rest, so "3f2a-9b0c" becomes "3F2A9B0C"; braces
        /// and other characters stay. The input is not checked to be a GUID, and null is rethrown
        /// as InvalidPluginExecutionException.
        /// </summary>
        internal static string BeautifyGUID(string guid, Config config, ref StringBuilder traceLog)
        {
            string methodName = "BeautifyGUID";
            string beautifiedString = string.Empty;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));
                traceLog.AppendLine(string.Format("Inside {0}.", methodName));

                // Both the raw and the compacted forms are logged, so the trace shows the before
                // and after side by side.
                config.Tracing.Trace(string.Format("{0}: GUID: {1}.", methodName, guid));
                traceLog.AppendLine(string.Format("{0}: GUID: {1}.", methodName, guid));

                // Replace removes all hyphens, not just the first; ToUpper uses the current
                // culture and maps the hex letters a to f onto A to F.
                beautifiedString = guid.Replace("-", string.Empty).ToUpper();

                config.Tracing.Trace(string.Format("{0}: Beautified String: {1}.", methodName, beautifiedString));
                traceLog.AppendLine(string.Format("{0}: Beautified String: {1}.", methodName, beautifiedString));
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                traceLog.AppendLine(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                traceLog.AppendLine(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                traceLog.AppendLine(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return beautifiedString;
        }

        /// <summary>
        /// This method seggregates the subfolder content from destination start point.
        /// For Eg. Company-GUIDE1GUIDE2GUGUIDE3/C/L/C
        /// Index 0: {Company-GUIDE1GUIDE2GUGUIDE3}
        /// Index 1: {Company-GUIDE1GUIDE2GUGUIDE3/C}
        /// Index 2: {Company-GUIDE1GUIDE2GUGUIDE3/C/L}
        /// Index 3: {Company-GUIDE1GUIDE2GUGUIDE3/C/L/C}
        /// </summary>
        internal static string[] CreateFolderTrail(string folderPath, Config config, ref StringBuilder traceLog)
        {
            string methodName = "CreateFolderTrail";

            // One entry is added per split segment, and the list becomes folderTrailArray only
            // after the loop, so a failure returns nothing partial.
            List<string> folderTrail = new List<string>();
            string[] folderTrailArray = null;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));
                traceLog.AppendLine(string.Format("Inside {0}.", methodName));

                // Split keeps empty segments: "/A" yields "" then "/A", "A/" yields "A" then "A/",
                // "A//B" yields "A", "A/", "A//B", and an empty path yields one empty entry.
                string[] folderPathArray = folderPath.Split('/');

                config.Tracing.Trace(string.Format("{0}: Formatted Folder Path Array Length: {1}", methodName, folderPathArray.Length));
                traceLog.AppendLine(string.Format("{0}: Formatted Folder Path Array Length: {1}", methodName, folderPathArray.Length));

                for (int ind = 0; ind < folderPathArray.Length; ind++)
                {
                    config.Tracing.Trace(string.Format("{0}: Index: {1}", methodName, ind));
                    traceLog.AppendLine(string.Format("{0}: Index: {1}", methodName, ind));

                    if (ind == 0)
                    {
                        folderTrail.Add(folderPathArray[ind]);
                    }
                    else
                    {
                        // folderTrail[ind - 1] always exists because each pass appends exactly one
                        // entry, which keeps the list index equal to the loop index; at ind 2 of
                        // "X/Y/Z" it joins "X/Y" with "Z".
                        folderTrail.Add(string.Format("{0}/{1}", folderTrail[ind - 1], folderPathArray[ind]));
                    }
                }

                folderTrailArray = folderTrail.ToArray();
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                traceLog.AppendLine(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                traceLog.AppendLine(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                traceLog.AppendLine(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return folderTrailArray;
        }

        /// <summary>
        /// Replaces each character from the set . &amp; \ / ~ # % * : &lt; &gt; ? { } | " with one
        /// hyphen, so the length is unchanged: "a.b/c?" becomes "a-b-c-". Spaces and existing
        /// hyphens are untouched, and a run of such characters becomes a run of hyphens.
        /// </summary>
        internal static string RemoveSpecialCharacters(string value, Config config, ref StringBuilder traceLog)
        {
            string methodName = "RemoveSpecialCharacters";
            string beautifiedValue = string.Empty;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));
                traceLog.AppendLine(string.Format("Inside {0}", methodName));

                config.Tracing.Trace(string.Format("{0}: Original String: {1}", methodName, value));
                traceLog.AppendLine(string.Format("{0}: Original String: {1}", methodName, value));

                // After C# unescaping, the pattern is one character class in which ., *, ?, {, }
                // and | are literal, \\ matches one backslash, and \" matches a double quote.
                beautifiedValue = System.Text.RegularExpressions.Regex.Replace(value, "[.&\\\\/~#%*:<>?{}|\\\"]", "-");

                config.Tracing.Trace(string.Format("{0}: Beautified String: {1}", methodName, beautifiedValue));
                traceLog.AppendLine(string.Format("{0}: Beautified String: {1}", methodName, beautifiedValue));
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                traceLog.AppendLine(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                traceLog.AppendLine(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                traceLog.AppendLine(string.Format("Exited from {0}.", methodName));

                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return beautifiedValue;
        }

        /// <summary>
        /// Returns the product name of every license record that matches either literal product
        /// name, ordered by lorleza_name ascending. There is no statecode condition, so inactive
        /// records are included. Duplicates are kept, and an empty list means nothing matched.
        /// </summary>
        internal static List<string> GetLicenseRecords(Config config)
        {
            string methodName = "GetLicenseRecords";
            List<string> products = new List<string>();
            string fetchQuery = string.Empty;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                // Here the product names are literal values in the query, rather than values built
                // from an array as in ReadLicenseRecord.
                fetchQuery = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'><entity name='lorleza_inogiclicensedetails'><attribute name='lorleza_inogiclicensedetailsid' /><attribute name='lorleza_name' /><attribute name='lorleza_productname' /><attribute name='createdon' /><order attribute='lorleza_name' descending='false' /><filter type='and'><filter type='or'><condition attribute='lorleza_productname' operator='eq' value='Attach2Dynamics' /><condition attribute='lorleza_productname' operator='eq' value='SharePointSecuritySync' /></filter></filter></entity></fetch>";

                // The Before and After lines bracket RetrieveMultiple, so a trace with Before but
                // no After points at the query call.
                config.Tracing.Trace(string.Format("{0}: Before Retrieve.", methodName));
                EntityCollection licenseCollection = config.Service.RetrieveMultiple(new FetchExpression(fetchQuery));
                config.Tracing.Trace(string.Format("{0}: After Retrieve.", methodName));

                // With no records the loop is skipped and the empty list created above is
                // returned.
                if (licenseCollection != null && licenseCollection.Entities != null && licenseCollection.Entities.Count > 0)
                {
                    for (int ind = 0; ind < licenseCollection.Entities.Count; ind++)
                    {
                        Entity licenseRecord = licenseCollection.Entities[ind];

                        // GetAttributeValue gives null for a missing attribute, and ToString on
                        // null throws, so one record without a product name makes the whole call
                        // fail with InvalidPluginExecutionException.
                        products.Add(licenseRecord.GetAttributeValue<string>("lorleza_productname").ToString());

                        // products[ind] is the entry just added, because each pass adds exactly
                        // one.
                        config.Tracing.Trace(string.Format("{0}: Product Name: {1}", methodName, products[ind]));
                    }
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                // This method takes no traceLog, so only config.Tracing records the exit before
                // the flattened rethrow.
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return products;
        }
        #endregion Public Member functions
    }
}
