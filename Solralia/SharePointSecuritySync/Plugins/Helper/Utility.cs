/*
 * Helper routines for plugin code that works against the Dataverse organization service. They
 * cover string cleanup for slashes, GUIDs, names and folder paths, turning retrieved records into
 * a DataTable, role and license lookups, loading localized labels from an XML web resource, and
 * writes to error-log, connection-detail and connector records. Every method takes a configuration
 * object that supplies the tracing service, the organization service and the execution context.
 * Every method also wraps its body in the same three catch blocks, so a failure reaches the caller
 * as an InvalidPluginExecutionException carrying the inner exception's message when there is one.
 * Label loading calls RetrieveLanguageLabelCollection, GetWebResourceName, GetUserLCID,
 * ReadWebResource, GetEntityCollection, ConvertContentToXMLString and CreateLanguageCollection in
 * that order.
 */
namespace Solralia.SharePointSecuritySync.Plugins.Helper
{
    using Solralia.SharePointSecuritySync.Plugins;
    using Solralia.SharePointSecuritySync.Workflows.Helper;
    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.ServiceModel;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml;

    /// <summary>
    /// Contains frequently used methods from the plugins.
    /// </summary>
    internal class Utility
    {
        /// <summary>
        /// Remove trailing slash from the provided string and returns the result.
        /// </summary>
        /// <param name="value">To remove trailing slash from.</param>
        /// <param name="config">An instance of <see cref="PluginConfig"/>.</param>
        /// <returns>Value after removing trailing slash.</returns>
        internal static string RemoveTrailingSlash(string value, IConfig config)
        {
            // Only one trailing slash is removed: "a/b/" becomes "a/b", but "a/b//" becomes
            // "a/b/". A null value makes EndsWith throw, and the generic catch turns that into an
            // InvalidPluginExecutionException. This method accepts IConfig, while most of its
            // siblings require PluginConfig.
            const string functionName = "RemoveTrailingSlash";
            var result = string.Empty;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", functionName));

                config.Tracing.Trace(string.Format("{0}: Before Formatting: {1}.", functionName, value));

                result = value.EndsWith("/") ? value.Substring(0, value.Length - 1) : value;

                config.Tracing.Trace(string.Format("{0}: After Formatting: {1}.", functionName, result));
            }
            catch (InvalidPluginExecutionException exception)
            {
                // Each catch traces the exit and then throws a new
                // InvalidPluginExecutionException. Its message is the caught exception's inner
                // message when one exists, otherwise the caught exception's own message. The
                // original exception type and stack trace are not passed on, so callers see only
                // the text. The same three-catch pattern repeats in every method below.
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (FaultException<OrganizationServiceFault> exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (Exception exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }

            return result;
        }

        /// <summary>
        /// Remove starting slash from the provided string and returns the result.
        /// </summary>
        /// <param name="value">To remove starting slash from.</param>
        /// <param name="config">An instance of <see cref="PluginConfig"/>.</param>
        /// <returns>Value after removing starting slash.</returns>
        internal static string RemoveStartingSlash(string value, PluginConfig config)
        {
            // Once StartsWith matches, Substring(1, Length - 1) drops exactly the first character.
            // "/sites/x" becomes "sites/x", a lone "/" becomes an empty string, and a second
            // leading slash is left in place.
            const string functionName = "RemoveStartingSlash";
            var result = string.Empty;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", functionName));

                config.Tracing.Trace(string.Format("{0}: Before Formatting: {1}.", functionName, value));

                result = value.StartsWith("/") ? value.Substring(1, value.Length - 1) : value;

                config.Tracing.Trace(string.Format("{0}: After Formatting: {1}.", functionName, result));
            }
            catch (InvalidPluginExecutionException exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (FaultException<OrganizationServiceFault> exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (Exception exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }

            return result;
        }

        /// <summary>
        /// Beautify the provided GUID by removing all the special characters present in it and returns the result.
        /// </summary>
        /// <param name="guid">To beautify.</param>
        /// <param name="config">An instance of <see cref="PluginConfig"/>.</param>
        /// <returns>Beautified string.</returns>
        internal static string BeautifyGUID(string guid, PluginConfig config)
        {
            // Hyphens are stripped and letters are upper-cased; braces or any other characters
            // stay untouched, so a braced GUID keeps its braces. For example "ab-12-cd" becomes
            // "AB12CD". A null guid throws inside Replace and is rethrown as
            // InvalidPluginExecutionException.
            const string functionName = "BeautifyGUID";
            var result = string.Empty;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", functionName));

                config.Tracing.Trace(string.Format("{0}: GUID: {1}.", functionName, guid));

                result = guid.Replace("-", string.Empty).ToUpper();

                config.Tracing.Trace(string.Format("{0}: Beautified String: {1}.", functionName, result));
            }
            catch (InvalidPluginExecutionException exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (FaultException<OrganizationServiceFault> exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (Exception exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }

            return result;
        }

        /// <summary>
        /// Gets the required folder trail.
        /// </summary>
        /// <param name="folderPath">Folder Path to get the trail from.</param>
        /// <param name="config">An instance of <see cref="PluginConfig"/>.</param>
        /// <returns>Folder Path Trail Array.</returns>
        internal static string[] CreateFolderTrail(string folderPath, PluginConfig config)
        {
            // Builds the cumulative prefixes of a slash-separated path, one entry per segment, so
            // each entry names a folder that contains the next one.
            const string functionName = "CreateFolderTrail";
            var folderPathArray = new List<string>();

            string[] folderPathTrail = null;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", functionName));

                // Split keeps empty segments. A leading slash therefore produces an empty first
                // entry, and a trailing slash produces a last entry ending in a bare slash.
                // Trimming with RemoveStartingSlash and RemoveTrailingSlash first avoids both.
                string[] folderPathUnformattedArray = folderPath.Split('/');

                config.Tracing.Trace(string.Format("{0}: Formatted Folder Path Array Length: {1}", functionName, folderPathUnformattedArray.Length));

                for (int currentIndex = 0; currentIndex < folderPathUnformattedArray.Length; currentIndex++)
                {
                    config.Tracing.Trace(string.Format("{0}: Index: {1}", functionName, currentIndex));
                    // The first segment stands alone, and every later entry appends its segment to
                    // the previous entry. This works because folderPathArray grows by exactly one
                    // item per index, which keeps currentIndex - 1 valid. Example: "acct/rec/docs"
                    // yields "acct", "acct/rec", "acct/rec/docs".
                    if (currentIndex == 0)
                    {
                        folderPathArray.Add(folderPathUnformattedArray[currentIndex]);
                    }
                    else
                    {
                        folderPathArray.Add(string.Format("{0}/{1}", folderPathArray[currentIndex - 1].ToString(), folderPathUnformattedArray[currentIndex]));
                    }
                }

                // An empty input still yields one entry, an empty string, because splitting ""
                // returns a one-element array.
                folderPathTrail = folderPathArray.ToArray();
            }
            catch (InvalidPluginExecutionException exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (FaultException<OrganizationServiceFault> exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (Exception exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }

            return folderPathTrail;
        }
        /// <summary>
        /// Converts EntityCollection To Data table
        /// </summary>
        /// <param name="connectorColl"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        internal static DataTable ConvertEntityCollToDataTable(EntityCollection connectorColl, PluginConfig config, ref StringBuilder traceLog)
        {
            // Flattens an EntityCollection into a DataTable named "results", one row per entity. A
            // column is created the first time each attribute key appears, and every cell is
            // stored as a string. An empty collection yields a table with no columns and no rows.
            // Trace lines go both to the tracing service and to traceLog through SetTrace.
            var results = new DataTable("results");
            string funname = "ConvertEntityCollToDataTable";
            try
            {
                SetTrace(string.Format("function inside {0}", funname), config, ref traceLog);
                if (connectorColl.Entities.Count > 0)
                {
                    for (int counter = 0; counter < connectorColl.Entities.Count; counter++)
                    {
                        Entity ent = connectorColl.Entities[counter];
                        DataRow datarow = results.NewRow();
                        // Columns are added while rows are being built. An entity that lacks an
                        // attribute seen on another entity leaves that cell as DBNull. Column
                        // order follows the order in which keys are first met across the whole
                        // collection.
                        foreach (KeyValuePair<string, object> attrib in ent.Attributes)
                        {
                            if (!results.Columns.Contains(attrib.Key))
                            {
                                results.Columns.Add(attrib.Key);
                            }
                            // GetAttributeValue reduces SDK wrapper types to their inner value,
                            // and ToString then gives the stored text. A reference becomes its
                            // GUID text and an option set its integer text. A null attribute value
                            // throws inside GetAttributeValue and comes back here as
                            // InvalidPluginExecutionException.
                            datarow[attrib.Key] = GetAttributeValue(attrib.Value, config, ref traceLog).ToString();
                        }
                        // Formatted values, such as option set labels or lookup display names, go
                        // into a sibling column named after the attribute key plus "name". For
                        // example "statuscode" fills "statuscodename" next to the numeric
                        // "statuscode" column.
                        foreach (KeyValuePair<string, string> attribformatted in ent.FormattedValues)
                        {
                            if (!results.Columns.Contains(attribformatted.Key + "name"))
                            {
                                results.Columns.Add(attribformatted.Key + "name");
                            }
                            datarow[attribformatted.Key + "name"] = attribformatted.Value;
                        }
                        // The row joins the table only after both attribute passes. If a failure
                        // happens partway through an entity, no partial row is added, but the
                        // exception ends the whole conversion.
                        results.Rows.Add(datarow);
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> servicecFaultExp)
            {
                SetTrace(string.Format("Exited from: {0}.", funname), config, ref traceLog);
                throw new InvalidPluginExecutionException(servicecFaultExp.InnerException != null && servicecFaultExp.InnerException.Message != null ? servicecFaultExp.InnerException.Message : servicecFaultExp.Message);
            }
            catch (InvalidPluginExecutionException fexception)
            {
                SetTrace(string.Format("Exited from: {0}.", funname), config, ref traceLog);
                throw new InvalidPluginExecutionException(fexception.InnerException != null && fexception.InnerException.Message != null ? fexception.InnerException.Message : fexception.Message);
            }
            catch (Exception exception)
            {
                SetTrace(string.Format("Exited from: {0}.", funname), config, ref traceLog);
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            return results;
        }

        //Retrieves the value of the attribute based on its type
        internal static object GetAttributeValue(object entityValue, PluginConfig config, ref StringBuilder traceLog)
        {
            // Reduces one attribute value to a plain value. A reference becomes its Id as a Guid,
            // option set and money become their numeric value as text, an aliased value is
            // unwrapped recursively, and anything else becomes its ToString text. A null
            // entityValue fails on ToString and is rethrown as InvalidPluginExecutionException.
            object returnValue = "";
            string funname = "GetAttributeValue";
            try
            {
                // The switch compares the value's string form with full type names. A case fires
                // only when that value's ToString yields exactly the listed name; any other text
                // falls through to the default branch.
                switch (entityValue.ToString())
                {
                    case "Microsoft.Xrm.Sdk.EntityReference":
                        // The result here is a Guid object, not a string;
                        // ConvertEntityCollToDataTable calls ToString on it afterwards.
                        returnValue = ((EntityReference)entityValue).Id;
                        break;
                    case "Microsoft.Xrm.Sdk.OptionSetValue":
                        returnValue = ((OptionSetValue)entityValue).Value.ToString();
                        break;
                    case "Microsoft.Xrm.Sdk.Money":
                        returnValue = ((Money)entityValue).Value.ToString();
                        break;
                    case "Microsoft.Xrm.Sdk.AliasedValue":
                        // An AliasedValue wraps a column that came through a link-entity in a
                        // fetch. Recursing lets an aliased reference, option set or money value
                        // reduce the same way a direct one does.
                        returnValue = GetAttributeValue(((AliasedValue)entityValue).Value, config, ref traceLog);
                        break;
                    default:
                        returnValue = entityValue.ToString();
                        break;
                }
            }

            catch (FaultException<OrganizationServiceFault> crmFaultExp)
            {
                SetTrace(string.Format("Exited from: {0}.", funname), config, ref traceLog);
                throw new InvalidPluginExecutionException(crmFaultExp.InnerException != null && crmFaultExp.InnerException.Message != null ? crmFaultExp.InnerException.Message : crmFaultExp.Message);
            }
            catch (InvalidPluginExecutionException fexception)
            {
                SetTrace(string.Format("Exited from: {0}.", funname), config, ref traceLog);
                throw new InvalidPluginExecutionException(fexception.InnerException != null && fexception.InnerException.Message != null ? fexception.InnerException.Message : fexception.Message);
            }
            catch (Exception exception)
            {
                SetTrace(string.Format("Exited from: {0}.", funname), config, ref traceLog);
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            return returnValue;
        }


        //CHECK LOGGED IN USER  role
        public static EntityCollection checkedLoggedInUserRole(IConfig config, ref StringBuilder traceLog)
        {
            // Checks the initiating user's access. If that user is the record whose full name is
            // "system", the matching systemuser rows are returned. Otherwise the method returns
            // the roles the user holds among three fixed role names. A non-empty result means one
            // of the checks matched and an empty one means neither did. The returned entities are
            // systemuser records in the first case and role records in the second.
            string funname = "checkedLoggedInUserRole";
            string fetchXML = "";
            EntityCollection result = null;
            try
            {
                // The system-user check runs first; when it returns any row, the role query is
                // skipped entirely.
                result = checkedLoggedInUserIsSystem(config, ref traceLog);
                if (result.Entities.Count == 0)
                {
                    SetTrace(string.Format("Inside {0}", funname), config, ref traceLog);
                    // The query keeps roles named after any of the three listed names. It links
                    // through the systemuserroles intersect table to the initiating user, so only
                    // roles actually assigned to that user come back, and distinct='true'
                    // collapses duplicate rows the joins could produce. InitiatingUserId is the
                    // user who started the operation, which can differ from the user the step runs
                    // as.
                    fetchXML = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                              <entity name='role'>
                               <all-attributes />
                                <order attribute='name' descending='false' />
                                <filter type='and'>
                                  <filter type='or'>
                                    <condition attribute='name' operator='eq' value='SharePoint Security Sync User' />
                                    <condition attribute='name' operator='eq' value='System Administrator' />
                                    <condition attribute='name' operator='eq' value='SharePoint Security Sync Administrator' />
                                  </filter>
                                </filter>
                                <link-entity name='systemuserroles' from='roleid' to='roleid' visible='false' intersect='true'>
                                  <link-entity name='systemuser' from='systemuserid' to='systemuserid' alias='ad'>
                                    <filter type='and'>
                                      <condition attribute='systemuserid' operator='eq' value='{0}' />
                                    </filter>
                                  </link-entity>
                                </link-entity>
                              </entity>
                            </fetch>", config.ExecutionContext.InitiatingUserId);

                    SetTrace(string.Format("Inside {0} {1}", funname, fetchXML), config, ref traceLog);

                    FetchExpression expressionSession = new FetchExpression(fetchXML);
                    result = config.Service.RetrieveMultiple(expressionSession);

                    // Only the number of matched roles is traced, not their names.
                    SetTrace(string.Format("Inside {0} {1}", funname, result.Entities.Count), config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> crmFaultExp)
            {
                SetTrace(string.Format("Exited from: {0}.", funname), config, ref traceLog);
                throw new InvalidPluginExecutionException(crmFaultExp.InnerException != null && crmFaultExp.InnerException.Message != null ? crmFaultExp.InnerException.Message : crmFaultExp.Message);
            }
            catch (InvalidPluginExecutionException fexception)
            {
                SetTrace(string.Format("Exited from: {0}.", funname), config, ref traceLog);
                throw new InvalidPluginExecutionException(fexception.InnerException != null && fexception.InnerException.Message != null ? fexception.InnerException.Message : fexception.Message);
            }
            catch (Exception exception)
            {
                SetTrace(string.Format("Exited from: {0}.", funname), config, ref traceLog);
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            return result;
        }

        //CHECK LOGGED IN USER IS SYSTEM
        public static EntityCollection checkedLoggedInUserIsSystem(IConfig config, ref StringBuilder traceLog)
        {
            // Queries systemuser for a row whose id is the initiating user and whose fullname is
            // exactly "system". Because the id filter matches a single record, the collection
            // holds at most one row.
            string funname = "checkedLoggedInUserIsSystem";
            string fetchXML = "";
            EntityCollection result = null;
            try
            {
                SetTrace(string.Format("Inside {0}", funname), config, ref traceLog);
                fetchXML = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                              <entity name='systemuser'>
                                    <filter type='and'>
                                      <condition attribute='systemuserid' operator='eq' value='{0}' />
                                        <condition attribute='fullname' operator='eq' value='system' />
                                    </filter>
                              </entity>
                            </fetch>", config.ExecutionContext.InitiatingUserId);

                SetTrace(string.Format("Inside {0} {1}", funname, fetchXML), config, ref traceLog);


                FetchExpression expressionSession = new FetchExpression(fetchXML);
                result = config.Service.RetrieveMultiple(expressionSession);
            }
            catch (FaultException<OrganizationServiceFault> crmFaultExp)
            {
                SetTrace(string.Format("Exited from: {0}.", funname), config, ref traceLog);
                throw new InvalidPluginExecutionException(crmFaultExp.InnerException != null && crmFaultExp.InnerException.Message != null ? crmFaultExp.InnerException.Message : crmFaultExp.Message);
            }
            catch (InvalidPluginExecutionException fexception)
            {
                SetTrace(string.Format("Exited from: {0}.", funname), config, ref traceLog);
                throw new InvalidPluginExecutionException(fexception.InnerException != null && fexception.InnerException.Message != null ? fexception.InnerException.Message : fexception.Message);
            }
            catch (Exception exception)
            {
                SetTrace(string.Format("Exited from: {0}.", funname), config, ref traceLog);
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            return result;
        }

        /// <summary>
        /// Removes the special characters present in the provided string.
        /// </summary>
        /// <param name="value">Input string.</param>
        /// <param name="config">An instance of <see cref="PluginConfig"/>.</param>
        /// <returns>String after removing special characters.</returns>
        /// <remarks>Refer to the comment defined in the function.</remarks>
        internal static string RemoveSpecialCharacters(string value, PluginConfig config)
        {
            // Makes a string usable as a file or folder name. Each of the characters . & \ / ~ # %
            // * : < > ? { } | and the double quote becomes a hyphen. The last hyphen in the result
            // then becomes a dot, so one extension separator survives.
            const string functionName = "RemoveSpecialCharacters";
            var result = string.Empty;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));

                config.Tracing.Trace(string.Format("{0}: Original String: {1}", functionName, value));

                // The character class lists the reserved characters one by one; the doubled quote
                // inside the verbatim string stands for a single double-quote character.
                result = Regex.Replace(value, @"[.&\\/~#%*:<>?{}|\""]", "-");

                config.Tracing.Trace(string.Format("{0}: Beautified String: {1}", functionName, value));

                // Replace the last hyphen with "."
                var tempString = new StringBuilder(result);
                // lastIndexOfUnderscore holds the position of the last hyphen, whether that hyphen
                // came from the input or from the replacement. Example: "minutes.draft.docx"
                // becomes "minutes-draft-docx" and then "minutes-draft.docx". "Budget plan" has no
                // hyphen and is returned unchanged, and "A-B" becomes "A.B" even though it had no
                // extension.
                var lastIndexOfUnderscore = result.LastIndexOf("-");
                if (lastIndexOfUnderscore >= 0)
                {
                    // The StringBuilder indexer swaps one character in place, which a string
                    // cannot do because strings are immutable.
                    tempString[lastIndexOfUnderscore] = '.';
                    result = tempString.ToString();
                }

            }
            catch (InvalidPluginExecutionException exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (FaultException<OrganizationServiceFault> exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (Exception exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }

            return result;
        }

        /// <summary>
        /// Retrieves the language label collection from the web resource for the current user language.
        /// </summary>
        /// <param name="mapTypes">List of Map types which need to be present in the main parent node. Only the child nodes of this parent node will be returned.</param>
        /// <param name="config">An instance of <see cref="PluginConfig"/>.</param>
        /// <param name="localeId">
        /// Defines the locale identifier for which the language label file should be read. 
        /// By Default the value specified here is null, the user locale is used into account and web resource name is created.
        /// Provide the value of 1033 to fetch the language labels from the web resource that contains the English labels.
        /// </param>
        /// <param name="counter">
        /// Defines the number of times this function has been called. 
        /// This argument use is to inform the function whether it has been called the first time or second. 
        /// If it the first time the function is called and no data is retrieved it is vice versa the argument is passed and the function again calls itself.
        /// </param>
        /// <returns>Collection of Language Labels.</returns>
        /// <remarks>This function has been created in a way so that the records display in English if there is no data for the user language. </remarks>
        internal static Dictionary<string, string> RetrieveLanguageLabelCollection(List<string> mapTypes, PluginConfig config, string localeId = null, int counter = 0)
        {
            // Returns label name/value pairs for the requested map types. They come from the
            // language XML web resource for the current user's locale, with one fallback to the
            // 1033 resource when the user's resource is missing or has no content. The counter
            // argument drives the choice: 0 means the user's locale and any other value means the
            // fixed 1033 name.
            const string functionName = "RetrieveLanguageLabelCollection";
            // Starts as an empty dictionary, which is returned when even the 1033 fallback finds
            // no content. When content is found, the result is whatever CreateLanguageCollection
            // returns, and that can be null if the XML has no maptype nodes.
            var result = new Dictionary<string, string>();

            EntityCollection entityCollection = null;
            ColumnSet columnSet = null;
            var webResourceName = string.Empty;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));

                entityCollection = new EntityCollection();

                columnSet = new ColumnSet("name", "content");

                if (counter == 0)
                    webResourceName = GetWebResourceName(string.Empty, config);
                else
                    webResourceName = GetWebResourceName("1033", config);

                // ReadWebResource returns an empty string both when no web resource has that name
                // and when the record lacks a content attribute; either case triggers the fallback
                // below.
                var webResourceContent = ReadWebResource(webResourceName, columnSet, config);

                // The fallback call passes counter 1, so the second call never recurses again. If
                // the 1033 resource is also empty, the inner call's empty dictionary is returned.
                // Content that exists but has no matching map types does not trigger the fallback.
                if (!string.IsNullOrEmpty(webResourceContent))
                    result = CreateLanguageCollection(webResourceContent, "/langlabels/maptype", mapTypes, config);
                else if (counter == 0)
                    result = RetrieveLanguageLabelCollection(mapTypes, config, "1033", 1);
            }
            catch (InvalidPluginExecutionException exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (FaultException<OrganizationServiceFault> exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (Exception exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }

            return result;
        }

        //Use to fetch webresource name based on respective language
        /// <summary>
        /// Gets the Language Label web resource name w.r.t. the provided localeId.
        /// </summary>
        /// <param name="localeId">LocaleId for which the web resource name is to generate.</param>
        /// <param name="config">An instance of <see cref="PluginConfig"/>.</param>
        /// <returns>Language Label web resource name.</returns>
        private static string GetWebResourceName(string localeId, PluginConfig config)
        {
            // Builds the label web resource name from a locale id, looking up the current user's
            // locale when none is given.
            const string functionName = "GetWebResourceName";
            string webResourceName = string.Empty;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));

                // IsNullOrWhiteSpace already covers null and empty, so null, "" and all-blank
                // input are treated alike and replaced with the user's locale from usersettings.
                if (string.IsNullOrEmpty(localeId) || string.IsNullOrWhiteSpace(localeId))
                    localeId = GetUserLCID(config);

                // Example: locale "1036" gives
                // "lorleza_/Attach2Dynamics/Languages/LanguageLabel_1036.xml". When GetUserLCID
                // finds no usersettings row it returns an empty string, and the name then has
                // nothing between the underscore and ".xml".
                webResourceName = string.Format("lorleza_/Attach2Dynamics/Languages/LanguageLabel_{0}.xml", localeId);

                config.Tracing.Trace(string.Format("{0}: {1}", functionName, webResourceName));
            }
            catch (InvalidPluginExecutionException exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (FaultException<OrganizationServiceFault> exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (Exception exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }

            return webResourceName;
        }

        /// <summary>
        /// Gets the User LocaleID of the current user.
        /// </summary>
        /// <param name="config">An instance of <see cref="PluginConfig"/>.</param>
        /// <returns>LocaleId of the Current UserId.</returns>
        private static string GetUserLCID(PluginConfig config)
        {
            // Reads the locale id from the usersettings row of the user the plugin runs as and
            // returns it as text, or an empty string when no row is found.
            const string functionName = "GetUserLCID";

            var result = string.Empty;
            string fetchQuery = string.Empty;
            var currentUserId = Guid.Empty;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                // PluginContext.UserId is the user the step runs under, which can differ from the
                // ExecutionContext.InitiatingUserId used by the role checks above.
                currentUserId = config.PluginContext.UserId;

                // count='1' limits the fetch to a single row, and only systemuserid and localeid
                // are requested.
                fetchQuery = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' count='1'>
                              <entity name='usersettings'>
                                <attribute name='systemuserid' />
                                <attribute name='localeid' />
                                <filter type='and'>
                                  <condition attribute='systemuserid' operator='eq' value='{0}' />
                                </filter>
                              </entity>
                            </fetch>", currentUserId);

                config.Tracing.Trace(string.Format("{0}: Before Retrieve.", functionName));
                var columnSetEntity = config.Service.RetrieveMultiple(new FetchExpression(fetchQuery));
                config.Tracing.Trace(string.Format("{0}: After Retrieve.", functionName));

                if (columnSetEntity != null && columnSetEntity.Entities != null && columnSetEntity.Entities.Count > 0)
                {
                    var entity = columnSetEntity.Entities.First();
                    // GetAttributeValue<int> returns 0 when localeid is absent from the row, so
                    // the result is then "0". An empty string comes back only when no row was
                    // found.
                    result = entity.GetAttributeValue<int>("localeid").ToString();

                    config.Tracing.Trace(string.Format("{0}: Locale Id: {1}", functionName, result));
                }
            }
            catch (InvalidPluginExecutionException exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (FaultException<OrganizationServiceFault> exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (Exception exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }

            return result;
        }

        /// <summary>
        /// Reads the web resource and returns the content if found.
        /// </summary>
        /// <param name="webResourceName">WebresourceName for which the web resource name is to generate.</param>
        /// <param name="columnSet">Column set to retrieve from the web resource.</param>
        /// <param name="config">An instance of <see cref="PluginConfig"/>.</param>
        /// <returns>Web resource content if found else Blank string will be returned.</returns>
        private static string ReadWebResource(string webResourceName, ColumnSet columnSet, PluginConfig config)
        {
            // Looks up a web resource by its exact name and returns its decoded text, or an empty
            // string when nothing usable is found.
            const string functionName = "ReadWebResource";
            string result = string.Empty;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));

                //retrieve webresource
                var entityCollection_webResource = GetEntityCollection("webresource", "name", webResourceName, columnSet, config);

                // The row count and the attribute count are both checked, because a matched record
                // with no returned attributes has nothing to decode. Only the first match is used.
                if (entityCollection_webResource != null && entityCollection_webResource.Entities.Count > 0 && entityCollection_webResource[0].Attributes.Count > 0)
                {
                    result = ConvertContentToXMLString(entityCollection_webResource, config);
                }
            }
            catch (InvalidPluginExecutionException exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (FaultException<OrganizationServiceFault> exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (Exception exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }

            return result;
        }

        /// <summary>
        /// Gets the EntityCollection w.r.t. the passed arguments.
        /// </summary>
        /// <param name="entityName">Entity Logical Name.</param>
        /// <param name="attributeName">Attribute Logical Name.</param>
        /// <param name="attributeValue">Attribute Value.</param>
        /// <param name="cols">Columnset.</param>
        /// <param name="config">An instance of <see cref="PluginConfig"/>.</param>
        /// <returns>Entity Collection.</returns>
        private static EntityCollection GetEntityCollection(string entityName, string attributeName, string attributeValue, ColumnSet cols, PluginConfig config)
        {
            const string functionName = "GetEntityCollection";
            EntityCollection entityCollection = null;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));

                entityCollection = new EntityCollection();

                // Builds a query with one equality condition on one attribute. cols decides which
                // columns come back; ReadWebResource asks for name and content.
                QueryExpression queryWebResource = new QueryExpression
                {
                    EntityName = entityName,
                    ColumnSet = cols,
                    Criteria = new FilterExpression
                    {
                        Conditions =
                        {
                            new ConditionExpression
                            {
                                AttributeName = attributeName,
                                Operator = ConditionOperator.Equal,
                                Values = {attributeValue},
                            }
                        }
                    }
                };

                config.Tracing.Trace(string.Format("{0}: Before Retrieving.", functionName));
                // The empty collection assigned above is replaced by the service result, so the
                // returned object always comes from RetrieveMultiple when no exception occurs.
                entityCollection = config.Service.RetrieveMultiple(queryWebResource);
                config.Tracing.Trace(string.Format("{0}: After Retrieving.", functionName));
            }
            catch (InvalidPluginExecutionException exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (FaultException<OrganizationServiceFault> exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (Exception exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }

            return entityCollection;
        }

        /// <summary>
        /// Converts the Content attribute to XML String.
        /// </summary>
        /// <param name="entCol">Entity Collection.</param>
        /// <param name="config">An instance of <see cref="PluginConfig"/>.</param>
        /// <returns>XML string.</returns>
        private static string ConvertContentToXMLString(EntityCollection entCol, PluginConfig config)
        {
            const string functionName = "ConvertContentToXMLString";

            Entity entity = null;
            var result = string.Empty;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));

                // Only the first entity is examined; ReadWebResource has already made sure the
                // collection is not empty.
                entity = entCol.Entities[0];

                if (entity.Attributes.Contains("content"))
                {
                    //Convert Base64 Encoded string to Normal String
                    var base64EncodedBytes = System.Convert.FromBase64String(entity.Attributes["content"].ToString());
                    // The content attribute holds Base64 text. Decoding gives raw bytes, which are
                    // read as UTF-8. Content that is not valid Base64 raises FormatException,
                    // which is rethrown as InvalidPluginExecutionException.
                    result = System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
                }
                else
                {
                    config.Tracing.Trace(string.Format("{0}: Web Resource doesn't have content attribute", functionName));
                }
            }
            catch (InvalidPluginExecutionException exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (FaultException<OrganizationServiceFault> exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (Exception exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }

            return result;
        }

        /// <summary>
        /// Creates a Language collection of Name and Value, retrieved from the Web Resource.
        /// </summary>
        /// <param name="webResourceContent">Web resource content.</param>
        /// <param name="nodeString">Parent node for which the child nodes are to be retrieved.</param>
        /// <param name="mapTypes">List of Map Types which needs to be fetched.</param>
        /// <param name="config">An instance of <see cref="PluginConfig"/>.</param>
        /// <returns>Dictionary of Language Labels.</returns>
        private static Dictionary<string, string> CreateLanguageCollection(string webResourceContent, string nodeString, List<string> mapTypes, PluginConfig config)
        {
            // Parses the label XML and builds one dictionary from every maptype whose name is in
            // mapTypes, taking each child's name attribute and trimmed text. The expected shape is
            // a langlabels root holding maptype elements with a name attribute. Each maptype
            // contains child elements with a name attribute and the label as inner text.
            const string functionName = "CreateLanguageCollection";

            Dictionary<string, string> dictLangLbl = null;

            XmlDocument xmlDocument;
            XmlNodeList xmlNodeList;
            string dataName, dataValue;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                config.Tracing.Trace(string.Format("{0}: Node String: {1}", functionName, nodeString));

                xmlDocument = new XmlDocument();
                // LoadXml throws XmlException on malformed content, which reaches the caller as
                // InvalidPluginExecutionException.
                xmlDocument.LoadXml(webResourceContent);

                // Returns all child map type nodes
                xmlNodeList = xmlDocument.SelectNodes(nodeString);

                // The dictionary is created only when at least one maptype node exists, so content
                // without any maptype nodes yields null rather than an empty dictionary.
                if (xmlNodeList.Count > 0)
                {
                    config.Tracing.Trace(string.Format("{0}: Node List Count greater than 0", functionName));
                    dictLangLbl = new Dictionary<string, string>();

                    foreach (XmlNode xmlNode in xmlNodeList)
                    {
                        // Every maptype node must carry a name attribute; when it is missing,
                        // Attributes["name"] is null and reading Value throws.
                        var mapTypeName = xmlNode.Attributes["name"].Value;
                        // Names are trimmed before comparison, but whitespace-only names are kept
                        // as they are. Because IsNullOrWhiteSpace covers IsNullOrEmpty, the second
                        // check decides alone.
                        mapTypeName = !string.IsNullOrEmpty(mapTypeName) && !string.IsNullOrWhiteSpace(mapTypeName) ? mapTypeName.Trim() : mapTypeName;


                        config.Tracing.Trace(string.Format("{0}: Map Type Name: {1}", functionName, mapTypeName));


                        // Matching is exact and case-sensitive against the caller's list, so
                        // "Grid" and "grid" are different map types.
                        if (mapTypes.Any(x => x == mapTypeName))
                        {
                            config.Tracing.Trace(string.Format("{0}: Map Type Name matched", functionName));

                            // Enumerating an XmlNode visits its child nodes, and each child is
                            // treated as a label element. A comment or text child under a maptype
                            // has no name attribute and throws on the lookup below.
                            foreach (XmlNode innerXmlNode in xmlNode)
                            {
                                dataName = innerXmlNode.Attributes["name"].Value;
                                dataName = !string.IsNullOrEmpty(dataName) && !string.IsNullOrWhiteSpace(dataName) ? dataName.Trim() : dataName;

                                config.Tracing.Trace(string.Format("{0}: Data Name: {1}", functionName, dataName));

                                // InnerText joins all text beneath the child, which is then
                                // trimmed in the same way as the name.
                                dataValue = innerXmlNode.InnerText;
                                dataValue = !string.IsNullOrEmpty(dataValue) && !string.IsNullOrWhiteSpace(dataValue) ? dataValue.Trim() : dataValue;

                                config.Tracing.Trace(string.Format("{0}: Data Name: {1}", functionName, dataValue));


                                // The indexer overwrites duplicates. When two matched map types
                                // define the same label name, the later one in document order
                                // wins; for example, two "Save" entries leave the second value.
                                dictLangLbl[dataName] = dataValue;
                            }
                        }
                    }
                }
            }
            catch (InvalidPluginExecutionException exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (FaultException<OrganizationServiceFault> exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (Exception exception)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }

            return dictLangLbl;
        }

        /// <summary>
        /// Creates the Error Log record.
        /// </summary>
        /// <param name="errorFunctionName">Function Name in which error occurred.</param>
        /// <param name="erMessage">Error Message.</param>
        /// <param name="source">Source Option Value: Plugin or Web Resource.</param>
        /// <param name="traceLogData">TraceLog Data.</param>
        /// <param name="config">An instance of <see cref="PluginConfig"/>.</param>
        internal static void CreateErrorLog(string errorFunctionName, string erMessage, int source, string traceLogData, IConfig config)
        {
            // Writes one lorleza_errorlog record holding the failing function name, the message,
            // the source option value and the accumulated trace text. Nothing is returned, and the
            // new record id is discarded.
            const string functionName = "CreateErrorLog";

            Entity errorLogEnitty = null;

            try
            {
                // Create an entity
                errorLogEnitty = new Entity("lorleza_errorlog");

                // Set attributes
                errorLogEnitty["lorleza_functionname"] = errorFunctionName;
                errorLogEnitty["lorleza_error"] = erMessage;
                // source is stored as an option set value, so it must be a value the option set
                // defines; the platform rejects anything else on create.
                errorLogEnitty["lorleza_source"] = new OptionSetValue(source);
                errorLogEnitty["lorleza_tracelog"] = traceLogData;

                // If the create fails, this method throws rather than swallowing the failure, so
                // error logging itself can end the calling operation.
                config.Service.Create(errorLogEnitty);
            }
            catch (FaultException<OrganizationServiceFault> exception)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (InvalidPluginExecutionException exception)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (Exception exception)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", functionName));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
        }
        /// <summary>
        /// Verify the License
        /// </summary>
        /// <param name="config">An instance of <see cref="PluginConfig"/>.</param>
        public static void ValidateLicense(IConfig config)
        {
            // Runs the LicenseValidations check for this solution and stops the operation with the
            // reported message when the check returns anything.
            string funname = "ValidateLicense : ";
            Dictionary<string, string> result = null;
            string solutionName = "SharePointSecuritySync";

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", funname));

                result = new Dictionary<string, string>();

                // An organization name that is null or empty is passed on as an empty string.
                var orgName = !string.IsNullOrEmpty(config.ExecutionContext.OrganizationName) ? config.ExecutionContext.OrganizationName : string.Empty;

                LicenseValidations obj = new LicenseValidations();

                // LicenseValidation receives the organization service, the organization name, the
                // tracing service and the fixed solution name. An empty dictionary from it lets
                // the method return normally.
                result = obj.LicenseValidation(config.Service, orgName, config.Tracing, solutionName);
                // Any entry in the returned dictionary counts as a failure, and its "Message"
                // value becomes the exception text. A non-empty dictionary without a "Message" key
                // throws KeyNotFoundException instead, which the generic catch converts.
                if (result.Count > 0)
                {
                    config.Tracing.Trace(string.Format("License Message : {0}", result["Message"]));
                    throw new InvalidPluginExecutionException(result["Message"]);
                }
            }
            catch (InvalidPluginExecutionException exception)
            {
                // The license exception thrown just above lands in this catch. It is traced and
                // rethrown with the same message, so the caller receives the license text.
                config.Tracing.Trace(string.Format("error message- {0}", exception.Message));
                config.Tracing.Trace("Exited From : " + funname);
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (FaultException<OrganizationServiceFault> exception)
            {
                config.Tracing.Trace(string.Format("error message- {0}", exception.Message));
                config.Tracing.Trace("Exited From : " + funname);
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (Exception exception)
            {
                config.Tracing.Trace(string.Format("error message- {0}", exception.Message));
                config.Tracing.Trace("Exited From : " + funname);
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
        }
        /// <summary>
        /// Read License Record
        /// </summary>
        /// <param name="config">An instance of <see cref="PluginConfig"/>.</param>
        /// <returns></returns>
        public static Entity ReadLicenseRecord(IConfig config)
        {
            // Returns the first active license details row whose product name is the lowercased
            // solution name, or null when none exists.
            string fetchExpression = "";
            string funname = " ReadLicenseRecord ";
            FetchExpression fetch = null;
            EntityCollection resultColl = null;
            Entity result = null;
            string solutionName = "SharePointSecuritySync";

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", funname));
                // The product name is compared in lower case ("sharepointsecuritysync"), and
                // statecode 0 keeps only active rows. The query has no order element, so it does
                // not fix which row comes first when several match.
                fetchExpression =
                   @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                   <entity name='lorleza_inogiclicensedetails'>
                   <attribute name='lorleza_inogiclicensedetailsid' />
                   <attribute name='lorleza_name' />
                   <attribute name='lorleza_userlicenses' />
                   <attribute name='statecode' />
                   <attribute name='lorleza_specialcase' />
                   <attribute name='lorleza_server' />
                   <attribute name='lorleza_productname' />
                   <attribute name='lorleza_organization' />
                   <attribute name='lorleza_maintenancestartdate' />
                   <attribute name='lorleza_maintenanceenddate' />
                   <attribute name='lorleza_licensetype' />
                   <attribute name='lorleza_licensestartdate' />
                   <attribute name='lorleza_licensekey' />
                   <attribute name='lorleza_licenseid' />
                   <attribute name='lorleza_licenseenddate' />
                   <attribute name='lorleza_customer' />
                   <attribute name='lorleza_crmversion' />
                   <attribute name='lorleza_additionaldetails' />
                   <attribute name='lorleza_lastnotificationsent' />
                   <filter type='and'>
                   <condition attribute='lorleza_productname' operator='eq' value='" + solutionName.ToLowerInvariant() + @"' />
                    <condition attribute='statecode' operator='eq' value='0' />
                   </filter>
                   </entity>
                   </fetch>";

                fetch = new FetchExpression(fetchExpression);
                resultColl = config.Service.RetrieveMultiple(fetch);

                if (resultColl != null && resultColl.Entities.Count > 0)
                {
                    config.Tracing.Trace(string.Format("{0}: License Record Found", funname));
                    result = resultColl.Entities[0];
                }
            }

            catch (InvalidPluginExecutionException exception)
            {
                config.Tracing.Trace(string.Format("error message- {0}", exception.Message));
                config.Tracing.Trace("Exited From : " + funname);
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (FaultException<OrganizationServiceFault> exception)
            {
                config.Tracing.Trace(string.Format("error message- {0}", exception.Message));
                config.Tracing.Trace("Exited From : " + funname);
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (Exception exception)
            {
                config.Tracing.Trace(string.Format("error message- {0}", exception.Message));
                config.Tracing.Trace("Exited From : " + funname);
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            return result;
        }

        /// <summary>
        /// To Read the license details.
        /// </summary>
        /// <param name="config">An instance of <see cref="PluginConfig"/>.</param>
        /// <returns></returns>
        public static string ReadLicenseRecords(IConfig config)
        {
            // Returns the lorleza_server text from an active license details row for either of two
            // product names. It returns an empty string when no row exists or the first row lacks
            // that attribute.
            string fetchExpression = "";
            string funname = " ReadLicenseRecord ";
            FetchExpression fetch = null;
            EntityCollection resultColl = null;
            Entity result = null;
            string returnResult = string.Empty;

            string[] solutionNames = new string[] { "SharePointSecuritySync", "Attach2Dynamics" };

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", funname));
                // The inner or-filter accepts either lowercased product name, while the outer
                // and-filter still requires statecode 0. Only lorleza_server is requested.
                fetchExpression =
                   @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                   <entity name='lorleza_inogiclicensedetails'>
                   <attribute name='lorleza_server' />
                   <filter type='and'>
                    <filter type='or'>
                    <condition attribute='lorleza_productname' operator='eq' value='" + solutionNames[0].ToLowerInvariant() + @"' />
                    <condition attribute='lorleza_productname' operator='eq' value='" + solutionNames[1].ToLowerInvariant() + @"' />
                    </filter>
                    <condition attribute='statecode' operator='eq' value='0' />
                    </filter>
                   </entity>
                   </fetch>";

                fetch = new FetchExpression(fetchExpression);
                resultColl = config.Service.RetrieveMultiple(fetch);

                if (resultColl != null && resultColl.Entities.Count > 0)
                {
                    result = resultColl.Entities[0];
                    // Only the first row is read, and the query has no order, so this code does
                    // not fix which server value is returned when rows exist for both products.
                    // Retrieved entities omit null-valued attributes, so a blank server also
                    // yields an empty string.
                    returnResult = (resultColl.Entities[0].Contains("lorleza_server") ? resultColl.Entities[0].Attributes["lorleza_server"].ToString() : string.Empty);
                }
            }

            catch (InvalidPluginExecutionException exception)
            {
                config.Tracing.Trace(string.Format("error message- {0}", exception.Message));
                config.Tracing.Trace("Exited From : " + funname);
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (FaultException<OrganizationServiceFault> exception)
            {
                config.Tracing.Trace(string.Format("error message- {0}", exception.Message));
                config.Tracing.Trace("Exited From : " + funname);
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            catch (Exception exception)
            {
                config.Tracing.Trace(string.Format("error message- {0}", exception.Message));
                config.Tracing.Trace("Exited From : " + funname);
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            return returnResult;
        }

        /// <summary>
        /// Sets Trace
        /// </summary>
        /// <param name="message"></param>
        /// <param name="config"></param>
        /// <param name="traceLog"></param>
        public static void SetTrace(string message, IConfig config, ref StringBuilder traceLog)
        {
            // Sends one message to the tracing service and appends the same text to traceLog,
            // preceded by a newline. The accumulated text can then be handed on, for example as
            // the traceLogData of CreateErrorLog.
            string funname = "SetTrace";
            try
            {
                config.Tracing.Trace(message);
                // The builder is extended in place, so the caller's instance holds every message
                // in call order. A null traceLog throws only after the message has already reached
                // the tracing service.
                traceLog.Append(Environment.NewLine + message);
            }
            catch (FaultException<OrganizationServiceFault> servicecFaultExp)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", funname));
                throw new InvalidPluginExecutionException(servicecFaultExp.InnerException != null && servicecFaultExp.InnerException.Message != null ? servicecFaultExp.InnerException.Message : servicecFaultExp.Message);
            }
            catch (InvalidPluginExecutionException fexception)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", funname));
                throw new InvalidPluginExecutionException(fexception.InnerException != null && fexception.InnerException.Message != null ? fexception.InnerException.Message : fexception.Message);
            }
            catch (Exception exception)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", funname));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
        }

        /// <summary>
        /// To Update coonectiond details record
        /// </summary>
        /// <param name="connectionDetailsId"></param>
        /// <param name="accessToken"></param>
        /// <param name="refreshToken"></param>
        /// <param name="config"></param>
        internal static void UpdateConnectionDetailsRecord(Guid connectionDetailsId, string accessToken, string refreshToken, IConfig config)
        {
            string funname = "UpdateConnectionDetailsRecord";
            Entity cnctionDetailEntity = null;
            // Encryption turns each token into its encrypted form before it is stored.
            Encryption crypto = new Encryption();
            try
            {
                config.Tracing.Trace(string.Format("Function inside {0}.", funname));
                cnctionDetailEntity = new Entity("lorleza_connectiondetail");
                // Setting Id on a new Entity and calling Update changes only the attributes set
                // here, so the record's other columns keep their values. Both tokens are replaced
                // together in one update.
                cnctionDetailEntity.Id = connectionDetailsId;
                // The stored columns hold the output of EncryptKey, so anyone reading them gets
                // encrypted text, not the raw token.
                cnctionDetailEntity["lorleza_accesstoken"] = crypto.EncryptKey(accessToken);
                cnctionDetailEntity["lorleza_refreshtoken"] = crypto.EncryptKey(refreshToken);
                config.Service.Update(cnctionDetailEntity);
                config.Tracing.Trace("connectiondetail record is updated.");
            }
            catch (FaultException<OrganizationServiceFault> servicecFaultExp)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", funname));
                throw new InvalidPluginExecutionException(servicecFaultExp.InnerException != null && servicecFaultExp.InnerException.Message != null ? servicecFaultExp.InnerException.Message : servicecFaultExp.Message);
            }
            catch (InvalidPluginExecutionException fexception)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", funname));
                throw new InvalidPluginExecutionException(fexception.InnerException != null && fexception.InnerException.Message != null ? fexception.InnerException.Message : fexception.Message);
            }
            catch (Exception exception)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", funname));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
        }

        /// <summary>
        /// To Update connector record
        /// </summary>
        /// <param name="connectorid"></param>
        /// <param name="groupIdList"></param>
        /// <param name="userIdList"></param>
        /// <param name="config"></param>
        internal static void UpdateConnector(string connectorid, string groupIdList, string userIdList, PluginConfig config)
        {
            string funname = "UpdateConnector";
            Entity cnctionDetailEntity = null;
            Encryption crypto = new Encryption();
            try
            {
                config.Tracing.Trace(string.Format("Function inside {0}.", funname));
                cnctionDetailEntity = new Entity("lorleza_connector");
                // new Guid throws FormatException for text that is not a GUID, and the generic
                // catch rethrows it as InvalidPluginExecutionException.
                cnctionDetailEntity.Id = new Guid(connectorid);
                // Both lists are written as given and replace the previous column values whole,
                // without merging.
                cnctionDetailEntity["lorleza_groupid"] = groupIdList;
                cnctionDetailEntity["lorleza_userid"] = userIdList;
                config.Service.Update(cnctionDetailEntity);
                config.Tracing.Trace("connector record is updated.");
            }
            catch (FaultException<OrganizationServiceFault> servicecFaultExp)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", funname));
                throw new InvalidPluginExecutionException(servicecFaultExp.InnerException != null && servicecFaultExp.InnerException.Message != null ? servicecFaultExp.InnerException.Message : servicecFaultExp.Message);
            }
            catch (InvalidPluginExecutionException fexception)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", funname));
                throw new InvalidPluginExecutionException(fexception.InnerException != null && fexception.InnerException.Message != null ? fexception.InnerException.Message : fexception.Message);
            }
            catch (Exception exception)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", funname));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
        }
        /// <summary>
        /// Gets URL
        /// </summary>
        /// <param name="docLocId"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        internal static string getRelativeURL(Guid docLocId, IConfig config)
        {
            string funname = "getRelativeURL";
            string weburl = string.Empty;
            try
            {
                // Asks the platform for the absolute URL of the SharePoint document location and
                // the URL of its site collection. It returns the part of the absolute URL after
                // the site collection, without the leading slash.
                RetrieveAbsoluteAndSiteCollectionUrlRequest req = new RetrieveAbsoluteAndSiteCollectionUrlRequest();
                req.Target = new EntityReference("sharepointdocumentlocation", docLocId);
                RetrieveAbsoluteAndSiteCollectionUrlResponse response = (RetrieveAbsoluteAndSiteCollectionUrlResponse)config.Service.Execute(req);
                // When the response carries no results, the method returns an empty string.
                if (response.Results.Count > 0)
                {
                    string[] arrURL;
                    // Splitting on the site collection URL leaves an empty first element and the
                    // remainder second. Example: site collection "S" and absolute
                    // "S/account/rec_1" split into "" and "/account/rec_1", and dropping the first
                    // character gives "account/rec_1".
                    arrURL = response.AbsoluteUrl.Split(new string[] { response.SiteCollectionUrl }, StringSplitOptions.None);
                    // If the absolute URL does not contain the site collection URL, there is no
                    // second element and the index throws. If the two are equal, the second
                    // element is empty and Substring throws. Both cases reach the caller as
                    // InvalidPluginExecutionException. If the site URL occurs more than once, only
                    // the text between its first two occurrences is kept.
                    weburl = arrURL[1].Substring(1, arrURL[1].Length - 1);
                }
            }
            catch (FaultException<OrganizationServiceFault> servicecFaultExp)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", funname));
                throw new InvalidPluginExecutionException(servicecFaultExp.InnerException != null && servicecFaultExp.InnerException.Message != null ? servicecFaultExp.InnerException.Message : servicecFaultExp.Message);
            }
            catch (InvalidPluginExecutionException fexception)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", funname));
                throw new InvalidPluginExecutionException(fexception.InnerException != null && fexception.InnerException.Message != null ? fexception.InnerException.Message : fexception.Message);
            }
            catch (Exception exception)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", funname));
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
            return weburl;
        }
    }
}
