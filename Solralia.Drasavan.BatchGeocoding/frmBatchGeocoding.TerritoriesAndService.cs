/*
 * Sends territory associations for updated records to the CRM service in batches and records each
 * outcome in the _dtEntityRecords grid. AssociateEntityRecords groups records by Id and looks up
 * each entity's map. It has DisAssociateEntityRecords remove the current territory links, then
 * queues one AssociateRequest per group into an ExecuteMultipleRequest.
 * CheckSuccedRecordsForMultipleTerritory writes the responses of that request back to the grid. On
 * recognised connection or token errors the code logs in again and resumes from the current
 * limits. ReadDrasavanPackDetails reads a JSON app list and an XML web resource to set
 * feature-dependent controls, and the remaining handlers switch the login and service-install
 * controls on the form.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using Microsoft.Xrm.Sdk.Metadata;
using System.Configuration;
using System.Xml.XPath;
using System.Xml.Linq;
using System.Configuration.Install;


namespace Solralia.Drasavan.BatchGeocoding
{
    public partial class frmBatchGeocoding : Form
    {
        /// <summary>
        /// Takes lowerCount and upperCount as group indexes and recEntityMapCollection as a cache
        /// of entity maps keyed by logical name, which the caller may share across calls; missing
        /// maps are added to it here. Nothing is returned: results land in _dtEntityRecords, and
        /// any failure other than the recognised connection errors is passed to ShowError.
        /// </summary>
        public void AssociateEntityRecords(List<Entity> entityRecordsCollForUpdate, int lowerCount, int upperCount, Dictionary<string, object> recEntityMapCollection)
        {
            // Records sharing an Id form one group, so several territory references for the same
            // record become one AssociateRequest; the batch limits count groups, not records.
            List<IGrouping<Guid, Entity>> lstEntityGroup = entityRecordsCollForUpdate.GroupBy(a => a.Id).ToList();
            string strContextValue = "updateEntityRecords";

            // Nullable copies are declared outside the try so the catch block can read how far the
            // batching got.
            int? lowerLimit = lowerCount;
            int? upperLimit = upperCount;

            try
            {
                // Clamps the requested upper limit to the number of groups.
                if (upperLimit > lstEntityGroup.Count)
                {
                    upperLimit = lstEntityGroup.Count;
                }
                // Trace with lowerCount 0, upperCount 100 and 250 groups: the first pass sends
                // groups 0 to 100. Then i becomes 100 and the loop's i++ starts the next pass at
                // 101 with upperLimit 200, so it sends 101 to 200. The last pass sends 201 to 249,
                // after which i is set to 249 and the loop ends.
                for (var i = (int)lowerLimit; i < lstEntityGroup.Count; i++)
                {
                    // ContinueOnError keeps one faulted association from stopping the rest of the
                    // batch, and ReturnResponses gives a response per request so each one can be
                    // matched back to its record.
                    var multipleRequest = new ExecuteMultipleRequest
                    {
                        Settings = new ExecuteMultipleSettings
                        {
                            ContinueOnError = true,
                            ReturnResponses = true
                        },
                        Requests = new OrganizationRequestCollection()
                    };
                    // Keeps the inclusive j loop below the group count.
                    if (upperLimit >= lstEntityGroup.Count)
                    {
                        upperLimit = lstEntityGroup.Count - 1;
                    }
                    for (var j = i; j <= upperLimit; j++)
                    {
                        List<Entity> lstSameEntityRecords = lstEntityGroup[(j)].ToList();
                        var relatedEntitieCollection = new EntityReferenceCollection();

                        Dictionary<string, object> entityMap = new Dictionary<string, object>();
                        // The cache is looked up by the lower-cased logical name; on a miss the
                        // map is fetched through the CRM handler and added to the shared
                        // collection.
                        if (recEntityMapCollection.ContainsKey(lstSameEntityRecords[0].LogicalName.ToLower()))
                        {
                            entityMap = (Dictionary<string, object>)recEntityMapCollection[lstSameEntityRecords[0].LogicalName.ToLower()];
                        }
                        else
                        {
                            entityMap = _crmHandler.RetrieveEntityMap(lstSameEntityRecords[0].LogicalName);
                            recEntityMapCollection.Add(lstSameEntityRecords[0].LogicalName, entityMap);
                        }
                        // The MultipleTerritoryId value has the form relationship or
                        // relationship|intersect entity, as split here and in
                        // DisAssociateEntityRecords; entities whose map lacks it get no request.
                        // Existing links are removed first, and a false status, for example when
                        // the override attribute is false while territories are already linked,
                        // skips this group.
                        if (entityMap.ContainsKey("MultipleTerritoryId") && !string.IsNullOrEmpty(entityMap["MultipleTerritoryId"].ToString()))
                        {
                            bool status = DisAssociateEntityRecords(lstSameEntityRecords[0], entityMap["MultipleTerritoryId"].ToString(), entityMap);
                            if (status)
                            {
                                foreach (Entity entity in lstSameEntityRecords.ToList())
                                {
                                    // Each record of the group holds one territory reference in
                                    // the attribute named by the map value. References whose Id
                                    // was already collected are skipped, so duplicates in the
                                    // input yield one related entity.
                                    EntityReference entityrefvalue = (EntityReference)entity[entityMap["MultipleTerritoryId"].ToString()];
                                    if (!relatedEntitieCollection.Any(a => a.Id == entityrefvalue.Id))
                                    {
                                        relatedEntitieCollection.Add(new EntityReference(entityrefvalue.LogicalName, entityrefvalue.Id));
                                    }
                                }
                                if (relatedEntitieCollection.Count > 0)
                                {
                                    string[] strEntityNames = entityMap["MultipleTerritoryId"].ToString().Split('|');
                                    string relationshipname = strEntityNames[0];

                                    // Only the relationship part before the pipe names the
                                    // relationship; the target is the record Id shared by the
                                    // whole group.
                                    var associaterequest = new AssociateRequest
                                    {
                                        Target = new EntityReference(lstSameEntityRecords[0].LogicalName, lstSameEntityRecords[0].Id),
                                        RelatedEntities = relatedEntitieCollection,
                                        Relationship = new Relationship(relationshipname),
                                    };
                                    multipleRequest.Requests.Add(associaterequest);
                                }

                            }
                        }
                    }
                    // Disassociations already ran one by one in DisAssociateEntityRecords, so by
                    // the time this batch executes, the old territory links of its records are
                    // gone.
                    var multipleResponse = (ExecuteMultipleResponse)_crmHandler._service.Execute(multipleRequest);
                    CheckSuccedRecordsForMultipleTerritory(multipleResponse, multipleRequest);
                    // i is set to the last index sent, and the loop's i++ moves on to the next
                    // group. lowerLimit keeps that index for a retry from the catch block, and
                    // upperLimit steps by 100, clamped to the last index.
                    i = upperLimit.Value;
                    lowerLimit = upperLimit;
                    upperLimit = i + 100;
                    if (upperLimit >= lstEntityGroup.Count)
                    {
                        upperLimit = lstEntityGroup.Count - 1;
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors are matched on lower-cased message text. This still works for exceptions
                // wrapped by CheckSuccedRecordsForMultipleTerritory, because the wrapper keeps the
                // original message. The recursive call starts from lowerLimit, which after a
                // completed pass is the last index already sent, so that group is sent again.
                if (ex.Message.ToLowerInvariant().Contains("the security token could not be authenticated or authorized") || ex.Message.ToLowerInvariant().Contains("this could also be due to an http request context being aborted by the server") || ex.Message.ToLowerInvariant().Contains("an unsecured or incorrectly secured fault was received from the other party") || ex.Message.ToLowerInvariant().Contains("the request channel timed out while waiting for a reply") || ex.Message.ToLowerInvariant().Contains("the http request is unauthorized with client authentication scheme 'anonymous'.") || ex.Message.ToLowerInvariant().Contains("a connection that was expected to be kept alive was closed by the server"))
                {
                    _crmHandler.Login(_config);
                    AssociateEntityRecords(entityRecordsCollForUpdate, lowerLimit.Value, upperLimit.Value, recEntityMapCollection);
                }
                else
                {
                    ShowError(strContextValue, ex);
                }
            }
        }

        /// <summary>
        /// Matches each response to its request through RequestIndex and reads the Target record Id
        /// from that AssociateRequest. It then sets CRMStatus and CRMDescription on the grid row
        /// whose Guid column equals that Id as a string.
        /// </summary>
        private void CheckSuccedRecordsForMultipleTerritory(ExecuteMultipleResponse multipleResponse, ExecuteMultipleRequest multipleRequest)
        {
            string strContextValue = "CheckSuccedRecords>>";
            try
            {
                foreach (var response in multipleResponse.Responses)
                {
                    var entityreferences = ((EntityReference)(multipleRequest.Requests[response.RequestIndex].Parameters["Target"]));

                    Guid saEntityGUID = entityreferences.Id;
                    // This is an exact string match against Guid.ToString(), the lower-case
                    // hyphenated form, so the Guid column must hold that form for a row to be
                    // found.
                    var row = _dtEntityRecords.AsEnumerable().Where(myRow => myRow.Field<string>("Guid") == saEntityGUID.ToString()).FirstOrDefault();
                    int index = _dtEntityRecords.Rows.IndexOf(row);
                    // A fault marks the row Failed with the fault message; otherwise the row is
                    // marked Success and any earlier description is cleared.
                    if (response.Fault != null)
                    {
                        _dtEntityRecords.Rows[index]["CRMStatus"] = "Failed";
                        _dtEntityRecords.Rows[index]["CRMDescription"] = response.Fault.Message != null ? response.Fault.Message.ToString() : "";
                    }
                    else
                    {
                        _dtEntityRecords.Rows[index]["CRMStatus"] = "Success";
                        _dtEntityRecords.Rows[index]["CRMDescription"] = "";
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error is rethrown as a plain Exception whose message is prefixed with the
                // context text, dropping the original type.
                throw new Exception(strContextValue + ex.Message);
            }
        }

        /// <summary>
        /// Removes every territory currently linked to parententity through the many-to-many
        /// relationship named in relationshipname, and returns whether the caller may add new
        /// links. It returns true when no territories were linked or when they were removed, and
        /// false when the override attribute is false or the relationship metadata is not returned.
        /// </summary>
        public bool DisAssociateEntityRecords(Entity parententity, string relationshipname, Dictionary<string, object> entityMap)
        {
            bool status = false;
            try
            {
                if (!string.IsNullOrEmpty(relationshipname))
                {
                    string[] strEntityNames = relationshipname.Split('|');
                    string relationshipschemaname = strEntityNames[0];
                    // Without a pipe, the schema name doubles as the intersect entity name; for
                    // example 'rel|int' gives rel and int, while 'rel' gives rel for both.
                    string intersectentityname = strEntityNames.Length == 2 ? strEntityNames[1] : strEntityNames[0];
                    var multipleRequest = new RetrieveRelationshipRequest
                    {
                        Name = relationshipschemaname
                    };

                    var multipleResponse = (RetrieveRelationshipResponse)_crmHandler._service.Execute(multipleRequest);
                    if (multipleResponse != null && multipleResponse.RelationshipMetadata != null)
                    {
                        var manyManyrelationshipone = (ManyToManyRelationshipMetadata)multipleResponse.RelationshipMetadata;
                        if (manyManyrelationshipone != null)
                        {
                            string fetchXML = string.Empty;
                            // Uses the intersect attribute of whichever side is not territory: if
                            // Entity1LogicalName is territory, Entity2IntersectAttribute is taken.
                            // The same attribute name is used on the parent entity for the inner
                            // link.
                            string attribute = manyManyrelationshipone.Entity1LogicalName != "territory" ? manyManyrelationshipone.Entity1IntersectAttribute : manyManyrelationshipone.Entity2IntersectAttribute;

                            // Finds the territories joined to the parent record through the
                            // intersect entity, filtered on the parent's Id; distinct keeps each
                            // territory once.
                            fetchXML = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'><entity name='territory'>" +
                                                    "<attribute name='name' />" +
                                                    "<attribute name='territoryid' />" +
                                                    "<order attribute='name' descending='false' />" +
                                                    "<link-entity name='" + intersectentityname + @"' from='territoryid' to='territoryid' visible='false' intersect='true'>" +
                                                      "<link-entity name='" + parententity.LogicalName + "' from='" + attribute + "' to='" + attribute + @"' alias='ag'>" +
                                                        "<filter type='and'>" +
                                                          "<condition attribute='" + attribute + @"' operator='eq' value='" + parententity.Id + @"' />" +
                                                        "</filter>" +
                                                      "</link-entity>" +
                                                    "</link-entity>" +
                                                  "</entity>" +
                                                "</fetch>";

                            var fetchExpression = new FetchExpression(fetchXML);
                            EntityCollection associatedColl = _crmHandler._service.RetrieveMultiple(fetchExpression);

                            if (associatedColl.Entities.Count > 0)
                            {
                                // The OverrideTerritory key must be in entityMap at this point. An
                                // absent override attribute on the record counts as permission to
                                // replace, so only an explicit false keeps the existing
                                // territories and returns false.
                                if (!parententity.Attributes.ContainsKey(entityMap["OverrideTerritory"].ToString()) || (parententity.Attributes.ContainsKey(entityMap["OverrideTerritory"].ToString()) && Convert.ToBoolean(parententity[entityMap["OverrideTerritory"].ToString()])))
                                {
                                    status = true;

                                    var relatedEntities = new EntityReferenceCollection();

                                    foreach (var entity in associatedColl.Entities)
                                    {
                                        relatedEntities.Add(new EntityReference(entity.LogicalName, entity.Id));
                                    }
                                    var relationship = new Relationship(relationshipschemaname);
                                    // This runs at once rather than inside the caller's
                                    // ExecuteMultipleRequest, so the links are removed even if the
                                    // later association fails.
                                    _crmHandler._service.Disassociate(parententity.LogicalName, parententity.Id, relationship, relatedEntities);
                                }
                            }
                            else
                            {
                                // With no territory linked there is nothing to keep, so
                                // association may go ahead.
                                status = true;
                            }
                        }
                    }
                }
            }

            catch (Exception)
            {
                // Rethrowing with throw keeps the stack trace, and the caller's catch decides
                // whether to log in again and retry.
                throw;
            }

            return status;
        }
        /// <summary>
        /// Ignores null or empty input; otherwise it deserialises the JSON into DrasavanApps and
        /// passes its lorleza_advancefeatures text on to set the feature-dependent controls.
        /// </summary>
        public void ReadDrasavanPackDetails(string drasavanApps)
        {
            string strContextValue = "ReadDrasavanPackDetails";
            try
            {
                if (drasavanApps != null && drasavanApps != "")
                {
                    DrasavanApps objMapInfo = JsonConvert.DeserializeObject<DrasavanApps>(drasavanApps);
                    if (objMapInfo != null)
                    {
                        RetrieveDrasavanAppsFeaturesXMLWebResource(objMapInfo.lorleza_advancefeatures);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(strContextValue + ex.Message);
            }
        }

        /// <summary>
        /// Reads a fixed XML web resource and collects the feature elements of every mapapp whose
        /// name appears in selectedFeatures, then sets form and handler state from them; the
        /// returned dictionary is never filled.
        /// </summary>
        private Dictionary<string, object> RetrieveDrasavanAppsFeaturesXMLWebResource(string selectedFeatures)
        {
            string strContextValue = "RetrieveDrasavanAppsFeaturesXMLWebResource";
            EntityCollection entCollWebResource = new EntityCollection();
            string xmlContent = string.Empty;
            Dictionary<string, object> features = new Dictionary<string, object>();
            List<XElement> finalFeaturesList = new List<XElement>();
            try
            {
                #region Fetch XMLWebresource query.
                // Query to get XMLWebresource
                string xmlWebResourceQuery = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' >
                                <entity name='webresource' >
                                    <all-attributes />
                                    <order attribute='name' descending='false' />
                                    <filter type='and' >
                                        <condition attribute='name' operator='eq' value='lorleza_/Drasavan/DrasavanAppsList.xml' />
                                    </filter>
                                </entity>
                            </fetch>";
                entCollWebResource = _crmHandler._service.RetrieveMultiple(new FetchExpression(xmlWebResourceQuery));
                #endregion
                #region Read XMLWebresource
                if (entCollWebResource != null)
                {
                    if (entCollWebResource.Entities[0].Attributes.Contains("content") && entCollWebResource.Entities[0].Attributes["content"] != null)
                    {
                        // Web resource content is stored as base64 and decoded here as UTF-8 text.
                        // If content is missing, xmlContent stays empty and parsing it throws into
                        // the catch.
                        byte[] bytes = Convert.FromBase64String(entCollWebResource.Entities[0].Attributes["content"].ToString());
                        xmlContent = System.Text.Encoding.UTF8.GetString(bytes);
                    }

                    XDocument document = XDocument.Parse(xmlContent);
                    // Only the first drasavan element is searched, and its mapapp descendants are
                    // taken as the apps.
                    XElement xmlMapidElement = document.XPathSelectElement("//drasavan");
                    List<XElement> xmlDrasaVanEntities = xmlMapidElement.Descendants("mapapp").ToList();

                    foreach (XElement xmlDrasaVanEntity in xmlDrasaVanEntities)
                    {
                        if (xmlDrasaVanEntity.Attributes("name") != null)
                        {
                            string drasaVanAppName = xmlDrasaVanEntity.Attribute("name").Value;

                            // This is a substring test, so an app name found anywhere in the
                            // selected text counts; for example, an app named Territory Management
                            // matches the text 'Route, Territory Management'.
                            if (selectedFeatures.IndexOf(drasaVanAppName) >= 0)
                            {
                                List<XElement> entityRecords = xmlDrasaVanEntity.Descendants("feature").ToList();
                                finalFeaturesList.AddRange(entityRecords);
                            }
                        }
                    }
                    // When no feature was collected, the execute-workflow option keeps its current
                    // visibility and the territory management flag is not set.
                    if (finalFeaturesList.Count > 0)
                    {
                        // The execute-workflow option is hidden only when neither the
                        // multiple-territory nor the territory-alignment feature code is present.
                        if (!checkFeaturesAvaibility(finalFeaturesList, "FT_MUL_TERR") && !checkFeaturesAvaibility(finalFeaturesList, "FT_ALIGN_TERR"))
                            rdoExecuteWF.Visible = false;

                        if (selectedFeatures.IndexOf("Territory Management") >= 0)
                            _crmHandler.isTerrMgmAppActive = true;
                    }

                }
                #endregion
            }
            catch (Exception ex)
            {
                throw new Exception(strContextValue + ex.Message);
            }
            return features;
        }

        /// <summary>
        /// To check whether feature is there or not
        /// </summary>
        /// <param name="finalFeaturesList">final List of features</param>
        /// <param name="featureName">featureName to be check for availablity</param>
        /// <returns>true -feature Available:false- feature not available</returns>
        public bool checkFeaturesAvaibility(List<XElement> finalFeaturesList, string featureName)
        {
            string strContextValue = "HideShowFeatures";
            Boolean available = false;
            try
            {
                // Value includes the text of all descendant nodes, and Contains is a
                // case-sensitive substring test, so any feature whose text merely includes
                // featureName also counts.
                XElement xe = finalFeaturesList.Where(a => a.Value.Contains(featureName)).FirstOrDefault();
                if (xe != null)
                    available = true;
            }
            catch (Exception ex)
            {
                throw new Exception(strContextValue + ex.Message);
            }
            return available;
        }

        /// <summary>
        /// Switches the connection panel to client-id and app-key sign-in. The user name, password
        /// and organisation list are hidden, the list's data source is cleared, the client id and
        /// key fields are moved into the freed rows, and all deployment-type radio buttons are
        /// cleared. Unchecking does nothing here.
        /// </summary>
        private void chkAppUser_CheckedChanged(object sender, EventArgs e)
        {
            if (chkAppUser.Checked)
            {
                EnableAndClearControls();
                cmbOrgName.Visible = false;
                cmbOrgName.DataSource = null;
                label2.Visible = false;
                txtUserName.Visible = false;
                label3.Visible = false;
                txtPassword.Visible = false;
                label4.Visible = false;

                txtServerUrl.Visible = true;
                label1.Visible = true;
                txtClientId.Visible = true;
                lblClientId.Visible = true;
                txtAppKey.Visible = true;
                lblAppKey.Visible = true;

                txtClientId.Location = new System.Drawing.Point(164, 137);
                lblClientId.Location = new System.Drawing.Point(37, 138);
                txtAppKey.Location = new System.Drawing.Point(164, 171);
                lblAppKey.Location = new System.Drawing.Point(37, 174);

                rdoOnPremise.Checked = false;
                rdoIfd.Checked = false;
                rdoOffice365.Checked = false;
            }
        }

        private void btnInstall_Click(object sender, EventArgs e)
        {
            string strSQLServer = string.Empty;
            Configuration config = null;

            try
            {

                // The service executable is expected in a Territory_Distribution_Windows_Service
                // folder beside this application. Its own exe config is opened so that
                // UpdateAppConfig can write settings before installation.
                strSQLServer = System.IO.Path.Combine(Application.StartupPath, "Territory_Distribution_Windows_Service", "Solralia.Drasavan.TerritoryDistribution.exe");
                config = System.Configuration.ConfigurationManager.OpenExeConfiguration(strSQLServer);

                UpdateAppConfig(config);
                // InstallHelper with just the path installs the service; with /u placed first, as
                // in btnUninstall_Click, it uninstalls it.
                ManagedInstallerClass.InstallHelper(new string[] { strSQLServer });
                MessageBox.Show("Territory Windows Service Install Sucessfully");
            }
            catch (Exception ex)
            {
                // Failures are rethrown with only the message and no inner exception; from a click
                // handler this goes to the application's unhandled exception handling.
                throw new Exception(ex.Message);

            }
        }

        private void btnUninstall_Click(object sender, EventArgs e)
        {
            string strSQLServer = string.Empty;
            try
            {
                strSQLServer = System.IO.Path.Combine(Application.StartupPath, "Territory_Distribution_Windows_Service", "Solralia.Drasavan.TerritoryDistribution.exe");
                // The /u switch ahead of the executable path makes the installer remove the
                // service instead of installing it.
                ManagedInstallerClass.InstallHelper(new string[] { "/u", strSQLServer });
                MessageBox.Show("Territory Windows Service Uninstall Sucessfully");
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Install mode shows the install and uninstall buttons and hides the option button; the
        /// geocode and workflow handlers below do the opposite.
        /// </summary>
        private void rdInstallWS_CheckedChanged(object sender, EventArgs e)
        {
            btnChooseOption.Visible = false;
            btnInstall.Visible = true;
            btnUninstall.Visible = true;

        }

        private void rdoGeocode_CheckedChanged(object sender, EventArgs e)
        {
            btnChooseOption.Visible = true;
            btnInstall.Visible = false;
            btnUninstall.Visible = false;
        }

        private void rdoExecuteWF_CheckedChanged(object sender, EventArgs e)
        {
            btnChooseOption.Visible = true;
            btnInstall.Visible = false;
            btnUninstall.Visible = false;
        }

        /// <summary>
        /// The designer's components container is disposed only on explicit disposal and only when
        /// it was created, then the base form releases its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
