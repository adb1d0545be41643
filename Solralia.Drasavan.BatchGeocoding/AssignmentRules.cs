/*
 * Assigns territories and owners to batches of CRM records through the Xrm SDK. Each record is
 * first matched against assignment rules, taken in order, whose fetch XML results must contain it.
 * When no rule applies, or a rule gives only an owner, the record's latitude and longitude are
 * tested against geography polygons instead. assignTerritoryBasedOnTerrAssRules drives the work
 * per entity type; it checks rules through checkRecordForAssignmentRule and
 * checkForSingleTerritory and falls back to processTerritoryWithLatLong, which hands off to
 * AssignMultipleTerritory when the configuration allows several territories per record. Most
 * changes are appended to the caller's update list, while owners paired with multiple territories
 * go into an instance list that updateOwnerDetails later sends in ExecuteMultiple batches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security;
using System.ServiceModel;
using System.Web;
using System.Windows.Forms;
using Solralia.Drasavan.BatchGeocoding;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System.Data;

namespace Solralia.Drasavan.BatchGeocoding
{
    /// <summary>
    /// Holds caches and a pending owner-update list that the methods share, so the methods are not
    /// independent. assignTerritoryBasedOnTerrAssRules clears and fills this state.
    /// checkRecordForAssignmentRule, AssignMultipleTerritory and updateOwnerDetails read it or add
    /// to it. Calls on one instance therefore see each other's cached metadata, rules and queued
    /// owners.
    /// </summary>
    public class AssignmentRule
    {

        #region "Seasonal Updation"

        #region Collection for storing entity metadata
        /// <summary>
        /// Entity metadata keyed by lower-case logical name, filled on first use in
        /// checkRecordForAssignmentRule to learn each entity's primary id attribute. Nothing here
        /// clears it, so an entry stays for the life of the instance and later calls skip the
        /// metadata request.
        /// </summary>
        Dictionary<string, EntityMetadata> _entityMetadata = new Dictionary<string, EntityMetadata>();
        /// <summary>
        /// Assignment rules keyed by lower-case logical name. It is cleared at the start of each
        /// assignTerritoryBasedOnTerrAssRules call and filled by readAssignmentRules. Records are
        /// grouped by logical name, so each entity type is added once per call.
        /// </summary>
        Dictionary<string, EntityCollection> _entityMapAssRules = new Dictionary<string, EntityCollection>();
        /// <summary>
        /// Fetch results keyed by assignment rule id, so a rule's fetch XML runs once per entity
        /// group instead of once per record. It is cleared at the start of each entity group.
        /// </summary>
        Dictionary<string, EntityCollection> _assignmentRulesResultColl = new Dictionary<string, EntityCollection>();
        #endregion

        #region Collection for storing updated entity collection for updating owner details
        /// <summary>
        /// Owner updates queued beside multiple-territory assignments, for updateOwnerDetails to
        /// send in batches. It is cleared at the start of assignTerritoryBasedOnTerrAssRules, so
        /// updateOwnerDetails has to run before the next assignment call or the queued owners are
        /// dropped.
        /// </summary>
        List<Entity> entityRecWithOwnerValueCollForUpdate = new List<Entity>();
        #endregion

        #region Function for processing assignment rule and updating owner and territory details
        /// <summary>
        /// Function for processing assignment rule and updating owner and territory details
        /// </summary>
        /// <param name="recEntityMapCollection">Entity map collection</param>
        /// <param name="_entityRecords">Entity record collection</param>
        /// <param name="_crmHandler">CRM Handler</param>
        /// <param name="_dtEntityRecords">Data table of entity records</param>
        /// <param name="entityRecordsCollForUpdate"> collection of entity records for update</param>
        /// <param name="defaultconfiguration">Configuration</param>
        /// <param name="_territoryCollection">Collection of record name and last updated territory</param>
        /// <param name="_entityterritoryCollection">Collection of record id and last updated territory</param>
        /// <param name="allGeography">All geography records</param>

        public void assignTerritoryBasedOnTerrAssRules(Dictionary<string, object> recEntityMapCollection, EntityCollection _entityRecords, CRMHandler _crmHandler, DataTable _dtEntityRecords, List<Entity> entityRecordsCollForUpdate, Entity defaultconfiguration, Dictionary<string, string> _territoryCollection, Dictionary<string, string> _entityterritoryCollection, EntityCollection allGeography)
        {
            // Replaced by the entity map of each entity group. The map holds attribute names keyed
            // by roles such as OverrideTerritory, TerritoryId, MultipleTerritoryId, Latitude and
            // Longitude. Keys read with the indexer below must exist, or a KeyNotFoundException is
            // wrapped by the catch at the end.
            Dictionary<string, object> recEntityMap = new Dictionary<string, object>();
            bool lCheckWithinBoundaries = false;
            bool lCheckRecordForAssRule = false;
            bool lAllowToAssign = false;
            // True when the record's override-territory attribute is set. Such records run the
            // full rule cascade even if a territory is already assigned.
            bool lowerFlag = false;
            try
            {
                // One group per logical name, so the entity map and rule list are read once per
                // entity type and not once per record.
                var recordsGroupedByEntity = _entityRecords.Entities.GroupBy(u => u.LogicalName).ToList();
                // Resets state left by an earlier call. Owner updates still queued from a previous
                // run are discarded here.
                entityRecWithOwnerValueCollForUpdate.Clear();
                _entityMapAssRules.Clear();
                foreach (var recordsItem in recordsGroupedByEntity)
                {
                    // Fetch results cached by checkRecordForAssignmentRule are reused only within
                    // one entity group.
                    _assignmentRulesResultColl.Clear();
                    //Read entity map of current entity
                    recEntityMap = readEntityMapForCurrentEntity(recEntityMapCollection, recordsItem.FirstOrDefault(), _crmHandler);

                    //Read assignment rules of current entity
                    EntityCollection assrules = new EntityCollection();
                    // Returns an empty collection when the entity map lacks EntityName or
                    // EntityMapId. That sends the whole group to the geography fallback in the
                    // else branch at the end of this loop.
                    assrules = readAssignmentRules(recordsItem.FirstOrDefault(), recEntityMap, _crmHandler);
                    // isOver means the record already has a territory. It is declared outside the
                    // record loop, so it keeps the previous record's value when lowerFlag skips
                    // the check below. The test at the cascade entry reads lowerFlag first, so
                    // that stale value is not used.
                    bool isOver = false;
                    if (assrules.Entities.Count > 0)
                    {
                        int cnt = 0;
                        foreach (var item in recordsItem)
                        {
                            lowerFlag = false;
                            // Only an override attribute that is present and converts to true sets
                            // lowerFlag. A missing attribute or an explicit false both leave it
                            // false. Convert.ToBoolean throws on values it cannot convert, and the
                            // outer catch wraps that.
                            if (item != null && item.Attributes.ContainsKey(recEntityMap["OverrideTerritory"].ToString()) && !Convert.ToBoolean(item[recEntityMap["OverrideTerritory"].ToString()]))
                                lowerFlag = false;
                            else if (item != null && item.Attributes.ContainsKey(recEntityMap["OverrideTerritory"].ToString()) && Convert.ToBoolean(item[recEntityMap["OverrideTerritory"].ToString()]))
                                lowerFlag = true;
                            if (!lowerFlag)
                            {
                                // In multiple-territory mode, "already assigned" means at least
                                // one territory is linked through the many-to-many relationship
                                // named by MultipleTerritoryId. Otherwise it means the single
                                // TerritoryId attribute is present on the record.
                                if (defaultconfiguration != null && defaultconfiguration.Attributes.Contains("lorleza_allowmultipleterritory") && !string.IsNullOrEmpty(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"].ToString()) && Convert.ToBoolean(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"]))
                                {
                                    // Counts the territories already linked to this record through
                                    // the relationship. Zero means the record still needs
                                    // territories.
                                    int count = readMultipleTerritoryForCurrentReccord(item.LogicalName, item.Id, recEntityMap["MultipleTerritoryId"].ToString(), _crmHandler);
                                    if (count > 0)
                                    {
                                        //same territory
                                        isOver = true;
                                    }
                                    else
                                    {
                                        //different territory
                                        isOver = false;
                                    }
                                }
                                else
                                {
                                    // Only the presence of the attribute is tested; its value is
                                    // not inspected.
                                    if (item.Attributes.ContainsKey(recEntityMap["TerritoryId"].ToString()))
                                        isOver = true;
                                    else
                                        isOver = false;
                                }
                            }
                            // Records with override set, or with no existing territory, go through
                            // the full rule cascade. Records that already have a territory and no
                            // override only receive owner-only rules, in the else branch further
                            // down.
                            if (lowerFlag || (!lowerFlag && !isOver))
                            {
                                // updateFlag counts the rules visited and flag records whether any
                                // rule matched. Together they detect the last rule with nothing
                                // matched, which triggers the geography fallback. Rules are
                                // visited by lorleza_order, so every rule must carry that
                                // attribute or OrderBy throws.
                                int updateFlag = 0;
                                bool flag = false;
                                // Console progress counter shared by both branches, incremented
                                // once per record handled.
                                Console.WriteLine("Record=" + cnt++);
                                //read all assignment rule assigned to entity and perform assignment of territory or owner according assignmnet rule and configurations
                                foreach (var rule in assrules.Entities.OrderBy(x => x.Attributes["lorleza_order"]).ToList())
                                {
                                    lCheckWithinBoundaries = false;
                                    lCheckRecordForAssRule = false;
                                    lAllowToAssign = false;
                                    // Incremented for every rule, including rules without fetch
                                    // XML. This keeps the comparison with assrules.Entities.Count
                                    // tied to the rule's position in the order.
                                    updateFlag = updateFlag + 1;
                                    // Rules without fetch XML are skipped entirely, including the
                                    // fallback check in the else part. When the last rule in order
                                    // has no fetch XML, the geography fallback is not reached for
                                    // this record.
                                    if (rule.Attributes.Contains("lorleza_fetchxml"))
                                    {
                                        // For territory rules, the record must both lie inside one
                                        // of the rule territory's geographies and appear in the
                                        // rule's fetch results when lorleza_overwritelocation is
                                        // false. When it is true, only the fetch results count.
                                        // When the attribute is absent, neither branch runs and
                                        // the rule does not apply.
                                        if (rule.Attributes.Contains("lorleza_assignterritory"))
                                        {
                                            //Check checkbox overwrite other territory
                                            if (rule.Attributes.Contains("lorleza_overwritelocation") && !(bool)rule.Attributes["lorleza_overwritelocation"])
                                            {
                                                //check record is considered under geography                                               
                                                var geographyTerritory = allGeography.Entities.ToList().Where(item1 => item1.GetAttributeValue<EntityReference>("lorleza_territoryid").Id.ToString() == rule.GetAttributeValue<EntityReference>("lorleza_assignterritory").Id.ToString()).ToList();
                                                // Only geographies whose lorleza_territoryid matches
                                                // the rule's territory are tested. GetAttributeValue
                                                // returns null for a geography without that
                                                // attribute, so each geography must carry it before
                                                // .Id is read.
                                                var itemCollection = new List<Entity>();
                                                itemCollection.Add(item);
                                                // checkForSingleTerritory gets a one-record list, so
                                                // its result says whether this record lies inside
                                                // any polygon of those geographies.
                                                lCheckWithinBoundaries = checkForSingleTerritory(defaultconfiguration, recEntityMapCollection, recEntityMap, geographyTerritory, _crmHandler, itemCollection);
                                                //Check if record is valid for assignment rule
                                                lCheckRecordForAssRule = checkRecordForAssignmentRule(rule, item, _crmHandler);

                                                // Both the location test and the rule's fetch
                                                // results must agree before the rule may assign.
                                                if (lCheckWithinBoundaries && lCheckRecordForAssRule)
                                                {
                                                    //if assignment rule is valid then assign territory else do not assign and proceed to the next rule
                                                    lAllowToAssign = true;
                                                }
                                                else
                                                {
                                                    lAllowToAssign = false;
                                                }
                                            }
                                            else
                                            {
                                                //Overwrite other territory is checked then do not check record is within boundries
                                                //Check if record is valid for assignment rule
                                                if (rule.Attributes.Contains("lorleza_overwritelocation") && (bool)rule.Attributes["lorleza_overwritelocation"])
                                                {
                                                    // The location test is skipped here; membership in
                                                    // the rule's fetch results alone decides.
                                                    lCheckRecordForAssRule = checkRecordForAssignmentRule(rule, item, _crmHandler);
                                                    if (lCheckRecordForAssRule)
                                                    {
                                                        //if assignment rule is valid then assign territory else do not assign and proceed to the next rule
                                                        lAllowToAssign = true;
                                                    }
                                                    else
                                                    {
                                                        lAllowToAssign = false;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            //Only owner is found in assignment rule
                                            if (rule.Attributes.Contains("lorleza_assignowner"))
                                                lAllowToAssign = checkRecordForAssignmentRule(rule, item, _crmHandler);
                                            else
                                                lAllowToAssign = false;
                                        }
                                        // Once a rule matches, flag stays true for the rest of
                                        // this record's rules and blocks the default fallback,
                                        // even if later rules fail.
                                        if (lAllowToAssign)
                                        {
                                            flag = true;
                                            // The mode test is repeated per matched rule and reads
                                            // the same configuration value as the check before the
                                            // cascade.
                                            if (defaultconfiguration != null && defaultconfiguration.Attributes.Contains("lorleza_allowmultipleterritory") && !string.IsNullOrEmpty(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"].ToString()) && Convert.ToBoolean(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"]))
                                            {
                                                // In multiple-territory mode, a matched rule does
                                                // nothing when the entity map has no
                                                // MultipleTerritoryId key.
                                                if (recEntityMap.ContainsKey("MultipleTerritoryId"))
                                                {
                                                    //Write code for allowing multiple territory assignmnent fro record
                                                    if (!rule.Attributes.Contains("lorleza_assignterritory") && rule.Attributes.Contains("lorleza_assignowner"))
                                                    {
                                                        //Call territory function for updating latitude and longitude also for updating only owner
                                                        var item1 = item.LogicalName;
                                                        // Wraps the single record in a one-element IGrouping
                                                        // keyed by its logical name, because
                                                        // processTerritoryWithLatLong takes a grouping.
                                                        var entityRecordColl = new[] { item }.GroupBy(val => item1).First();
                                                        if (entityRecordColl != null)
                                                        {
                                                            EntityReference ownerDetails = null;
                                                            if (rule.Attributes.Contains("lorleza_assignowner"))
                                                            {
                                                                ownerDetails = (EntityReference)rule.Attributes["lorleza_assignowner"];
                                                            }
                                                            // For an owner-only rule, the geography polygons
                                                            // pick the territories and the rule supplies the
                                                            // owner. In this mode AssignMultipleTerritory queues
                                                            // that owner into
                                                            // entityRecWithOwnerValueCollForUpdate. No break
                                                            // follows, so later rules are still evaluated.
                                                            processTerritoryWithLatLong(defaultconfiguration, recEntityMapCollection, recEntityMap, allGeography, _crmHandler, entityRecordsCollForUpdate, _territoryCollection, _entityterritoryCollection, entityRecordColl, ownerDetails);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // For a territory rule, the territory link and the
                                                        // owner are queued separately. The link goes on the
                                                        // caller's list under the MultipleTerritoryId
                                                        // attribute, and the owner goes on the instance list
                                                        // for updateOwnerDetails. There is no break, so
                                                        // every matching rule adds its own territory.
                                                        Territory territory = new Territory();
                                                        Owner owner = new Owner();
                                                        Entity entity = new Entity(item.LogicalName);
                                                        if (rule.Attributes.Contains("lorleza_assignterritory"))
                                                        {
                                                            territory = new Territory();
                                                            territory.Id = ((EntityReference)rule.Attributes["lorleza_assignterritory"]).Id.ToString();
                                                            entity[recEntityMap["MultipleTerritoryId"].ToString()] = new EntityReference("territory", new Guid(territory.Id));
                                                            entity.Id = new Guid(item.Id.ToString());
                                                            entityRecordsCollForUpdate.Add(entity);
                                                        }
                                                        if (rule.Attributes.Contains("lorleza_assignowner"))
                                                        {
                                                            owner = new Owner();
                                                            owner.Id = ((EntityReference)rule.Attributes["lorleza_assignowner"]).Id.ToString();
                                                            Entity entityteritOwner = new Entity(item.LogicalName);
                                                            // Only the Id of the rule's owner reference is kept;
                                                            // the reference is rebuilt with the systemuser
                                                            // entity type.
                                                            entityteritOwner["ownerid"] = new EntityReference("systemuser", new Guid(owner.Id));
                                                            entityteritOwner.Id = new Guid(item.Id.ToString());
                                                            entityRecWithOwnerValueCollForUpdate.Add(entityteritOwner);
                                                        }
                                                        // territory.Id is set only when the rule names a
                                                        // territory; otherwise the two tracking dictionaries
                                                        // are left alone.
                                                        if (territory.Id != null)
                                                        {
                                                            // When the record is already tracked and this
                                                            // territory id is not yet in its id list, both
                                                            // comma-separated lists grow. Example: names "North"
                                                            // and ids "A" become "North,East" and "A,B" after a
                                                            // rule for East with id B. The id test is a
                                                            // substring match on the joined string.
                                                            if (_territoryCollection.ContainsKey(item.Id.ToString()) && _entityterritoryCollection.ContainsKey(item.Id.ToString()) && !_entityterritoryCollection[item.Id.ToString()].Contains(territory.Id.ToString()))
                                                            {
                                                                var lastTerritory = ((EntityReference)rule.Attributes["lorleza_assignterritory"]).Name.ToString();
                                                                if (!string.IsNullOrEmpty(_territoryCollection[item.Id.ToString()]))
                                                                {
                                                                    _territoryCollection[item.Id.ToString()] = _territoryCollection[item.Id.ToString()].ToString() + "," + lastTerritory;
                                                                    _entityterritoryCollection[item.Id.ToString()] = _entityterritoryCollection[item.Id.ToString()].ToString() + "," + territory.Id.ToString();
                                                                }
                                                                else
                                                                {
                                                                    // An empty name list is left as it is, and so is the
                                                                    // id list.
                                                                    _territoryCollection[item.Id.ToString()] = _territoryCollection[item.Id.ToString()].ToString();
                                                                    _entityterritoryCollection[item.Id.ToString()] = _entityterritoryCollection[item.Id.ToString()].ToString();
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Otherwise, entries are created for a record that
                                                                // is not yet tracked.
                                                                if (!_territoryCollection.ContainsKey(item.Id.ToString()))
                                                                {
                                                                    _territoryCollection.Add(item.Id.ToString(), ((EntityReference)rule.Attributes["lorleza_assignterritory"]).Name.ToString());
                                                                }
                                                                if (!_entityterritoryCollection.ContainsKey(item.Id.ToString()) || !_entityterritoryCollection[item.Id.ToString()].Contains(territory.Id.ToString()))
                                                                {
                                                                    _entityterritoryCollection.Add(item.Id.ToString(), territory.Id.ToString());
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }//end
                                            else
                                            {
                                                // Single-territory mode works through the
                                                // TerritoryId attribute, and nothing is assigned
                                                // when the entity map lacks that key.
                                                if (recEntityMap.ContainsKey("TerritoryId"))
                                                {
                                                    //Write code for allowing multiple territory assignmnent fro record
                                                    if (!rule.Attributes.Contains("lorleza_assignterritory") && rule.Attributes.Contains("lorleza_assignowner"))
                                                    {
                                                        //Call territory function for updating latitude and longitude also for updating only owner
                                                        var item1 = item.LogicalName;
                                                        var entityRecordColl = new[] { item }.GroupBy(val => item1).First();
                                                        if (entityRecordColl != null)
                                                        {
                                                            EntityReference ownerDetails = null;
                                                            if (rule.Attributes.Contains("lorleza_assignowner"))
                                                            {
                                                                ownerDetails = (EntityReference)rule.Attributes["lorleza_assignowner"];
                                                            }
                                                            // For an owner-only rule, the geography polygons
                                                            // choose the one territory, and
                                                            // processTerritoryWithLatLong writes the rule's
                                                            // owner onto the same update entity.
                                                            processTerritoryWithLatLong(defaultconfiguration, recEntityMapCollection, recEntityMap, allGeography, _crmHandler, entityRecordsCollForUpdate, _territoryCollection, _entityterritoryCollection, entityRecordColl, ownerDetails);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // For a territory rule in single-territory mode, the
                                                        // territory and owner go on one update entity in the
                                                        // caller's list. The break below stops at the first
                                                        // matching rule, so lower lorleza_order values win.
                                                        Territory territory = new Territory();
                                                        Owner owner = new Owner();
                                                        Entity entity = new Entity(item.LogicalName);
                                                        if (rule.Attributes.Contains("lorleza_assignterritory"))
                                                        {
                                                            territory = new Territory();
                                                            territory.Id = ((EntityReference)rule.Attributes["lorleza_assignterritory"]).Id.ToString();
                                                            entity[recEntityMap["TerritoryId"].ToString()] = new EntityReference("territory", new Guid(territory.Id));
                                                        }
                                                        if (rule.Attributes.Contains("lorleza_assignowner"))
                                                        {
                                                            owner = new Owner();
                                                            owner.Id = ((EntityReference)rule.Attributes["lorleza_assignowner"]).Id.ToString();
                                                            entity["ownerid"] = new EntityReference("systemuser", new Guid(owner.Id));
                                                        }
                                                        entity.Id = new Guid(item.Id.ToString());
                                                        entityRecordsCollForUpdate.Add(entity);
                                                        // Only the first territory name is recorded per
                                                        // record, and the id dictionary is not used on this
                                                        // path.
                                                        if (!_territoryCollection.ContainsKey(item.Id.ToString()))
                                                        {
                                                            _territoryCollection.Add(item.Id.ToString(), ((EntityReference)rule.Attributes["lorleza_assignterritory"]).Name.ToString());
                                                        }
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // if no territory and owner found and territory is not found due to geography , assign default config owner and territory
                                            if ((updateFlag == assrules.Entities.Count) && !flag)
                                            {
                                                var item1 = item.LogicalName;
                                                var entityRecordColl = new[] { item }.GroupBy(val => item1).First();
                                                if (entityRecordColl != null)
                                                {
                                                    EntityReference ownerDetails = null;
                                                    processTerritoryWithLatLong(defaultconfiguration, recEntityMapCollection, recEntityMap, allGeography, _crmHandler, entityRecordsCollForUpdate, _territoryCollection, _entityterritoryCollection, entityRecordColl, ownerDetails);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // The record keeps its territory, so only owner changes from rules
                                // are considered here.
                                Console.WriteLine("Record=" + cnt++);
                                // Rules are taken by lorleza_order here as well, and the first
                                // owner-only rule whose fetch results contain the record wins.
                                var assRules = assrules.Entities.OrderBy(x => x.Attributes["lorleza_order"]).ToList();
                                //read all assignment rules assigned to entity and assign the owner of the first rule that contains the record
                                foreach (var rule in assRules)
                                {
                                    if (rule.Attributes.Contains("lorleza_fetchxml"))
                                    {
                                        // Only rules with an owner and no territory qualify, which
                                        // leaves the existing territory untouched.
                                        if (!rule.Attributes.Contains("lorleza_assignterritory") && rule.Attributes.Contains("lorleza_assignowner"))
                                        {
                                            //Check if record is valid for assignment rule
                                            lCheckRecordForAssRule = checkRecordForAssignmentRule(rule, item, _crmHandler);
                                            if (lCheckRecordForAssRule)
                                            {
                                                EntityReference ownerDetails = null;
                                                if (rule.Attributes.Contains("lorleza_assignowner"))
                                                {
                                                    ownerDetails = (EntityReference)rule.Attributes["lorleza_assignowner"];
                                                }
                                                var updateEntity = new Entity(item.LogicalName);
                                                if (ownerDetails != null)
                                                {
                                                    var ownerDetail = new Owner();
                                                    ownerDetail.Id = ownerDetails.Id.ToString();
                                                    updateEntity["ownerid"] = new EntityReference("systemuser", new Guid(ownerDetail.Id));
                                                }
                                                updateEntity.Id = new Guid(item.Id.ToString());
                                                // Written at once through the service instead of
                                                // being queued, unlike the other assignment paths in
                                                // this method.
                                                _crmHandler._service.Update(updateEntity);
                                                // Stops at the first matching owner-only rule, so
                                                // later rules cannot replace the owner.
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
                        //iF ASSIGNMENT RULE TERRITORY IS NOT CONFIGURED THEN ASSIGN DEFAULT CONFIGURATION VALUE TO RECORD
                        EntityReference ownerDetails1 = null;
                        // With no rules for this entity type, the whole group goes through the
                        // geography polygons with no owner.
                        processTerritoryWithLatLong(defaultconfiguration, recEntityMapCollection, recEntityMap, allGeography, _crmHandler, entityRecordsCollForUpdate, _territoryCollection, _entityterritoryCollection, recordsItem, ownerDetails1);
                    }
                }
            }
            catch (Exception ex)
            {
                // The original exception is replaced. Only its message survives, prefixed by the
                // method name with no separator, and the stack trace is not carried over. The
                // other wrapping catches in this file use the same pattern.
                throw new Exception("AssignTerritoryBasedOnTerrAssRules" + ex.Message);
            }
        }


        /// <summary>
        /// check Record For Assignment Rule
        /// </summary>
        /// <param name="assignmentRule"></param>
        /// <param name="record"></param>
        /// <param name="_crmHandler"></param>
        /// <returns></returns>
        public bool checkRecordForAssignmentRule(Entity assignmentRule, Entity record, CRMHandler _crmHandler)
        {
            // Returns true only when the rule's fetch results contain a row whose primary id
            // equals this record's. A missing or empty fetch XML, an empty result, or metadata
            // that cannot be found all give false.
            bool lIsvalid = false;
            string fetchXml = string.Empty;
            EntityMetadata selectedEntity = new EntityMetadata();
            //Retrieve entity metadata for get primary key field 
            EntityCollection fetchRecords = new EntityCollection();
            int iRecordsCount;
            try
            {
                //Read fetch xml of assignment rule and execute the fetch
                if (assignmentRule.Attributes.Contains("lorleza_fetchxml") && !string.IsNullOrEmpty(assignmentRule.Attributes["lorleza_fetchxml"].ToString()))
                {
                    //Check if result of ass rule is already present then use that collection instead of executing fetch again
                    if (_assignmentRulesResultColl.ContainsKey(assignmentRule.Attributes["lorleza_drasavanassignmentruleid"].ToString()))
                        fetchRecords = _assignmentRulesResultColl[assignmentRule.Attributes["lorleza_drasavanassignmentruleid"].ToString()];
                    else
                    {
                        // The first use of a rule in this entity group runs its fetch XML and
                        // stores the result under the rule id; later records reuse it. Every rule
                        // reaching here must carry lorleza_drasavanassignmentruleid, or the lookup
                        // throws.
                        fetchXml = assignmentRule.Attributes["lorleza_fetchxml"].ToString();
                        fetchRecords = _crmHandler._service.RetrieveMultiple(new FetchExpression(fetchXml));
                        _assignmentRulesResultColl.Add(assignmentRule.Attributes["lorleza_drasavanassignmentruleid"].ToString(), fetchRecords);
                    }
                    //scheck if assignment rule results contains record then record is valid for assignment rule

                    if (fetchRecords != null && fetchRecords.Entities.Count > 0)
                    {
                        // Metadata is cached by lower-case logical name, so the retrieve request
                        // happens once per entity type for the life of the instance.
                        if (_entityMetadata.ContainsKey(record.LogicalName.ToLower()))
                        {
                            selectedEntity = _entityMetadata[record.LogicalName.ToLower()];
                        }
                        else
                        {
                            selectedEntity = _crmHandler.ReterieveEntityMetadata(record.LogicalName.ToString().ToLower());
                            _entityMetadata.Add(record.LogicalName.ToString().ToLower(), selectedEntity);
                        }
                        if (selectedEntity != null)
                        {
                            // Compares primary id values as strings. Every fetched row and the
                            // record itself must include the primary id attribute, or the indexer
                            // throws and the catch wraps it. The scan is linear over the fetch
                            // results for each record checked.
                            iRecordsCount = fetchRecords.Entities.Where(p => p.Attributes[selectedEntity.PrimaryIdAttribute].ToString() == record[selectedEntity.PrimaryIdAttribute].ToString()).ToList().Count;
                            if (iRecordsCount > 0)
                                lIsvalid = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("checkRecordForAssignmentRule" + ex.Message);
            }
            return lIsvalid;
        }

        /// <summary>
        /// Update ownerdetails using executemultiple
        /// </summary>
        /// <param name="_crmHandler"></param>
        /// <param name="lowerCount"></param>
        /// <param name="upperCount"></param>
        /// <param name="_config"></param>
        public void updateOwnerDetails(CRMHandler _crmHandler, int lowerCount, int upperCount, ConfigurationDetails _config)
        {

            // lowerCount is the first index sent and upperCount the last index of the first batch,
            // inclusive. Each later batch holds at most 100 entities.
            int cnt1 = lowerCount;
            int cnt2 = upperCount;
            try
            {
                // Keeps the first queued entity per record id, so a record that matched several
                // rules gets one owner update, taken from the earliest entry. Each distinct id
                // scans the whole list, so the cost grows with the square of its length.
                entityRecWithOwnerValueCollForUpdate = entityRecWithOwnerValueCollForUpdate.Select(x => x.Id).Distinct().Select(x => entityRecWithOwnerValueCollForUpdate.FirstOrDefault(r => r.Id == x)).ToList();
                // Clamps the end of the first batch to the list size; the clamp inside the loop
                // then turns that into the last valid index.
                if (cnt2 > entityRecWithOwnerValueCollForUpdate.Count)
                {
                    cnt2 = entityRecWithOwnerValueCollForUpdate.Count;
                }
                // Worked trace with lowerCount 0, upperCount 100 and 250 entries: indices 0 to 100
                // go in the first request. j is then set to 100, and the loop increment starts the
                // next batch at 101, so the batches are 101 to 200 and then 201 to 249. After that
                // j is 249, increments to 250 and the loop ends. An empty list skips the loop.
                for (var j = cnt1; j < entityRecWithOwnerValueCollForUpdate.Count; j++)//count/100
                {
                    // Create an ExecuteMultipleRequest object.
                    var updateRequestCollection = new ExecuteMultipleRequest()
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
                    // Keeps the inclusive end index inside the list, so the inner loop never reads
                    // past the last entry.
                    if (cnt2 >= entityRecWithOwnerValueCollForUpdate.Count)
                    {
                        cnt2 = entityRecWithOwnerValueCollForUpdate.Count - 1;
                    }
                    for (var i = j; i <= cnt2; i++)
                    {
                        var UpdateRequest = new UpdateRequest { Target = entityRecWithOwnerValueCollForUpdate[i] };
                        updateRequestCollection.Requests.Add(UpdateRequest);
                    }
                    // With ContinueOnError set, failures of single updates are reported in the
                    // response rather than thrown. This method does not read the response.
                    var responseWithResults = (ExecuteMultipleResponse)_crmHandler._service.Execute(updateRequestCollection);
                    // j becomes the last index sent, and the for-loop increment starts the next
                    // batch one past it. cnt1 keeps that index as the resume point for a retry.
                    j = cnt2;
                    cnt1 = cnt2;
                    // The next batch ends 100 places after the last index sent, so batches after
                    // the first hold at most 100 requests.
                    cnt2 = j + 100;
                    if (cnt2 >= entityRecWithOwnerValueCollForUpdate.Count)
                    {
                        cnt2 = entityRecWithOwnerValueCollForUpdate.Count - 1;
                    }
                }
            }
            catch (Exception ex)
            {
                // A set of connection and authentication failure texts, compared in lower case,
                // triggers a fresh login and a recursive call that resumes at cnt1. After a
                // completed batch, cnt1 holds that batch's last index, so that entity is sent
                // again with the failed batch. Any other error is wrapped and rethrown.
                if (ex.Message.ToLowerInvariant().Contains("the security token could not be authenticated or authorized") || ex.Message.ToLowerInvariant().Contains("this could also be due to an http request context being aborted by the server") || ex.Message.ToLowerInvariant().Contains("an unsecured or incorrectly secured fault was received from the other party") || ex.Message.ToLowerInvariant().Contains("the request channel timed out while waiting for a reply") || ex.Message.ToLowerInvariant().Contains("the http request is unauthorized with client authentication scheme 'anonymous'.") || ex.Message.ToLowerInvariant().Contains("a connection that was expected to be kept alive was closed by the server"))
                {
                    _crmHandler.Login(_config);
                    updateOwnerDetails(_crmHandler, cnt1, cnt2, _config);
                }
                else
                    throw new Exception("updateOwnerDetails" + ex.Message);
            }
        }

        /// <summary>
        /// Function for updating lattitude and longitude of entity record and invokes assing terr based on lat long
        /// </summary>
        /// <param name="defaultconfiguration"></param>
        /// <param name="recEntityMapCollection"></param>
        /// <param name="recEntityMap"></param>
        /// <param name="allGeography"></param>
        /// <param name="_crmHandler"></param>
        /// <param name="entityRecordsCollForUpdate"></param>
        /// <param name="_territoryCollection"></param>
        /// <param name="_entityterritoryCollection"></param>
        /// <param name="entityRecordColl"></param>
        /// <param name="ownerDetails"></param>
        public void processTerritoryWithLatLong(Entity defaultconfiguration, Dictionary<string, object> recEntityMapCollection, Dictionary<string, object> recEntityMap, EntityCollection allGeography, CRMHandler _crmHandler, List<Entity> entityRecordsCollForUpdate, Dictionary<string, string> _territoryCollection, Dictionary<string, string> _entityterritoryCollection, IGrouping<string, Entity> entityRecordColl, EntityReference ownerDetails)
        {
            // ownerDetails may be null, and then no owner is written. In single-territory mode,
            // each record takes the territory of the first geography, in allGeography order, whose
            // polygons contain its coordinates.
            try
            {
                string geoName = string.Empty;
                bool lCheckWithinBoundaries = false;
                Territory territory = null;
                // A working copy of the group. Matched records are removed from it so that later
                // geographies skip them.
                List<Entity> entityRecords = new List<Entity>(entityRecordColl);

                //check for multiple territory
                if (defaultconfiguration != null && defaultconfiguration.Attributes.Contains("lorleza_allowmultipleterritory") && !string.IsNullOrEmpty(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"].ToString()) && Convert.ToBoolean(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"]))
                {
                    Console.WriteLine("Multiple Terr Start time : " + DateTime.Now);
                    // Multiple-territory mode hands the whole group, with the owner, to
                    // AssignMultipleTerritory and does none of the single-territory work below.
                    AssignMultipleTerritory(allGeography, recEntityMapCollection, recEntityMap, entityRecordsCollForUpdate, _territoryCollection, _entityterritoryCollection, _crmHandler, entityRecordColl, ownerDetails);
                }//end
                else
                {
                    // Used for an early stop once the caller's list has grown by one entry per
                    // record. Example: 10 entries already queued and 3 records give 13, so the
                    // scan ends when the third record is assigned. Records that never get an entry
                    // keep the scan running through every geography.
                    int totalRecordsToBeCalculated = entityRecordsCollForUpdate.Count + entityRecords.ToList().Count;
                    if (allGeography != null && allGeography.Entities.Count > 0)
                    {
                        foreach (var geography in allGeography.Entities)
                        {
                            List<List<Location>> listGeo = new List<List<Location>>();
                            string[] cordinates = null;
                            // The coordinate text may hold several polygon definitions separated
                            // by "|||". ProcessGeographies turns each non-empty piece into
                            // polygons, and empty pieces are skipped.
                            string[] splitter = { "|||" };
                            if (geography.Attributes.Contains("lorleza_name"))
                            {
                                geoName = geography["lorleza_name"].ToString();
                            }
                            if (geography.Attributes.Contains("lorleza_coordinates"))
                            {
                                // Coordinates come from the geography's own attribute when
                                // present.
                                cordinates = Convert.ToString(geography["lorleza_coordinates"]).Split(splitter, StringSplitOptions.None);
                            }
                            else
                            {
                                string notes = string.Empty;
                                // Otherwise, the coordinate text comes from the geography's notes
                                // through RetrieveGeographyNotes. That is one service call per
                                // such geography each time this method runs.
                                notes = _crmHandler.RetrieveGeographyNotes(geography.Id, _crmHandler._service);
                                cordinates = Convert.ToString(notes).Split(splitter, StringSplitOptions.None);
                            }

                            for (int i = 0; i < cordinates.Length; i++)
                            {
                                if (!string.IsNullOrEmpty(cordinates[i]))
                                {
                                    listGeo.AddRange(_crmHandler.ProcessGeographies(Convert.ToString(cordinates[i])));
                                }
                            }

                            // The loop runs over a copy because matched records are removed from
                            // entityRecords inside it. Removing items from a List that is being
                            // enumerated would throw InvalidOperationException.
                            var entityRecords1 = new List<Entity>(entityRecords);
                            foreach (var item in entityRecords1)
                            {
                                if (recEntityMapCollection.ContainsKey(item.LogicalName.ToLower()))
                                {
                                    // Entity maps are looked up by lower-case logical name and
                                    // fetched on a miss. recEntityMap is reassigned for each
                                    // record, so mixed entity types in one group each use their
                                    // own map.
                                    recEntityMap = (Dictionary<string, object>)recEntityMapCollection[item.LogicalName.ToLower()];
                                }
                                else
                                {
                                    recEntityMap = _crmHandler.RetrieveEntityMap(item.LogicalName);
                                    recEntityMapCollection.Add(item.LogicalName, recEntityMap);
                                }

                                lCheckWithinBoundaries = false;
                                // A record lacking either coordinate attribute is never inside a
                                // geography. Unlike AssignMultipleTerritory, zero coordinates are
                                // still tested here.
                                if (item.Attributes.ContainsKey(recEntityMap["Latitude"].ToString()) && item.Attributes.ContainsKey(recEntityMap["Longitude"].ToString()))
                                {
                                    foreach (var lgeo in listGeo)
                                    {
                                        // Polygons are tried in order, and the first one that
                                        // contains the point ends the search for this geography.
                                        lCheckWithinBoundaries = _crmHandler.polygonSearch(lgeo, Convert.ToDouble(item[recEntityMap["Latitude"].ToString()]), Convert.ToDouble(item[recEntityMap["Longitude"].ToString()]));
                                        if (lCheckWithinBoundaries)
                                            break;
                                    }
                                }

                                // A geography without lorleza_territoryid can contain a record
                                // without claiming it, which leaves the record for later
                                // geographies.
                                if (lCheckWithinBoundaries && (geography.Attributes.Contains("lorleza_territoryid")))
                                {
                                    // Removed even when the map has no TerritoryId key, so such a
                                    // record is neither assigned nor tested against later
                                    // geographies.
                                    entityRecords.Remove(item);
                                    if (recEntityMap.ContainsKey("TerritoryId"))
                                    {
                                        territory = new Territory();
                                        territory.Id = ((EntityReference)geography["lorleza_territoryid"]).Id.ToString();
                                        Entity entity = new Entity(item.LogicalName);
                                        entity[recEntityMap["TerritoryId"].ToString()] = new EntityReference("territory", new Guid(territory.Id));
                                        if (ownerDetails != null)
                                        {
                                            var owner = new Owner();
                                            owner.Id = ownerDetails.Id.ToString();
                                            entity["ownerid"] = new EntityReference("systemuser", new Guid(owner.Id));
                                        }
                                        entity.Id = new Guid(item.Id.ToString());
                                        // Territory and owner travel on one update entity in the
                                        // caller's list, keyed by the record id.
                                        entityRecordsCollForUpdate.Add(entity);
                                        // Only the first territory name per record is recorded; an
                                        // existing entry is kept.
                                        if (!_territoryCollection.ContainsKey(item.Id.ToString()))
                                        {
                                            _territoryCollection.Add(item.Id.ToString(), ((EntityReference)geography["lorleza_territoryid"]).Name.ToString());
                                        }
                                    }
                                }
                            }
                            // Stops scanning geographies once every record counted in
                            // totalRecordsToBeCalculated has an entry in the update list.
                            if (entityRecordsCollForUpdate.Count >= totalRecordsToBeCalculated) { break; }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("processTerritoryWithLatLong" + ex.Message);
            }
        }

        /// <summary>
        /// Assing multiple territory.
        /// </summary>
        /// <param name="allGeography"></param>
        /// <param name="recEntityMapCollection"></param>
        /// <param name="recEntityMap"></param>
        /// <param name="entityRecordColl"></param>
        /// <param name="entityRecordsCollForUpdate"></param>
        /// <param name="_territoryCollection"></param>
        /// <param name="_entityterritoryCollection"></param>
        /// <param name="_crmHandler"></param>
        public void AssignMultipleTerritory(EntityCollection allGeography, Dictionary<string, object> recEntityMapCollection, Dictionary<string, object> recEntityMap, List<Entity> entityRecordsCollForUpdate, Dictionary<string, string> _territoryCollection, Dictionary<string, string> _entityterritoryCollection, CRMHandler _crmHandler, IGrouping<string, Entity> entityRecordColl, EntityReference ownerDetails)
        {
            // Unlike the single-territory path, records are not removed after a match, so a record
            // inside several geographies gets one MultipleTerritoryId entry per territory. The
            // check of _entityterritoryCollection keeps a territory already tracked for a record
            // from being queued twice.
            try
            {
                Territory territory = null;
                string geoName = "";
                bool lCheckWithinBoundaries = false;

                if (allGeography != null && allGeography.Entities.Count > 0)
                {

                    // Each geography's polygons are built once and tested against every record in
                    // the group.
                    foreach (var geography in allGeography.Entities)
                    {
                        List<List<Location>> listGeo = new List<List<Location>>();
                        string[] cordinates = null;
                        // Same coordinate parsing as processTerritoryWithLatLong: pieces split on
                        // "|||", with notes used when the attribute is missing.
                        string[] splitter = { "|||" };
                        if (geography.Attributes.Contains("lorleza_name"))
                        {
                            geoName = geography["lorleza_name"].ToString();
                        }
                        if (geography.Attributes.Contains("lorleza_coordinates"))
                        {
                            cordinates = Convert.ToString(geography["lorleza_coordinates"]).Split(splitter, StringSplitOptions.None);
                        }
                        else
                        {
                            string notes = string.Empty;
                            notes = _crmHandler.RetrieveGeographyNotes(geography.Id, _crmHandler._service);
                            cordinates = Convert.ToString(notes).Split(splitter, StringSplitOptions.None);
                        }

                        for (int i = 0; i < cordinates.Length; i++)
                        {
                            if (!string.IsNullOrEmpty(cordinates[i]))
                            {
                                listGeo.AddRange(_crmHandler.ProcessGeographies(Convert.ToString(cordinates[i])));
                            }
                        }

                        // The outer loop reuses the full group for every geography, because
                        // matches do not exclude a record here.
                        var entityRecords1 = new List<Entity>(entityRecordColl);
                        foreach (var item in entityRecords1)
                        {
                            // territory.Id names the geography's territory and is used for the
                            // duplicate check that follows.
                            if (geography.Attributes.Contains("lorleza_territoryid"))
                            {
                                territory = new Territory();
                                territory.Id = ((EntityReference)geography["lorleza_territoryid"]).Id.ToString();
                            }
                            else
                            {
                                territory.Id = "";
                            }
                            // Skips records with an empty id and records whose tracked id list
                            // already contains this territory id.
                            if ((item.Id != Guid.Empty) && (!_entityterritoryCollection.ContainsKey(item.Id.ToString()) || !_entityterritoryCollection[item.Id.ToString()].Contains(territory.Id.ToString())))
                            {
                                // The entity map is looked up per record by lower-case logical
                                // name and fetched on a miss.
                                if (recEntityMapCollection.ContainsKey(item.LogicalName.ToLower()))
                                {
                                    recEntityMap = (Dictionary<string, object>)recEntityMapCollection[item.LogicalName.ToLower()];
                                }
                                else
                                {
                                    recEntityMap = _crmHandler.RetrieveEntityMap(item.LogicalName);
                                    recEntityMapCollection.Add(item.LogicalName, recEntityMap);
                                }
                                // Only entity types whose map names a MultipleTerritoryId
                                // attribute can take multiple territories.
                                if (recEntityMap.ContainsKey("MultipleTerritoryId") && !string.IsNullOrEmpty(recEntityMap["MultipleTerritoryId"].ToString()))
                                {
                                    lCheckWithinBoundaries = false;
                                    // Both coordinates must be present and non-zero, so a record
                                    // at exactly zero latitude or longitude counts as having no
                                    // location.
                                    if (item.Attributes.ContainsKey(recEntityMap["Latitude"].ToString()) && item.Attributes.ContainsKey(recEntityMap["Longitude"].ToString()) && Convert.ToDouble(item[recEntityMap["Latitude"].ToString()]) != 0 && Convert.ToDouble(item[recEntityMap["Longitude"].ToString()]) != 0)
                                    {
                                        foreach (var lgeo in listGeo)
                                        {
                                            lCheckWithinBoundaries = _crmHandler.polygonSearch(lgeo, Convert.ToDouble(item[recEntityMap["Latitude"].ToString()]), Convert.ToDouble(item[recEntityMap["Longitude"].ToString()]));
                                            if (lCheckWithinBoundaries)
                                                break;
                                        }
                                    }
                                    if (lCheckWithinBoundaries && geography.Attributes.Contains("lorleza_territoryid"))
                                    {
                                        if (recEntityMap.ContainsKey("MultipleTerritoryId"))
                                        {
                                            territory.Id = ((EntityReference)geography["lorleza_territoryid"]).Id.ToString();
                                            Entity entity = new Entity(item.LogicalName);
                                            // The update entity carries only the
                                            // relationship-mapped attribute. The owner is queued
                                            // separately on the instance list so
                                            // updateOwnerDetails can send it in batches.
                                            entity[recEntityMap["MultipleTerritoryId"].ToString()] = new EntityReference("territory", new Guid(territory.Id));
                                            entity.Id = new Guid(item.Id.ToString());
                                            entityRecordsCollForUpdate.Add(entity);
                                            if (ownerDetails != null)
                                            {
                                                var owner = new Owner();
                                                owner.Id = ownerDetails.Id.ToString();
                                                Entity entityteritOwner = new Entity(item.LogicalName);
                                                entityteritOwner["ownerid"] = new EntityReference("systemuser", new Guid(owner.Id));
                                                entityteritOwner.Id = new Guid(item.Id.ToString());
                                                entityRecWithOwnerValueCollForUpdate.Add(entityteritOwner);
                                            }
                                            // Same tracking as in
                                            // assignTerritoryBasedOnTerrAssRules: the name and id
                                            // are appended when the record is tracked and lacks
                                            // this id; otherwise, entries are created for a new
                                            // record.
                                            if (_territoryCollection.ContainsKey(item.Id.ToString()) && _entityterritoryCollection.ContainsKey(item.Id.ToString()) && !_entityterritoryCollection[item.Id.ToString()].Contains(territory.Id.ToString()))
                                            {
                                                var lastTerritory = ((EntityReference)geography["lorleza_territoryid"]).Name.ToString();
                                                if (!string.IsNullOrEmpty(_territoryCollection[item.Id.ToString()]))
                                                {
                                                    _territoryCollection[item.Id.ToString()] = _territoryCollection[item.Id.ToString()].ToString() + "," + lastTerritory;
                                                    _entityterritoryCollection[item.Id.ToString()] = _entityterritoryCollection[item.Id.ToString()].ToString() + "," + territory.Id.ToString();
                                                }
                                                else
                                                {
                                                    _territoryCollection[item.Id.ToString()] = _territoryCollection[item.Id.ToString()].ToString();
                                                    _entityterritoryCollection[item.Id.ToString()] = _entityterritoryCollection[item.Id.ToString()].ToString();
                                                }
                                            }
                                            else
                                            {
                                                if (!_territoryCollection.ContainsKey(item.Id.ToString()))
                                                {
                                                    _territoryCollection.Add(item.Id.ToString(), ((EntityReference)geography["lorleza_territoryid"]).Name.ToString());
                                                }
                                                if (!_entityterritoryCollection.ContainsKey(item.Id.ToString()) || !_entityterritoryCollection[item.Id.ToString()].Contains(territory.Id.ToString()))
                                                {
                                                    _entityterritoryCollection.Add(item.Id.ToString(), territory.Id.ToString());
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception)
            {
                // "throw;" rethrows with the original stack trace, unlike the wrapping catches
                // elsewhere in this file.
                throw;
            }
        }

        /// <summary>
        /// Function for reading entity map of current entity
        /// </summary>
        /// <param name="recEntityMapCollection">Entity map collection</param>
        /// <param name="recEntity">Current entity for which entity map to be read</param>
        /// <param name="_crmHandler">CRM Handler</param>
        /// <returns>Entity map</returns>
        public Dictionary<string, object> readEntityMapForCurrentEntity(Dictionary<string, object> recEntityMapCollection, Entity recEntity, CRMHandler _crmHandler)
        {

            // The cache lookup uses the lower-case logical name, while a newly fetched map is
            // stored under the name as given. The two keys agree because CRM logical names are
            // lower case.
            Dictionary<string, object> recEntityMap = new Dictionary<string, object>();
            try
            {
                //Check if entity map for current entity is already read and present in array
                if (recEntityMapCollection.ContainsKey(recEntity.LogicalName.ToLower()))
                {
                    recEntityMap = (Dictionary<string, object>)recEntityMapCollection[recEntity.LogicalName.ToLower()];
                }
                else
                {
                    // On a miss, the map is fetched and added to the caller's collection, so later
                    // lookups for the same entity type reuse it.
                    recEntityMap = _crmHandler.RetrieveEntityMap(recEntity.LogicalName);
                    recEntityMapCollection.Add(recEntity.LogicalName, recEntityMap);

                }
            }
            catch (Exception ex)
            {
                throw new Exception("readEntityMapForCurrentEntity" + ex.Message);
            }
            return recEntityMap;
        }
        /// <summary>
        /// Function to read assignment rhules for current entity map
        /// </summary>
        /// <param name="recEntity">Entity for which assignment rule to be read</param>
        /// <param name="recEntityMap">Entity for which entity map is read</param>
        /// <param name="_crmHandler"></param>
        /// <returns></returns>
        public EntityCollection readAssignmentRules(Entity recEntity, Dictionary<string, object> recEntityMap, CRMHandler _crmHandler)
        {
            // Queries the rules for the current entity map through
            // readMapAssRulesForCurrentEntity. The result is also recorded in _entityMapAssRules
            // under the lower-case logical name.
            Dictionary<string, EntityCollection> entityMapAssRules = new Dictionary<string, EntityCollection>();
            EntityCollection assrules = new EntityCollection();
            try
            {
                if (entityMapAssRules.ContainsKey(recEntity.LogicalName.ToLower()))
                {
                    entityMapAssRules.Clear();
                    entityMapAssRules.Add(recEntity.LogicalName.ToString().ToLower(), _entityMapAssRules[recEntity.LogicalName.ToString().ToLower()]);
                }
                else
                {
                    EntityCollection AssRuls = readMapAssRulesForCurrentEntity(recEntityMap, _crmHandler);
                    entityMapAssRules.Add(recEntity.LogicalName.ToString().ToLower(), AssRuls);
                    // Add throws on a duplicate key. assignTerritoryBasedOnTerrAssRules clears
                    // this dictionary and reads each logical name once per call, which prevents a
                    // duplicate.
                    _entityMapAssRules.Add(recEntity.LogicalName.ToString().ToLower(), AssRuls);
                }
                assrules = entityMapAssRules[recEntity.LogicalName.ToString().ToLower()];
            }
            catch (Exception ex)
            {
                throw new Exception("readAssignmentRules" + ex.Message);
            }
            return assrules;
        }

        /// <summary>
        /// Function to read assignment rhules for current entity map
        /// </summary>
        /// <param name="recEntityMap">Entity for which final fetchxml to be read</param>
        /// <returns>Assignment Rule records</returns>
        public EntityCollection readMapAssRulesForCurrentEntity(Dictionary<string, object> recEntityMap, CRMHandler _crmHandler)
        {
            // Returns an empty collection when the map lacks EntityName or EntityMapId. The caller
            // treats that as "no rules" and uses the geography fallback.
            EntityCollection _resultAssignmentrules = new EntityCollection();
            try
            {
                if (recEntityMap.ContainsKey("EntityName") && recEntityMap.ContainsKey("EntityMapId"))
                {
                    // Selects the rules linked to this entity map. SecurityElement.Escape keeps
                    // quotes, ampersands and angle brackets in the map values from breaking the
                    // XML attributes. Results are ordered by name here, but the caller sorts them
                    // again by lorleza_order.
                    string fetch = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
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
                              <condition attribute='lorleza_entitymap' operator='eq' uiname='" + SecurityElement.Escape(Convert.ToString(recEntityMap["EntityName"])) + @"' uitype='lorleza_entitymap' value='" + SecurityElement.Escape(Convert.ToString(recEntityMap["EntityMapId"])) + @"' />
                            </filter>
                          </entity>
                        </fetch>";
                    // Runs the query as a single RetrieveMultiple call.
                    _resultAssignmentrules = _crmHandler._service.RetrieveMultiple(new FetchExpression(fetch));
                }
            }
            catch (Exception ex)
            {
                throw new Exception("readMapAssRulesForCurrentEntity" + ex.Message);
            }

            return _resultAssignmentrules;
        }

        /// <summary>
        /// Check for single TerritoryId
        /// </summary>
        /// <param name="defaultconfiguration"></param>
        /// <param name="recEntityMapCollection"></param>
        /// <param name="recEntityMap"></param>
        /// <param name="allGeography"></param>
        /// <param name="_crmHandler"></param>
        /// <param name="entityRecordColl"></param>
        public bool checkForSingleTerritory(Entity defaultconfiguration, Dictionary<string, object> recEntityMapCollection, Dictionary<string, object> recEntityMap, List<Entity> allGeography, CRMHandler _crmHandler, List<Entity> entityRecordColl)
        {
            // Returns true when a record in the list lies inside any polygon of the given
            // geographies, and the scan stops at the first geography with a hit. The caller passes
            // one record and only the geographies of one territory.
            string geoName = string.Empty;
            bool lCheckWithinBoundaries = false;
            try
            {
                Territory territory = null;
                List<Entity> entityRecords = new List<Entity>(entityRecordColl);


                //check for multiple territory
                if (defaultconfiguration != null && defaultconfiguration.Attributes.Contains("lorleza_allowmultipleterritory") && !string.IsNullOrEmpty(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"].ToString()) && Convert.ToBoolean(defaultconfiguration.Attributes["lorleza_allowmultipleterritory"]))
                {

                    // Multiple-territory branch: the same polygon test as AssignMultipleTerritory,
                    // but nothing is queued; only the hit result is kept.
                    Console.WriteLine("Multiple Terr Start time : " + DateTime.Now);
                    if (allGeography != null && allGeography.Count > 0)
                    {

                        foreach (var geography in allGeography)
                        {
                            List<List<Location>> listGeo = new List<List<Location>>();
                            string[] cordinates = null;
                            // Coordinate text is split on "|||" exactly as in
                            // processTerritoryWithLatLong, with the notes used when the attribute
                            // is missing.
                            string[] splitter = { "|||" };
                            if (geography.Attributes.Contains("lorleza_name"))
                            {
                                geoName = geography["lorleza_name"].ToString();
                            }
                            if (geography.Attributes.Contains("lorleza_coordinates"))
                            {
                                cordinates = Convert.ToString(geography["lorleza_coordinates"]).Split(splitter, StringSplitOptions.None);
                            }
                            else
                            {
                                string notes = string.Empty;
                                notes = _crmHandler.RetrieveGeographyNotes(geography.Id, _crmHandler._service);
                                cordinates = Convert.ToString(notes).Split(splitter, StringSplitOptions.None);
                            }

                            for (int i = 0; i < cordinates.Length; i++)
                            {
                                if (!string.IsNullOrEmpty(cordinates[i]))
                                {
                                    listGeo.AddRange(_crmHandler.ProcessGeographies(Convert.ToString(cordinates[i])));
                                }
                            }

                            var entityRecords1 = new List<Entity>(entityRecordColl);
                            foreach (var item in entityRecords1)
                            {
                                if (geography.Attributes.Contains("lorleza_territoryid"))
                                {
                                    territory = new Territory();
                                    territory.Id = ((EntityReference)geography["lorleza_territoryid"]).Id.ToString();
                                }
                                else
                                {
                                    territory.Id = "";
                                }
                                // Records with an empty id are not tested in this branch.
                                if (item.Id != Guid.Empty)
                                {

                                    if (recEntityMapCollection.ContainsKey(item.LogicalName.ToLower()))
                                    {
                                        recEntityMap = (Dictionary<string, object>)recEntityMapCollection[item.LogicalName.ToLower()];
                                    }
                                    else
                                    {
                                        recEntityMap = _crmHandler.RetrieveEntityMap(item.LogicalName);
                                        recEntityMapCollection.Add(item.LogicalName, recEntityMap);
                                    }
                                    // In multiple-territory mode, a record counts only when its
                                    // map names a MultipleTerritoryId attribute and both
                                    // coordinates are present and non-zero. The single-territory
                                    // branch below applies neither condition.
                                    if (recEntityMap.ContainsKey("MultipleTerritoryId") && !string.IsNullOrEmpty(recEntityMap["MultipleTerritoryId"].ToString()))
                                    {
                                        if (item.Attributes.ContainsKey(recEntityMap["Latitude"].ToString()) && item.Attributes.ContainsKey(recEntityMap["Longitude"].ToString()) && Convert.ToDouble(item[recEntityMap["Latitude"].ToString()]) != 0 && Convert.ToDouble(item[recEntityMap["Longitude"].ToString()]) != 0)
                                        {
                                            foreach (var lgeo in listGeo)
                                            {
                                                lCheckWithinBoundaries = _crmHandler.polygonSearch(lgeo, Convert.ToDouble(item[recEntityMap["Latitude"].ToString()]), Convert.ToDouble(item[recEntityMap["Longitude"].ToString()]));
                                                if (lCheckWithinBoundaries)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }

                            }
                            // A hit in any polygon of this geography ends the scan and returns
                            // true.
                            if (lCheckWithinBoundaries) { break; }
                        }

                    }
                }
                else
                {
                    int totalRecordsToBeCalculated = entityRecordColl.ToList().Count;
                    if (allGeography != null && allGeography.Count > 0)
                    {

                        // Single-territory branch: only the presence of the coordinate attributes
                        // is required, and zero coordinates are still tested.
                        foreach (var geography in allGeography)
                        {
                            List<List<Location>> listGeo = new List<List<Location>>();
                            string[] cordinates = null;
                            string[] splitter = { "|||" };
                            if (geography.Attributes.Contains("lorleza_name"))
                            {
                                geoName = geography["lorleza_name"].ToString();
                            }
                            if (geography.Attributes.Contains("lorleza_coordinates"))
                            {
                                cordinates = Convert.ToString(geography["lorleza_coordinates"]).Split(splitter, StringSplitOptions.None);
                            }
                            else
                            {
                                string notes = string.Empty;
                                notes = _crmHandler.RetrieveGeographyNotes(geography.Id, _crmHandler._service);
                                cordinates = Convert.ToString(notes).Split(splitter, StringSplitOptions.None);
                            }

                            for (int i = 0; i < cordinates.Length; i++)
                            {
                                if (!string.IsNullOrEmpty(cordinates[i]))
                                {
                                    listGeo.AddRange(_crmHandler.ProcessGeographies(Convert.ToString(cordinates[i])));
                                }
                            }

                            // Entity maps are looked up per record by lower-case logical name and
                            // fetched on a miss, as in the other branch.
                            var entityRecords1 = new List<Entity>(entityRecords);
                            foreach (var item in entityRecords1)
                            {
                                if (recEntityMapCollection.ContainsKey(item.LogicalName.ToLower()))
                                {
                                    recEntityMap = (Dictionary<string, object>)recEntityMapCollection[item.LogicalName.ToLower()];
                                }
                                else
                                {
                                    recEntityMap = _crmHandler.RetrieveEntityMap(item.LogicalName);
                                    recEntityMapCollection.Add(item.LogicalName, recEntityMap);
                                }

                                if (item.Attributes.ContainsKey(recEntityMap["Latitude"].ToString()) && item.Attributes.ContainsKey(recEntityMap["Longitude"].ToString()))
                                {
                                    foreach (var lgeo in listGeo)
                                    {
                                        lCheckWithinBoundaries = _crmHandler.polygonSearch(lgeo, Convert.ToDouble(item[recEntityMap["Latitude"].ToString()]), Convert.ToDouble(item[recEntityMap["Longitude"].ToString()]));
                                        if (lCheckWithinBoundaries)
                                        {
                                            break;
                                        }
                                    }

                                }
                            }
                            // Stops at the first geography whose polygons contain the record.
                            if (lCheckWithinBoundaries) { break; }
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                throw new Exception("checkForSingleTerritory" + ex.Message);
            }
            return lCheckWithinBoundaries;
        }

        /// <summary>
        /// Check for multiple territory if already assigned.
        /// </summary>
        /// <param name="parententitylogicalname"></param>
        /// <param name="parententityid"></param>
        /// <param name="relationshipname"></param>
        public int readMultipleTerritoryForCurrentReccord(string parententitylogicalname, Guid parententityid, string relationshipname, CRMHandler _crmHandler)
        {
            // Returns the number of territories linked to the record. It returns 0 when the
            // relationship name is empty or nothing is linked.
            int count = 0;
            try
            {
                if (!string.IsNullOrEmpty(relationshipname))
                {
                    // The mapped value is either "relationship" or "relationship|intersect
                    // entity". Without a pipe, the relationship name doubles as the intersect
                    // entity name. Example: "x_rel|x_int" gives "x_rel" for the metadata request
                    // and "x_int" for the link-entity.
                    string[] names = relationshipname.Split('|');
                    string relshipname = names[0];
                    string secondryrelname = names.Length == 2 ? names[1] : names[0];
                    RetrieveRelationshipRequest req = new RetrieveRelationshipRequest
                    {
                        Name = relshipname
                    };
                    // The relationship metadata is requested again for every record checked.
                    RetrieveRelationshipResponse res = ((RetrieveRelationshipResponse)_crmHandler._service.Execute(req));

                    if (res != null && res.RelationshipMetadata != null)
                    {
                        // The explicit cast throws InvalidCastException if the relationship is not
                        // many-to-many.
                        var mtmdata = (ManyToManyRelationshipMetadata)res.RelationshipMetadata;

                        if (mtmdata != null)
                        {
                            // Picks the intersect column on the non-territory side, which is the
                            // parent record's key in the intersect table.
                            string relatedattname = mtmdata.Entity1LogicalName != "territory" ? mtmdata.Entity1IntersectAttribute : mtmdata.Entity2IntersectAttribute;

                            // Joins territory to the intersect entity on territoryid, then to the
                            // parent on the picked column, filtered to this record's id.
                            // distinct='true' returns each territory once. The id is a Guid and
                            // goes into the filter unescaped; the names are escaped.
                            string fetch = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'><entity name='territory'><attribute name='name' /><attribute name='territoryid' /><order attribute='name' descending='false' /><link-entity name='" + SecurityElement.Escape(secondryrelname) + "' from='territoryid' to='territoryid' visible='false' intersect='true'><link-entity name='" + SecurityElement.Escape(parententitylogicalname) + "' from='" + SecurityElement.Escape(relatedattname) + "' to='" + SecurityElement.Escape(relatedattname) + "' alias='ag'><filter type='and'><condition attribute='" + SecurityElement.Escape(relatedattname) + "' operator='eq' value='" + parententityid + "' /></filter></link-entity></link-entity></entity></fetch>";

                            FetchExpression fetchExpression = new FetchExpression(fetch);
                            EntityCollection fetchRecords = _crmHandler._service.RetrieveMultiple(fetchExpression);
                            // Any non-zero count tells the caller that the record already has
                            // territories.
                            if (fetchRecords.Entities.Count > 0)
                            {
                                count = fetchRecords.Entities.Count;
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

        #endregion
        #endregion
    }
}
