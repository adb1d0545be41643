/*
 * Looks up one active template record by exact name and copies its saved map settings into the
 * caller's parameter dictionary, which is then returned. RetrieveTemplate builds a FetchXML query,
 * runs it through the organization service and reads only the first record returned. The record's
 * search option picks one of three branches: one copies location and proximity values, one builds
 * a comma-separated "region" string from state, region, county, postal-code and filter fields, and
 * one pulls out territory ids. Category, layer, grid filter and data source fields are then copied
 * whatever the option. The dictionary passed in is changed in place, so keys the template does not
 * touch keep their incoming values.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;
using System.ServiceModel;
using System.Net;

namespace Solralia.Drasavan.API
{
    public partial class APIhandler : IPlugin
    {
        /// <summary>
        /// Returns the same parameterColl instance it was given. If no active record has this name,
        /// or the record lacks a search option, the dictionary comes back unchanged. Keys written
        /// here, such as "region" or "entity", replace any values already present.
        /// </summary>
        public Dictionary<string, object> RetrieveTemplate(IOrganizationService service, string TemplateName, Dictionary<string, object> parameterColl)
        {
            EntityCollection getCol = null;
            string query = string.Empty;

            // These keep raw region fields so later steps, above all the region filter, can reuse
            // values read earlier. They start as empty strings, not null, because Contains and
            // Split are called on them even when the matching attribute is absent.
            string region = "";
            string countyRegioncounty = "";
            string stateRegionstate = "";
            string postal1RegionPostal1 = "";
            string postal2RegionPostal2 = "";
            // Holds the integer value of lorleza_regiontype. It stays 0 when that attribute is
            // missing or empty, which sends the region filter step down its index 0 path.
            int index = 0;

            try
            {
                // Only records with statuscode 1 whose name equals TemplateName exactly are
                // requested, ordered by name. The name is HTML-encoded, so quotes, ampersands and
                // angle brackets in it are escaped and cannot end the value attribute or break the
                // XML.
                query = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>" +
                                    "<entity name='lorleza_drasavantemplate'>" +
                                    "<attribute name='lorleza_drasavantemplateid' />" +
                                    "<attribute name='lorleza_name' />" +
                                    "<attribute name='createdon' />" +
                                    "<attribute name='lorleza_zoomlevel' />" +
                                    "<attribute name='lorleza_territorylist' />" +
                                    "<attribute name='lorleza_searchoption' />" +
                                    "<attribute name='lorleza_regionvalue' />" +
                                    "<attribute name='lorleza_regiontype' />" +
                                    "<attribute name='lorleza_regionfilter' />" +
                                    "<attribute name='lorleza_proximityvalue' />" +
                                    "<attribute name='lorleza_proximityupdate' />" +
                                    "<attribute name='lorleza_distanceunit' />" +
                                    "<attribute name='lorleza_timeunit' />" +
                                    "<attribute name='lorleza_proximityoption' />" +
                                    "<attribute name='lorleza_polygoncoordinates' />" +
                                    "<attribute name='lorleza_polygoncolor' />" +
                                    "<attribute name='lorleza_polygonoperation' />" +
                                    "<attribute name='lorleza_plotdata' />" +
                                    "<attribute name='lorleza_maptype' />" +
                                    "<attribute name='lorleza_maplocation' />" +
                                    "<attribute name='lorleza_datasource' />" +
                                    "<attribute name='lorleza_currentlocation' />" +
                                    "<attribute name='lorleza_currentlocationtext' />" +
                                    "<attribute name='lorleza_categoryname' />" +
                                    "<attribute name='lorleza_categorylist' />" +
                                    "<attribute name='lorleza_gridfilters' />" +
                                    "<attribute name='lorleza_regionpostalcode1' />" +
                                    "<attribute name='lorleza_regionpostalcode2' />" +
                                    "<attribute name='lorleza_regioncounty' />" +
                                    "<attribute name='lorleza_regionstate' />" +
                                    "<attribute name='statecode' />" +
                                    "<attribute name='lorleza_traveldistance' />" +
                                    "<attribute name='lorleza_shapeoverlaylist' />" +
                                    "<attribute name='lorleza_shapefilecategory' />" +
                                    "<attribute name='lorleza_shapefilecategorylist' />" +
                                    "<attribute name='lorleza_layer' />" +
                                    "<attribute name='lorleza_plotallregions' />" +
                                    "<attribute name='lorleza_shapefileattributelist' />" +
                                    "<attribute name='lorleza_selectedshapefileregions' />" +
                                    "<order attribute='lorleza_name' descending='false' /> " +
                                    "<filter  type='and'> " +
                                      "<condition attribute='statuscode' operator='eq' value='1' />" +
                                      "<condition attribute='lorleza_name' operator='eq' value='" + WebUtility.HtmlEncode(TemplateName) + "' />" +
                                    "</filter>" +
                                 "</entity></fetch>";
                FetchExpression query_template = new FetchExpression(query);
                // RetrieveMultiple may return several records with the same name; everything below
                // reads only the first entity in the collection.
                getCol = service.RetrieveMultiple(query_template);
                if (getCol.Entities.Count > 0)
                {
                    // Without a search option nothing is copied at all, including the category and
                    // data source fields that follow the branches.
                    if (getCol.Entities[0].Attributes.Contains("lorleza_searchoption"))
                    {
                        // Search option 0 copies location and proximity settings. The other values
                        // handled are 1 and 3; any other value goes straight to the shared fields
                        // below.
                        if (((OptionSetValue)getCol[0].Attributes["lorleza_searchoption"]).Value == 0)
                        {
                            if (getCol.Entities[0].Attributes.Contains("lorleza_currentlocationtext"))
                            {
                                parameterColl["currentLocation"] = Convert.ToString(getCol[0].Attributes["lorleza_currentlocationtext"]); ;

                            }
                            if (getCol.Entities[0].Attributes.Contains("lorleza_currentlocation"))
                            {
                                parameterColl["currentLocationlatlong"] = Convert.ToString(getCol[0].Attributes["lorleza_currentlocation"]); ;

                            }
                            // A stored proximity value wins. Only when it is absent and a data
                            // source exists is "templateWDS" set to the marker "datasource".
                            if (getCol.Entities[0].Attributes.Contains("lorleza_proximityupdate"))
                            {
                                parameterColl["proximity"] = Convert.ToString(getCol[0].Attributes["lorleza_proximityupdate"]); ;
                            }
                            else
                            {
                                if (getCol.Entities[0].Attributes.Contains("lorleza_datasource"))
                                {
                                    parameterColl["templateWDS"] = "datasource";
                                }
                            }
                            if (getCol.Entities[0].Attributes.Contains("lorleza_distanceunit"))
                            {
                                // Takes the option set's formatted display label rather than its
                                // integer value.
                                parameterColl["distanceUnit"] = getCol.Entities[0].FormattedValues["lorleza_distanceunit"].ToString();
                            }
                        }
                        else if (((OptionSetValue)getCol[0].Attributes["lorleza_searchoption"]).Value == 1)//Regions
                        {
                            // Convert.ToString turns a null attribute value into an empty string,
                            // so this test skips both missing and null fields. The same pattern
                            // guards each region field below.
                            if (getCol.Entities[0].Attributes.Contains("lorleza_regiontype") && !string.IsNullOrEmpty(Convert.ToString(getCol[0].Attributes["lorleza_regiontype"])))
                            {
                                // "regionType" receives the display label, while index keeps the
                                // numeric value that chooses how "region" and the filter are
                                // built.
                                parameterColl["regionType"] = getCol.Entities[0].FormattedValues["lorleza_regiontype"];
                                index = ((OptionSetValue)getCol[0].Attributes["lorleza_regiontype"]).Value;
                            }
                            if (getCol.Entities[0].Attributes.Contains("lorleza_regionstate") && !string.IsNullOrEmpty(Convert.ToString(getCol[0].Attributes["lorleza_regionstate"])))
                            {
                                stateRegionstate = (string)getCol[0].Attributes["lorleza_regionstate"];
                                // For region type 1 the state text alone becomes "region", though
                                // any later step that runs can overwrite it.
                                if (index == 1)
                                {
                                    parameterColl["region"] = stateRegionstate;

                                }
                            }
                            if (getCol.Entities[0].Attributes.Contains("lorleza_regionvalue") && !string.IsNullOrEmpty(Convert.ToString(getCol[0].Attributes["lorleza_regionvalue"])))
                            {
                                region = (string)getCol[0].Attributes["lorleza_regionvalue"];
                                string region_cs = "";

                                // Each comma-separated region value gets the single state
                                // appended. Example: region "A,B" with state "S" gives "A S,B S".
                                // This is skipped when the state field holds several
                                // comma-separated states, which leaves any earlier "region" in
                                // place.
                                if (!stateRegionstate.Contains(","))
                                {
                                    foreach (string region_c in region.Split(','))
                                    {

                                        region_cs = string.IsNullOrEmpty(region_cs) ? region_c + " " + stateRegionstate : region_cs + "," + region_c + " " + stateRegionstate;
                                    }
                                    parameterColl["region"] = region_cs;

                                }
                            }
                            // County values are paired with the state in the same way. Because
                            // this runs after the region step, a non-empty county replaces that
                            // result.
                            if (getCol.Entities[0].Attributes.Contains("lorleza_regioncounty") && !string.IsNullOrEmpty(Convert.ToString(getCol[0].Attributes["lorleza_regioncounty"])))
                            {
                                countyRegioncounty = (string)getCol[0].Attributes["lorleza_regioncounty"];

                                if (!stateRegionstate.Contains(","))
                                {
                                    string countyRegioncountys = "";
                                    foreach (string countyRegioncount in countyRegioncounty.Split(','))
                                    {

                                        countyRegioncountys = string.IsNullOrEmpty(countyRegioncountys) ? countyRegioncount + " " + stateRegionstate : countyRegioncountys + "," + countyRegioncount + " " + stateRegionstate;
                                    }
                                    parameterColl["region"] = countyRegioncountys;
                                }
                            }
                            // Postal codes get both the region value and the state appended, so
                            // this step is skipped when either of them holds more than one
                            // comma-separated entry. Example: postal "P1,P2", region "A", state
                            // "S" gives "P1 A S ,P2 A S".
                            if (getCol.Entities[0].Attributes.Contains("lorleza_regionpostalcode1") && !string.IsNullOrEmpty(Convert.ToString(getCol[0].Attributes["lorleza_regionpostalcode1"])))
                            {
                                postal1RegionPostal1 = (string)getCol[0].Attributes["lorleza_regionpostalcode1"];

                                if (!stateRegionstate.Contains(",") && !region.Contains(","))
                                {
                                    string postal1RegionPostal1s = "";
                                    foreach (string postal1RegionPostal in postal1RegionPostal1.Split(','))
                                    {

                                        postal1RegionPostal1s = string.IsNullOrEmpty(postal1RegionPostal1s) ? postal1RegionPostal + " " + region + " " + stateRegionstate + " " : postal1RegionPostal1s + "," + postal1RegionPostal + " " + region + " " + stateRegionstate;
                                    }
                                    parameterColl["region"] = postal1RegionPostal1s;

                                }
                            }
                            // The second postal code field is built the same way. As the last
                            // plain region step, it overrides the earlier ones whenever it
                            // applies.
                            if (getCol.Entities[0].Attributes.Contains("lorleza_regionpostalcode2") && !string.IsNullOrEmpty(Convert.ToString(getCol[0].Attributes["lorleza_regionpostalcode2"])))
                            {
                                postal2RegionPostal2 = (string)getCol[0].Attributes["lorleza_regionpostalcode2"];

                                if (!stateRegionstate.Contains(",") && !region.Contains(","))
                                {
                                    string postal2RegionPostal2s = "";
                                    foreach (string postal2RegionPostal in postal2RegionPostal2.Split(','))
                                    {

                                        postal2RegionPostal2s = string.IsNullOrEmpty(postal2RegionPostal2s) ? postal2RegionPostal + " " + region + " " + stateRegionstate + " " : postal2RegionPostal2s + "," + postal2RegionPostal + " " + region + " " + stateRegionstate;
                                    }
                                    parameterColl["region"] = postal2RegionPostal2s;
                                }

                            }
                            // The filter text is appended to each entry built for the current
                            // region type, and index chooses which field supplies those entries.
                            // Since this runs last, a non-empty result replaces every earlier
                            // "region" value.
                            if (getCol.Entities[0].Attributes.Contains("lorleza_regionfilter") && !string.IsNullOrEmpty(Convert.ToString(getCol[0].Attributes["lorleza_regionfilter"])))
                            {
                                string regionFilter = "";

                                // Type 0 pairs each region value with the state plus the filter.
                                // Example: region "A,B", state "S", filter "F" gives "A S F,B S
                                // F".
                                if (index == 0)
                                {

                                    if (!stateRegionstate.Contains(","))
                                    {

                                        foreach (string region_c in region.Split(','))
                                        {
                                            regionFilter = string.IsNullOrEmpty(regionFilter) ? region_c + " " + stateRegionstate + " " + (string)getCol[0].Attributes["lorleza_regionfilter"] : regionFilter + "," + region_c + " " + stateRegionstate + " " + (string)getCol[0].Attributes["lorleza_regionfilter"];
                                        }
                                    }
                                }
                                else if (index == 1)
                                {

                                    // Type 1 splits the state field itself, so several states are
                                    // allowed here. Example: "S1,S2" with filter "F" gives "S1
                                    // F,S2 F".
                                    foreach (string statesRegionstates in stateRegionstate.Split(','))
                                    {
                                        regionFilter = string.IsNullOrEmpty(regionFilter) ? statesRegionstates + " " + (string)getCol[0].Attributes["lorleza_regionfilter"] : regionFilter + "," + statesRegionstates + " " + (string)getCol[0].Attributes["lorleza_regionfilter"];
                                    }
                                }
                                else if (index == 2)
                                {

                                    // Type 2 pairs each county with the state and the filter, and
                                    // it needs a single state.
                                    if (!stateRegionstate.Contains(","))
                                    {
                                        foreach (string countyRegioncount in countyRegioncounty.Split(','))
                                        {
                                            regionFilter = string.IsNullOrEmpty(regionFilter) ? countyRegioncount + " " + stateRegionstate + " " + (string)getCol[0].Attributes["lorleza_regionfilter"] : regionFilter + "," + countyRegioncount + " " + stateRegionstate + " " + (string)getCol[0].Attributes["lorleza_regionfilter"];
                                        }
                                    }

                                }
                                else if (index == 3)
                                {

                                    // Type 3 uses the filter text alone, without combining it with
                                    // any other field.
                                    regionFilter = (string)getCol[0].Attributes["lorleza_regionfilter"];

                                }
                                else if (index == 4)
                                {

                                    // Types 4 and 5 repeat the postal-code pattern with the filter
                                    // added, and they need single region and state values.
                                    if (!stateRegionstate.Contains(",") && !region.Contains(","))
                                    {
                                        foreach (string postal1RegionPostal in postal1RegionPostal1.Split(','))
                                        {
                                            regionFilter = string.IsNullOrEmpty(regionFilter) ? postal1RegionPostal + " " + region + " " + stateRegionstate + " " + (string)getCol[0].Attributes["lorleza_regionfilter"] : regionFilter + "," + postal1RegionPostal + " " + region + " " + stateRegionstate + " " + (string)getCol[0].Attributes["lorleza_regionfilter"];
                                        }
                                    }
                                }
                                else if (index == 5)
                                {

                                    if (!stateRegionstate.Contains(",") && !region.Contains(","))
                                    {
                                        foreach (string postal2RegionPostal in postal2RegionPostal2.Split(','))
                                        {
                                            regionFilter = string.IsNullOrEmpty(regionFilter) ? postal2RegionPostal + " " + region + " " + stateRegionstate + " " + (string)getCol[0].Attributes["lorleza_regionfilter"] : regionFilter + "," + postal2RegionPostal + " " + region + " " + stateRegionstate + " " + (string)getCol[0].Attributes["lorleza_regionfilter"];
                                        }
                                    }
                                }
                                // An empty result, such as from a type value not listed above or a
                                // multi-state case that was skipped, leaves "region" as earlier
                                // steps set it.
                                if (!string.IsNullOrEmpty(regionFilter))
                                {
                                    parameterColl["region"] = regionFilter;
                                }

                            }
                        }
                        else if (((OptionSetValue)getCol[0].Attributes["lorleza_searchoption"]).Value == 3)
                        {
                            if (getCol.Entities[0].Attributes.Contains("lorleza_territorylist") && !string.IsNullOrEmpty(Convert.ToString(getCol[0].Attributes["lorleza_territorylist"])))
                            {
                                string terrIds = "";
                                // Territory entries are separated by '|' and each entry is
                                // comma-separated; only the second element of each entry is kept.
                                // Example: "x,1|y,2" gives "1,2". An entry with no comma makes the
                                // [1] index throw IndexOutOfRangeException, which leaves the
                                // method.
                                foreach (string terrs in ((string)getCol[0].Attributes["lorleza_territorylist"]).Split('|'))
                                {
                                    terrIds = string.IsNullOrEmpty(terrIds) ? terrs.Split(',')[1] : terrIds + "," + terrs.Split(',')[1];
                                }
                                parameterColl["templateTerritories"] = terrIds;
                            }
                        }

                        // These four fields are copied for every search option that passed the
                        // outer check, as raw strings through Convert.ToString.
                        if (getCol.Entities[0].Attributes.Contains("lorleza_categoryname"))
                        {
                            parameterColl["categories"] = Convert.ToString(getCol[0].Attributes["lorleza_categoryname"]);
                        }
                        if (getCol.Entities[0].Attributes.Contains("lorleza_categorylist"))
                        {
                            parameterColl["categoryList"] = Convert.ToString(getCol[0].Attributes["lorleza_categorylist"]);
                        }
                        if (getCol.Entities[0].Attributes.Contains("lorleza_layer"))
                        {
                            parameterColl["layer"] = Convert.ToString(getCol[0].Attributes["lorleza_layer"]);
                        }
                        if (getCol.Entities[0].Attributes.Contains("lorleza_gridfilters"))
                        {
                            parameterColl["gridFilter"] = Convert.ToString(getCol[0].Attributes["lorleza_gridfilters"]);
                        }
                        if (getCol.Entities[0].Attributes.Contains("lorleza_datasource"))
                        {
                            string ds = Convert.ToString(getCol[0].Attributes["lorleza_datasource"]);
                            // Data sources are separated by "||". Each part has the form
                            // entity|view list, and the view list is itself comma-separated.
                            string[] dataSources = ds.Split(new string[] { "||" }, StringSplitOptions.None);
                            // Stores the count as an int, not a string, so readers of
                            // "datasources" get a boxed integer.
                            parameterColl["datasources"] = dataSources.Length;
                            string entity = "";
                            string viewName = "";
                            for (int temp = 0; temp < dataSources.Length; temp++)
                            {
                                // The entity name comes before the first '|' and the view name is
                                // the first comma element after it. Example: "e1|v1,x||e2|v2"
                                // gives 2, "e1,e2" and "v1,v2". A part with no '|' makes the [1]
                                // index throw.
                                entity = entity == "" ? dataSources[temp].Split('|')[0] : entity + "," + dataSources[temp].Split('|')[0];
                                viewName = viewName == "" ? dataSources[temp].Split('|')[1].Split(',')[0] : viewName + "," + dataSources[temp].Split('|')[1].Split(',')[0];
                            }
                            parameterColl["entity"] = entity;
                            parameterColl["viewName"] = viewName;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Rethrows with the original stack trace, so service faults and parsing exceptions
                // reach the caller. By then parameterColl may already hold some updates, because
                // every write goes straight into it.
                throw;
            }
            // The returned reference is the caller's own dictionary, now holding every key this
            // template supplied.
            return parameterColl;
        }
    }
}
