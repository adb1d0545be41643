/*
 * Places the triggering record in a sales territory by testing the given latitude and longitude
 * against polygon geographies stored in the organization. It writes the result either to a single
 * territory lookup or to a many-to-many territory relationship. Execute first checks the
 * subscription, then loads the default map configuration and the entity map for the record's
 * entity; the map's values name the lookup, relationship and override attributes used throughout.
 * The override flag and any existing territory decide whether the record is reassigned; when it is
 * not, only owner assignment rules run. Geography searches page through results with CreateXml,
 * parse coordinate text in ProcessGeographies and test each polygon with polygonSearch.
 */
using Solralia;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using Newtonsoft.Json;
using System;
using System.Activities;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Xml;

namespace AssignTerritoryWorkflow
{
    /// <summary>
    /// Provides the custom code activity to execute custom workflow assembly
    /// which assigns the territory to record by passing latitude and longitude
    /// </summary>
    public class AssignTerritory : CodeActivity
    {
        /// <summary>
        /// Set to true by ReadDrasavanPackDetails when the licence data mentions Territory
        /// Management, and Execute refuses to continue while it is false. It is an instance field
        /// rather than a local. When ReadDrasavanPackDetails does not set it, the check uses
        /// whatever value the object already holds.
        /// </summary>
        public bool isTerrMgmAppActive = false;
        #region Input and Output Parameters

        /// <summary>
        /// Input parameters for storing Latitude and Longitude 
        /// which are fetched from the current record entity
        /// </summary>
        [Input("Latitude")]
        public InArgument<double> Latitude { get; set; }

        /// <summary>
        /// Paired with Latitude. Execute treats a zero in either argument as no position. A point
        /// exactly on the equator or the prime meridian therefore skips the geography search and
        /// has its territory cleared instead.
        /// </summary>
        [Input("Longitude")]
        public InArgument<double> Longitude { get; set; }

        /// <summary>
        /// Output parameter for storing the the Territory (reference type) which is found by 
        /// passing latitude and longitude
        /// w.r.t territory maintained in the CRM
        /// Read-Write Property
        /// </summary>
        [Output("Territory")]
        [ReferenceTarget("territory")]
        public OutArgument<EntityReference> Territory { get; set; }
        #endregion

