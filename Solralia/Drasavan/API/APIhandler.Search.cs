/*
 * Validates a map search request and then runs it against CRM records, one entity at a time.
 * PerformValidation checks the parameter dictionary for one search kind (proximity, region,
 * territories, template territories or template WDS) and fills the location by ref. ProcessSearch
 * splits the comma-separated entity and view lists and builds FetchXML for each pair through
 * GetFetchXml, GenerateFetchXml and the builder methods. It retrieves the records and hands them
 * to PerformSearch or to territory processing, which keep only the records that pass the chosen
 * test. The parameter dictionary is shared and changed along the way: "entity" and "viewName" are
 * overwritten for each pair, "distanceUnit" may be defaulted and "gridFilterDetails" may be added.
 * Matches from every entity gather in one EntityCollection, and responseMessage carries status
 * text back to the caller.
 */
#region Using Directives
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
#endregion

namespace Solralia.Drasavan.API
{
    public partial class APIhandler : IPlugin
    {
        /// <summary>
        /// This method performs the validation on submitted attributes.
        /// </summary>
        /// <param name="parameters">A dictionary collection of request parameters and its values.</param>
        /// <returns>True or False.</returns>
        private bool PerformValidation(Dictionary<string, object> parameterColl, string bingMapKey, ref string responseMessage, ref RetrieveLocation location, BingmapHandler bingMapHandler)
        {
            // Starts false so that every early return, and every branch that only sets a message,
            // reports failure, with responseMessage holding the reason.
            bool isValid = false;
            try
            {
                // When a template is named, both the template name and a non-empty entity are
                // required, and either gap gives the template message rather than the entity
                // message.
                if (parameterColl.ContainsKey("templateName"))
                {
                    if (string.IsNullOrEmpty(Convert.ToString(parameterColl["templateName"]))
                        || !(parameterColl.ContainsKey("entity")) || (parameterColl.ContainsKey("entity") && string.IsNullOrEmpty(Convert.ToString(parameterColl["entity"]))))
                    {
                        responseMessage = "Please provide valid Template.";
                        return isValid;
                    }
                }
                else
                {
                    // Without a template, entity must be present and non-empty; the missing and
                    // empty cases give the same message.
                    if (parameterColl.ContainsKey("entity") && string.IsNullOrEmpty(Convert.ToString(parameterColl["entity"])))
                    {
                        responseMessage = "Please provide entity.";
                        return isValid;
                    }
                    else if (!(parameterColl.ContainsKey("entity")))
                    {
                        responseMessage = "Please provide entity.";
                        return isValid;
                    }
                }

                // The search kind is chosen in a fixed priority: proximity, then
                // region/regionType, then territories, templateTerritories and templateWDS. A
                // request that carries both proximity and region is checked only as a proximity
                // search.
                if (parameterColl.ContainsKey("proximity") && !string.IsNullOrEmpty(parameterColl["proximity"].ToString()))
                {
                    if (parameterColl.ContainsKey("currentLocation") && !string.IsNullOrEmpty(parameterColl["currentLocation"].ToString()))
                    {
                        // Supplied coordinates skip geocoding: for example "47.6,-122.3" gives
                        // latitude 47.6 and longitude -122.3. Text with no comma throws on index
                        // 1, and text that is not numeric throws in Convert.ToDecimal; both are
                        // caught below and rethrown.
                        if (parameterColl.ContainsKey("currentLocationlatlong"))
                        {
                            location = new RetrieveLocation();
                            string[] currentLocationlatlong = parameterColl["currentLocationlatlong"].ToString().Split(',');
                            location.latitude = Convert.ToDecimal(currentLocationlatlong[0].ToString());
                            location.longitude = Convert.ToDecimal(currentLocationlatlong[1].ToString());
                        }
                        else
                        {
                            // Otherwise the free-text address in currentLocation is geocoded with
                            // the supplied key.
                            location = bingMapHandler.GetLocation(parameterColl["currentLocation"].ToString(), bingMapKey);
                        }
                        // A result of 0,0 is taken to mean that geocoding failed, so a point at
                        // exactly latitude 0 and longitude 0 is rejected as well.
                        if (location.latitude == 0 && location.longitude == 0)
                        {
                            responseMessage = "Unable to geocode the current location. Please enter correct address in the Current Location.";
                        }
                        else
                        {
                            isValid = true;
                        }
                    }
                    else
                    {
                        responseMessage = "Please enter a valid address in the Current Location.";
                    }
                }
                else
                {
                    // Either region field being filled enters this branch, and the checks inside
                    // then demand both. For example, regionType given alone yields the Region
                    // message, and region given alone yields the RegionType message.
                    if (parameterColl.ContainsKey("regionType") && !string.IsNullOrEmpty(parameterColl["regionType"].ToString())
                        || parameterColl.ContainsKey("region") && !string.IsNullOrEmpty(parameterColl["region"].ToString()))
                    {
                        if (!(parameterColl.ContainsKey("region")) || (parameterColl.ContainsKey("region") && string.IsNullOrEmpty(parameterColl["region"].ToString())))
                        {
                            responseMessage = "Please enter valid value in the Region.";
                        }
                        else if (!(parameterColl.ContainsKey("regionType")) || (parameterColl.ContainsKey("regionType") && string.IsNullOrEmpty(parameterColl["regionType"].ToString())))
                        {
                            responseMessage = "Please enter valid value in the RegionType.";
                        }
                        else
                        {
                            isValid = true;
                        }
                    }
                    else
                    {
                        // territories is tested before templateTerritories, so a territories key
                        // that is present but empty fails even when templateTerritories holds
                        // values.
                        if (parameterColl.ContainsKey("territories"))
                        {
                            if (string.IsNullOrEmpty(parameterColl["territories"].ToString()))
                            {
                                responseMessage = "Please enter valid value in the territories.";
                            }
                            else
                            {
                                isValid = true;
                            }
                        }
                        else if (parameterColl.ContainsKey("templateTerritories"))
                        {
                            if (string.IsNullOrEmpty(parameterColl["templateTerritories"].ToString()))
                            {
                                responseMessage = "Please enter valid value in the territories.";
                            }
                            else
                            {
                                isValid = true;
                            }
                        }
                        else if (parameterColl.ContainsKey("templateWDS"))
                        {
                            if (parameterColl.ContainsKey("entity") && string.IsNullOrEmpty(Convert.ToString(parameterColl["entity"])))
                            {
                                responseMessage = "Please provide entity.";
                                return isValid;
                            }

                            if (!(parameterColl.ContainsKey("entity")))
                            {
                                responseMessage = "Please provide entity.";
                                return isValid;
                            }

                            // Only the presence of the templateWDS key is checked here;
                            // ProcessSearch runs the template search only when its value is
                            // non-empty.
                            isValid = true;
                        }
                        else
                        {
                            // Reached when none of the search keys is present, so isValid stays
                            // false.
                            responseMessage = "Please enter value in the either Proximity or Region or Territories or Template(with Proximity or Region or Territories).";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including a parse or geocoding error, is rethrown as a plain
                // Exception that carries only the original message.
                throw new Exception(e.Message);
            }
            return isValid;
        }

        /// <summary>
        /// This method searches the CRM records on the basis of given search type.
        /// </summary>
        /// <param name="parameters">A dictionary collection of request parameters and its values.</param>      
        /// <param name="service">An instance of IOrganizationService to perform CRUD operation on CRM entities.</param>
        /// <param name="location">A struct variable of RetrieveLocation datatype.</param>
        /// <param name="tracing">An instance of the ITracingService interface which makes it possible 
        ///                         to write debug messages to the trace log configured for the Microsoft CRM plug-in 
        ///                         infrastructure.</param>
        /// <param name="bingMapKey">Bing Map Key value retrieved from the config file.</param>
        /// <param name="bingMapHandler">An instance of BingmapHandler object.</param>
        /// <param name="responseMessage">An out variable used to get the process status.</param>
        /// <returns>A collection of attributes.</returns>
        private EntityCollection ProcessSearch(Dictionary<string, object> parameterColl, IOrganizationService service, RetrieveLocation location,
            ITracingService tracing, string bingMapKey, BingmapHandler bingMapHandler, ref string responseMessage)
        {
            Entity entityMap = null;
            // Shared by every iteration and every PerformSearch call, so matches from all entities
            // end up in this one collection.
            EntityCollection finalCollection = new EntityCollection();
            string finalFetch = string.Empty;
            var geographyCollection = new List<Locations>();
            // Stays empty unless a region search fills it; it is still passed to PerformSearch for
            // the other search kinds.
            List<List<Locations>> polygonArray = new List<List<Locations>>();
            // Keeps the last search kind matched, which is used only in the final "Record not
            // found" message.
            string searchType = string.Empty;
            EntityCollection geographyEntity = null;
            string fetchFilter = string.Empty;

            // entity and viewName are parallel comma-separated lists that are paired by index,
            // e.g. "account,contact" with "Active Accounts,My Contacts". A missing viewName key
            // throws before the try block, and a view list shorter than the entity list throws
            // inside the loop.
            var entityList = parameterColl["entity"].ToString().Split(',');
            var viewList = parameterColl["viewName"].ToString().Split(',');
            try
            {
                for (int i = 0; i < entityList.Length; i++)
                {
                    bool isSelected = true;
                    List<Entity> records = new List<Entity>();

                    // The dictionary is overwritten with the current pair so that GetFetchXml,
                    // GenerateFetchXml and FilterRecords see a single entity and view. After the
                    // loop, the caller's dictionary holds the last pair instead of the original
                    // lists.
                    parameterColl["entity"] = entityList[i];
                    parameterColl["viewName"] = viewList[i];

                    if (parameterColl.ContainsKey("layer"))
                    {
                        // layer is a JSON array of objects with "name" and "isChecked". The first
                        // object whose name equals the current view decides whether this entity is
                        // searched, and views that are not listed stay selected. For example,
                        // [{"name":"My Contacts","isChecked":"false"}] skips contact.
                        JArray typeDetails = JArray.Parse(parameterColl["layer"].ToString());
                        foreach (JToken type in typeDetails)
                        {
                            JObject typeDetail = JObject.Parse(type.ToString());
                            if (typeDetail["name"].ToString() == parameterColl["viewName"].ToString())
                            {
                                // Convert.ToBoolean on text accepts only "true" or "false", in any
                                // case; any other value throws.
                                isSelected = Convert.ToBoolean(typeDetail["isChecked"].ToString());
                                break;
                            }
                        }
                    }

                    if (isSelected)
                    {
                        // Retrieving entity map records
                        entityMap = _crmHandler.RetrieveEntityMap(parameterColl["entity"].ToString().Trim(), service);

                        // A missing entity map ends the whole search at once (see the else
                        // branch), returning whatever earlier entities already matched.
                        if (entityMap != null)
                        {
                            // A statecode of 0 is the active state; any other value falls through
                            // to the deactivated message.
                            if (entityMap.Attributes.Contains("statecode") && ((OptionSetValue)entityMap["statecode"]).Value == 0)
                            {
                                // An empty result (for example when the requested view is not
                                // found) skips this entity. The message set inside GetFetchXml
                                // survives only if no entity produces any matches.
                                fetchFilter = GetFetchXml(ref parameterColl, entityMap, service, ref tracing, ref responseMessage);

                                if (!string.IsNullOrEmpty(fetchFilter))
                                {
                                    // The records returned for the built query replace the local
                                    // list and feed the search branches below.
                                    records = _crmHandler.RetrieveRecords(service, fetchFilter, ref records);

                                    if (records.Count > 0)
                                    {
                                        // Checks the search type from the parameter dictionary collection
                                        if (parameterColl.ContainsKey("proximity") && !string.IsNullOrEmpty(parameterColl["proximity"].ToString()))
                                        {
                                            searchType = "Proximity";
                                            if (!parameterColl.ContainsKey("distanceUnit"))
                                            {
                                                // The default is written into the shared dictionary,
                                                // so later entities and PerformSearch's proximity
                                                // case read the same unit.
                                                parameterColl["distanceUnit"] = "mile";
                                            }
                                            // Inovking the Search Handler
                                            finalCollection = PerformSearch(searchType, records, entityMap, parameterColl,
                                                location, ref tracing, polygonArray, bingMapHandler, finalCollection);
                                        }
                                        else if (parameterColl.ContainsKey("region") && !string.IsNullOrEmpty(parameterColl["region"].ToString()) &&
                                            parameterColl.ContainsKey("regionType") && !string.IsNullOrEmpty(parameterColl["regionType"].ToString()))
                                        {
                                            searchType = "Region";

                                            // The regionType value is passed through
                                            // GetRegionType, and the result is handed with the
                                            // region text to the geocoding handler, which returns
                                            // the polygons.
                                            string regionType = GetRegionType(parameterColl["regionType"].ToString());

                                            // Gettig the list of coordinates by calling the geocoding method GetCoordinates in BingmapHandler class.
                                            polygonArray = bingMapHandler.GetCoordinates(tracing, parameterColl["region"].ToString(), regionType, bingMapKey, ref responseMessage);

                                            // Inovking the Search Handler
                                            finalCollection = PerformSearch(searchType, records, entityMap, parameterColl, location, ref tracing, polygonArray, bingMapHandler, finalCollection);
                                        }
                                        else if (parameterColl.ContainsKey("territories") && !string.IsNullOrEmpty(parameterColl["territories"].ToString()))
                                        {
                                            // Territory search does not go through PerformSearch.
                                            // The records are filtered first and then passed with
                                            // the territory geography records to
                                            // ProcessTerritories, whose entities are appended
                                            // directly to the shared collection.
                                            searchType = "Territory";

                                            // Retrieving the records from territory geography entity.
                                            geographyEntity = _crmHandler.GetTerritoryGeographies(service, ref tracing, parameterColl["territories"].ToString());

                                            records = FilterRecords(parameterColl, records);

                                            // Processing records to calculate the distance between each record and the territory geography
                                            finalCollection.Entities.AddRange(bingMapHandler.ProcessTerritories(geographyEntity, records, entityMap, service, ref tracing).Entities);
                                        }
                                        else if (parameterColl.ContainsKey("templateTerritories") && !string.IsNullOrEmpty(parameterColl["templateTerritories"].ToString()))
                                        {
                                            // Template territories use PerformSearch's territory
                                            // case, which reads the record attribute named by
                                            // lorleza_territory, so an entity map without that
                                            // field is skipped with a message.
                                            searchType = "Territory";
                                            if (entityMap.Attributes.Contains("lorleza_territory"))
                                            {
                                                finalCollection = PerformSearch(searchType, records, entityMap, parameterColl,
                                                        location, ref tracing, polygonArray, bingMapHandler, finalCollection);
                                            }
                                            else
                                            {
                                                responseMessage = "Territory not defined in the entity map " + parameterColl["entity"].ToString().Trim();
                                                continue;
                                            }
                                        }
                                        else if (parameterColl.ContainsKey("templateWDS") && !string.IsNullOrEmpty(parameterColl["templateWDS"].ToString()))
                                        {
                                            // The Location case keeps every record that has
                                            // non-zero coordinates and then applies FilterRecords.
                                            searchType = "Location";
                                            finalCollection = PerformSearch(searchType, records, entityMap, parameterColl,
                                                    location, ref tracing, polygonArray, bingMapHandler, finalCollection);
                                        }
                                    }
                                    else
                                    {
                                        // The message is kept only if no other entity contributes
                                        // results, because a non-empty final collection clears it
                                        // below.
                                        responseMessage = "No records found.";
                                        continue;
                                    }
                                }
                            }
                            else
                            {
                                // An inactive map stops the loop and returns what earlier entities
                                // produced, together with this message.
                                responseMessage = "Entity Map is deactivated for '" + parameterColl["entity"].ToString().Trim() + "'. Go to Settings > Entity Maps > Inactive Entity Maps view > Select Record > Click on Activate.";
                                if (!string.IsNullOrEmpty(responseMessage))
                                {
                                    return finalCollection;
                                }
                            }
                        }
                        else
                        {
                            responseMessage = "Entity Map not defined for '" + parameterColl["entity"].ToString() + "'. Please create an Entity Map for this entity.";
                            return finalCollection;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Rethrown as a plain Exception carrying only the message.
                throw new Exception(e.Message);
            }

            // A generic not-found message is written only when nothing matched and no more
            // specific message was set earlier. Any match clears every message, including warnings
            // left by skipped entities.
            if (finalCollection.Entities.Count <= 0 && string.IsNullOrEmpty(responseMessage))
            {
                responseMessage = "Record not found in the given " + searchType + ".";
            }
            else if (finalCollection.Entities.Count > 0)
            {
                responseMessage = "";
            }
            return finalCollection;
        }

        /// <summary>
        /// Performs search operation on the basis of given search type.
        /// </summary>
        /// <param name="searchType">Type of search. It can be Proximity or Region or Territory.</param>
        /// <param name="records">A collection of records.</param>
        /// <param name="entityMap">Entity Map records.</param>
        /// <param name="service">An instance of IOrganizationService to perform CRUD operation on CRM entities.</param>      
        /// <param name="parameters">A dictionary collection of request parameters and its values.</param>
        /// <param name="location">A struct variable of RetrieveLocation datatype.</param>
        /// <param name="tracing">An instance of the ITracingService interface which makes it possible 
        ///                         to write debug messages to the trace log configured for the Microsoft CRM plug-in 
        ///                         infrastructure.</param>
        /// <param name="polygonArray">Nested list of List of Locations.</param>
        /// <param name="bingMapHandler">An instance of BingMapHandler object.</param>
        /// <param name="finalEntityCollection">Final collection of attributes.</param>
        /// <returns>A collection of attributes.</returns>
        private EntityCollection PerformSearch(string searchType, List<Entity> records, Entity entityMap,
            Dictionary<string, object> parameterColl, RetrieveLocation location, ref ITracingService tracing,
            List<List<Locations>> polygonArray, BingmapHandler bingMapHandler, EntityCollection finalEntityCollection)
        {
            // Collects this call's matches; they are appended at the end to the caller's
            // collection, and that same instance is returned.
            List<Entity> recordColl = new List<Entity>();
            List<string> templateTerritories = new List<string>();
            try
            {
                if (parameterColl.ContainsKey("templateTerritories"))
                {
                    // Split on commas without trimming; each piece is later matched as a substring
                    // of the record's territory value.
                    templateTerritories = parameterColl["templateTerritories"].ToString().Split(',').ToList();
                }

                // An empty search type adds nothing and returns the caller's collection unchanged.
                if (!string.IsNullOrEmpty(searchType))
                {
                    // Checks for the records whether located inside the search region or not.
                    foreach (Entity entity in records)
                    {
                        // Both stay 0 when none of the four attribute forms is found, and the
                        // record is then skipped.
                        double latitude = 0;
                        double longitude = 0;

                        // Getting Latitude and Longitude value of each record
                        //Checking accountname field of drasavan account
                        if (entity.Attributes.Contains(("drasavanacc." + entityMap["lorleza_latitude"].ToString())) && entity.Attributes.Contains("drasavanacc." + entityMap["lorleza_longitude"].ToString()))
                        {
                            latitude = Convert.ToDouble(((AliasedValue)entity["drasavanacc." + entityMap["lorleza_latitude"].ToString()]).Value);
                            longitude = Convert.ToDouble(((AliasedValue)entity["drasavanacc." + entityMap["lorleza_longitude"].ToString()]).Value);
                        }
                        else if (entity.Attributes.Contains(("drasavancont." + entityMap["lorleza_latitude"].ToString())) && entity.Attributes.Contains("drasavancont." + entityMap["lorleza_longitude"].ToString()))
                        {
                            latitude = Convert.ToDouble(((AliasedValue)entity["drasavancont." + entityMap["lorleza_latitude"].ToString()]).Value);
                            longitude = Convert.ToDouble(((AliasedValue)entity["drasavancont." + entityMap["lorleza_longitude"].ToString()]).Value);
                        }
                        //Activity type
                        else if (entity.Attributes.Contains(("map." + entityMap["lorleza_latitude"].ToString())) && entity.Attributes.Contains("map." + entityMap["lorleza_longitude"].ToString()))
                        {
                            latitude = Convert.ToDouble(((AliasedValue)entity["map." + entityMap["lorleza_latitude"].ToString()]).Value);
                            longitude = Convert.ToDouble(((AliasedValue)entity["map." + entityMap["lorleza_longitude"].ToString()]).Value);
                        }
                        else if (entity.Attributes.Contains((entityMap["lorleza_latitude"].ToString())) && entity.Attributes.Contains((entityMap["lorleza_longitude"].ToString())))
                        {
                            // Plain attributes are read directly, with no AliasedValue wrapper.
                            latitude = Convert.ToDouble(entity[entityMap["lorleza_latitude"].ToString()]);
                            longitude = Convert.ToDouble(entity[entityMap["lorleza_longitude"].ToString()]);
                        }

                        // A record is skipped when either coordinate is zero, not only when both
                        // are; for example latitude 0 with longitude 10 is dropped.
                        if (latitude != 0 && longitude != 0)
                        {
                            // Passed by ref to CheckProximity, so the instance added to the
                            // results is whatever that method leaves in record.
                            Entity record = entity;
                            // Switching the search types and Invoking the search methods of BingmapHandler.
                            // BingmapHandler methods performs the distance calculation.                       
                            switch (searchType.ToLowerInvariant())
                            {
                                case ("proximity"):
                                    {
                                        // Invoking the method CheckProximity to calculate distance based on proximity search. 
                                        // This method calculates the distance between address entered in the current location and the CRM records.
                                        if (bingMapHandler.CheckProximity(latitude, longitude, Convert.ToDouble(location.latitude),
                                            Convert.ToDouble(location.longitude), parameterColl["distanceUnit"].ToString(), parameterColl["proximity"].ToString(), ref record))
                                        {
                                            recordColl.Add(record);
                                        }
                                        break;
                                    }
                                case ("region"):
                                    {
                                        // Invoking the method FindPointInShapeList to calculate distance based on region search. 
                                        // This method calculates the distance between the polygan and the CRM records located inside the polygan.
                                        if (bingMapHandler.FindPointInShapeList(polygonArray, latitude, longitude, ref tracing))
                                        {
                                            recordColl.Add(record);
                                        }
                                        break;
                                    }
                                case ("territory"):
                                    {
                                        // Kept when the territory attribute's text contains any
                                        // template territory as a substring. For example, template
                                        // "North,East" matches a value of "North West".
                                        if (record.Attributes.Contains(entityMap.Attributes["lorleza_territory"].ToString()) && templateTerritories.Any(territory => record.Attributes[entityMap.Attributes["lorleza_territory"].ToString()].ToString().Contains(territory)))
                                        {
                                            recordColl.Add(record);
                                        }
                                        break;
                                    }
                                case ("location"):
                                    {
                                        recordColl.Add(record);
                                        break;
                                    }
                            }
                        }
                    }

                    // FilterRecords runs after the geometric test, so it only sees records that
                    // already matched.
                    recordColl = FilterRecords(parameterColl, recordColl);
                }

                foreach (Entity entity in recordColl)
                {
                    // EntityName ends up as the logical name of the last record added, even when
                    // earlier calls added records of other entities.
                    finalEntityCollection.EntityName = entity.LogicalName;
                    finalEntityCollection.Entities.Add(entity);
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            return finalEntityCollection;
        }

        /// <summary>
        /// This method generates the FetchXml.
        /// </summary>      
        /// <param name="parameters">A dictionary collection of request parameters and its values.</param>
        /// <param name="entitymap">An instance of Entity type for the respective entity.</param>
        /// <param name="service">An instance of IOrganizationService to perform CRUD operation on CRM entities.</param>
        /// <param name="tracing">An instance of ITracingService to get information on failure.</param>
        /// <param name="reponseMessage">An out variable that gets the message.</param>
        /// <returns>A string of fetchxml.</returns>
        private string GetFetchXml(ref Dictionary<string, object> parameterColl, Entity entityMap, IOrganizationService service, ref ITracingService tracing, ref string reponseMessage)
        {
            // Stays empty when a requested view is not found, and ProcessSearch treats that as
            // "skip this entity".
            string fetch = string.Empty;

            Entity savedViewEntity = null;
            bool viewFlag = false;
            string viewFetchXML = string.Empty;

            try
            {
                if (parameterColl.ContainsKey("viewName") && !String.IsNullOrEmpty(parameterColl["viewName"].ToString()))
                {
                    savedViewEntity = _crmHandler.RetrieveViewInfo(service, parameterColl["entity"].ToString(), parameterColl["viewName"].ToString());
                    // Records that a view was requested, whether or not it is found;
                    // GenerateFetchXml receives this flag as isViewSelected.
                    viewFlag = true;
                }

                // A personal view carries userqueryid and a system view carries savedqueryid, and
                // either one lets grid filters apply.
                if (savedViewEntity != null && savedViewEntity.Attributes.Contains("fetchxml"))
                {
                    viewFetchXML = Convert.ToString(savedViewEntity["fetchxml"]);

                    // Performs filtering on the views on which some filters already applied.
                    if ((savedViewEntity.Attributes.Contains("userqueryid") || savedViewEntity.Attributes.Contains("savedqueryid")) &&
                                        parameterColl.ContainsKey("gridFilter") && !String.IsNullOrEmpty(parameterColl["gridFilter"].ToString()))
                    {
                        // gridFilter is a JSON array of objects with "gridId" and "filters". The
                        // view id without hyphens is compared case-insensitively with gridId, and
                        // on a match the filters text is stored under gridFilterDetails; a later
                        // match overwrites an earlier one.
                        JArray typeDetails = JArray.Parse(parameterColl["gridFilter"].ToString());
                        foreach (JToken type in typeDetails)
                        {
                            JObject typeDetail = JObject.Parse(type.ToString());
                            string gridId = savedViewEntity.Attributes.Contains("userqueryid") ? savedViewEntity["userqueryid"].ToString().Replace("-", "") : savedViewEntity["savedqueryid"].ToString().Replace("-", "");
                            if (typeDetail["gridId"].ToString().ToLower() == gridId.ToLower())
                            {
                                parameterColl["gridFilterDetails"] = typeDetail["filters"].ToString();
                            }
                        }
                    }
                }

                // A requested view that cannot be found yields this message and no FetchXML. A
                // view found without fetchxml instead falls through with empty text, and the
                // default query is then built.
                if (savedViewEntity == null && viewFlag)
                {
                    reponseMessage = "View does not found in CRM.";
                }
                else
                {
                    fetch = GenerateFetchXml(entityMap, viewFetchXML, viewFlag, parameterColl["entity"].ToString(), service, parameterColl);
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            return fetch;
        }

        /// <summary>
        /// Generates the fetchxml.
        /// </summary>
        /// <param name="entityMap">An instance of Entity type of respective entity.</param>
        /// <param name="fetchxml">A string of fetchxml.</param>
        /// <param name="isViewSelected">A bool variable to get the status whether the view is selected or not.</param>
        /// <param name="entityName">A string of entity name.</param>
        /// <param name="service">An instance of IOrganizationService to perform CRUD operation on CRM entities.</param>
        /// <param name="parameterColl">A dictionary collection of request parameters and its values.</param>
        /// <returns></returns>
        private string GenerateFetchXml(Entity entityMap, string fetchxml, bool isViewSelected, string entityName, IOrganizationService service, Dictionary<string, object> parameterColl)
        {
            Dictionary<int, string> entityMapFields = new Dictionary<int, string>();
            string addressFetch = string.Empty;
            string titleField = string.Empty;
            string linkToField = string.Empty;
            RetrieveAttributeResponse attributeRetrieve = null;
            string[] targetArray = null;
            string fieldsToBeJoined = string.Empty;
            Dictionary<int, string> entityCatFields = new Dictionary<int, string>();

            try
            {
                ITracingService tracing = null;
                // The keys run 0..n-1 in a fixed field order, so the builders can index the fields
                // by position.
                entityMapFields = GetEntityMapFields(entityMap, ref tracing);
                if (parameterColl.ContainsKey("categories"))
                {
                    // categories is a JSON array of objects with "entityName" and "value". For the
                    // current entity, only the part of value before the first comma is used, split
                    // on '|': "statuscode|industrycode,x" adds statuscode and industrycode. Keys
                    // continue from Count, so several matching entries append in sequence.
                    JArray typeDetails = JArray.Parse(parameterColl["categories"].ToString());
                    foreach (JToken type in typeDetails)
                    {
                        JObject typeDetail = JObject.Parse(type.ToString());
                        if (typeDetail["entityName"].ToString() == parameterColl["entity"].ToString() && !string.IsNullOrEmpty(typeDetail["value"].ToString()))
                        {
                            string[] values = typeDetail["value"].ToString().Split(',')[0].Split('|');
                            foreach (string val in values)
                            {
                                entityCatFields.Add(entityCatFields.Count, val);
                            }
                        }
                    }
                }
                if (entityMap.Attributes.Contains("lorleza_title") && entityMap.Attributes["lorleza_title"].ToString() != null)
                {
                    // The title and link field names are lower-cased and trimmed before they are
                    // used as FetchXML attribute names.
                    titleField = entityMap.Attributes["lorleza_title"].ToString().ToLower().Trim();
                }
                if (entityMap.Attributes.Contains("lorleza_linkto") && entityMap.Attributes["lorleza_linkto"].ToString() != null)
                {
                    linkToField = (entityMap.Attributes["lorleza_linkto"].ToString().ToLower().Trim());
                }
                if (string.IsNullOrEmpty(fetchxml))
                {
                    // The default query without a view selects only the primary key, named after
                    // the entity: account gives accountid.
                    fetchxml = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                    <entity name='" + entityName + @"'>
                    <attribute name='" + entityName + @"id'/>   
                    </entity>
                    </fetch>";
                }
                // Without a link field, the map's address fields are read from the entity itself;
                // otherwise the lookup's metadata decides how the link is joined.
                if (string.IsNullOrEmpty(linkToField))
                {
                    addressFetch = GetFetchXMLForMainEntity(fetchxml, entityMapFields, titleField, ref tracing, entityCatFields);
                }
                else
                {
                    attributeRetrieve = _crmHandler.RetrieveEntityMetaData(entityName, linkToField, service);
                    // The cast requires the link field to be a lookup; any other attribute type
                    // throws here and is rethrown below.
                    targetArray = ((LookupAttributeMetadata)attributeRetrieve.AttributeMetadata).Targets;
                    if (targetArray != null)
                    {
                        // Two targets are joined as "first|second", e.g. "account|contact". Any
                        // other count uses only the first target, and null targets leave the
                        // string empty.
                        if (targetArray.Count() == 2)
                        {
                            fieldsToBeJoined = targetArray[0] + "|";
                            fieldsToBeJoined += targetArray[1];
                        }
                        else
                        {
                            fieldsToBeJoined = targetArray[0];
                        }
                    }
                    if (linkToField.ToLower() == "customerid")
                    {
                        // A customer link goes to the customer builder, which does not take the
                        // joined target names.
                        addressFetch = GetFetchXMLForCustomer(fetchxml, entityName, isViewSelected, entityMapFields,
                            linkToField, titleField, ref tracing, entityCatFields);
                    }
                    else if (linkToField.ToLower() == "regardingobjectid")
                    {
                    }
                    else
                    {
                        // Any other link field gets the joined target names so the builder can
                        // link to each possible target entity.
                        addressFetch = GetFetchXMLForOtherLinkEntity(fetchxml, entityName, isViewSelected, entityMapFields,
                            linkToField, fieldsToBeJoined, titleField, ref tracing, entityCatFields);
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            return addressFetch;
        }

        /// <summary>
        /// Gets the fields of entity map.
        /// </summary>
        /// <param name="entity">An instance of Entity type of respective entity.</param>
        /// <returns>Dictionary of integer and string.</returns>
        private Dictionary<int, string> GetEntityMapFields(Entity entity, ref ITracingService tracing)
        {
            Dictionary<int, string> entityMapFields = new Dictionary<int, string>();
            // The order of this array fixes the order of the keys. Each value stored is the
            // attribute name that the map assigns to that role.
            string[] addressFields = { "lorleza_address_line1", "lorleza_address_line2", "lorleza_address_line3", "lorleza_city", "lorleza_county", "lorleza_state", "lorleza_country", "lorleza_zipcode", "lorleza_latitude", "lorleza_longitude", "lorleza_territory" };
            int count = 0;
            try
            {
                for (int i = 0; i < addressFields.Length; i++)
                {
                    if (entity.Attributes.Contains(addressFields[i]) && entity.Attributes[addressFields[i]].ToString() != null)
                    {
                        entityMapFields.Add(count, entity.Attributes[addressFields[i]].ToString());
                        count++;
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Both failure kinds are converted to InvalidPluginExecutionException with only
                // the message kept.
                throw new InvalidPluginExecutionException(ex.Message);
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }

            return entityMapFields;
        }

        /// <summary>
        /// This method builds fetchXml for non-foreign entities.
        /// </summary>
        /// <param name="entityName">A string of entity name.</param>
        /// <param name="entityMapFields">A dictionary of integer and string.</param>
        /// <param name="titleField">A string of title field.</param>
        /// <param name="tracing">An Instance of ITracingService.</param>
        /// <returns>A string of fetchxml.</returns>
        private string GetFetchXMLForAddressAttributes(string entityName, Dictionary<int, string> entityMapFields,
            string titleField, ref ITracingService tracing)
        {
            string filterString = string.Empty;
            string pagingFetch = string.Empty;
            string fetchQuery = string.Empty;
            try
            {
                XElement xeEntity = new XElement("entity", new XAttribute("name", entityName));
                // AddFirst inserts at the start, so the map fields added after this end up ahead
                // of the title attribute.
                XElement[] xeAttribute = new[] { new XElement("attribute", new XAttribute("name", titleField)) };
                xeEntity.AddFirst(xeAttribute);

                XElement[] xeAttributes = new XElement[entityMapFields.Count];
                for (int i = 0; i < entityMapFields.Count; i++)
                {
                    // Reads keys 0..Count-1, which depends on the contiguous keys that
                    // GetEntityMapFields produces.
                    xeAttributes[i] = new XElement("attribute", new XAttribute("name", entityMapFields[i]));
                }
                xeEntity.AddFirst(xeAttributes);
                filterString = xeEntity.ToString();
                // The entity element is wrapped in a fresh fetch element with distinct set to
                // true.
                fetchQuery = "<fetch version=\"1.0\" output-format=\"xml-platform\" mapping=\"logical\" distinct=\"true\">" + filterString + "</fetch>";
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException(e.Message);
            }
            return fetchQuery;
        }

        /// <summary>
        /// This method builds fetchxml for main entity.
        /// </summary>
        /// <param name="viewFetchXml">A string of fetchxml.</param>
        /// <param name="entityName">A string of entity name.</param>
        /// <param name="entityMapFields">A dictionary of integer and string.</param>
        /// <param name="titleField">A string of title field.</param>
        /// <param name="tracing">An instance of ITracingService.</param>
        /// <returns>A string of fetchxml.</returns>
        private string GetFetchXMLForMainEntity(string viewFetchXml, Dictionary<int, string> entityMapFields,
            string titleField, ref ITracingService tracing, Dictionary<int, string> entityCatFields)
        {
            string filterString = string.Empty;
            string fetchQuery = string.Empty;
            string linkEntityNode = string.Empty;
            try
            {
                // Only the first entity element of the view is kept. The new wrapper built below
                // carries version, output-format, mapping and distinct="true", so other attributes
                // on the original fetch element are not carried over.
                XElement xmlDocToBeProcessed = XElement.Parse(viewFetchXml);
                XElement docNode = xmlDocToBeProcessed.Element("entity");

                XElement[] xeAttribute = new[] { new XElement("attribute", new XAttribute("name", titleField)) };
                // Each AddFirst prepends, so the final order is map fields, then categories, then
                // the title, then the view's own attributes, filters, orders and link-entities.
                docNode.AddFirst(xeAttribute);
                //Add categories
                int entityCatFieldsCount = entityCatFields.Count;
                // Categories are added only when the request named some for this entity.
                if (entityCatFieldsCount > 0)
                {
                    XElement[] xeAttributes = new XElement[entityCatFieldsCount];
                    for (int i = 0; i < entityCatFields.Count; i++)
                    {
                        xeAttributes[i] = new XElement("attribute", new XAttribute("name", entityCatFields[i]));
                    }
                    docNode.AddFirst(xeAttributes);
                }
                int entityMapFieldsCount = entityMapFields.Count;
                XElement[] xeAttributes1 = new XElement[entityMapFieldsCount];
                for (int i = 0; i < entityMapFields.Count; i++)
                {
                    xeAttributes1[i] = new XElement("attribute", new XAttribute("name", entityMapFields[i]));
                }
                // Relies on the keys 0..Count-1 that GetEntityMapFields produces; a gap in the
                // keys would throw on lookup.
                docNode.AddFirst(xeAttributes1);
                XElement linkEntity = docNode.Element("link-entity");
                if (linkEntity != null)
                {
                    linkEntityNode = linkEntity.ToString();
                }
                // Serializing the entity element keeps every child of the view, including its
                // filters, orders and link-entities, alongside the added attributes.
                filterString = docNode.ToString();
                fetchQuery = "<fetch version=\"1.0\" output-format=\"xml-platform\" mapping=\"logical\" distinct=\"true\">" + filterString + "</fetch>";
            }
            catch (Exception e)
            {
                // Parse failures, such as malformed view FetchXML or a view without an entity
                // element, are rethrown as InvalidPluginExecutionException.
                throw new InvalidPluginExecutionException(e.Message);
            }
            return fetchQuery;
        }
    }
}
