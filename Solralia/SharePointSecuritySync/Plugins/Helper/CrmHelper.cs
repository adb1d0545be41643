/*
 * Static helpers that plugin code uses to run read-only queries against the Dynamics organization
 * service and return either the first matching record or the whole result set. Each method writes
 * its name to the tracing service, builds or takes a query, and executes it through the passed
 * IOrganizationService. Any failure is rethrown as an InvalidPluginExecutionException whose
 * message starts with the method name, so the platform surfaces it to the user. The methods share
 * no state, and callers need not call them in any order.
 */
using System;
using System.Security;
using System.ServiceModel;
using System.Web.Services.Protocols;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Solralia.SharePointSecuritySync.Plugins.Helper
{
    static class CrmHelper
    {
        #region Methods

        #region Retrieve entity collection

        /// <summary>
        /// Returns the first record of the given entity whose filter columns equal the given
        /// values, reading only the requested columns, or null when nothing matches or the guard
        /// skips the query.
        /// </summary>
        internal static Entity RetrieveEntityByAttribute
            (ref IOrganizationService lorleza_CrmWebService, ref ITracingService lorleza_Tracing, string lorleza_EntityName,
                string[] lorleza_RetrieveColumns, string[] lorleza_FilterByColumns, object[] lorleza_FilterByColumnsValue)
        {
            const string methodname = "RetrieveEntityByAttribute  ";
            QueryByAttribute lorleza_QueryByAttr = null;
            RetrieveMultipleRequest lorleza_RetrieveRequest = null;
            RetrieveMultipleResponse lorleza_RetrieveMutipleResponse = null;
            EntityCollection lorleza_collection = null;

            Entity retrieveEntity = null;
            try
            {
                lorleza_Tracing.Trace("In " + methodname);

                // The query runs when any one of these checks passes; an empty entity name with
                // all three arrays null returns null without calling the service.
                if (lorleza_EntityName != string.Empty
                    || lorleza_RetrieveColumns != null
                    || lorleza_FilterByColumns != null
                    || lorleza_FilterByColumnsValue != null)
                {
                    lorleza_Tracing.Trace("Executing Query");
                    lorleza_QueryByAttr = new QueryByAttribute();
                    lorleza_RetrieveRequest = new RetrieveMultipleRequest();
                    lorleza_QueryByAttr.EntityName = lorleza_EntityName;
                    // Only the listed columns come back on the returned entity, which keeps the
                    // payload small.
                    lorleza_QueryByAttr.ColumnSet = new ColumnSet(lorleza_RetrieveColumns);
                    // Attribute names and values are matched by position, so both arrays must have
                    // the same length. For example, columns {"a","b"} with values {1,2} filter on
                    // a = 1 and b = 2.
                    lorleza_QueryByAttr.Attributes.AddRange(lorleza_FilterByColumns);
                    lorleza_QueryByAttr.Values.AddRange(lorleza_FilterByColumnsValue);
                    lorleza_RetrieveRequest.Query = lorleza_QueryByAttr;
                    lorleza_RetrieveMutipleResponse =
                        (RetrieveMultipleResponse)lorleza_CrmWebService.Execute(lorleza_RetrieveRequest);
                    lorleza_collection = lorleza_RetrieveMutipleResponse.EntityCollection;
                    if (lorleza_collection != null && lorleza_collection.Entities.Count > 0)
                    {
                        lorleza_Tracing.Trace("Found entity");
                        // The query sets no ordering, so when several records match, the service
                        // decides which one comes first.
                        retrieveEntity = lorleza_collection.Entities[0];
                    }
                }
            }
            catch (SoapException soapEx)
            {
                // The specific SDK exceptions are caught before the general Exception so that
                // their detail text, rather than only the message, ends up in the plugin error.
                throw new InvalidPluginExecutionException(methodname + "SoapException:>> "
                                                          + soapEx.Detail.InnerText);
            }
            catch (SaveChangesException saveChangeEx)
            {
                throw new InvalidPluginExecutionException(methodname + saveChangeEx.Message);
            }
            catch (FaultException<OrganizationServiceFault> fServFalutEx)
            {
                throw new InvalidPluginExecutionException(methodname
                                                          + "FaultException:>> " + fServFalutEx.Detail.Message);
            }
            catch (Exception exception)
            {
                throw new InvalidPluginExecutionException(methodname + exception.Message);
            }
            // Returns null when the guard skipped the query or no record matched.
            return retrieveEntity;
        }

        #endregion

        #region MyRegion

        /// <summary>
        /// Looks up one lorleza_useradoptiontracking record that matches all six filters at once:
        /// entity configuration, start and end day, entity label, user and message. It returns the
        /// earliest-created match, or null if there is none.
        /// </summary>
        internal static Entity RetrieveEntityByFetchXML
            (ref IOrganizationService lorleza_CrmWebService, ref ITracingService lorleza_tracing, string lorleza_EntityName,string lorleza_MessageName
                        , string lorleza_StartDate, string lorleza_EndDate, string lorleza_EntityConfiguration, string lorleza_User)
        {
            const string methodname = "RetrieveEntityByFetchXML ";
            lorleza_tracing.Trace(methodname);
            EntityCollection lorleza_collection = null;
            Entity retrieveEntity = null;
            try
            {
                // Build fetchXml string with the placeholders.
                string fetchXml = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>" +
                                    @"<entity name='lorleza_useradoptiontracking'><attribute name='lorleza_name' />" +
                                    @"<attribute name='lorleza_count' /><attribute name='lorleza_useradoptiontrackingid' />" +
                                    
                                    @"<order attribute='createdon' descending='false' />" +
                                    
                                    @"<filter type='and'>" +
                                            @"<condition attribute='lorleza_entityconfigurationid' operator='eq' value='"+ SecurityElement.Escape(lorleza_EntityConfiguration) + "' />" +
                                            @"<condition attribute='lorleza_enddate' operator='on' value='"+ SecurityElement.Escape(lorleza_EndDate) +"' />" +
                                            @"<condition attribute='lorleza_startdate' operator='on' value='"+ SecurityElement.Escape(lorleza_StartDate) + "' />" +
                                            @"<condition attribute='lorleza_entitylabel' operator='eq' value='" + SecurityElement.Escape(lorleza_EntityName) + "' />" +
                                            @"<condition attribute='lorleza_user' operator='eq' value='"+ SecurityElement.Escape(lorleza_User) + "' />" +
                                           @"<condition attribute='lorleza_message' operator='eq' value='" + SecurityElement.Escape(lorleza_MessageName) + "' />" +
                                        @"</filter>" +
                                    @"</entity>" +
                                @"</fetch>";

                // Execute the fetch query and get the result.
                lorleza_collection = lorleza_CrmWebService.RetrieveMultiple(new FetchExpression(fetchXml));
                // A null or empty collection leaves the result null.
                if (lorleza_collection != null && lorleza_collection.Entities.Count > 0)
                {
                    // Because the query orders by createdon ascending, index 0 is the oldest
                    // matching record.
                    retrieveEntity = lorleza_collection.Entities[0];
                }
            }
            catch (SoapException soapEx)
            {
                throw new InvalidPluginExecutionException(methodname + "SoapException:>> "
                                                          + soapEx.Detail.InnerText);
            }
            catch (SaveChangesException saveChangeEx)
            {
                throw new InvalidPluginExecutionException(methodname + saveChangeEx.Message);
            }
            catch (FaultException<OrganizationServiceFault> fServFalutEx)
            {
                throw new InvalidPluginExecutionException(methodname
                                                          + "FaultException:>> " + fServFalutEx.Detail.Message);
            }
            catch (Exception exception)
            {
                throw new InvalidPluginExecutionException(methodname + exception.Message);
            }
            return retrieveEntity;
        }
        /// <summary>
        /// Runs caller-built FetchXML unchanged and returns the whole collection, so escaping any
        /// values inside the query is the caller's job.
        /// </summary>
        internal static EntityCollection RetrieveEntityCollectionByFetchXML
           (ref IOrganizationService lorleza_CrmWebService, ref ITracingService lorleza_tracing, string query)
        {
            const string methodname = "RetrieveEntityCollectionByFetchXML ";
            lorleza_tracing.Trace(methodname);
            EntityCollection lorleza_collection = null;
            try
            {
                lorleza_tracing.Trace("Executing Query");
                lorleza_collection = lorleza_CrmWebService.RetrieveMultiple(new FetchExpression(query));
                // This check only writes a trace line; an empty collection is still returned as it
                // is.
                if (lorleza_collection != null && lorleza_collection.Entities.Count > 0)
                {
                    lorleza_tracing.Trace("Found entities in entitycollection");
                }
            }
            catch (SoapException soapEx)
            {
                // The error handling matches the other two methods, so all three report failures
                // in the same way.
                throw new InvalidPluginExecutionException(methodname + "SoapException:>> "
                                                          + soapEx.Detail.InnerText);
            }
            catch (SaveChangesException saveChangeEx)
            {
                throw new InvalidPluginExecutionException(methodname + saveChangeEx.Message);
            }
            catch (FaultException<OrganizationServiceFault> fServFalutEx)
            {
                throw new InvalidPluginExecutionException(methodname
                                                          + "FaultException:>> " + fServFalutEx.Detail.Message);
            }
            catch (Exception exception)
            {
                throw new InvalidPluginExecutionException(methodname + exception.Message);
            }
            // Callers should check both for null and for an empty Entities list before reading
            // records.
            return lorleza_collection;
        }
        #endregion
        #endregion
    }
}