        /// <summary>
        /// Executes the code activity for assigning the Territory
        /// </summary>
        /// <param name="executionContext">Retrives the CodeActivityContext 
        /// Values</param>
        protected override void Execute(CodeActivityContext executionContext)
        {
            double lat = 0;
            double lon = 0;
            Territory territory = null;
            string organizationName = string.Empty;
            Dictionary<string, string> lstData = new Dictionary<string, string>();
            Entity record = null;
            Dictionary<string, object> entitymap = null;
            Entity defaultconfiguration = null;
            // Starts true, so the record is reassigned unless its override attribute says
            // otherwise. DisAssociateEntityRecords can also raise it back to true when the record
            // has no linked territories yet.
            bool isOverwrite = true;
            // Records whether the record already has a territory: a filled lookup in single mode,
            // or at least one related territory in multiple mode. Together with isOverwrite it
            // chooses between relocating the record and running owner rules only.
            bool isTerritoryValuePresent = false;
            Entity entityReport = null;
            try
            {
                // Get the tracing service from the execution context
                ITracingService tracingService = executionContext.GetExtension<ITracingService>();

                // Get the context service from the execution context 
                IWorkflowContext workflowContext = executionContext.GetExtension<IWorkflowContext>();


                IOrganizationServiceFactory servicefactory = executionContext.GetExtension<IOrganizationServiceFactory>();
                // Service calls are made as the user named by the workflow context, so every read,
                // update, associate and disassociate below runs under that user's privileges.
                IOrganizationService service = servicefactory.CreateOrganizationService(workflowContext.UserId);
                organizationName = !string.IsNullOrEmpty(workflowContext.OrganizationName) ? workflowContext.OrganizationName : string.Empty;

                LicenseValidations licenseValidations = new LicenseValidations();
                AssignmentRule assignmentRule = new AssignmentRule();
                List<Territory> territorylist = new List<Territory>();

                tracingService.Trace("** Start **");

                Dictionary<string, string> drasavanApps = new Dictionary<string, string>();
                // An empty result means the licence passed. Any entry at all means failure, and
                // the Message entry becomes the user-facing error. The ref dictionary receives the
                // app details that are read next.
                lstData = licenseValidations.LicenseValidation(service, organizationName, tracingService, "Drasavan", ref drasavanApps);
                if (lstData.Count > 0)
                {
                    throw new InvalidPluginExecutionException(lstData["Message"]);
                }

                tracingService.Trace("License Validation Done");
                // When the details arrive under AddtionalDetails, they are decrypted and parsed,
                // and the parsed dictionary replaces drasavanApps. The Data entry checked next is
                // therefore looked up in the parsed result whenever one was produced, which is why
                // this step must come first.
                if (drasavanApps.ContainsKey("AddtionalDetails"))
                    drasavanApps = licenseValidations.GetDecryptedData(new Decryption().decryptKey(drasavanApps["AddtionalDetails"]), tracingService);

                if (drasavanApps != null && drasavanApps.ContainsKey("Data"))
                {
                    // Only the Data entry can switch the feature on. If it is absent,
                    // isTerrMgmAppActive keeps its prior value, and the check below rejects the
                    // run when that value is false.
                    isTerrMgmAppActive = ReadDrasavanPackDetails(drasavanApps["Data"], tracingService);
                }

                if (!isTerrMgmAppActive)
                {
                    throw new InvalidPluginExecutionException(@"Territory Management is not available in your subscription. Please contact crm@vendor.example.");
                }

                // Neither lookup fails when nothing is configured: they return a null
                // configuration entity and an empty dictionary. Later reads of the entity map rely
                // on keys that RetrieveEntityMap adds, such as TerritoryId, MultipleTerritoryId
                // and OverrideTerritory. Each of these holds an attribute or relationship name of
                // the primary entity.
                defaultconfiguration = RetrieveDefaultConfigurationRecord(service);
                entitymap = RetrieveEntityMap(workflowContext.PrimaryEntityName, service);
                tracingService.Trace("Retrieve defaultconfiguration and Entitymap");

                // The record is read only when the entity map names an override attribute, and the
                // column set adds the territory lookup when one is mapped. A retrieved entity
                // carries only attributes that hold values. The ContainsKey checks below therefore
                // also act as null checks: an empty lookup is simply absent.
                if (entitymap.ContainsKey("OverrideTerritory") && !string.IsNullOrEmpty(Convert.ToString(entitymap["OverrideTerritory"])))
                {
                    if (entitymap.ContainsKey("TerritoryId") && !string.IsNullOrEmpty(Convert.ToString(entitymap["TerritoryId"])))
                    {
                        // Both the override flag and the lookup are read in one call. entityReport
                        // stays null when no override attribute is mapped, which later turns off
                        // both the override test and the single-mode presence test.
                        entityReport = service.Retrieve(workflowContext.PrimaryEntityName, workflowContext.PrimaryEntityId,
                        new ColumnSet(Convert.ToString(entitymap["OverrideTerritory"]), Convert.ToString(entitymap["TerritoryId"])));
                    }
                    else
                    {
                        entityReport = service.Retrieve(workflowContext.PrimaryEntityName, workflowContext.PrimaryEntityId,
                        new ColumnSet(Convert.ToString(entitymap["OverrideTerritory"])));
                    }
                }

                // Relationship mode, as far as the entity map is concerned. The record's override
                // flag is read, and DisAssociateEntityRecords removes existing links right away
                // when that flag is true. If the record has no linked territories, the call sets
                // isOverwrite back to true, so such a record is open for assignment even when its
                // override flag is false.
                if (entitymap != null && entitymap.Count > 0 && entitymap["MultipleTerritoryId"] != null && entitymap["MultipleTerritoryId"].ToString() != "")
                {
                    tracingService.Trace("MultipleTerritoryId");
                    if (entityReport != null && entityReport.Attributes.ContainsKey(entitymap["OverrideTerritory"].ToString()))
                    {
                        isOverwrite = Convert.ToBoolean(entityReport[entitymap["OverrideTerritory"].ToString()]);
                    }
                    tracingService.Trace(isOverwrite + "");
                    
                    DisAssociateEntityRecords(workflowContext.PrimaryEntityName, workflowContext.PrimaryEntityId, entitymap["MultipleTerritoryId"].ToString(), service, ref isOverwrite);
                    tracingService.Trace("DisAssociateEntityRecords done");
                }
                else
                {
                    // In single-lookup mode, assignment is held back only when the override
                    // attribute is present and false and the lookup already holds a territory.
                    // Example: override false with an empty lookup leaves isOverwrite true and the
                    // record is placed. Override true always leaves it true.
                    if (entityReport != null && entityReport.Attributes.ContainsKey(entitymap["OverrideTerritory"].ToString()) 
                        && !Convert.ToBoolean(entityReport[entitymap["OverrideTerritory"].ToString()]) 
                        && entityReport.Attributes.ContainsKey(entitymap["TerritoryId"].ToString()))
                    {
                        isOverwrite = false;
                    }

                    
                }
                
                tracingService.Trace("IsOverwrite" + isOverwrite);

                int territoryCount = 0;
                // The allow-multiple flag in the default configuration, not the entity map,
                // decides how an existing territory is detected. Either related territories are
                // counted through the relationship, or the lookup read earlier is checked. The
                // same three-part test of this flag recurs below, and a null configuration or a
                // missing, empty or false value always means single-lookup mode.
                if (defaultconfiguration != null && defaultconfiguration.Attributes.Contains("lorleza_allowmultipleterritory")
                    && !string.IsNullOrEmpty(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"].ToString())
                    && Convert.ToBoolean(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"]))
                {
                    tracingService.Trace("Multiple Territory");
                    // The count is 0 when the relationship name is blank, so an unnamed
                    // relationship looks the same as a record with no territories.
                    territoryCount = readMultipleTerritoryForCurrentReccord(workflowContext.PrimaryEntityName,
                                                                                        workflowContext.PrimaryEntityId,
                                                                                        entitymap["MultipleTerritoryId"].ToString(),
                                                                                        service);
                    tracingService.Trace("territoryCount: " + territoryCount);
                    if (territoryCount > 0)
                    {
                        isTerritoryValuePresent = true;
                    }
                    else
                    {
                        isTerritoryValuePresent = false;
                    }
                }
                else
                {
                    // entityReport is loaded only when an override attribute is mapped. Without
                    // one, this stays false, and the record is always eligible for reassignment.
                    if (entityReport != null && entityReport.Attributes.ContainsKey(entitymap["TerritoryId"].ToString()))
                    {
                        isTerritoryValuePresent = true;
                    }
                    else
                    {
                        isTerritoryValuePresent = false;
                    }
                }
                tracingService.Trace("isTerritoryValuePresent: " + isTerritoryValuePresent);
                // Reassign when overriding is allowed or when nothing is assigned yet; the
                // condition is equivalent to isOverwrite or not isTerritoryValuePresent. Only the
                // remaining case, override off with a territory present, reaches the owner-rules
                // branch at the end.
                if (isOverwrite || (!isOverwrite && !isTerritoryValuePresent))
                {
                    tracingService.Trace("Insideif: ");
                    // Zero in either input counts as no position. No search runs, and the else
                    // branch removes existing territories instead. For example, latitude 0 with
                    // longitude 10 nulls the lookup in single mode, or removes every link in
                    // relationship mode.
                    if (Latitude.Get<double>(executionContext) != 0 && Longitude.Get<double>(executionContext) != 0)
                    {
                        lat = Latitude.Get<double>(executionContext);
                        lon = Longitude.Get<double>(executionContext);

                        tracingService.Trace("Latitude: " + lat + " , " + "Longitude: " + lon);
                        // There are two lists. territoryList, declared here, collects polygon
                        // matches. territorylist, declared at the top of Execute, is the one
                        // handed to the assignment-rule helper and later associated on the rules
                        // path. Keep them apart when changing either path.
                        List<Territory> territoryList = new List<Territory>();
                        if (lat != 0 && lon != 0)
                        {
                            tracingService.Trace("Before getting default configuration.");
                            // Four lookup modes follow from the two configuration flags: rules
                            // with multiple territories, a polygon search collecting every match,
                            // rules with a single territory, and a polygon search stopping at the
                            // first match. With rules enabled, the assignment-rule helper receives
                            // the coordinates and the polygon search in this class is bypassed.
                            if (defaultconfiguration != null && defaultconfiguration.Attributes.Contains("lorleza_allowmultipleterritory")
                                && !string.IsNullOrEmpty(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"].ToString())
                                && Convert.ToBoolean(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"]))
                            {
                                if (defaultconfiguration.Attributes.Contains("lorleza_enableterritoryassignmentrule")
                                    && !string.IsNullOrEmpty(defaultconfiguration.Attributes["lorleza_enableterritoryassignmentrule"].ToString())
                                    && Convert.ToBoolean(defaultconfiguration.Attributes["lorleza_enableterritoryassignmentrule"]))
                                {
                                    assignmentRule.assignTerritoryBasedOnTerrAssRules(territorylist, defaultconfiguration, entitymap,
                                                                                        service, tracingService, workflowContext, lat, lon);
                                }
                                else
                                {
                                    // Returns one Territory per geography whose polygon holds the
                                    // point. A territory drawn with two matching geographies
                                    // therefore appears twice, and AssociateEntityWithTerritory
                                    // later drops the repeated Id.
                                    territoryList = GetTerritoryList(service, lat, lon, ref tracingService);
                                    tracingService.Trace("list of territory count : " + territoryList.Count);
                                }

                            }
                            else
                            {
                                if (defaultconfiguration != null && defaultconfiguration.Attributes.Contains("lorleza_enableterritoryassignmentrule")
                                   && !string.IsNullOrEmpty(defaultconfiguration.Attributes["lorleza_enableterritoryassignmentrule"].ToString())
                                   && Convert.ToBoolean(defaultconfiguration.Attributes["lorleza_enableterritoryassignmentrule"]))
                                {
                                    assignmentRule.assignTerritoryBasedOnTerrAssRules(territorylist, defaultconfiguration, entitymap,
                                                                                        service, tracingService, workflowContext, lat, lon);
                                }
                                else
                                {
                                    // Returns the territory of the first containing geography in
                                    // ascending name order, or null when the point lies in none.
                                    // The write step below turns null into a cleared lookup.
                                    territory = GetTerritory(service, lat, lon, ref tracingService);
                                }
                            }
                        }

                        // Write-back stage. With rules enabled, only relationship mode writes
                        // anything here: current links are removed and the list passed to the rule
                        // helper is associated. With rules enabled in single mode, this method
                        // makes no further change to the record.
                        if (defaultconfiguration != null && defaultconfiguration.Attributes.Contains("lorleza_enableterritoryassignmentrule")
                            && !string.IsNullOrEmpty(defaultconfiguration.Attributes["lorleza_enableterritoryassignmentrule"].ToString())
                            && Convert.ToBoolean(defaultconfiguration.Attributes["lorleza_enableterritoryassignmentrule"]))
                        {
                            if (defaultconfiguration != null && defaultconfiguration.Attributes.Contains("lorleza_allowmultipleterritory")
                            && !string.IsNullOrEmpty(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"].ToString())
                            && Convert.ToBoolean(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"].ToString()))
                            {
                                // Forcing isOverwrite to true makes DisAssociateEntityRecords drop
                                // every current link regardless of the record's override flag. The
                                // association that follows then replaces the record's territories
                                // rather than adding to them.
                                isOverwrite = true;

                                DisAssociateEntityRecords(workflowContext.PrimaryEntityName, workflowContext.PrimaryEntityId, entitymap["MultipleTerritoryId"].ToString(), service, ref isOverwrite);
                                tracingService.Trace("territory before Associate: ");
                                AssociateEntityWithTerritory(workflowContext.PrimaryEntityName, workflowContext.PrimaryEntityId.ToString(), entitymap["MultipleTerritoryId"].ToString(), territorylist, service, tracingService);
                                assignmentRule.updateOwnerDetails(0, 99, service);
                            }
                        }
                        else
                        {
                            if (defaultconfiguration != null && defaultconfiguration.Attributes.Contains("lorleza_allowmultipleterritory")
                            && !string.IsNullOrEmpty(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"].ToString())
                            && Convert.ToBoolean(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"].ToString()))
                            {
                                // Relationship mode without rules. A non-empty match list replaces
                                // the record's links. An empty list removes them all and leaves
                                // the record with no territory.
                                if (territoryList != null && territoryList.Count > 0)
                                {
                                    tracingService.Trace("before wfcontext check : Id :" + workflowContext.PrimaryEntityId + " , name :" + workflowContext.PrimaryEntityName);
                                    if (!string.IsNullOrEmpty(workflowContext.PrimaryEntityName) && workflowContext.PrimaryEntityId != null && workflowContext.PrimaryEntityId.ToString() != "")
                                    {
                                        tracingService.Trace("territory before disassociate: ");

                                        tracingService.Trace("after entitymap retrieval");
                                        // The relationship entry may be two parts joined by a
                                        // pipe. The helpers use the first part as the relationship
                                        // name for metadata and for associate and disassociate
                                        // calls. They use the second part, or the whole entry when
                                        // there is no pipe, as the intersect table linked in their
                                        // queries.
                                        if (entitymap != null && entitymap.Count > 0 && entitymap["MultipleTerritoryId"] != null && entitymap["MultipleTerritoryId"].ToString() != "")
                                        {
                                            isOverwrite = true;
                                            DisAssociateEntityRecords(workflowContext.PrimaryEntityName, workflowContext.PrimaryEntityId, entitymap["MultipleTerritoryId"].ToString(), service, ref isOverwrite);
                                            tracingService.Trace("territory before Associate: ");
                                            AssociateEntityWithTerritory(workflowContext.PrimaryEntityName, workflowContext.PrimaryEntityId.ToString(), entitymap["MultipleTerritoryId"].ToString(), territoryList, service, tracingService);
                                        }
                                        else
                                        {
                                            // Reached when the entity map has no relationship
                                            // name. The blank value raises the message that asks
                                            // for the Territory Relationship field.
                                            if (entitymap["MultipleTerritoryId"] == null || entitymap["MultipleTerritoryId"].ToString() == "")
                                            {
                                                throw new InvalidPluginExecutionException("Please define Territory Relationship field in entity map.");
                                            }
                                            throw new InvalidPluginExecutionException("Entity map is not define for " + workflowContext.PrimaryEntityName + " Entity");
                                        }
                                    }
                                    else
                                    {
                                        tracingService.Trace("territory not found.");
                                    }
                                }
                                else
                                {
                                    tracingService.Trace("territory not found.");
                                    if (entitymap != null && entitymap.Count > 0 && entitymap["MultipleTerritoryId"] != null && entitymap["MultipleTerritoryId"].ToString() != "")
                                    {
                                        isOverwrite = true;
                                        DisAssociateEntityRecords(workflowContext.PrimaryEntityName, workflowContext.PrimaryEntityId, entitymap["MultipleTerritoryId"].ToString(), service, ref isOverwrite);
                                    }
                                    else
                                    {
                                        if (entitymap["MultipleTerritoryId"] == null || entitymap["MultipleTerritoryId"].ToString() == "")
                                        {
                                            throw new InvalidPluginExecutionException("Please define Territory Relationship field in entity map.");
                                        }
                                        throw new InvalidPluginExecutionException("Entity map is not define for " + workflowContext.PrimaryEntityName + " Entity");
                                    }                                    
                                }
                            }
                            else
                            {
                                // Single mode without rules. The update sends a new entity holding
                                // only the lookup column and the record Id, so no other attribute
                                // of the record is written.
                                if (territory != null && !string.IsNullOrEmpty(territory.Id))
                                {
                                    tracingService.Trace("territory name: " + territory.Name);
                                    if (entitymap != null && entitymap.Count > 0 && entitymap.ContainsKey("TerritoryId") && entitymap["TerritoryId"] != null && entitymap["TerritoryId"].ToString() != "")
                                    {
                                        if (!string.IsNullOrEmpty(workflowContext.PrimaryEntityName))
                                        {
                                            record = new Entity(workflowContext.PrimaryEntityName);
                                        }

                                        if (entitymap.ContainsKey("TerritoryId"))
                                        {
                                            // The territory Id travels as a string on the
                                            // Territory object and is parsed back into a Guid for
                                            // the lookup reference.
                                            record[entitymap["TerritoryId"].ToString()] = new EntityReference("territory", new Guid(territory.Id));
                                        }

                                        if (workflowContext.PrimaryEntityId != null)
                                        {
                                            Guid guid = new Guid(workflowContext.PrimaryEntityId.ToString());
                                            record.Id = new Guid(workflowContext.PrimaryEntityId.ToString());
                                        }
                                        service.Update(record);
                                    }
                                    else
                                    {
                                        if (entitymap["TerritoryId"] == null || entitymap["TerritoryId"].ToString() == "")
                                        {
                                            throw new InvalidPluginExecutionException("Please define Territory field in entity map.");
                                        }
                                        throw new InvalidPluginExecutionException("Entity map is not define for " + workflowContext.PrimaryEntityName + " Entity");
                                    }
                                }
                                else
                                {
                                    // No containing geography was found, so the lookup is set to
                                    // null and any territory assigned earlier is removed.
                                    if (entitymap != null && entitymap.Count > 0 && entitymap.ContainsKey("TerritoryId") && entitymap["TerritoryId"] != null && entitymap["TerritoryId"].ToString() != "")
                                    {
                                        if (!string.IsNullOrEmpty(workflowContext.PrimaryEntityName))
                                        {
                                            record = new Entity(workflowContext.PrimaryEntityName);
                                        }

                                        if (entitymap.ContainsKey("TerritoryId"))
                                        {
                                            record[entitymap["TerritoryId"].ToString()] = null;
                                        }

                                        if (workflowContext.PrimaryEntityId != null)
                                        {
                                            Guid guid = new Guid(workflowContext.PrimaryEntityId.ToString());
                                            record.Id = new Guid(workflowContext.PrimaryEntityId.ToString());
                                        }
                                        service.Update(record);
                                    }
                                    else
                                    {
                                        if (entitymap["TerritoryId"] == null || entitymap["TerritoryId"].ToString() == "")
                                        {
                                            throw new InvalidPluginExecutionException("Please define Territory field in entity map.");
                                        }
                                        throw new InvalidPluginExecutionException("Entity map is not define for " + workflowContext.PrimaryEntityName + " Entity");
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // No usable coordinates. The record loses its territories: all links are
                        // removed in relationship mode, or the lookup is nulled in single mode.
                        if (defaultconfiguration != null && defaultconfiguration.Attributes.Contains("lorleza_allowmultipleterritory")
                            && !string.IsNullOrEmpty(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"].ToString())
                            && Convert.ToBoolean(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"].ToString()))
                        {
                            if (entitymap != null && entitymap.Count > 0 && entitymap["MultipleTerritoryId"] != null && entitymap["MultipleTerritoryId"].ToString() != "")
                            {
                                isOverwrite = true;
                                DisAssociateEntityRecords(workflowContext.PrimaryEntityName, workflowContext.PrimaryEntityId, entitymap["MultipleTerritoryId"].ToString(), service, ref isOverwrite);
                            }
                            else
                            {
                                if (entitymap["MultipleTerritoryId"] == null || entitymap["MultipleTerritoryId"].ToString() == "")
                                {
                                    throw new InvalidPluginExecutionException("Please define Territory Relationship field in entity map.");
                                }
                                throw new InvalidPluginExecutionException("Entity map is not define for " + workflowContext.PrimaryEntityName + " Entity");
                            }
                        }
                        else
                        {
                            if (entitymap != null && entitymap.Count > 0 && entitymap.ContainsKey("TerritoryId") && entitymap["TerritoryId"] != null && entitymap["TerritoryId"].ToString() != "")
                            {
                                if (!string.IsNullOrEmpty(workflowContext.PrimaryEntityName))
                                {
                                    record = new Entity(workflowContext.PrimaryEntityName);
                                }

                                if (entitymap.ContainsKey("TerritoryId"))
                                {
                                    record[entitymap["TerritoryId"].ToString()] = null;
                                }

                                if (workflowContext.PrimaryEntityId != null)
                                {
                                    Guid guid = new Guid(workflowContext.PrimaryEntityId.ToString());
                                    record.Id = new Guid(workflowContext.PrimaryEntityId.ToString());
                                }
                                service.Update(record);
                            }
                            else
                            {
                                if (entitymap["TerritoryId"] == null || entitymap["TerritoryId"].ToString() == "")
                                {
                                    throw new InvalidPluginExecutionException("Please define Territory field in entity map.");
                                }

                                throw new InvalidPluginExecutionException("Entity map is not define for " + workflowContext.PrimaryEntityName + " Entity");
                            }
                        }
                    }
                }
                else
                {
                    // Override is off and a territory is already present. The territory stays, but
                    // owner assignment rules can still run. Rules are taken in ascending
                    // lorleza_order, and the first matching rule that sets an owner without a
                    // territory updates ownerid; the loop then stops.
                    if (defaultconfiguration != null && defaultconfiguration.Attributes.Contains("lorleza_enableterritoryassignmentrule")
                            && !string.IsNullOrEmpty(defaultconfiguration.Attributes["lorleza_enableterritoryassignmentrule"].ToString())
                            && Convert.ToBoolean(defaultconfiguration.Attributes["lorleza_enableterritoryassignmentrule"]))
                    {
                        EntityCollection entRule = new EntityCollection();
                        entRule = assignmentRule.readAssignmentRules(entitymap, service, tracingService);
                        if (entRule.Entities.Count > 0)
                        {
                            // Rules are compared by their raw lorleza_order values, so each rule
                            // returned by readAssignmentRules is expected to carry that attribute.
                            var orderEntRule = entRule.Entities.OrderBy(x => x.Attributes["lorleza_order"]).ToList();
                            foreach (Entity assignRule in orderEntRule)
                            {
                                bool isRecordMatching = false;
                                // Only rules that assign an owner but no territory, and that hold
                                // stored FetchXML, are considered. checkRecordForAssignmentRule
                                // decides whether the current record satisfies the rule.
                                if (!assignRule.Attributes.Contains("lorleza_assignterritory") && assignRule.Attributes.Contains("lorleza_assignowner"))
                                {
                                    if (assignRule.Attributes.Contains("lorleza_fetchxml"))
                                    {
                                        isRecordMatching = assignmentRule.checkRecordForAssignmentRule(assignRule, entitymap, service, workflowContext);
                                        if (isRecordMatching)
                                        {
                                            // This repeats the outer check on the rule flag, which
                                            // already holds at this point, so the first branch is
                                            // the one taken. Both branches write the same owner
                                            // update.
                                            if (defaultconfiguration.Attributes.Contains("lorleza_enableterritoryassignmentrule")
                                            && !string.IsNullOrEmpty(defaultconfiguration.Attributes["lorleza_enableterritoryassignmentrule"].ToString())
                                            && Convert.ToBoolean(defaultconfiguration.Attributes["lorleza_enableterritoryassignmentrule"]))
                                            {
                                                Owner ownerTemp = null;
                                                if (assignRule.Attributes.Contains("lorleza_assignowner"))
                                                {
                                                    ownerTemp = new Owner();
                                                    ownerTemp.Id = ((EntityReference)assignRule.Attributes["lorleza_assignowner"]).Id.ToString();
                                                }
                                                if (!string.IsNullOrEmpty(workflowContext.PrimaryEntityName))
                                                {
                                                    record = new Entity(workflowContext.PrimaryEntityName);
                                                }

                                                if (ownerTemp != null && !string.IsNullOrEmpty(ownerTemp.Id))
                                                {
                                                    // Only ownerid is sent, as a systemuser reference
                                                    // built from the rule's owner Id, so the record's
                                                    // territory and other fields are left as they are.
                                                    record["ownerid"] = new EntityReference("systemuser", new Guid(ownerTemp.Id));
                                                }

                                                if (workflowContext.PrimaryEntityId != null)
                                                {
                                                    Guid guid = new Guid(workflowContext.PrimaryEntityId.ToString());
                                                    record.Id = new Guid(workflowContext.PrimaryEntityId.ToString());
                                                }
                                                service.Update(record);
                                                // Stopping after the first match means the rule with
                                                // the lowest lorleza_order wins when several rules
                                                // match the record.
                                                break;
                                            }
                                            else
                                            {
                                                Owner ownerTemp = null;
                                                if (assignRule.Attributes.Contains("lorleza_assignowner"))
                                                {
                                                    ownerTemp = new Owner();
                                                    ownerTemp.Id = ((EntityReference)assignRule.Attributes["lorleza_assignowner"]).Id.ToString();
                                                }
                                                if (!string.IsNullOrEmpty(workflowContext.PrimaryEntityName))
                                                {
                                                    record = new Entity(workflowContext.PrimaryEntityName);
                                                }

                                                if (ownerTemp != null && !string.IsNullOrEmpty(ownerTemp.Id))
                                                {
                                                    record["ownerid"] = new EntityReference("systemuser", new Guid(ownerTemp.Id));
                                                }

                                                if (workflowContext.PrimaryEntityId != null)
                                                {
                                                    Guid guid = new Guid(workflowContext.PrimaryEntityId.ToString());
                                                    record.Id = new Guid(workflowContext.PrimaryEntityId.ToString());
                                                }
                                                service.Update(record);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure inside Execute, including the licence and mapping errors raised
                // above, is rethrown as a new InvalidPluginExecutionException. It carries only the
                // message text, so the original exception type and stack trace do not reach the
                // caller.
                throw new InvalidPluginExecutionException(ex.Message);
            }
        }

        #region Methods
        /// <summary>
        /// Pages through geographies whose linked territory has a status other than 2 or 3 and is
        /// not flagged as a shapefile territory, 250 per page in name order. Returns the territory
        /// of the first geography whose polygon contains the point. Coordinates come from the
        /// geography's coordinates field or, when that is empty, from its first attached note.
        /// Returns null when nothing matches.
        /// </summary>
        public Territory GetTerritory(IOrganizationService service, double latitude, double longitude, ref ITracingService tracingService)
        {
            string fetchxml = string.Empty;
            string geogName = "";
            int page = 250;
            int page_index = 1;
            string cookie = null;
            Territory territory = null;
            bool exists = false;
            string strTrace = "GetTerritory ";
            try
            {
                fetchxml = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                    <entity name='lorleza_geography'>
                    <attribute name='lorleza_geographyid' />
                    <attribute name='lorleza_coordinates' /> 
                    <attribute name='lorleza_name' />
                    <attribute name='lorleza_territoryid' /> 
                    <order attribute='lorleza_name' descending='false' />
                    <filter type='and'>
                    <condition attribute='lorleza_territoryid' operator='not-null' />                            
                    </filter>     
                    <link-entity name='territory' from='territoryid' to='lorleza_territoryid' alias='ab'>
                    <filter type='and'>                    
                    <condition attribute='lorleza_status' operator='not-in'>
                    <value>2</value>
                    <value>3</value>
                    </condition>
                    <filter type='or'>
                    <condition attribute='lorleza_isshapefileterritory' operator='eq' value='0' />
                    <condition attribute='lorleza_isshapefileterritory' operator='null' />
                    </filter>
                    </filter>
                    </link-entity>          
                    </entity>
                    </fetch>";

                // Each pass rewrites fetchxml in place. From the second page on, CreateXml
                // receives XML that already carries page, count and paging-cookie attributes.
                // Appending an attribute with an existing name replaces it, so the values stay
                // current instead of piling up.
                while (true)
                {
                    // Build fetchXml string with the placeholders.
                    fetchxml = CreateXml(fetchxml, cookie, page_index, page);

                    //Execute fetch
                    FetchExpression fetch = new FetchExpression(fetchxml);
                    EntityCollection geogcollection = service.RetrieveMultiple(fetch);

                    tracingService.Trace("Geographies count : " + geogcollection.Entities.Count);
                    foreach (Entity geog in geogcollection.Entities)
                    {
                        string[] coordinatearray = null;
                        // Separate shapes within one geography are divided by three pipes.
                        // ProcessGeographies splits each shape further on double and single pipes.
                        string[] notearray = new string[] { "|||" };
                        if (geog.Attributes.Contains("lorleza_name"))
                        {
                            geogName = ((string)geog["lorleza_name"]).ToString();
                        }

                        if (geog.Attributes.Contains("lorleza_coordinates"))
                        {
                            coordinatearray = Convert.ToString(geog["lorleza_coordinates"]).Split(notearray, StringSplitOptions.None);
                        }
                        else
                        {
                            tracingService.Trace("coordinates from notes: ");
                            string notes = string.Empty;
                            // When the note lookup fails or finds nothing, notes is empty.
                            // Splitting gives one empty shape, which ProcessGeographies parses to
                            // no points and reports as not containing the position.
                            notes = RetrieveGeographyNotes(geog.Id, service);
                            coordinatearray = Convert.ToString(notes).Split(notearray, StringSplitOptions.None);
                        }

                        for (int i = 0; i < coordinatearray.Length; i++)
                        {
                            // The first shape that contains the point ends the whole search.
                            // Because results come in geography name order, overlapping
                            // geographies resolve to the alphabetically first one.
                            exists = ProcessGeographies(Convert.ToString(coordinatearray[i]), latitude, longitude, ref tracingService);
                            if (exists && geog.Attributes.Contains("lorleza_territoryid"))
                            {
                                tracingService.Trace(" Within Territory : " + ((EntityReference)geog["lorleza_territoryid"]).Name.ToString());
                                territory = new Territory();
                                territory.Id = ((EntityReference)geog["lorleza_territoryid"]).Id.ToString();
                                territory.Name = ((EntityReference)geog["lorleza_territoryid"]).Name.ToString();
                                return territory;
                            }
                        }
                    }


                    // MoreRecords drives the loop. The incremented page index and the server's
                    // paging cookie are both carried into the next CreateXml call.
                    if (geogcollection.MoreRecords)
                    {
                        // Increment the page number to retrieve the next page.
                        page_index++;

                        // Set the paging cookie to the paging cookie returned from current results.
                        cookie = geogcollection.PagingCookie;
                        tracingService.Trace(cookie.ToString());
                    }
                    else
                    {
                        // If no more records in the result nodes, exit the loop.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // The message includes the name of the last geography whose name was read, which
                // points to where the failure happened.
                throw new InvalidPluginExecutionException(strTrace + " " + geogName + " Error " + ex.Message);
            }
            return territory;
        }

        /// <summary>
        /// Parses the FetchXML text into a document and delegates to the XmlDocument overload.
        /// Parse or paging errors are rethrown as a plain Exception with a CreateXml prefix.
        /// </summary>
        public string CreateXml(string xml, string cookie, int page, int count)
        {
            string results = string.Empty;
            XmlDocument doc = null;
            StringReader stringReader = null;
            System.Xml.XmlTextReader reader = null;
            string strTrace = "CreateXml ";
            try
            {
                stringReader = new StringReader(xml);
                reader = new System.Xml.XmlTextReader(stringReader);

                // Load document
                doc = new XmlDocument();
                doc.Load(reader);

                results = CreateXml(doc, cookie, page, count);
            }
            catch (Exception ex)
            {
                throw new Exception(strTrace + " " + ex.Message);
            }
            return results;
        }

        /// <summary>
        /// Sets paging attributes on the root fetch element and serializes the whole document back
        /// to text. Example: page 2, count 250 and the cookie from page 1 produce a fetch element
        /// carrying paging-cookie, page 2 and count 250. With a null cookie, as on the first page,
        /// no paging-cookie attribute is added.
        /// </summary>
        public string CreateXml(XmlDocument doc, string cookie, int page, int count)
        {
            XmlAttribute pagingAttr = null;
            XmlAttribute pageAttr = null;
            XmlAttribute countAttr = null;
            StringBuilder builder = null;
            StringWriter sw = null;
            XmlTextWriter tw = null;
            string strTrace = "CreateXml ";
            try
            {
                // Create "fetch" node and set its attributes.
                XmlAttributeCollection attrs = doc.DocumentElement.Attributes;

                // Appending replaces any attribute of the same name already on the element. This
                // matters because GetTerritory and GetTerritoryList feed each page's output back
                // into this method.
                if (cookie != null)
                {
                    pagingAttr = doc.CreateAttribute("paging-cookie");
                    pagingAttr.Value = cookie;
                    attrs.Append(pagingAttr);
                }


                pageAttr = doc.CreateAttribute("page");
                pageAttr.Value = System.Convert.ToString(page);
                attrs.Append(pageAttr);


                countAttr = doc.CreateAttribute("count");
                countAttr.Value = System.Convert.ToString(count);
                attrs.Append(countAttr);

                builder = new System.Text.StringBuilder(1024);
                sw = new System.IO.StringWriter(builder);

                tw = new XmlTextWriter(sw);
                doc.WriteTo(tw);
                tw.Close();
            }
            catch (Exception ex)
            {
                throw new Exception(strTrace + " " + ex.Message);
            }
            // builder can be unset only when an exception was thrown, and that path rethrows, so
            // here it always holds the serialized document.
            string results = builder.ToString();
            return results;
        }

        /// <summary>
        /// Reads notes attached to a geography and returns the first one's document body, decoded
        /// from Base64 as UTF-8 text. The fetch sets no order, so with several notes the server
        /// decides which one comes first. Any failure, such as a note without a document body or
        /// invalid Base64, is swallowed and yields an empty string.
        /// </summary>
        private string RetrieveGeographyNotes(Guid geographyId, IOrganizationService service)
        {
            string result = "";
            FetchExpression fetch = null;
            EntityCollection collection = null;
            string notes = string.Empty;
            try
            {
                result = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>";
                result += "<entity name='annotation'>";
                result += "<attribute name='subject'/>";
                result += "<attribute name='annotationid'/>";
                result += "<attribute name='documentbody'/>";
                result += "<link-entity name='lorleza_geography' from='lorleza_geographyid' to='objectid' alias='ad'>";
                result += "<filter type='and'>";
                // The geography Guid is placed straight into the condition value; its standard
                // string form contains no characters that need XML escaping.
                result += @"<condition attribute='lorleza_geographyid' operator='eq' value='" + geographyId + @"' />";
                result += "</filter></link-entity>";
                result += "</entity>";
                result += "</fetch>";

                fetch = new FetchExpression(result);
                collection = service.RetrieveMultiple(fetch);

                if (collection.Entities.Count > 0)
                {
                    byte[] bytes = Convert.FromBase64String(collection.Entities[0].Attributes["documentbody"].ToString());
                    notes = Encoding.UTF8.GetString(bytes);
                }
            }
            catch (Exception)
            {

            }
            return notes;
        }

        /// <summary>
        /// Parses one shape and reports whether the point lies inside it. The shape is split on
        /// double pipes. If the first piece has no single pipe, every piece is a latitude,longitude
        /// point of one polygon. Otherwise each piece is its own polygon of pipe-separated points,
        /// and the first polygon that contains the point returns true. Points with a blank
        /// latitude, an undefined part or a zero coordinate are dropped, and empty polygons are not
        /// tested.
        /// </summary>
        private bool ProcessGeographies(string coordinates, double latitude, double longitude, ref ITracingService tracingService)
        {
            string[] strarr = null;
            List<Location> locations = new List<Location>();
            bool isExists = false;
            System.Globalization.CultureInfo culture = null;
            try
            {
                strarr = coordinates.Split(new string[] { "||" }, StringSplitOptions.None);

                if (strarr.Length > 0)
                {
                    culture = System.Threading.Thread.CurrentThread.CurrentCulture;

                    // A single pipe anywhere in the first piece selects the multi-polygon format
                    // for the whole shape.
                    if (strarr[0].IndexOf('|') == -1)
                    {
                        for (int i = 0; i < strarr.Length; i++)
                        {
                            string[] splitArry = strarr[i].Split(',');

                            if (splitArry.Length > 0 && splitArry[0] != "" && splitArry[0] != "undefined" && splitArry[1] != "undefined")
                            {
                                Location location = new Location();
                                splitArry[0] = splitArry[0].Replace(".", culture.NumberFormat.NumberDecimalSeparator);
                                splitArry[1] = splitArry[1].Replace(".", culture.NumberFormat.NumberDecimalSeparator);
                                location.Latitude = Convert.ToDouble(splitArry[0]);
                                location.Longitude = Convert.ToDouble(splitArry[1]);
                                if (location.Latitude != 0 && location.Longitude != 0)
                                {
                                    locations.Add(location);
                                }
                            }
                        }

                        // In the single-polygon format, all points collected above form one
                        // polygon, tested once.
                        if (locations.Count > 0)
                        {
                            isExists = polygonSearch(locations, latitude, longitude, ref tracingService);

                        }
                    }
                    else
                    {
                        for (int i = 0; i < strarr.Length; i++)
                        {
                            // locations is reset for each piece, so each polygon is tested on its
                            // own points only. isExists stays false after the loop when no polygon
                            // matched.
                            locations = new List<Location>();
                            string[] arr = strarr[i].Split('|');
                            for (int j = 0; j < arr.Length; j++)
                            {
                                string[] splitArry = arr[j].Split(',');
                                if (splitArry.Length > 0 && splitArry[0] != "" && splitArry[0] != "undefined" && splitArry[1] != "undefined")
                                {
                                    Location location = new Location();
                                    splitArry[0] = splitArry[0].Replace(".", culture.NumberFormat.NumberDecimalSeparator);
                                    splitArry[1] = splitArry[1].Replace(".", culture.NumberFormat.NumberDecimalSeparator);
                                    location.Latitude = Convert.ToDouble(splitArry[0]);
                                    location.Longitude = Convert.ToDouble(splitArry[1]);
                                    if (location.Latitude != 0 && location.Longitude != 0)
                                    {
                                        locations.Add(location);
                                    }
                                }
                            }

                            if (locations.Count > 0)
                            {
                                isExists = polygonSearch(locations, latitude, longitude, ref tracingService);
                                if (isExists)
                                    return isExists;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Parsing failures such as a non-numeric coordinate are rethrown with only the
                // message, and the caller then adds the geography name.
                throw new Exception(ex.Message);
            }
            return isExists;
        }

        /// <summary>
        /// Ray-casting test that treats latitude and longitude as flat plane coordinates. For each
        /// edge whose longitude span straddles lon, it interpolates the edge's latitude at lon and
        /// flips the flag when that latitude is below lat. An odd number of flips means the point
        /// is inside, and the method then returns true despite the flag's name. The polygon is
        /// closed implicitly because j starts at the last point.
        /// </summary>
        public bool polygonSearch(List<Location> points, double lat, double lon, ref ITracingService tracingService)
        {
            try
            {
                int i = 0;
                int j = points.Count - 1;
                bool outsideFlag = false;

                for (i = 0; i < points.Count; i++)
                {

                    // An edge whose two ends share the same longitude can never satisfy either
                    // comparison, so the division below never has a zero denominator.
                    if ((points[i].Longitude < lon && points[j].Longitude >= lon
                       ) || (points[j].Longitude < lon && points[i].Longitude >= lon
                       ))
                    {
                        // Example: the square with corners (1,1), (1,5), (5,5), (5,1) as
                        // latitude,longitude, and the point (3,3). Edge (1,1)-(1,5) straddles
                        // longitude 3 and gives latitude 1, below 3, so the flag flips. Edge
                        // (5,5)-(5,1) gives latitude 5, not below 3. The two constant-longitude
                        // edges are skipped, leaving one flip, so the result is true.
                        if (points[i].Latitude + ((lon - points[i].Longitude) /
                           (points[j].Longitude - points[i].Longitude)) * (points[j].Latitude - points[i].Latitude
                           ) < lat)
                        {
                            outsideFlag = !outsideFlag;
                        }
                    }
                    // j trails i, so each iteration examines the edge that ends at the current
                    // point.
                    j = i;
                }

                return outsideFlag;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Counts territories linked to the record through the configured many-to-many
        /// relationship. Relationship metadata identifies the intersect attribute for the
        /// non-territory side. The fetch then walks from territory through the intersect table to
        /// the record. Returns 0 for a blank relationship name or when nothing is linked. A
        /// relationship that is not many-to-many fails the cast, and the exception propagates.
        /// </summary>
        public int readMultipleTerritoryForCurrentReccord(string parententitylogicalname, Guid parententityid, string relationshipname, IOrganizationService service)
        {
            int count = 0;

            try
            {
                if (!string.IsNullOrEmpty(relationshipname))
                {
                    string[] relArray = relationshipname.Split('|');
                    string relationshipName1 = relArray[0];
                    string relationshipName = (relArray.Length == 2 ? relArray[1] : relArray[0]);

                    RetrieveRelationshipRequest retrieveRelationshipRequest = new RetrieveRelationshipRequest
                    {
                        Name = relationshipName1
                    };
                    RetrieveRelationshipResponse retrieveRelationshipResponse = (RetrieveRelationshipResponse)service.Execute(retrieveRelationshipRequest);
                    if (retrieveRelationshipResponse != null && retrieveRelationshipResponse.RelationshipMetadata != null)
                    {
                        ManyToManyRelationshipMetadata relMetadata = (ManyToManyRelationshipMetadata)
                       retrieveRelationshipResponse.RelationshipMetadata;

                        if (relMetadata != null)
                        {
                            // Picks the intersect attribute of whichever side is not territory.
                            // Example: when Entity1LogicalName is account,
                            // Entity1IntersectAttribute is used. The fetch joins the record on a
                            // column of that same name and filters it to the record's Id.
                            string relationEntity = relMetadata.Entity1LogicalName != "territory" ? relMetadata.Entity1IntersectAttribute : relMetadata.Entity2IntersectAttribute;

                            var fetchTer = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'><entity name='territory'><attribute name='name' /><attribute name='territoryid' /><order attribute='name' descending='false' /><link-entity name='" + relationshipName + "' from='territoryid' to='territoryid' visible='false' intersect='true'><link-entity name='" + parententitylogicalname + "' from='" + relationEntity + "' to='" + relationEntity + "' alias='ag'><filter type='and'><condition attribute='" + relationEntity + "' operator='eq' value='" + parententityid + "' /></filter></link-entity></link-entity></entity></fetch>";

                            var fetchterritory = new FetchExpression(fetchTer);
                            var terrColl = service.RetrieveMultiple(fetchterritory);

                            if (terrColl.Entities.Count > 0)
                            {
                                count = terrColl.Entities.Count;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return count;
        }

        /// <summary>
        /// Runs the same paged geography scan as GetTerritory, but collects every containing
        /// geography instead of returning on the first. Within one geography the shape loop stops
        /// at the first hit, so each geography adds at most one entry. Two geographies of the same
        /// territory add that territory twice. Returns an empty list when nothing contains the
        /// point.
        /// </summary>
        public List<Territory> GetTerritoryList(IOrganizationService service, double latitude, double longitude, ref ITracingService tracingService)
        {
            string fetchxml = string.Empty;
            string geogName = "";
            int page = 250;
            int page_index = 1;
            string cookie = null;
            Territory territory = null;
            bool exists = false;
            string strTrace = "GetTerritoryList";
            List<Territory> territorylist = new List<Territory>();
            try
            {
                fetchxml = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                    <entity name='lorleza_geography'>
                    <attribute name='lorleza_geographyid' />
                    <attribute name='lorleza_coordinates' /> 
                    <attribute name='lorleza_name' />
                    <attribute name='lorleza_territoryid' /> 
                    <order attribute='lorleza_name' descending='false' />
                    <filter type='and'>
                    <condition attribute='lorleza_territoryid' operator='not-null' />                            
                    </filter>     
                    <link-entity name='territory' from='territoryid' to='lorleza_territoryid' alias='ab'>
                    <filter type='and'>                    
                    <condition attribute='lorleza_status' operator='not-in'>
                    <value>2</value>
                    <value>3</value>
                    </condition>
                    <filter type='or'>
                    <condition attribute='lorleza_isshapefileterritory' operator='eq' value='0' />
                    <condition attribute='lorleza_isshapefileterritory' operator='null' />
                    </filter>
                    </filter>
                    </link-entity>          
                    </entity>
                    </fetch>";

                while (true)
                {
                    // Build fetchXml string with the placeholders.
                    fetchxml = CreateXml(fetchxml, cookie, page_index, page);

                    //Execute fetch
                    FetchExpression fetch = new FetchExpression(fetchxml);
                    EntityCollection geogcollection = service.RetrieveMultiple(fetch);

                    tracingService.Trace("Geographies count : " + geogcollection.Entities.Count);
                    foreach (Entity geog in geogcollection.Entities)
                    {
                        string[] coordinatearray = null;
                        string[] notearray = new string[] { "|||" };
                        if (geog.Attributes.Contains("lorleza_name"))
                        {
                            geogName = ((string)geog["lorleza_name"]).ToString();
                        }

                        if (geog.Attributes.Contains("lorleza_coordinates"))
                        {
                            coordinatearray = Convert.ToString(geog["lorleza_coordinates"]).Split(notearray, StringSplitOptions.None);
                        }
                        else
                        {
                            tracingService.Trace("coordinates from notes: ");
                            string notes = string.Empty;
                            notes = RetrieveGeographyNotes(geog.Id, service);
                            coordinatearray = Convert.ToString(notes).Split(notearray, StringSplitOptions.None);
                        }

                        for (int i = 0; i < coordinatearray.Length; i++)
                        {
                            exists = ProcessGeographies(Convert.ToString(coordinatearray[i]), latitude, longitude, ref tracingService);
                            if (exists && geog.Attributes.Contains("lorleza_territoryid"))
                            {
                                tracingService.Trace(" Within Territory : " + ((EntityReference)geog["lorleza_territoryid"]).Name.ToString());
                                territory = new Territory();
                                territory.Id = ((EntityReference)geog["lorleza_territoryid"]).Id.ToString();
                                territory.Name = ((EntityReference)geog["lorleza_territoryid"]).Name.ToString();
                                territorylist.Add(territory);
                                break;
                            }
                        }
                    }


                    if (geogcollection.MoreRecords)
                    {
                        // Increment the page number to retrieve the next page.
                        page_index++;

                        // Set the paging cookie to the paging cookie returned from current results.
                        cookie = geogcollection.PagingCookie;
                        tracingService.Trace(cookie.ToString());
                    }
                    else
                    {
                        // If no more records in the result nodes, exit the loop.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(strTrace + " " + geogName + " Error " + ex.Message);
            }
            return territorylist;
        }

        /// <summary>
        /// Takes the first configuration row with no user set, sorted by product name, or returns
        /// null when none exists. Execute treats a null configuration as both the allow-multiple
        /// and assignment-rule flags being off.
        /// </summary>
        public Entity RetrieveDefaultConfigurationRecord(IOrganizationService service)
        {
            FetchExpression fetch = null;
            Entity entity = null;
            EntityCollection entitycoll = null;
            string strTrace = "RetrieveDefaultConfigurationRecord: ";
            try
            {
                string fetchxml = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                  <entity name='lorleza_mapconfigurationdetails'>
                                    <attribute name='lorleza_productname' />
                                    <attribute name='createdon' />
                                    <attribute name='lorleza_user' />
                                    <attribute name='lorleza_mapconfigurationdetailsid' />
                                    <attribute name='lorleza_allowmultipleterritory' />                                    
                                    <attribute name='lorleza_enableterritoryassignmentrule'/>
                                    <order attribute='lorleza_productname' descending='false' />
                                    <filter type='and'>
                                      <condition attribute='lorleza_user' operator='null' />
                                    </filter>
                                  </entity>
                                </fetch>";
                fetch = new FetchExpression(fetchxml);
                entitycoll = service.RetrieveMultiple(fetch);
                if (entitycoll.Entities.Count > 0)
                {
                    entity = entitycoll[0];
                }
            }
            catch (Exception ex)
            {
                throw new Exception(strTrace + " " + ex.Message);
            }
            return entity;
        }

        /// <summary>
        /// Removes every territory link of the record when isOverrideTerritory is true and leaves
        /// the links in place when it is false. When the record has no linked territory at all, the
        /// ref flag is set to true so the caller treats the record as open for assignment. This
        /// method never sets the flag to false.
        /// </summary>
        public void DisAssociateEntityRecords(string parententitylogicalname, Guid parententityid, string relationshipname, IOrganizationService service, ref bool isOverrideTerritory)
        {
            try
            {
                if (!string.IsNullOrEmpty(relationshipname))
                {
                    string[] relArray = relationshipname.Split('|');
                    string relationshipName1 = relArray[0];
                    string relationshipName = (relArray.Length == 2 ? relArray[1] : relArray[0]);

                    RetrieveRelationshipRequest retrieveRelationshipRequest = new RetrieveRelationshipRequest
                    {
                        Name = relationshipName1
                    };
                    RetrieveRelationshipResponse retrieveRelationshipResponse = (RetrieveRelationshipResponse)service.Execute(retrieveRelationshipRequest);
                    if (retrieveRelationshipResponse != null && retrieveRelationshipResponse.RelationshipMetadata != null)
                    {
                        ManyToManyRelationshipMetadata relMetadata = (ManyToManyRelationshipMetadata)
                       retrieveRelationshipResponse.RelationshipMetadata;

                        if (relMetadata != null)
                        {
                            string relationEntity;
                            if (relMetadata.Entity1LogicalName == "territory")
                            {
                                relationEntity = relMetadata.Entity2IntersectAttribute;
                            }
                            else
                            {
                                relationEntity = relMetadata.Entity1IntersectAttribute;
                            }
                            var fetchTerEnt = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'><entity name='territory'><attribute name='name' /><attribute name='territoryid' /><order attribute='name' descending='false' /><link-entity name='" + relationshipName + "' from='territoryid' to='territoryid' visible='false' intersect='true'><link-entity name='" + parententitylogicalname + "' from='" + relationEntity + "' to='" + relationEntity + "' alias='ag'><filter type='and'><condition attribute='" + relationEntity + "' operator='eq' value='" + parententityid + "' /></filter></link-entity></link-entity></entity></fetch>";

                            var fetchterritoryEnt = new FetchExpression(fetchTerEnt);
                            var terrCollEnt = service.RetrieveMultiple(fetchterritoryEnt);


                            if (terrCollEnt.Entities.Count > 0)
                            {
                                if (isOverrideTerritory)
                                {
                                    EntityReferenceCollection entRefColl = new EntityReferenceCollection();
                                    // All linked territories are removed in a single Disassociate
                                    // call, using the first pipe part as the relationship name.
                                    foreach (Entity entity in (DataCollection<Entity>)terrCollEnt.Entities)
                                    {
                                        entRefColl.Add(new EntityReference(entity.LogicalName, entity.Id));
                                    }
                                    Relationship rel = new Relationship(relationshipName1);
                                    service.Disassociate(parententitylogicalname, parententityid, rel, entRefColl);
                                }
                            }
                            else
                            {
                                isOverrideTerritory = true;
                            }
                        }
                    }

                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Links the record to every territory in the list through the relationship named by the
        /// first pipe part. Entries without a name or Id are skipped, and repeated Ids are added
        /// once, so duplicates from GetTerritoryList collapse. Only organization service faults are
        /// rewrapped with a prefix; other exceptions pass through unchanged.
        /// </summary>
        public void AssociateEntityWithTerritory(string entitylogicalname, string entityid, string relationshipname, List<Territory> territorylist, IOrganizationService service, ITracingService tracingService)
        {
            string strTrace = "AssociateEntityWithTerritory: ";
            try
            {
                if (!string.IsNullOrEmpty(relationshipname))
                {
                    string[] relArray = relationshipname.Split('|');
                    string relationshipName = relArray[0];

                    EntityReferenceCollection relatedEntities1 = new EntityReferenceCollection();
                    foreach (Territory territoryTemp in territorylist)
                    {
                        if (!string.IsNullOrEmpty(territoryTemp.Name) && !string.IsNullOrEmpty(territoryTemp.Id))
                        {
                            var territoryid = new Guid(territoryTemp.Id);
                            if (!relatedEntities1.Any(a => a.Id == territoryid))
                            {
                                relatedEntities1.Add(new EntityReference("territory", territoryid));
                            }

                        }
                    }
                    Relationship relationship = new Relationship(relationshipName);
                    if (!string.IsNullOrEmpty(entitylogicalname) && !string.IsNullOrEmpty(entityid))
                    {
                        Guid enGuid = new Guid(entityid);
                        service.Associate(entitylogicalname, enGuid, relationship, relatedEntities1);
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                throw new Exception(strTrace + " " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the entity map rows for the given entity that have no lorleza_linkto value. It
        /// copies the first row's fields into a dictionary under fixed keys. Absent string
        /// attributes become empty strings, and EntityMapId keeps the raw attribute value. With no
        /// matching row, the dictionary is empty.
        /// </summary>
        public Dictionary<string, object> RetrieveEntityMap(string entityName, IOrganizationService service)
        {
            Dictionary<string, object> dataDictionary = new Dictionary<string, object>();
            try
            {
                // The entity name is XML-escaped before it is placed in the query, so quotes or
                // ampersands keep the FetchXML well formed.
                var fetchxml = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                    <entity name='lorleza_entitymap'>
                    <attribute name='lorleza_entitymapid' />
                    <attribute name='lorleza_entityname' />
                    <attribute name='lorleza_zipcode' />
                    <attribute name='lorleza_title' />
                    <attribute name='lorleza_longitude' />
                    <attribute name='lorleza_latitude' />
                    <attribute name='lorleza_county' />
                    <attribute name='lorleza_country' />
                    <attribute name='lorleza_city' />
                    <attribute name='lorleza_address_line3' />
                    <attribute name='lorleza_address_line2' />
                    <attribute name='lorleza_address_line1' />
                    <attribute name='lorleza_state' />
                     <attribute name='lorleza_query' />
                    <attribute name='lorleza_territory' />
                    <attribute name='lorleza_multipleterritory' />
                    <attribute name='lorleza_overrideterritory' />
                    <order attribute='lorleza_entityname' descending='false' />
                    <filter type='and'>
                    <condition attribute='lorleza_entityname' operator='eq' value='" + System.Security.SecurityElement.Escape(entityName) + @"' />
                     <condition attribute='lorleza_linkto' operator='null' />
                    </filter>
                    </entity>
                    </fetch>";
                var fetch = new FetchExpression(fetchxml);
                var userMapColl = service.RetrieveMultiple(fetch);

                foreach (Entity userMapRecord in userMapColl.Entities)
                {
                    // Once the first row has been copied, the Name key exists and every later row
                    // is skipped, so only the first row in entity-name order counts.
                    if (!dataDictionary.ContainsKey("Name"))
                    {
                        dataDictionary.Add("Name", userMapRecord.Attributes.Contains("lorleza_title") ? ((string)(userMapRecord.Attributes["lorleza_title"])) : "");
                        dataDictionary.Add("EntityName", userMapRecord.Attributes.Contains("lorleza_entityname") ? ((string)(userMapRecord.Attributes["lorleza_entityname"])) : "");

                        dataDictionary.Add("Address1_line1", userMapRecord.Attributes.Contains("lorleza_address_line1") ? ((string)(userMapRecord.Attributes["lorleza_address_line1"])) : "");
                        dataDictionary.Add("Address1_line2", userMapRecord.Attributes.Contains("lorleza_address_line2") ? ((string)(userMapRecord.Attributes["lorleza_address_line2"])) : "");
                        dataDictionary.Add("Address1_line3", userMapRecord.Attributes.Contains("lorleza_address_line3") ? ((string)(userMapRecord.Attributes["lorleza_address_line3"])) : "");
                        dataDictionary.Add("City", userMapRecord.Attributes.Contains("lorleza_city") ? ((string)(userMapRecord.Attributes["lorleza_city"])) : "");
                        dataDictionary.Add("State", userMapRecord.Attributes.Contains("lorleza_state") ? ((string)(userMapRecord.Attributes["lorleza_state"])) : "");
                        dataDictionary.Add("County", userMapRecord.Attributes.Contains("lorleza_county") ? ((string)(userMapRecord.Attributes["lorleza_county"])) : "");
                        dataDictionary.Add("Country", userMapRecord.Attributes.Contains("lorleza_country") ? ((string)(userMapRecord.Attributes["lorleza_country"])) : "");
                        dataDictionary.Add("Postalcode", userMapRecord.Attributes.Contains("lorleza_zipcode") ? ((string)(userMapRecord.Attributes["lorleza_zipcode"])) : "");
                        dataDictionary.Add("Latitude", userMapRecord.Attributes.Contains("lorleza_latitude") ? ((string)(userMapRecord.Attributes["lorleza_latitude"])) : "");
                        dataDictionary.Add("Longitude", userMapRecord.Attributes.Contains("lorleza_longitude") ? ((string)(userMapRecord.Attributes["lorleza_longitude"])) : "");
                        // TerritoryId, MultipleTerritoryId and OverrideTerritory hold attribute or
                        // relationship names of the mapped entity, not values. Execute uses them
                        // as column names in reads and updates and as relationship names.
                        dataDictionary.Add("TerritoryId", userMapRecord.Attributes.Contains("lorleza_territory") ? ((string)(userMapRecord.Attributes["lorleza_territory"])) : "");
                        dataDictionary.Add("MultipleTerritoryId", userMapRecord.Attributes.Contains("lorleza_multipleterritory") ? ((string)(userMapRecord.Attributes["lorleza_multipleterritory"])) : "");
                        dataDictionary.Add("Fetchxml", userMapRecord.Attributes.Contains("lorleza_query") ? ((string)(userMapRecord.Attributes["lorleza_query"])) : "");
                        dataDictionary.Add("OverrideTerritory", userMapRecord.Attributes.Contains("lorleza_overrideterritory") ? ((string)(userMapRecord.Attributes["lorleza_overrideterritory"])) : "");

                        dataDictionary.Add("EntityMapId", userMapRecord.Attributes.Contains("lorleza_entitymapid") ? (userMapRecord.Attributes["lorleza_entitymapid"]) : "");
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return dataDictionary;
        }

        /// <summary>
        /// Deserializes the licence data as JSON only to confirm that it parses, then searches the
        /// raw text for Territory Management. It can set the instance flag to true but never back
        /// to false, so when the text is absent it returns the flag's prior value. A null or empty
        /// argument skips parsing, and a JSON error is rethrown with the method name prefixed.
        /// </summary>
        public bool ReadDrasavanPackDetails(string drasavanApps, ITracingService tracingService)
        {
            string strTrace = "ReadDrasavanPackDetails";
            try
            {
                if (drasavanApps != null && !string.IsNullOrEmpty(drasavanApps))
                {
                    DrasavanApps deserialized = JsonConvert.DeserializeObject<DrasavanApps>(drasavanApps);
                    if (deserialized != null)
                    {
                        if (drasavanApps.IndexOf("Territory Management") >= 0)
                        {
                            isTerrMgmAppActive = true;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                throw new Exception(strTrace + ex.Message);
            }
            return isTerrMgmAppActive;
        }
        #endregion
    }
}
