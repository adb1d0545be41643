/*
 * Builds the list of BCC activity parties for the exported email from a JSON array stored in the
 * template's lorleza_bcc field. Each JSON entry names a party type. Fixed users and queues are
 * added directly. Teams are expanded through RetrieveTeamData into individual system users.
 * Dynamic entries are resolved against the current record, whose already-fetched attributes arrive
 * in allAttributesColl, so that collection and the template collection must each hold at least one
 * entity before the call. Every resolved party becomes an activityparty entity whose partyid is an
 * EntityReference, and the method returns them all in one collection.
 */
using System;
using System.Activities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using System.Linq;


namespace Solralia.Click2Export.ExportWord
{
    public partial class ExportWord2PDF : CodeActivity
    {
        /// <summary>
        /// This method used for set BCC party
        /// </summary>
        /// <param name="tracing"></param>
        /// <param name="service"></param>
        /// <param name="recordId"></param>
        /// <param name="context"></param>
        /// <param name="click2ExportTemplateColl"></param>
        /// <param name="allAttributesColl"></param>
        /// <param name="entityName"></param>
        /// <returns></returns>
        private EntityCollection BccActivityParty(
            ITracingService tracing, IOrganizationService service,
            Guid recordId, IWorkflowContext context, EntityCollection click2ExportTemplateColl, EntityCollection allAttributesColl,
            string entityName)
        {
            // Returned to the caller, even when empty. If the template has no BCC value, no
            // parties are added.
            EntityCollection FromactivityPartyColl = new EntityCollection();
            // Reused across loop iterations. Each branch assigns this before reading it, so a
            // value left over from an earlier entry never reaches a new party.
            Guid systemUser = Guid.Empty;
            string methodName = "BccActivityParty";
            string EntityLogicalName = string.Empty;
            try
            {
                //Get BCC party data from template
                string xml = click2ExportTemplateColl.Entities[0].Contains("lorleza_bcc") && click2ExportTemplateColl.Entities[0]["lorleza_bcc"] != null ? Convert.ToString(click2ExportTemplateColl.Entities[0]["lorleza_bcc"]) : string.Empty;

                // Because Convert.ToString never yields null here, this only checks for an empty
                // string. With no BCC configuration, the JSON step is skipped entirely.
                if (xml != string.Empty || xml != "")
                {
                    //Deserialize BCC party data
                    dynamic result = Newtonsoft.Json.JsonConvert.DeserializeObject(xml);

                    // Walks the deserialized JSON array. Each element is read through its
                    // entitytype, value, key and entityname properties.
                    int index = 0;
                    while (index < result.Count)
                    {
                        EntityLogicalName = result[index]["entitytype"].Value;

                        // This comparison is case-sensitive, while the dynamic check further down
                        // lowercases its value first.
                        if (EntityLogicalName == "systemuser" || EntityLogicalName == "queue")
                        {
                            string CommaSeparatedInstanceId = result[index]["value"].Value;
                            // The literal "me" in any casing means the user who started the
                            // workflow. Otherwise the key must be a GUID string, or the Guid
                            // constructor throws a FormatException, which the general catch wraps.
                            if (CommaSeparatedInstanceId.ToLower() == "me")
                            {
                                systemUser = context.InitiatingUserId;
                            }
                            else
                            {
                                systemUser = new Guid(result[index]["key"].Value);
                            }

                            Entity partyRef = new Entity("activityparty");
                            partyRef["partyid"] = new EntityReference(EntityLogicalName, systemUser);
                            FromactivityPartyColl.Entities.Add(partyRef);
                        }


                        // For Team
                        if (EntityLogicalName == "team")
                        {
                            string Id = result[index]["key"].Value;
                            // A team is not added as a party itself. Each entity returned for the
                            // team key is added as a systemuser reference, and an empty result
                            // adds nothing.
                            EntityCollection retrieveTeamColl = RetrieveTeamData(tracing, service, Id);
                            if (retrieveTeamColl.Entities.Count > 0)
                            {
                                for (int j = 0; j < retrieveTeamColl.Entities.Count; j++)
                                {
                                    systemUser = retrieveTeamColl.Entities[j].Id;


                                    Entity partyRef = new Entity("activityparty");
                                    partyRef["partyid"] = new EntityReference("systemuser", systemUser);
                                    FromactivityPartyColl.Entities.Add(partyRef);
                                }
                            }

                        }

                        // For Dynamic Value
                        string keyName1 = result[index]["entitytype"].Value;
                        // Dynamic entries name a field on the current record rather than a fixed
                        // party. This branch resolves that field at run time.
                        if (keyName1.ToLower() == "dynamic")
                        {
                            string dynamicValueField = result[index]["value"].Value;
                            string entityIdField = result[index]["entityname"].Value + "id";

                            // Only the field value is lowercased, not entityname. For example,
                            // entityname "account" with value "AccountId" gives "accountid" on
                            // both sides and matches, but entityname "Account" gives "Accountid"
                            // and does not.
                            if (entityIdField == dynamicValueField.ToLower())
                            {
                                systemUser = recordId;
                                EntityLogicalName = entityName;
                                // The record itself becomes a BCC party only when entityName is
                                // account, contact or lead, compared case-insensitively. For any
                                // other type, nothing is added.
                                if (entityName.ToLower() == "account" || entityName.ToLower() == "contact" || entityName.ToLower() == "lead")
                                {
                                    Entity partyRef = new Entity("activityparty");
                                    partyRef["partyid"] = new EntityReference(EntityLogicalName, systemUser);
                                    FromactivityPartyColl.Entities.Add(partyRef);
                                }
                            }

                            else if (dynamicValueField.ToLower() == "customerid")
                            {
                                // The customer lookup supplies both the id and the logical name,
                                // so the party keeps whatever type the lookup points at. A missing
                                // or null lookup yields Guid.Empty and is skipped.
                                systemUser = allAttributesColl.Entities[0].Contains(dynamicValueField.ToLower()) && allAttributesColl.Entities[0][dynamicValueField.ToLower()] != null ? ((EntityReference)allAttributesColl.Entities[0][dynamicValueField.ToLower()]).Id : Guid.Empty;
                                EntityLogicalName = allAttributesColl.Entities[0].Contains(dynamicValueField.ToLower()) && allAttributesColl.Entities[0][dynamicValueField.ToLower()] != null ? ((EntityReference)allAttributesColl.Entities[0][dynamicValueField.ToLower()]).LogicalName : string.Empty;
                                if (systemUser != Guid.Empty)
                                {
                                    Entity partyRef = new Entity("activityparty");
                                    partyRef["partyid"] = new EntityReference(EntityLogicalName, systemUser);
                                    FromactivityPartyColl.Entities.Add(partyRef);
                                }
                            }
                            else
                            {
                                // An ownerid entry on a record that has an owningteam is expanded
                                // to the team's members instead of adding the owner reference.
                                if (dynamicValueField.ToLower() == "ownerid" && allAttributesColl.Entities[0].Contains("owningteam") && allAttributesColl.Entities[0]["owningteam"] != null)
                                {
                                    Guid ownerTeamId = allAttributesColl.Entities[0].Contains("owningteam") && allAttributesColl.Entities[0]["owningteam"] != null ? ((EntityReference)allAttributesColl.Entities[0]["owningteam"]).Id : Guid.Empty;
                                    EntityCollection retrieveTeamColl = RetrieveTeamData(tracing, service, ownerTeamId.ToString());

                                    tracing.Trace("Inside team own: " + ownerTeamId + retrieveTeamColl.Entities.Count);
                                    if (retrieveTeamColl.Entities.Count > 0)
                                    {
                                        for (int j = 0; j < retrieveTeamColl.Entities.Count; j++)
                                        {
                                            // Every member is forced to the systemuser logical
                                            // name, matching the fixed-team branch above.
                                            systemUser = retrieveTeamColl.Entities[j].Id;
                                            EntityLogicalName = "systemuser";


                                            Entity partyRef = new Entity("activityparty");
                                            partyRef["partyid"] = new EntityReference(EntityLogicalName, systemUser);
                                            FromactivityPartyColl.Entities.Add(partyRef);
                                        }
                                    }
                                }
                                else
                                {
                                    // This handles any other lookup field named in the entry. A
                                    // value that is not an EntityReference throws an
                                    // InvalidCastException here, which the general catch wraps.
                                    systemUser = allAttributesColl.Entities[0].Contains(dynamicValueField.ToLower()) && allAttributesColl.Entities[0][dynamicValueField.ToLower()] != null ? ((EntityReference)allAttributesColl.Entities[0][dynamicValueField.ToLower()]).Id : Guid.Empty;
                                    EntityLogicalName = allAttributesColl.Entities[0].Contains(dynamicValueField.ToLower()) && allAttributesColl.Entities[0][dynamicValueField.ToLower()] != null ? ((EntityReference)allAttributesColl.Entities[0][dynamicValueField.ToLower()]).LogicalName : string.Empty;
                                    if (systemUser != Guid.Empty)
                                    {
                                        Entity partyRef = new Entity("activityparty");
                                        partyRef["partyid"] = new EntityReference(EntityLogicalName, systemUser);
                                        FromactivityPartyColl.Entities.Add(partyRef);
                                    }
                                }
                            }
                        }

                        index++;
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Organization service faults are traced and rethrown unchanged, so the platform
                // still sees the original fault.
                tracing.Trace(methodName + ": " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                tracing.Trace(methodName + ": " + ex.Message);
                // All other failures are wrapped with the method name as a prefix. These include a
                // bad GUID, a failed cast, JSON that will not parse, or an empty template or
                // attribute collection hit at index 0.
                throw new InvalidPluginExecutionException(methodName + ": " + ex.Message, ex);
            }

            // Parties are returned in JSON entry order. Duplicates are not removed, for example
            // when a user appears both directly and through a team.
            return FromactivityPartyColl;
        }
    }
}
