/*
 * Builds the "to" recipients of an activity as a collection of activityparty entities, read from a
 * JSON array in the lorleza_to field of the first template record. Each JSON entry is handled by
 * its entitytype. A systemuser or queue entry names one record or the initiating user. A team
 * entry expands to the ids returned by RetrieveTeamData. A dynamic entry uses the current record
 * or a lookup read from the first record of allAttributesColl. Parties are appended in JSON order,
 * and any exception is rethrown unchanged.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using System;
using System.Activities;
using System.Linq;
using System.ServiceModel;
using Newtonsoft.Json;

namespace Solralia.Click2Export.ExportWord
{
    public partial class ExportWord2PDF : CodeActivity
    {
        /// <summary>
        /// Needs at least one entity in click2ExportTemplateColl, or the indexer throws.
        /// allAttributesColl is indexed only for dynamic entries that don't match the current
        /// record's id attribute. The result may be empty but is never null.
        /// </summary>
        private EntityCollection ToActivityParty(ITracingService tracing, IOrganizationService service, Guid recordId, IWorkflowContext context, EntityCollection click2ExportTemplateColl, EntityCollection allAttributesColl, string entityName)
        {
            EntityCollection partyColl = new EntityCollection();
            // One variable is shared by every entry and branch. Each branch assigns it before
            // building a party, so a value left from an earlier entry is never added again.
            Guid toRecId = Guid.Empty;
            string logicalName = "ToActivityParty";
            string targetEntityName = string.Empty;
            try
            {
                tracing.Trace("Inside ToAcvtivityParty");
                // A missing or null lorleza_to gives an empty string, which skips parsing and
                // returns an empty collection.
                string toValue = click2ExportTemplateColl.Entities[0].Contains("lorleza_to") && click2ExportTemplateColl.Entities[0]["lorleza_to"] != null ? Convert.ToString(click2ExportTemplateColl.Entities[0]["lorleza_to"]) : string.Empty;
                // Only non-empty text is parsed. Text that is not valid JSON makes JsonConvert
                // throw, and the catch blocks rethrow it.
                if (toValue != string.Empty || toValue != "")
                {
                    // The array's objects are read dynamically through entitytype, value, key and
                    // entityname. A member that a branch needs but the object lacks fails at run
                    // time.
                    var toJson = JsonConvert.DeserializeObject<dynamic>(toValue);
                    for (int ilk = 0; ilk < toJson.Count; ilk++)
                    {
                        targetEntityName = toJson[ilk]["entitytype"].Value;   // Entity Name

                        // This comparison is case-sensitive. For "me" in any case the initiating
                        // user is used. Otherwise key must parse as a Guid, or the constructor
                        // throws a FormatException.
                        if (targetEntityName == "systemuser" || targetEntityName == "queue")
                        {
                            String type = toJson[ilk]["value"].Value;
                            tracing.Trace("Inside if me:  " + type + context.InitiatingUserId);
                            if (type.ToLower() == "me")
                            {
                                tracing.Trace("Inside if me1:  " + context.InitiatingUserId);
                                toRecId = context.InitiatingUserId;
                            }
                            else
                            {
                                toRecId = new Guid(toJson[ilk]["key"].Value);
                                tracing.Trace("Inside if me2:  " + toRecId + targetEntityName);
                            }

                            Entity activityParty = new Entity("activityparty");
                            activityParty["partyid"] = new EntityReference(targetEntityName, toRecId);
                            partyColl.Entities.Add(activityParty);
                        }
                        // Each entity returned for the team key becomes a systemuser party. An
                        // empty result adds nothing for this entry.
                        if (targetEntityName == "team")
                        {
                            String key = toJson[ilk]["key"].Value;
                            var Coll = RetrieveTeamData(tracing, service, key);
                            if (Coll.Entities.Count > 0)
                            {
                                for (int j = 0; j < Coll.Entities.Count; j++)
                                {
                                    toRecId = Coll.Entities[j].Id;

                                    Entity activityParty = new Entity("activityparty");
                                    activityParty["partyid"] = new EntityReference("systemuser", toRecId);
                                    partyColl.Entities.Add(activityParty);
                                }
                            }
                        }

                        // entitytype is read again and compared without regard to case. A
                        // "dynamic" entry matches neither branch above, so it is only handled
                        // here.
                        string to = toJson[ilk]["entitytype"].Value;  // logical name
                        if (to.ToLower() == "dynamic")
                        {
                            string key = toJson[ilk]["value"].Value;
                            string temp = toJson[ilk]["entityname"].Value + "id";
                            tracing.Trace("Inside ToAcvtivityParty1 " + key + temp);
                            // temp is not lowercased, so entityname must already be lower case.
                            // For example, entityname "account" gives "accountid", and a value of
                            // "AccountId" matches it. The current record is then added only if the
                            // running entity is account, contact or lead; otherwise this entry
                            // adds nothing.
                            if (temp == key.ToLower())
                            {
                                toRecId = recordId;
                                targetEntityName = entityName;
                                if (entityName.ToLower() == "account" || entityName.ToLower() == "contact" || entityName.ToLower() == "lead")
                                {
                                    Entity activityParty = new Entity("activityparty");
                                    activityParty["partyid"] = new EntityReference(targetEntityName, toRecId);
                                    partyColl.Entities.Add(activityParty);
                                }
                            }
                            else if (key.ToLower() == "customerid")
                            {
                                // The attribute is cast to EntityReference. If it is missing or
                                // null, the id is Guid.Empty and the check below adds no party.
                                toRecId = allAttributesColl.Entities[0].Contains(key.ToLower()) && allAttributesColl.Entities[0][key.ToLower()] != null ? ((EntityReference)allAttributesColl.Entities[0][key.ToLower()]).Id : Guid.Empty;
                                targetEntityName = allAttributesColl.Entities[0].Contains(key.ToLower()) && allAttributesColl.Entities[0][key.ToLower()] != null ? ((EntityReference)allAttributesColl.Entities[0][key.ToLower()]).LogicalName : string.Empty;

                                if (toRecId != Guid.Empty)
                                {
                                    Entity activityParty = new Entity("activityparty");
                                    activityParty["partyid"] = new EntityReference(targetEntityName, toRecId);
                                    partyColl.Entities.Add(activityParty);
                                }
                            }
                            else
                            {
                                // An ownerid key on a record that has an owningteam expands that
                                // team into systemuser parties instead of adding the owner lookup
                                // itself.
                                if (key.ToLower() == "ownerid" && allAttributesColl.Entities[0].Contains("owningteam") && allAttributesColl.Entities[0]["owningteam"] != null)
                                {
                                    Guid teamId = allAttributesColl.Entities[0].Contains("owningteam") && allAttributesColl.Entities[0]["owningteam"] != null ? ((EntityReference)allAttributesColl.Entities[0]["owningteam"]).Id : Guid.Empty;
                                    var teamColl = RetrieveTeamData(tracing, service, teamId.ToString());
                                    tracing.Trace("Inside team own: " + toRecId + teamColl.Entities.Count);
                                    // If the team lookup returns no entities, this entry adds
                                    // nothing.
                                    if (teamColl.Entities.Count > 0)
                                    {
                                        for (int i = 0; i < teamColl.Entities.Count; i++)
                                        {
                                            toRecId = teamColl.Entities[i].Id;
                                            targetEntityName = "systemuser";
                                            Entity activityParty = new Entity("activityparty");
                                            activityParty["partyid"] = new EntityReference(targetEntityName, toRecId);
                                            partyColl.Entities.Add(activityParty);
                                        }
                                    }
                                }
                                else
                                {
                                    // Any other key is treated as the name of a lookup attribute,
                                    // after lowercasing. It follows the same empty-id rule as
                                    // customerid.
                                    toRecId = allAttributesColl.Entities[0].Contains(key.ToLower()) && allAttributesColl.Entities[0][key.ToLower()] != null ? ((EntityReference)allAttributesColl.Entities[0][key.ToLower()]).Id : Guid.Empty;
                                    targetEntityName = allAttributesColl.Entities[0].Contains(key.ToLower()) && allAttributesColl.Entities[0][key.ToLower()] != null ? ((EntityReference)allAttributesColl.Entities[0][key.ToLower()]).LogicalName : string.Empty;

                                    if (toRecId != Guid.Empty)
                                    {
                                        Entity activityParty = new Entity("activityparty");
                                        activityParty["partyid"] = new EntityReference(targetEntityName, toRecId);
                                        partyColl.Entities.Add(activityParty);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault>)
            {
                // A plain throw keeps the original stack trace, so service faults reach the caller
                // unchanged.
                throw;
            }
            catch (Exception)
            {
                throw;
            }
            // Parties come back in the order their JSON entries were read. No duplicates are
            // removed, so a user listed twice appears twice.
            return partyColl;
        }
    }
}
