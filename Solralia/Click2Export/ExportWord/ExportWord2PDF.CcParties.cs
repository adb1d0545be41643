/*
 * Builds the CC recipient list for a generated activity from a JSON array stored in the template's
 * lorleza_cc column. Each entry becomes an activityparty entity that points at a user, a queue, a
 * team member or a lookup on the source record. The first template record supplies the JSON, and
 * the first entity of allAttributesColl supplies the source record's lookup values. Team entries
 * expand through RetrieveTeamData into one party per returned record. Entries that match no rule
 * add nothing, and any failure is traced and rethrown to the workflow.
 */
using System;
using System.Activities;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Organization;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using Newtonsoft.Json;
using ApplicationException = System.ApplicationException;

namespace Solralia.Click2Export.ExportWord
{
    public partial class ExportWord2PDF : CodeActivity
    {
        /// <summary>
        /// Returns a new collection on each call. Parties are appended in JSON order with no
        /// de-duplication, so a user listed twice or reached through two teams appears twice.
        /// </summary>
        EntityCollection CcActivityParty(ITracingService tracing, IOrganizationService service, Guid recordId, IWorkflowContext context, EntityCollection click2ExportTemplateColl, EntityCollection allAttributesColl, string entityName)
        {

            var entityColletion = new EntityCollection();

            Guid customeridPartyID = Guid.Empty;
            string activityPartyLogicalName = "CcActivityParty";
            string uniqueIdentifier = string.Empty;
            try
            {

                // Only the first template record is read. If the template collection is empty, the
                // index throws, and the generic catch below traces and rethrows that exception.
                string strvalues = click2ExportTemplateColl.Entities[0].Contains("lorleza_cc") && click2ExportTemplateColl.Entities[0]["lorleza_cc"] != null ? Convert.ToString(click2ExportTemplateColl.Entities[0]["lorleza_cc"]) : string.Empty;
                if (strvalues != string.Empty || strvalues != "")
                {
                    // The text is parsed without a schema, so it must be a JSON array of objects.
                    // Each object's entitytype, value, key and entityname members are read by
                    // name, and a missing member or non-array input fails at runtime inside the
                    // try.
                    dynamic values = JsonConvert.DeserializeObject(strvalues);

                    for (int k = 0; k < values.Count; k++)
                    {
                        uniqueIdentifier = values[k]["entitytype"].Value;


                        // These comparisons are case-sensitive, unlike the dynamic check below,
                        // which lowercases entitytype. A value of me in any case maps to the user
                        // who started the workflow; otherwise key must hold a GUID string or the
                        // Guid constructor throws.
                        if (uniqueIdentifier == "systemuser" || uniqueIdentifier == "queue")
                        {
                            string temp2 = values[k]["value"].Value;
                            if (temp2.ToLower() == "me")
                            {
                                customeridPartyID = context.InitiatingUserId;
                            }
                            else
                            {
                                customeridPartyID = new Guid(values[k]["key"].Value);

                            }

                            Entity cclinkdPartyEntity = new Entity("activityparty");
                            cclinkdPartyEntity["partyid"] = new EntityReference(uniqueIdentifier, customeridPartyID);

                            entityColletion.Entities.Add(cclinkdPartyEntity);
                        }
                        // The team key is passed as text to RetrieveTeamData. Every record it
                        // returns is added as a systemuser party using that record's Id, and an
                        // empty result adds nothing.
                        if (uniqueIdentifier == "team")
                        {
                            string templateValue = values[k]["key"].Value;
                            EntityCollection teamResults = RetrieveTeamData(tracing, service, templateValue);
                            if (teamResults.Entities.Count > 0)
                            {
                                for (int j = 0; j < teamResults.Entities.Count; j++)
                                {
                                    customeridPartyID = teamResults.Entities[j].Id;
                                    Entity cclinkdPartyEntity = new Entity("activityparty");
                                    cclinkdPartyEntity["partyid"] = new EntityReference("systemuser", customeridPartyID);

                                    entityColletion.Entities.Add(cclinkdPartyEntity);
                                }
                            }
                        }
                        string tempTemplateType = values[k]["entitytype"].Value;
                        // Dynamic entries resolve against the record being exported rather than
                        // against fixed ids. The three branches below check in order: the record's
                        // own id, customerid, then ownerid or any other lookup column.
                        if (tempTemplateType.ToLower() == "dynamic")
                        {
                            string tempValue = values[k]["value"].Value;
                            string tempKey = values[k]["entityname"].Value + "id";
                            // tempKey keeps the case of entityname while only value is lowercased.
                            // For entityname account and value AccountId, both sides read
                            // accountid, so the exported record itself becomes the party.
                            if (tempKey == tempValue.ToLower())
                            {
                                customeridPartyID = recordId;
                                uniqueIdentifier = entityName;

                                // The record itself is added only when it is an account, contact
                                // or lead. Any other entity type that matches here adds nothing.
                                if (entityName.ToLower() == "account" || entityName.ToLower() == "contact" || entityName.ToLower() == "lead")
                                {

                                    Entity cclinkdPartyEntity = new Entity("activityparty");
                                    cclinkdPartyEntity["partyid"] = new EntityReference(uniqueIdentifier, customeridPartyID);
                                    entityColletion.Entities.Add(cclinkdPartyEntity);
                                }

                            }

                            else if (tempValue.ToLower() == "customerid")
                            {

                                // Both lines read the same lookup from the first source entity. A
                                // missing or null lookup gives Guid.Empty and is skipped below,
                                // while a value that is not an EntityReference throws on the cast.
                                customeridPartyID = allAttributesColl.Entities[0].Contains(tempValue.ToLower()) && allAttributesColl.Entities[0][tempValue.ToLower()] != null ? (((EntityReference)allAttributesColl.Entities[0][tempValue.ToLower()]).Id) : Guid.Empty;
                                uniqueIdentifier = allAttributesColl.Entities[0].Contains(tempValue.ToLower()) && allAttributesColl.Entities[0][tempValue.ToLower()] != null ? (((EntityReference)allAttributesColl.Entities[0][tempValue.ToLower()]).LogicalName) : string.Empty;

                                if (customeridPartyID != Guid.Empty)
                                {
                                    Entity cclinkdPartyEntity = new Entity("activityparty");
                                    cclinkdPartyEntity["partyid"] = new EntityReference(uniqueIdentifier, customeridPartyID);

                                    entityColletion.Entities.Add(cclinkdPartyEntity);
                                }


                            }
                            else
                            {
                                // An owner lookup is expanded to the team's users only when
                                // owningteam is populated. Otherwise ownerid falls to the generic
                                // lookup branch, and the owner reference is used as it stands.
                                if (tempValue.ToLower() == "ownerid" && allAttributesColl.Entities[0].Contains("owningteam") && allAttributesColl.Entities[0]["owningteam"] != null)
                                {
                                    Guid templateVal = allAttributesColl.Entities[0].Contains("owningteam") && allAttributesColl.Entities[0]["owningteam"] != null ? (((EntityReference)allAttributesColl.Entities[0]["owningteam"]).Id) : Guid.Empty;
                                    EntityCollection teamResults = RetrieveTeamData(tracing, service, templateVal.ToString());
                                    tracing.Trace("Inside team own: " + templateVal + teamResults.Entities.Count);
                                    if (teamResults.Entities.Count > 0)
                                    {
                                        for (int j = 0; j < teamResults.Entities.Count; j++)
                                        {
                                            customeridPartyID = teamResults.Entities[j].Id;
                                            uniqueIdentifier = "systemuser";
                                            Entity cclinkdPartyEntity = new Entity("activityparty");
                                            cclinkdPartyEntity["partyid"] = new EntityReference(uniqueIdentifier, customeridPartyID);

                                            entityColletion.Entities.Add(cclinkdPartyEntity);
                                        }
                                    }
                                }
                                else
                                {
                                    // Any other value names a lookup column on the source record,
                                    // and its target becomes the party whatever its entity type.
                                    // For example, value ParentCustomerId reads the
                                    // parentcustomerid attribute.
                                    customeridPartyID = allAttributesColl.Entities[0].Contains(tempValue.ToLower()) && allAttributesColl.Entities[0][tempValue.ToLower()] != null ? (((EntityReference)allAttributesColl.Entities[0][tempValue.ToLower()]).Id) : Guid.Empty;
                                    uniqueIdentifier = allAttributesColl.Entities[0].Contains(tempValue.ToLower()) && allAttributesColl.Entities[0][tempValue.ToLower()] != null ? (((EntityReference)allAttributesColl.Entities[0][tempValue.ToLower()]).LogicalName) : string.Empty;

                                    if (customeridPartyID != Guid.Empty)
                                    {
                                        Entity cclinkdPartyEntity = new Entity("activityparty");
                                        cclinkdPartyEntity["partyid"] = new EntityReference(uniqueIdentifier, customeridPartyID);

                                        entityColletion.Entities.Add(cclinkdPartyEntity);
                                    }
                                }

                            }

                        }



                    }


                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Platform faults are traced with the method name and rethrown unchanged, so the
                // workflow sees the same fault type and detail.
                tracing.Trace("CcActivityParty: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                tracing.Trace("CcActivityParty: " + ex.Message);
                throw;
            }

            // The collection is empty when lorleza_cc is blank or when no entry produced a party,
            // so callers should not assume at least one CC recipient.
            return entityColletion;

        }




    }
}
