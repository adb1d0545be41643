/*
 * Decides which territory and owner a workflow's primary record gets by walking the assignment
 * rules configured for its entity in order and testing whether each rule's FetchXML returns the
 * record. assignTerritoryBasedOnTerrAssRules drives the flow. readAssignmentRules and
 * checkRecordForAssignmentRule supply rules and rule results cached per instance, and an
 * AssignTerritory object supplies location lookups. In single-territory mode a matched rule's
 * territory lookup and owner are written to the record at once. In multiple-territory mode
 * territories are appended to the caller's list and owner changes are queued for
 * updateOwnerDetails to send in batches. associateEntityWithTerritory and
 * disAssociateEntityRecords link or unlink territories over a many-to-many relationship.
 */
namespace AssignTerritoryWorkflow
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security;
    using System.ServiceModel;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Workflow;

    /// <summary>
    /// Holds caches of rules by entity and of rule query results by rule id, so one instance reused
    /// across records queries each only once and keeps seeing that first answer. Owner changes
    /// gathered in multiple-territory mode wait in a list until updateOwnerDetails sends them.
    /// </summary>
    public class AssignmentRule
    {
        // Dictionary to cache the entity metadata.
        Dictionary<string, EntityMetadata> _entityMetadata = new Dictionary<string, EntityMetadata>();
        #region "Variables"
        /// <summary>
        /// Entity Map Ass Rules collection
        /// </summary>
        Dictionary<string, EntityCollection> _entityMapAssRules = new Dictionary<string, EntityCollection>();
        /// <summary>
        /// Assignment Rules result collection
        /// </summary>
        Dictionary<string, EntityCollection> _assignmentRulesResultColl = new Dictionary<string, EntityCollection>();
        /// <summary>
        /// Entity Record With Owner Value collection
        /// </summary>
        List<Entity> entityRecWithOwnerValueCollForUpdate = new List<Entity>();
        /// <summary>
        /// Assign territory object
        /// </summary>
        AssignTerritory _assignTerritory = new AssignTerritory();
        #endregion "Variables"

        #region "Public Method"

        /// <summary>
        /// This method assign the recors to the territory with the help of assignment rules
        /// </summary>
        /// <param name="entityRecordsCollForUpdate"></param>
        /// <param name="defaultconfiguration"></param>
        /// <param name="entityMap"></param>
        /// <param name="_service"></param>
        /// <param name="tracingService"></param>
        public void assignTerritoryBasedOnTerrAssRules(List<Territory> entityRecordsCollForUpdate, Entity defaultconfiguration, Dictionary<string, object> entityMap, IOrganizationService _service, ITracingService tracingService, IWorkflowContext wfContext, double _latitude, double _longitude)
        {
            Dictionary<string, EntityCollection> _entityMapAssRules = new Dictionary<string, EntityCollection>();
            // The flags are reset for every rule. isTerritoryFound is what decides whether a rule
            // is applied; it becomes true only when the rule's query returns the record and any
            // location check the rule requires passes.
            bool isAssignmentRuleFound = false;
            bool isTerritoryFound = false;
            bool isRecordAssigned = false;
            try
            {
                // Owner changes left from an earlier call on this instance are discarded here, so
                // updateOwnerDetails must already have sent them.
                entityRecWithOwnerValueCollForUpdate.Clear();
                EntityCollection entityMapAssRules = new EntityCollection();
                // retrieve assignment rules of entities based on entity and execution order
                entityMapAssRules = readAssignmentRules(entityMap, _service, tracingService);
                // With no rules for the entity, the else branch falls back to location-only
                // assignment; otherwise rules are tried one by one in order.
                if (entityMapAssRules.Entities.Count > 0)
                {
                    // i counts every rule visited, including rules skipped for lacking FetchXML,
                    // so the fallback test i == listOrder.Count fires only while the last rule in
                    // order is being visited.
                    int i = 0;
                    int ctr = 0;
                    // checkCtrFlag turns true as soon as any rule matches and then stays true, so
                    // the location fallback on the last rule runs only when no rule matched at
                    // all.
                    bool checkCtrFlag = false;
                    Console.WriteLine("Record=" + ctr++);
                    //iterate over found assignment rules
                    List<Entity> listOrder = entityMapAssRules.Entities.OrderBy(x => x.Attributes["lorleza_order"]).ToList();
                    // Rules run in ascending lorleza_order. OrderBy compares the raw attribute
                    // objects and is stable, so rules sharing an order value keep the lorleza_name
                    // order of the query. A rule lacking lorleza_order makes the sort throw.
                    foreach (Entity rule in listOrder)
                    {
                        i++;
                        isAssignmentRuleFound = false;
                        isTerritoryFound = false;
                        isRecordAssigned = false;
                        // A rule without lorleza_fetchxml is skipped entirely, including the
                        // last-rule fallback below, because that fallback sits inside this check.
                        if (rule.Attributes.Contains("lorleza_fetchxml"))
                        {
                            // A rule that names a territory is tested against the record's
                            // location when lorleza_overwritelocation is true and on its query
                            // alone when it is false. When that field is absent, the rule never
                            // matches.
                            if (rule.Attributes.Contains("lorleza_assignterritory"))
                            {
                                // The (bool) cast expects a boolean attribute value; any other
                                // type throws, and the outer catch rewraps the exception.
                                if (rule.Attributes.Contains("lorleza_overwritelocation") && ((bool)rule.Attributes["lorleza_overwritelocation"]))
                                {
                                    // Multiple-territory mode is on only when the default
                                    // configuration exists, holds lorleza_allowmultipleterritory
                                    // and that value converts to true. The same test repeats in
                                    // later branches on the same data, so they agree within a
                                    // call. Non-boolean text such as "yes" makes Convert.ToBoolean
                                    // throw FormatException.
                                    if ((defaultconfiguration != null && defaultconfiguration.Attributes.Contains("lorleza_allowmultipleterritory") && !String.IsNullOrEmpty(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"].ToString()) && Convert.ToBoolean(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"])))
                                    {
                                        // get the list of territory
                                        List<Territory> lstTerritory = _assignTerritory.GetTerritoryList(_service, _latitude, _longitude, ref tracingService);
                                        // A null or empty territory list leaves isTerritoryFound
                                        // false, so the rule does not match.
                                        if (lstTerritory != null && lstTerritory.Count > 0)
                                        {
                                            // Keeps only the location territories whose Id string
                                            // equals the rule territory's Guid string. For
                                            // example, location territories [A, B] with rule
                                            // territory B leave one entry, and the rule's query is
                                            // then checked.
                                            var Filterterritory = lstTerritory.Where(item => item.Id.ToString() == ((EntityReference)rule.Attributes["lorleza_assignterritory"]).Id.ToString()).ToList();
                                            //check whether the rule's territory is among the territories found for the location
                                            if (Filterterritory.Count > 0)
                                            {
                                                // The rule's FetchXML is run, or its cached result
                                                // reused, only after the location test has passed.
                                                isAssignmentRuleFound = checkRecordForAssignmentRule(rule, entityMap, _service, wfContext);
                                                if (isAssignmentRuleFound == true)
                                                {
                                                    isTerritoryFound = true;
                                                }
                                                else
                                                {
                                                    isTerritoryFound = false;
                                                }
                                            }
                                            else
                                            {
                                                isTerritoryFound = false;
                                            }
                                        }

                                    }
                                    else
                                    {
                                        // Single mode: the location must resolve to exactly the
                                        // rule's territory; a different or missing territory means
                                        // no match.
                                        var territory = _assignTerritory.GetTerritory(_service, _latitude, _longitude, ref tracingService);
                                        if (territory != null && !string.IsNullOrEmpty(territory.Id))
                                        {
                                            // The comparison is an ordinal string compare against
                                            // Guid.ToString output, so it matches only if the
                                            // Territory's Id string uses that same lowercase,
                                            // hyphenated form.
                                            if (territory.Id.ToString() == ((EntityReference)rule.Attributes["lorleza_assignterritory"]).Id.ToString())
                                            {
                                                // validate criteria
                                                isAssignmentRuleFound = checkRecordForAssignmentRule(rule, entityMap, _service, wfContext);
                                                if (isAssignmentRuleFound == true)
                                                {
                                                    isTerritoryFound = true;
                                                }
                                                else
                                                {
                                                    isTerritoryFound = false;
                                                }
                                            }
                                            else
                                            {
                                                isTerritoryFound = false;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Here the rule ignores location, and matching depends only on
                                    // whether its query returns the record.
                                    if (rule.Attributes.Contains("lorleza_overwritelocation") && !((bool)rule.Attributes["lorleza_overwritelocation"]))
                                    {
                                        isAssignmentRuleFound = checkRecordForAssignmentRule(rule, entityMap, _service, wfContext);
                                        if (isAssignmentRuleFound == true)
                                        {
                                            isTerritoryFound = true;
                                        }
                                        else
                                        {
                                            isTerritoryFound = false;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A rule with no territory can still set an owner and matches on
                                // its query alone; a rule with neither a territory nor an owner
                                // never matches.
                                if (rule.Attributes.Contains("lorleza_assignowner"))
                                {
                                    isTerritoryFound = checkRecordForAssignmentRule(rule, entityMap, _service, wfContext);
                                }
                                else
                                {
                                    isTerritoryFound = false;
                                }
                            }
                            // A matched rule is applied, and what happens depends on the mode and
                            // on which of territory and owner the rule sets.
                            if (isTerritoryFound == true)
                            {
                                checkCtrFlag = true;
                                // Multiple mode writes nothing to the record directly: territories
                                // go into the caller's list and owner changes into the queue. The
                                // loop goes on, so each later matching rule adds its own
                                // territories and owner as well.
                                if ((defaultconfiguration != null && defaultconfiguration.Attributes.Contains("lorleza_allowmultipleterritory") && !String.IsNullOrEmpty(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"].ToString()) && Convert.ToBoolean(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"])))
                                {
                                    // Without a MultipleTerritoryId entry in the entity map, a
                                    // matched rule in multiple mode changes nothing.
                                    if (entityMap.ContainsKey("MultipleTerritoryId"))
                                    {
                                        // Owner-only rule: the owner is queued, and the
                                        // territories come from the location rather than from the
                                        // rule.
                                        if (!rule.Attributes.Contains("lorleza_assignterritory") && rule.Attributes.Contains("lorleza_assignowner"))
                                        {


                                            EntityReference ownerValue = null;
                                            if (rule.Attributes.Contains("lorleza_assignowner"))
                                            {
                                                Owner own = new Owner();
                                                own.Id = ((EntityReference)rule.Attributes["lorleza_assignowner"]).Id.ToString();

                                                // The queued entity carries only its id and ownerid,
                                                // so sending it changes the owner and nothing else.
                                                // Its logical name comes from the entity map, not
                                                // from the workflow context.
                                                Entity primaryEntityObj = new Entity(entityMap["EntityName"].ToString().ToLower());
                                                primaryEntityObj["ownerid"] = new EntityReference("systemuser", new Guid(own.Id));
                                                // Several matching rules queue several entities with
                                                // the same Id; updateOwnerDetails keeps only the
                                                // first of them.
                                                primaryEntityObj.Id = new Guid(wfContext.PrimaryEntityId.ToString().ToLower().ToLower());
                                                entityRecWithOwnerValueCollForUpdate.Add(primaryEntityObj);
                                            }
                                            // All territories found at the location are appended
                                            // to the caller's list without removing duplicates;
                                            // associateEntityWithTerritory skips repeated Ids when
                                            // it is given such a list.
                                            List<Territory> _territoryDictionaryList = _assignTerritory.GetTerritoryList(_service, _latitude, _longitude, ref tracingService);
                                            Territory _territoryDictionary = null;
                                            entityRecordsCollForUpdate.AddRange(_territoryDictionaryList);
                                            tracingService.Trace("Territory List Count=" + _territoryDictionaryList.Count.ToString());
                                            tracingService.Trace("Territory List=" + entityRecordsCollForUpdate.Count.ToString());
                                        }
                                        else
                                        {
                                            // Territory rule, possibly with an owner: the rule's
                                            // own territory is appended, not the territories found
                                            // at the location.
                                            Territory _territoryDictionary = new Territory();

                                            Owner own = new Owner();
                                            Entity primaryEntityObj = new Entity(entityMap["EntityName"].ToString().ToLower());
                                            if (rule.Attributes.Contains("lorleza_assignterritory"))
                                            {
                                                _territoryDictionary = new Territory();
                                                _territoryDictionary.Id = ((EntityReference)rule.Attributes["lorleza_assignterritory"]).Id.ToString();
                                                // Name is read from the lookup reference, so the
                                                // rule row must carry the lookup's name. A missing
                                                // name makes the ToString call throw and aborts the
                                                // whole call.
                                                _territoryDictionary.Name = ((EntityReference)rule.Attributes["lorleza_assignterritory"]).Name.ToString();
                                                entityRecordsCollForUpdate.Add(_territoryDictionary);
                                            }

                                            // If the rule also sets an owner, it is queued the
                                            // same way as for owner-only rules.
                                            if (rule.Attributes.Contains("lorleza_assignowner"))
                                            {
                                                own = new Owner();
                                                own.Id = ((EntityReference)rule.Attributes["lorleza_assignowner"]).Id.ToString();

                                                primaryEntityObj = new Entity(entityMap["EntityName"].ToString().ToLower());

                                                primaryEntityObj["ownerid"] = new EntityReference("systemuser", new Guid(own.Id));
                                                primaryEntityObj.Id = new Guid(wfContext.PrimaryEntityId.ToString().ToLower().ToLower());
                                                entityRecWithOwnerValueCollForUpdate.Add(primaryEntityObj);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Single mode needs a TerritoryId entry naming the record's
                                    // territory lookup field; without it, a matched rule changes
                                    // nothing and the loop continues.
                                    if (entityMap.ContainsKey("TerritoryId"))
                                    {
                                        // Owner-only rule in single mode: the territory comes from
                                        // the location and the owner from the rule, and
                                        // updateTerritoryDetails writes both in one update.
                                        if (!rule.Attributes.Contains("lorleza_assignterritory") && rule.Attributes.Contains("lorleza_assignowner"))
                                        {
                                            EntityReference ownerValue = null;
                                            Territory territory = null;
                                            Owner own = null;

                                            if (rule.Attributes.Contains("lorleza_assignowner"))
                                            {
                                                own = new Owner();
                                                own.Id = ((EntityReference)rule.Attributes["lorleza_assignowner"]).Id.ToString();

                                            }
                                            territory = _assignTerritory.GetTerritory(_service, _latitude, _longitude, ref tracingService);
                                            List<Territory> _territoryDictionaryList = null;
                                            // If the location gives no territory, nothing is
                                            // written and the loop moves on to later rules.
                                            // Otherwise the break stops at this first applied
                                            // rule.
                                            if (territory != null && !string.IsNullOrEmpty(territory.Id))
                                            {
                                                // A null list is passed here because, in its
                                                // single-territory branch, updateTerritoryDetails
                                                // uses only the single territory and the owner.
                                                updateTerritoryDetails(defaultconfiguration, _territoryDictionaryList, territory, tracingService, wfContext, entityMap, _service, own);
                                                break;
                                            }


                                        }
                                        else
                                        {
                                            // Territory rule in single mode: the rule's territory
                                            // and owner, each only if present, are written
                                            // straight to the record in one Update, and the loop
                                            // then stops at this first match.
                                            Territory _territoryDictionary = new Territory();
                                            Owner own = new Owner();
                                            Entity primaryEntityObj = new Entity(entityMap["EntityName"].ToString().ToLower());
                                            if (rule.Attributes.Contains("lorleza_assignterritory"))
                                            {
                                                _territoryDictionary = new Territory();
                                                _territoryDictionary.Id = ((EntityReference)rule.Attributes["lorleza_assignterritory"]).Id.ToString();
                                                // The lookup field name comes from
                                                // entityMap["TerritoryId"], and the reference points
                                                // at the territory entity with the rule's territory
                                                // id.
                                                primaryEntityObj[entityMap["TerritoryId"].ToString()] = new EntityReference("territory", new Guid(_territoryDictionary.Id));

                                            }
                                            if (rule.Attributes.Contains("lorleza_assignowner"))
                                            {
                                                own = new Owner();
                                                own.Id = ((EntityReference)rule.Attributes["lorleza_assignowner"]).Id.ToString();

                                                primaryEntityObj["ownerid"] = new EntityReference("systemuser", new Guid(own.Id));

                                            }
                                            // The record id comes from the workflow context.
                                            // Because only the set fields are present, Update
                                            // changes just the territory lookup and/or the owner.
                                            primaryEntityObj.Id = new Guid(wfContext.PrimaryEntityId.ToString().ToLower());
                                            _service.Update(primaryEntityObj);
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Fallback, reached only on the last rule when it failed to match
                                // and no earlier rule matched, so the record still gets a
                                // territory from its location.
                                if (i == listOrder.Count && !checkCtrFlag)
                                {
                                    EntityReference ownerValue = null;
                                    if (rule.Attributes.Contains("lorleza_assignowner"))
                                    {
                                        ownerValue = (EntityReference)rule.Attributes["lorleza_assignowner"];
                                    }
                                    List<Territory> _territoryDictionaryList = null;
                                    Territory territory = null;
                                    // Multiple mode: the location's territories go to the caller's
                                    // list, and the rule's owner is not applied on this path.
                                    if ((defaultconfiguration != null && defaultconfiguration.Attributes.Contains("lorleza_allowmultipleterritory") && !String.IsNullOrEmpty(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"].ToString()) && Convert.ToBoolean(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"])))
                                    {
                                        _territoryDictionaryList = _assignTerritory.GetTerritoryList(_service, _latitude, _longitude, ref tracingService);
                                        tracingService.Trace("list of territory count : " + _territoryDictionaryList.Count);
                                        entityRecordsCollForUpdate.AddRange(_territoryDictionaryList);
                                    }
                                    else
                                    {
                                        // Single mode: a found territory is written without an
                                        // owner; if none is found, the record is left untouched.
                                        territory = _assignTerritory.GetTerritory(_service, _latitude, _longitude, ref tracingService);
                                        if (territory != null && !string.IsNullOrEmpty(territory.Id))
                                        {
                                            updateTerritoryDetails(defaultconfiguration, _territoryDictionaryList, territory, tracingService, wfContext, entityMap, _service, null);
                                            break;

                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // No rules exist for the entity, so the same location-only assignment as the
                    // last-rule fallback is used.
                    EntityReference ownerValue = null;
                    List<Territory> _territoryDictionaryList = new List<Territory>();
                    Territory territory = new Territory();
                    if ((defaultconfiguration != null && defaultconfiguration.Attributes.Contains("lorleza_allowmultipleterritory") && !String.IsNullOrEmpty(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"].ToString()) && Convert.ToBoolean(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"])))
                    {
                        _territoryDictionaryList = _assignTerritory.GetTerritoryList(_service, _latitude, _longitude, ref tracingService);
                        tracingService.Trace("list of territory count : " + _territoryDictionaryList.Count);
                        entityRecordsCollForUpdate.AddRange(_territoryDictionaryList);
                    }
                    else
                    {
                        // If no territory is found, the record keeps its existing territory,
                        // because updateTerritoryDetails is only called with a found territory.
                        territory = _assignTerritory.GetTerritory(_service, _latitude, _longitude, ref tracingService);
                        if (territory != null && !string.IsNullOrEmpty(territory.Id))
                        {
                            updateTerritoryDetails(defaultconfiguration, _territoryDictionaryList, territory, tracingService, wfContext, entityMap, _service, null);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including configuration errors raised further down as
                // InvalidPluginExecutionException, is rethrown as a plain Exception. Its message
                // is the method name joined directly to the inner message, so only the message
                // text carries over.
                throw new Exception("AssignTerritoryBasedOnTerrAssRules" + ex.Message);
            }
        }

        /// <summary>
        /// This method retrieve the assignment rules based on entity name
        /// </summary>
        /// <param name="entityMap"></param>
        /// <param name="_services"></param>
        /// <param name="tracingService"></param>
        /// <returns></returns>
        public EntityCollection readAssignmentRules(Dictionary<string, object> entityMap, IOrganizationService _services, ITracingService tracingService)
        {
            // Returns the rules for the entity named in entityMap["EntityName"], lower-cased. It
            // reads them from the this-qualified instance cache when present, and otherwise
            // queries and caches them. The local dictionary only stages the one entry for the
            // return.
            Dictionary<string, EntityCollection> _entityMapAssRules = new Dictionary<string, EntityCollection>();
            EntityCollection entityMapAssRules = new EntityCollection();
            try
            {
                // A missing EntityName key throws here, before readMapAssRulesForCurrentEntity
                // could check for it, and the catch prefixes the message.
                if (this._entityMapAssRules.ContainsKey(entityMap["EntityName"].ToString().ToLower()))
                {
                    _entityMapAssRules.Clear();
                    _entityMapAssRules.Add(entityMap["EntityName"].ToString().ToLower(), this._entityMapAssRules[entityMap["EntityName"].ToString().ToLower()]);
                }
                else
                {
                    // get the map ass rules from entity
                    EntityCollection mapAssRulesForEnt = readMapAssRulesForCurrentEntity(entityMap, _services, tracingService);
                    _entityMapAssRules.Add(entityMap["EntityName"].ToString().ToLower(), mapAssRulesForEnt);
                    // The result is cached even when empty. The ContainsKey test above keeps Add
                    // from being called twice for the same name, which would throw.
                    this._entityMapAssRules.Add(entityMap["EntityName"].ToString().ToLower(), mapAssRulesForEnt);
                }
                entityMapAssRules = _entityMapAssRules[entityMap["EntityName"].ToString().ToLower()];

            }
            catch (Exception ex)
            {
                throw new Exception("readAssignmentRules" + ex.Message);
            }
            return entityMapAssRules;
        }
        #endregion "Public Method"

        #region "Private Method"
        /// <summary>
        /// This method reurn the collection assignment rules of current entity
        /// </summary>
        /// <param name="entityMap"></param>
        /// <param name="_service"></param>
        /// <param name="tracingService"></param>
        /// <returns></returns>
        public EntityCollection readMapAssRulesForCurrentEntity(Dictionary<string, object> entityMap, IOrganizationService _service, ITracingService tracingService)
        {
            // Returns an empty collection without querying unless the entity map holds both
            // EntityName and EntityMapId.
            string fetchExpression = string.Empty;
            string teri = string.Empty;
            EntityCollection mapAssRulesForEntCollection = new EntityCollection();
            Dictionary<string, Dictionary<string, object>> objDictionaryBreakfastTeri = new Dictionary<string, Dictionary<string, object>>();
            try
            {
                if (entityMap.ContainsKey("EntityName") && entityMap.ContainsKey("EntityMapId"))
                {
                    // Selects rules whose lorleza_entitymap lookup equals EntityMapId.
                    // SecurityElement.Escape keeps quotes or angle brackets in the values from
                    // breaking the XML. The order by lorleza_name is what the caller's stable sort
                    // keeps for rules sharing an order value.
                    fetchExpression = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                          <entity name='lorleza_drasavanassignmentrule'>
                            <attribute name='lorleza_drasavanassignmentruleid' />
                            <attribute name='lorleza_name' />
                            <attribute name='createdon' />
                            <attribute name='lorleza_querymode' />
                            <attribute name='lorleza_overwritelocation' />
                            <attribute name='lorleza_order' />
                            <attribute name='lorleza_fetchxml' />
                            <attribute name='lorleza_entitymap' />
                            <attribute name='lorleza_assignterritory' />
                            <attribute name='lorleza_assignowner' />
                            <order attribute='lorleza_name' descending='false' />
                            <filter type='and'>
                              <condition attribute='lorleza_entitymap' operator='eq' uiname='" + SecurityElement.Escape(Convert.ToString(entityMap["EntityName"])) + @"' uitype='lorleza_entitymap' value='" + SecurityElement.Escape(Convert.ToString(entityMap["EntityMapId"])) + @"' />
                            </filter>
                          </entity>
                        </fetch>";


                    // One RetrieveMultiple call returns a single page of results, and no further
                    // pages are requested.
                    mapAssRulesForEntCollection = _service.RetrieveMultiple(new FetchExpression(fetchExpression));
                }
            }
            catch (Exception ex)
            {
                throw new Exception("readMapAssRulesForCurrentEntity" + ex.Message);
            }
            return mapAssRulesForEntCollection;
        }

        /// <summary>
        /// Check Record For Assignment Rule
        /// </summary>
        /// <param name="assignmentRule"></param>
        /// <param name="entityMap"></param>
        /// <param name="_service"></param>
        /// <param name="wfContext"></param>
        /// <returns></returns>
        public bool checkRecordForAssignmentRule(Entity assignmentRule, Dictionary<string, object> entityMap, IOrganizationService _service, IWorkflowContext wfContext)
        {
            // Returns true only when the rule has non-empty FetchXML and the workflow's primary
            // record is among the rows that query returns; otherwise it returns false.
            bool isAssignmentFoundForRecord = false;
            string fetchExpressionNew = string.Empty;
            EntityMetadata selectedEntity = new EntityMetadata();
            EntityCollection _entCollection = new EntityCollection();
            try
            {

                if (assignmentRule.Attributes.Contains("lorleza_fetchxml") && !string.IsNullOrEmpty(assignmentRule.Attributes["lorleza_fetchxml"].ToString()))
                {

                    // Results are cached by rule id for the life of the instance, so a rule
                    // reached again, for another record or in another call, reuses its first
                    // result.
                    if (_assignmentRulesResultColl.ContainsKey(assignmentRule.Attributes["lorleza_drasavanassignmentruleid"].ToString()))
                    {
                        _entCollection = _assignmentRulesResultColl[assignmentRule.Attributes["lorleza_drasavanassignmentruleid"].ToString()];
                    }
                    else
                    {
                        fetchExpressionNew = ((string)assignmentRule.Attributes["lorleza_fetchxml"].ToString());
                        // The FetchXML is run exactly as stored on the rule, and only the page it
                        // returns is searched below.
                        _entCollection = _service.RetrieveMultiple(new FetchExpression(fetchExpressionNew));
                        _assignmentRulesResultColl.Add(assignmentRule.Attributes["lorleza_drasavanassignmentruleid"].ToString(), _entCollection);
                    }
                    if (_entCollection != null && _entCollection.Entities.Count > 0)
                    {
                        // Metadata is fetched on every check that has rows; only its
                        // PrimaryIdAttribute is used, to learn which column holds the record id.
                        selectedEntity = ReterieveEntityMetadata(entityMap["EntityName"].ToString().ToLower(), _service);
                        if (selectedEntity != null)
                        {
                            // Each row must contain the primary id column, or the indexer throws
                            // KeyNotFoundException. Guid strings are compared: for example, rows
                            // with ids X and Y and a record id of Y give a count of 1 and a match.
                            int count = _entCollection.Entities.Where(rec => rec.Attributes[selectedEntity.PrimaryIdAttribute].ToString() == wfContext.PrimaryEntityId.ToString()).ToList().Count;
                            if (count > 0)
                            {
                                isAssignmentFoundForRecord = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("checkRecordForAssignmentRule" + ex.Message);
            }
            return isAssignmentFoundForRecord;
        }

        /// <summary>
        /// Retrieves the metadata for an entity. The <see cref="IOrganizationService"/>   must be connected to a Microsoft CRM 2011 server to use this SDK message.
        /// </summary>
        public EntityMetadata ReterieveEntityMetadata(string entitylogicalname, IOrganizationService _service)
        {
            // Asks the organization service for the entity's full metadata (EntityFilters.All) by
            // logical name; the Entity object only carries that name into the request.
            EntityMetadata currentEntityMetadata = null;
            try
            {
                Entity entity = new Entity(entitylogicalname);

                // Retrieve the attribute metadata for an entity in Microsoft CRM organization.
                RetrieveEntityRequest retrieveEntityRequest = new RetrieveEntityRequest();
                retrieveEntityRequest.LogicalName = entity.LogicalName;
                retrieveEntityRequest.EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.All;
                RetrieveEntityResponse retrieveEntityResponse = (RetrieveEntityResponse)_service.Execute(retrieveEntityRequest);
                currentEntityMetadata = retrieveEntityResponse.EntityMetadata;

            }
            catch (Exception ex)
            {
                // Rethrows as a plain Exception with the same message, so only the message text of
                // the original failure carries over.
                throw new Exception(ex.Message);
            }
            return currentEntityMetadata;
        }
        /// <summary>
        /// This method update the territory details to the record
        /// </summary>
        /// <param name="territory"></param>
        /// <param name="tracingService"></param>
        /// <param name="wfContext"></param>
        /// <param name="entityMap"></param>
        /// <param name="_service"></param>
        public void updateTerritoryDetails(Entity defaultconfiguration, List<Territory> lstterritory, Territory territory, ITracingService tracingService, IWorkflowContext wfContext, Dictionary<string, object> entityMap, IOrganizationService _service, Owner owner)
        {
            // Writes a territory result to the primary record. With allow-multiple on, it links
            // the given territories, or unlinks all of them when the list is empty, through the
            // relationship named in entityMap["MultipleTerritoryId"]. Otherwise it sets or clears
            // the lookup named by entityMap["TerritoryId"], with the owner if one is given.
            // assignTerritoryBasedOnTerrAssRules calls it only on paths where allow-multiple is
            // off.
            Entity primaryEntityObj = new Entity();
            try
            {
                // Here the flag's string form is converted, so stored values "True" and "False"
                // both work, while other text throws FormatException.
                if ((defaultconfiguration != null && defaultconfiguration.Attributes.Contains("lorleza_allowmultipleterritory") && !String.IsNullOrEmpty(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"].ToString()) && Convert.ToBoolean(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"].ToString())))
                {
                    // A non-empty list is associated; an empty or null list removes every existing
                    // territory link of the record.
                    if (lstterritory != null && lstterritory.Count > 0)
                    {
                        tracingService.Trace("before wfcontext check : Id :" + wfContext.PrimaryEntityId + " , name :" + wfContext.PrimaryEntityName);
                        if (!string.IsNullOrEmpty(wfContext.PrimaryEntityName) && wfContext.PrimaryEntityId != null)
                        {

                            tracingService.Trace("territory before disassociate: ");
                            tracingService.Trace("after entitymap retrieval");
                          
                            // The entity map must hold a MultipleTerritoryId key; if the key is
                            // missing, the indexer throws before any of the messages below is
                            // chosen.
                            if (entityMap != null && entityMap.Count > 0 && (entityMap["MultipleTerritoryId"] != null && entityMap["MultipleTerritoryId"].ToString() != ""))
                            {
                                // associates the request entity with lead entity using 1:N relationship
                                associateEntityWithTerritory(wfContext.PrimaryEntityName, wfContext.PrimaryEntityId.ToString(), entityMap["MultipleTerritoryId"].ToString(), lstterritory, _service, tracingService);
                            }
                            else
                            {
                                // Configuration errors are raised as
                                // InvalidPluginExecutionException, but the catch at the end
                                // rewraps them as a plain Exception with a prefixed message.
                                if (entityMap["MultipleTerritoryId"] == null || entityMap["MultipleTerritoryId"].ToString() == "")
                                {
                                    throw new InvalidPluginExecutionException("Please define Territory Relationship field in entity map.");
                                }
                                else
                                {
                                    throw new InvalidPluginExecutionException("Entity map is not define for " + wfContext.PrimaryEntityName + " Entity");
                                }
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
                        // An empty list means no territory applies, so the record's existing links
                        // are removed rather than left in place.
                        if (entityMap != null && entityMap.Count > 0 && (entityMap["MultipleTerritoryId"] != null && entityMap["MultipleTerritoryId"].ToString() != ""))
                        {
                            // disassociates the request entity with lead entity using 1:N relationship
                            disAssociateEntityRecords(wfContext.PrimaryEntityName, wfContext.PrimaryEntityId, entityMap["MultipleTerritoryId"].ToString(), _service);
                        }
                        else
                        {
                            if (entityMap["MultipleTerritoryId"] == null || entityMap["MultipleTerritoryId"].ToString() == "")
                            {
                                throw new InvalidPluginExecutionException("Please define Territory Relationship field in entity map.");
                            }
                            else
                            {
                                throw new InvalidPluginExecutionException("Entity map is not define for " + wfContext.PrimaryEntityName + " Entity");
                            }
                        }
                    }
                }
                else
                {
                    // Single mode: a found territory is written, while a null territory or an
                    // empty Id clears the lookup instead.
                    if (territory != null && !string.IsNullOrEmpty(territory.Id))
                    {
                        tracingService.Trace("territory name: " + territory.Name);

                        if (entityMap != null && entityMap.Count > 0 && entityMap.ContainsKey("TerritoryId") && entityMap["TerritoryId"] != null && entityMap["TerritoryId"].ToString() != "")
                        {

                            if (!string.IsNullOrEmpty(wfContext.PrimaryEntityName))
                            {
                                // Here the entity is named from the workflow context, unlike the
                                // in-loop updates, which use entityMap["EntityName"]. If the
                                // context name is empty, the entity has no logical name.
                                primaryEntityObj = new Entity(wfContext.PrimaryEntityName);
                            }
                            if (entityMap.ContainsKey("TerritoryId"))
                            {
                                primaryEntityObj[entityMap["TerritoryId"].ToString()] = new EntityReference("territory", new Guid(territory.Id));
                            }
                            // The owner is written only when one is given with a non-empty Id, so
                            // a null owner leaves the current owner unchanged.
                            if (owner != null && !string.IsNullOrEmpty(owner.Id))
                            {
                                primaryEntityObj["ownerid"] = new EntityReference("systemuser", new Guid(owner.Id));
                            }

                            if (wfContext.PrimaryEntityId != null)
                            {
                                Guid _id = new Guid(wfContext.PrimaryEntityId.ToString());
                                primaryEntityObj.Id = _id;
                                _service.Update(primaryEntityObj);
                            }
                        }
                        else
                        {
                            // Chooses which configuration error to report when the TerritoryId
                            // entry cannot be used.
                            if (entityMap.ContainsKey("TerritoryId") && entityMap["TerritoryId"] == null || entityMap["TerritoryId"].ToString() == "")
                            {
                                throw new InvalidPluginExecutionException("Please define Territory field in entity map.");
                            }
                            else
                            {
                                throw new InvalidPluginExecutionException("Entity map is not define for " + wfContext.PrimaryEntityName + " Entity");
                            }
                        }

                    }
                    else
                    {
                        if (entityMap != null && entityMap.Count > 0 && entityMap.ContainsKey("TerritoryId") && entityMap["TerritoryId"] != null && entityMap["TerritoryId"].ToString() != "")
                        {

                            if (!string.IsNullOrEmpty(wfContext.PrimaryEntityName))
                            {
                                primaryEntityObj = new Entity(wfContext.PrimaryEntityName);
                            }
                            if (entityMap.ContainsKey("TerritoryId"))
                            {
                                // Setting the attribute to null makes Update clear the territory
                                // lookup on the record.
                                primaryEntityObj[entityMap["TerritoryId"].ToString()] = null;
                            }

                            if (wfContext.PrimaryEntityId != null)
                            {
                                Guid _id = new Guid(wfContext.PrimaryEntityId.ToString());
                                primaryEntityObj.Id = _id;
                                _service.Update(primaryEntityObj);
                            }
                        }
                        else
                        {
                            if (entityMap.ContainsKey("TerritoryId") && entityMap["TerritoryId"] == null || entityMap["TerritoryId"].ToString() == "")
                            {
                                throw new InvalidPluginExecutionException("Please define Territory field in entity map.");
                            }
                            else
                            {
                                throw new InvalidPluginExecutionException("Entity map is not define for " + wfContext.PrimaryEntityName + " Entity");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure is rewrapped with this method's name as a prefix, so callers that
                // also prefix produce messages such as
                // "AssignTerritoryBasedOnTerrAssRulesupdateTerritoryDetails...".
                throw new Exception("updateTerritoryDetails" + ex.Message);
            }
        }

        /// <summary>
        /// This method update the records which have to be assigned to user
        /// </summary>
        public void updateOwnerDetails(int lowerCount, int upperCount, IOrganizationService _service)
        {
            // Sends the queued owner updates in ExecuteMultiple batches starting at index
            // lowerCount. The first batch covers lowerCount through upperCount inclusive, and each
            // later batch covers the next 100 records.
            int odv = lowerCount;
            int uv = upperCount;
            try
            {
                // Keeps one entity per record Id, the first one queued, in queue order; for
                // example, queued ids [A, B, A] become [A, B].
                entityRecWithOwnerValueCollForUpdate = entityRecWithOwnerValueCollForUpdate.Select(x => x.Id).Distinct().Select(x => entityRecWithOwnerValueCollForUpdate.FirstOrDefault(r => r.Id == x)).ToList();
                // Worked run with 250 queued, lowerCount 0 and upperCount 100: batches cover
                // indexes 0-100 (101 updates), 101-200 (100) and 201-249 (49), each record once.
                // With 5 queued, the bound clamps to 4 and one batch of 5 is sent. With none
                // queued, the loop does not run.
                if (uv > entityRecWithOwnerValueCollForUpdate.Count)
                {
                    uv = entityRecWithOwnerValueCollForUpdate.Count;
                }
                for (int i = odv; i < entityRecWithOwnerValueCollForUpdate.Count; i++)
                {
                    // ContinueOnError lets the remaining updates run when one fails; failures come
                    // back only inside the response, which is held in a local here.
                    ExecuteMultipleRequest requestWithResults = new ExecuteMultipleRequest()
                    {
                        // Assign settings that define execution behavior: continue on error, return responses. 
                        Settings = new ExecuteMultipleSettings()
                        {
                            ContinueOnError = true,
                            ReturnResponses = true
                        },
                        // Create an empty organization request collection.
                        Requests = new OrganizationRequestCollection()
                    };
                    // Clamps the inclusive upper index to the last valid index so that j never
                    // runs past the list.
                    if (uv >= entityRecWithOwnerValueCollForUpdate.Count)
                    {
                        uv = entityRecWithOwnerValueCollForUpdate.Count-1;
                    }
                    for (int j = i; j <= uv; j++)
                    {
                        UpdateRequest updateRequest = new UpdateRequest
                        {
                            Target = entityRecWithOwnerValueCollForUpdate[j]
                        };
                        requestWithResults.Requests.Add(updateRequest);
                    }
                    ExecuteMultipleResponse responseWithResults =
                          (ExecuteMultipleResponse)_service.Execute(requestWithResults);

                    // Moves i to the last index sent, so the for loop's i++ starts the next batch
                    // just after it. uv is set 100 ahead, so later batches hold 100 records.
                    i = uv;
                    odv = uv;
                    uv = i + 100;
                    if (uv >= entityRecWithOwnerValueCollForUpdate.Count)
                    {
                        uv = entityRecWithOwnerValueCollForUpdate.Count-1;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("updateOwnerDetails" + ex.Message);
            }
        }

        /// <summary>
        /// This  method associates the record with the territory 
        /// </summary>
        /// <param name="entitylogicalname"></param>
        /// <param name="entityid"></param>
        /// <param name="relationshipname"></param>
        /// <param name="territorylist"></param>
        /// <param name="service"></param>
        public void associateEntityWithTerritory(string entitylogicalname, string entityid, string relationshipname, List<Territory> territorylist, IOrganizationService service, ITracingService tracingService)
        {
            const string functionname = "AssociateEntityWithTerritory: ";
            try
            {
                // With no relationship name, nothing is associated and no error is raised.
                if (!string.IsNullOrEmpty(relationshipname))
                {
                    // The relationship setting may hold two parts separated by '|'. Only the first
                    // part, the relationship schema name, is used here; disAssociateEntityRecords
                    // also reads the second.
                    string[] relationshipArray = relationshipname.Split('|');
                    string _relationshipName = relationshipArray[0];
                    EntityReferenceCollection relatedEntities = new EntityReferenceCollection();
                    foreach (Territory t in territorylist)
                    {
                        // Territories lacking a Name or an Id are skipped, and an Id already
                        // collected is not added again; for example, named territories [A, B, A]
                        // yield two references.
                        if (!string.IsNullOrEmpty(t.Name) && !string.IsNullOrEmpty(t.Id))
                        {
                            // new Guid throws FormatException on a malformed Id. Only service
                            // faults are caught below, so that exception leaves unchanged.
                            Guid territoryid = new Guid(t.Id);
                            if (!relatedEntities.ToList().Any(x => x.Id == territoryid))
                            {
                                relatedEntities.Add(new EntityReference("territory", territoryid));
                            }
                        }
                    }
                    //Create a relationship object by using the relationship schema name
                    //that was captured above. Only the relationship schema name is valid
                    //here. You don't want to capture the other part of the relationshipname
                    Relationship relationship = new Relationship(_relationshipName);
                    if (!string.IsNullOrEmpty(entitylogicalname) && !string.IsNullOrEmpty(entityid))
                    {
                        Guid entityId = new Guid(entityid);
                        // All collected territories are linked to the record in one Associate call
                        // on the named relationship.
                        service.Associate(entitylogicalname, entityId, relationship, relatedEntities);
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Only OrganizationServiceFault faults are rewrapped, with the function name as a
                // prefix.
                throw new Exception(functionname + " " + ex.Message);
            }
        }
        /// <summary>
        /// This method disassociate the record from territory
        /// </summary>
        /// <param name="parentEntityLogicalName"></param>
        /// <param name="parententityid"></param>
        /// <param name="relationshipname"></param>
        /// <param name="service"></param>
        public void disAssociateEntityRecords(string parententitylogicalname, Guid parententityid, string relationshipname, IOrganizationService service)
        {
            try
            {
                // Removes every territory currently linked to the record through the many-to-many
                // relationship named in relationshipname; an empty name does nothing.
                if (!string.IsNullOrEmpty(relationshipname))
                {
                    string[] relationshipArray = relationshipname.Split('|');
                    string _relationshipName = relationshipArray[0];
                    // The intersect entity name is the second '|' part when there are exactly two
                    // parts; otherwise the relationship name itself is used. For example,
                    // "rel_a|rel_b" gives rel_b and "rel_a" gives rel_a.
                    string _intersectEntityName = relationshipArray.Length == 2 ? relationshipArray[1] : relationshipArray[0];
                    var request = new RetrieveRelationshipRequest
                    {
                        Name = _relationshipName,
                    };
                    // Relationship metadata is read to find which intersect-entity column holds
                    // the record side.
                    RetrieveRelationshipResponse response = (RetrieveRelationshipResponse)
                                             service.Execute(request);
                    if (response != null && response.RelationshipMetadata != null)
                    {
                        // The direct cast requires a many-to-many relationship; any other kind
                        // throws InvalidCastException, which the final catch rethrows.
                        ManyToManyRelationshipMetadata mmRelationship =
                                                 (ManyToManyRelationshipMetadata)response.RelationshipMetadata;
                        if (mmRelationship != null)
                        {
                            // Picks the intersect attribute of the side that is not territory. If
                            // Entity1 is, say, lead, Entity1IntersectAttribute is used; if Entity1
                            // is territory, Entity2IntersectAttribute is used.
                            string relatedEntityId = mmRelationship.Entity1LogicalName != "territory" ? mmRelationship.Entity1IntersectAttribute : mmRelationship.Entity2IntersectAttribute;
                            // Finds the record's linked territories by joining territory to the
                            // intersect entity on territoryid, then the intersect entity to the
                            // record's entity on that attribute, filtered to parententityid. The
                            // intersect entity's territory column must therefore be named
                            // territoryid. The entity names are escaped, while the attribute name
                            // and the Guid are inserted as they are.
                            string fetxhXml = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'><entity name='territory'><attribute name='name' /><attribute name='territoryid' /><order attribute='name' descending='false' /><link-entity name='" + SecurityElement.Escape(_intersectEntityName) + "' from='territoryid' to='territoryid' visible='false' intersect='true'><link-entity name='" + SecurityElement.Escape(parententitylogicalname) + "' from='" + relatedEntityId + "' to='" + relatedEntityId + "' alias='ag'><filter type='and'><condition attribute='" + relatedEntityId + "' operator='eq' value='" + parententityid + "' /></filter></link-entity></link-entity></entity></fetch>";
                            FetchExpression fetch = new FetchExpression(fetxhXml);
                            EntityCollection entitycoll = service.RetrieveMultiple(fetch);
                            // When no territory is linked, no Disassociate call is made.
                            if (entitycoll.Entities.Count > 0)
                            {
                                EntityReferenceCollection relatedEntities = new EntityReferenceCollection();
                                foreach (Entity entity in entitycoll.Entities)
                                {
                                    // Each reference uses the returned row's logical name,
                                    // territory, and its id.
                                    relatedEntities.Add(new EntityReference(entity.LogicalName, entity.Id));
                                }

                                //Create a relationship object by using the relationship schema name
                                //that was captured above. Only the relationship _schema _name is valid
                                //here. You don't want to capture the other part of the relationship _name
                                Relationship relationshipobj = new Relationship(_relationshipName);
                                // A single Disassociate call removes all the found links, using
                                // the schema-name part of the setting.
                                service.Disassociate(parententitylogicalname, parententityid, relationshipobj, relatedEntities);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

                // The bare throw rethrows the original exception with its type and stack
                // unchanged.
                throw;
            }
        }

        #endregion "Private Method"
    }
}
