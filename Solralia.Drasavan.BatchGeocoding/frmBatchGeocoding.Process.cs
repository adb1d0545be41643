/*
 * Assigns territories to CRM records, or sends them to Bing batch geocoding, when the results step
 * of the wizard is advanced, then shows the outcome. btnResNext_Click loads the records and picks
 * a path. The geocoding path checks the usage quota and calls BatchGeocoding, which starts the job
 * asynchronously. The territory path runs on a pool thread. It matches record coordinates against
 * territory polygons, or hands off to the rule or multiple-territory logic, and sends the updates
 * in batches through updateEntityRecords. CheckSuccedRecords writes each outcome into the
 * CRMStatus and CRMDescription columns of _dtEntityRecords. ShowTerritoryAlignmentReport then
 * summarises those columns per entity and view.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
namespace Solralia.Drasavan.BatchGeocoding
{
    partial class frmBatchGeocoding
    {
        /// <summary>
        /// Runs when the user moves past the results step. It retrieves the selected records first,
        /// so every later step sees the current contents of _crmHandler._entityRecords and
        /// _dtEntityRecords. Exceptions thrown inside the awaited Task.Run come back through the
        /// await, so the single catch block at the end handles both paths.
        /// </summary>
        private async void btnResNext_Click(object sender, EventArgs e)
        {
            string functionName = "btnResNext_Click: ";
            // allowedLimit and currentCount are filled through ref by IsAllowGeocode and are used
            // only in the refusal message.
            int allowedLimit = 0;
            int currentCount = 0;
            Territory clTerritory = null;
            bool isWithinTerritory = false;
            // Caches entity maps by logical name, so each entity type's map is fetched from CRM
            // once per run. The same dictionary is passed to the rule, multiple-territory and
            // association paths.
            Dictionary<string, object> recEntityMapCollection = new Dictionary<string, object>();
            Dictionary<string, object> recEntityMap = new Dictionary<string, object>();
            try
            {
                Console.WriteLine("Start = " + DateTime.Now);
                // Refills both the entity collection and the DataTable. A retry after re-login
                // calls this handler again, so the records are retrieved afresh.
                RetrieveCRMRecords();
                if (_crmHandler._entityRecords.Entities.Count > 0)
                {
                    if (rdoGeocode.Checked)
                    {
                        // Passes the number of table rows as the requested amount. It returns
                        // false when the request does not fit the quota, and it reports the
                        // current usage and the limit through the ref arguments.
                        if (_crmHandler.IsAllowGeocode(_dtEntityRecords.Rows.Count, ref currentCount,
                            ref allowedLimit))
                        {
                            progBarRetrieveRecords.Visible = false;
                            lblRetrieveRecords.Visible = false;
                            ShowHideResultPannel();
                            ShowProgressbar();
                            // BatchGeocoding only starts the job and returns, so the usage update
                            // on the next line runs as soon as the job is started, not when its
                            // results arrive.
                            BatchGeocoding();
                            _crmHandler.UpdateDrasavanUsageAndDrasavanAudit(_dtEntityRecords.Rows.Count);
                        }
                        else
                        {
                            // Shown when the quota check refuses. Nothing is geocoded and no usage
                            // is recorded.
                            MessageBox.Show(
                                "You will exhaust geocoding limit.Please select smaller view or contact your CRM administrator for further extension. Your allowed limit is "
                                + allowedLimit + " and you have used geocode till now is "
                                + currentCount + " ");
                        }
                    }
                    else
                    {
                        // The territory work runs on a thread-pool thread so the form stays
                        // responsive. Every control change inside it is marshalled through Invoke,
                        // because WinForms controls may only be touched from the thread that
                        // created them.
                        await System.Threading.Tasks.Task.Run(() =>
                        {
                            if (_dtEntityRecords.Rows.Count > 0)
                            {
                                // Invoke blocks the pool thread until the UI delegate finishes, so
                                // the progress setup is complete before any CRM calls start.
                                Invoke((MethodInvoker)delegate
                                {
                                    progBarRetrieveRecords.Visible = false;
                                    lblRetrieveRecords.Visible = false;
                                    ShowHideResultPannel();
                                    progressBar.Visible = true;
                                    ShowProgressbar();
                                    // ShowProgressbar has just set the range to 1..40 with a step
                                    // of 5. Setting 10 and then calling PerformStep leaves the bar
                                    // at 15.
                                    progressBar.Value = 10;
                                    progressBar.PerformStep();
                                    bgProcessRecWorker.ReportProgress(4);
                                    progressBar.Visible = true;
                                    ShowProgressbar();
                                    progressBar.Value = 10;
                                    progressBar.PerformStep();
                                    bgProcessRecWorker.ReportProgress(4);
                                }
                                );
                                // Captured before the matching loop removes matched records from
                                // the collection. It is the target used to stop scanning
                                // territories once every record has an update.
                                int entityRecordsCount = _crmHandler._entityRecords.Entities.Count;






                                Console.WriteLine("Retrieve Geographies Start : " + DateTime.Now);
                                // Fetches every territory geography record. Its polygons come from
                                // lorleza_coordinates, or from notes when that attribute is
                                // absent.
                                EntityCollection territoryCollection = _crmHandler.GetTerritory(_crmHandler._service);
                                Console.WriteLine("Retrieve Geographies End : " + DateTime.Now + " Geographies Count : " + territoryCollection.Entities.Count);
                                // The list is a form-level field, so it is cleared here to keep
                                // updates from an earlier run from being sent again.
                                entityRecordsCollForUpdate.Clear();
                                // Adds the column only when it is missing, so repeated runs on the
                                // same table do not throw a duplicate-column error.
                                if (!(_dtEntityRecords.Columns.Contains("Territory")))
                                {
                                    _dtEntityRecords.Columns.Add("Territory", typeof(string));
                                }
                                Invoke((MethodInvoker)delegate
                                {
                                    bgProcessRecWorker.ReportProgress(5);
                                }
                                );
                                // Each flag on this record enables a path only when it is present,
                                // not empty and converts to true. A null record sends the flow to
                                // the single-territory polygon matching below.
                                Entity defalutconfigurationRecord = _crmHandler.RetrieveDefaultConfigurationRecord();
                                if (defalutconfigurationRecord != null && defalutconfigurationRecord.Attributes.Contains("lorleza_allowmultipleterritory") && !string.IsNullOrEmpty(defalutconfigurationRecord.Attributes["lorleza_allowmultipleterritory"].ToString()) && Convert.ToBoolean(defalutconfigurationRecord.Attributes["lorleza_allowmultipleterritory"]))
                                {
                                    Console.WriteLine("Multiple Terr Start time : " + DateTime.Now);

                                    // With multiple territories allowed, the assignment-rule logic
                                    // takes priority when it is enabled. Otherwise
                                    // AssignMultipleTerritory fills the update list.
                                    if (defalutconfigurationRecord.Attributes.Contains("lorleza_enableterritoryassignmentrule") && !string.IsNullOrEmpty(defalutconfigurationRecord.Attributes["lorleza_enableterritoryassignmentrule"].ToString()) && Convert.ToBoolean(defalutconfigurationRecord.Attributes["lorleza_enableterritoryassignmentrule"]))
                                    {
                                        _assignmentRule.assignTerritoryBasedOnTerrAssRules(recEntityMapCollection, _crmHandler._entityRecords, _crmHandler,
                                        _dtEntityRecords, entityRecordsCollForUpdate, defalutconfigurationRecord, _territoryCollection, _entityterritoryCollection, territoryCollection);
                                    }
                                    else
                                    {
                                        AssignMultipleTerritory(territoryCollection, recEntityMapCollection, recEntityMap);
                                    }
                                }
                                else
                                {
                                    // This repeats the rule check for the single-territory case,
                                    // with a null guard because a null configuration record also
                                    // reaches this branch.
                                    if (defalutconfigurationRecord != null && defalutconfigurationRecord.Attributes.Contains("lorleza_enableterritoryassignmentrule") && !string.IsNullOrEmpty(defalutconfigurationRecord.Attributes["lorleza_enableterritoryassignmentrule"].ToString()) && Convert.ToBoolean(defalutconfigurationRecord.Attributes["lorleza_enableterritoryassignmentrule"]))
                                    {
                                        _assignmentRule.assignTerritoryBasedOnTerrAssRules(recEntityMapCollection, _crmHandler._entityRecords, _crmHandler,
                    _dtEntityRecords, entityRecordsCollForUpdate, defalutconfigurationRecord, _territoryCollection, _entityterritoryCollection, territoryCollection);
                                    }
                                    else
                                    {
                                        // With no territories, nothing is queued and the update
                                        // step below is skipped, because the list is empty.
                                        if (territoryCollection != null && territoryCollection.Entities.Count > 0)
                                        {
                                            foreach (Microsoft.Xrm.Sdk.Entity enterritory in territoryCollection.Entities)
                                            {
                                                List<List<Location>> locationCollection = new List<List<Location>>();
                                                string[] grdcontent = null;
                                                // A territory's coordinate text can hold several
                                                // polygons separated by "|||". Each non-empty piece
                                                // is parsed separately, and empty pieces, for
                                                // example from a trailing separator, are skipped.
                                                string[] splitter = { "|||" };
                                                String strTerrGeography = "";
                                                if (enterritory.Attributes.Contains("lorleza_name"))
                                                {
                                                    strTerrGeography = enterritory["lorleza_name"].ToString();
                                                }
                                                if (enterritory.Attributes.Contains(("lorleza_coordinates")))
                                                {
                                                    grdcontent = Convert.ToString(enterritory["lorleza_coordinates"]).Split(splitter, StringSplitOptions.None);
                                                }
                                                else
                                                {
                                                    // When the territory has no coordinates attribute,
                                                    // the polygon text is read from the notes attached
                                                    // to that territory record.
                                                    string result = string.Empty;
                                                    result = _crmHandler.RetrieveGeographyNotes(enterritory.Id, _crmHandler._service);
                                                    grdcontent = Convert.ToString(result).Split(splitter, StringSplitOptions.None);
                                                }
                                                for (int i = 0; i < grdcontent.Length; i++)
                                                {
                                                    if (!string.IsNullOrEmpty(grdcontent[i]))
                                                    {
                                                        locationCollection.AddRange(_crmHandler.ProcessGeographies(Convert.ToString(grdcontent[i])));
                                                    }
                                                }

                                                // Iterates over a copy because matched records are
                                                // removed from _crmHandler._entityRecords.Entities
                                                // inside the loop. Enumerating that collection
                                                // directly while removing from it would throw.
                                                List<Microsoft.Xrm.Sdk.Entity> entityRecords = new List<Microsoft.Xrm.Sdk.Entity>(_crmHandler._entityRecords.Entities);
                                                foreach (Microsoft.Xrm.Sdk.Entity item in entityRecords)
                                                {
                                                    // Reset for each record, so a record without
                                                    // latitude or longitude is never treated as inside
                                                    // because of the previous record's result.
                                                    isWithinTerritory = false;
                                                    // Get Entity Map
                                                    if (recEntityMapCollection.ContainsKey(item.LogicalName.ToLower()))
                                                    {
                                                        recEntityMap = (Dictionary<string, object>)recEntityMapCollection[item.LogicalName.ToLower()];
                                                    }
                                                    else
                                                    {

                                                        // The field names to use, such as TerritoryId,
                                                        // OverrideTerritory, Latitude and Longitude, differ
                                                        // by entity type, so each record is read through its
                                                        // type's map.
                                                        recEntityMap = _crmHandler.RetrieveEntityMap(item.LogicalName);
                                                        recEntityMapCollection.Add(item.LogicalName, recEntityMap);
                                                    }



                                                    // A record is considered when it has no territory
                                                    // value yet, when it has no override attribute, or
                                                    // when its override attribute is true. A record that
                                                    // has a territory and a false override keeps its
                                                    // territory.
                                                    if (!(item.Attributes.Contains(recEntityMap["TerritoryId"].ToString())) || !((item.Attributes.ContainsKey(recEntityMap["OverrideTerritory"].ToString()))) || ((item.Attributes.ContainsKey(recEntityMap["OverrideTerritory"].ToString())) && Convert.ToBoolean(item[(recEntityMap["OverrideTerritory"].ToString())])))
                                                    {
                                                        if (item.Attributes.ContainsKey(recEntityMap["Latitude"].ToString()) && item.Attributes.ContainsKey(recEntityMap["Longitude"].ToString()))
                                                        {
                                                            // Tests each polygon of the territory and stops at
                                                            // the first one that contains the point. A record
                                                            // inside any polygon counts as inside the territory.
                                                            foreach (var locItem in locationCollection)
                                                            {
                                                                isWithinTerritory = _crmHandler.polygonSearch(locItem, Convert.ToDouble(item[recEntityMap["Latitude"].ToString()]),
                                                                    Convert.ToDouble(item[recEntityMap["Longitude"].ToString()]));
                                                                if (isWithinTerritory)
                                                                {
                                                                    break;
                                                                }
                                                            }

                                                        }
                                                        // A match is used only if the territory record
                                                        // carries a lorleza_territoryid reference, because
                                                        // that reference is what gets written to the record.
                                                        if (isWithinTerritory && enterritory.Attributes.Contains("lorleza_territoryid"))
                                                        {
                                                            // Removing the matched record means later
                                                            // territories never see it. The first territory in
                                                            // retrieval order whose polygon contains the point
                                                            // wins.
                                                            _crmHandler._entityRecords.Entities.Remove(item);
                                                            if (recEntityMap.ContainsKey("TerritoryId"))
                                                            {
                                                                clTerritory = new Territory();
                                                                // The update is a new Entity holding only the
                                                                // changed attributes, with the record's Id, so the
                                                                // Update request touches just those fields. The
                                                                // reference points at the built-in territory entity.
                                                                clTerritory.Id = ((EntityReference)enterritory["lorleza_territoryid"]).Id.ToString();
                                                                Microsoft.Xrm.Sdk.Entity entityrecordtoupdate = new Microsoft.Xrm.Sdk.Entity(item.LogicalName);
                                                                entityrecordtoupdate[recEntityMap["TerritoryId"].ToString()] = new EntityReference("territory", new Guid(clTerritory.Id));
                                                                entityrecordtoupdate.Id = new Guid(item.Id.ToString());
                                                                // Copies the record's existing override value onto
                                                                // the update, but only when the map names an
                                                                // override field and the record has it.
                                                                if (recEntityMap.ContainsKey("OverrideTerritory") && item.Attributes.Contains(recEntityMap["OverrideTerritory"].ToString()))
                                                                    entityrecordtoupdate[recEntityMap["OverrideTerritory"].ToString()] = item[recEntityMap["OverrideTerritory"].ToString()];

                                                                entityRecordsCollForUpdate.Add(entityrecordtoupdate);
                                                                // Keeps the first territory name recorded for each
                                                                // record Id. A second add for the same key would
                                                                // throw.
                                                                if (!_territoryCollection.ContainsKey(item.Id.ToString()))
                                                                    _territoryCollection.Add(item.Id.ToString(), ((EntityReference)enterritory["lorleza_territoryid"]).Name.ToString());
                                                            }




                                                        }
                                                    }
                                                }

                                                // Once the update list holds as many entries as
                                                // there were records at the start, every record is
                                                // assigned and the remaining territories are
                                                // skipped.
                                                if (entityRecordsCollForUpdate.Count >= entityRecordsCount)
                                                    break;
                                            }
                                        }
                                    }
                                }



                                // These two columns are written by CheckSuccedRecords and read by
                                // ShowTerritoryAlignmentReport, so they must exist even when no
                                // update is sent.
                                if (!(_dtEntityRecords.Columns.Contains("CRMStatus")))
                                {
                                    _dtEntityRecords.Columns.Add("CRMStatus", typeof(string));
                                }
                                if (!(_dtEntityRecords.Columns.Contains("CRMDescription")))
                                {
                                    _dtEntityRecords.Columns.Add("CRMDescription", typeof(string));
                                }
                                // With an empty update list, no CRM write happens and the status
                                // columns stay empty, so the report shows zero assigned records.
                                if (entityRecordsCollForUpdate.Count > 0)
                                {
                                    Invoke((MethodInvoker)delegate
                                    {
                                        bgProcessRecWorker.ReportProgress(6);
                                    }
                                    );

                                    // The arguments 0 and 99 give the first batch's start and end
                                    // indexes. updateEntityRecords sends records 0 to 99, which is
                                    // 100 per request, and then advances by 100.
                                    if (defalutconfigurationRecord != null && defalutconfigurationRecord.Attributes.Contains("lorleza_allowmultipleterritory") && !string.IsNullOrEmpty(defalutconfigurationRecord.Attributes["lorleza_allowmultipleterritory"].ToString()) && Convert.ToBoolean(defalutconfigurationRecord.Attributes["lorleza_allowmultipleterritory"]))
                                    {
                                        AssociateEntityRecords(entityRecordsCollForUpdate, 0, 99, recEntityMapCollection);
                                    }
                                    else
                                    {
                                        updateEntityRecords(entityRecordsCollForUpdate, 0, 99);
                                    }
                                }
                                // Owner details are updated only when the rules and multiple
                                // territories are both enabled. This runs after the territory
                                // writes above.
                                if (defalutconfigurationRecord != null && defalutconfigurationRecord.Attributes.Contains("lorleza_enableterritoryassignmentrule") && !string.IsNullOrEmpty(defalutconfigurationRecord.Attributes["lorleza_enableterritoryassignmentrule"].ToString()) && Convert.ToBoolean(defalutconfigurationRecord.Attributes["lorleza_enableterritoryassignmentrule"]))
                                {
                                    if (defalutconfigurationRecord != null && defalutconfigurationRecord.Attributes.Contains("lorleza_allowmultipleterritory") && !string.IsNullOrEmpty(defalutconfigurationRecord.Attributes["lorleza_allowmultipleterritory"].ToString()) && Convert.ToBoolean(defalutconfigurationRecord.Attributes["lorleza_allowmultipleterritory"]))
                                    {
                                        _assignmentRule.updateOwnerDetails(_crmHandler, 0, 99, _config);
                                    }
                                }
                                Console.WriteLine("Multiple Terr End time : " + DateTime.Now);

                                // The email is sent from the pool thread before the final progress
                                // stage is reported.
                                if (chkEmail.Checked)
                                {
                                    SendMail();
                                }
                                // Passes a stage number to the progress handler of
                                // bgProcessRecWorker. Stages 4 to 7 mark the steps of this path.
                                Invoke((MethodInvoker)delegate
                                {
                                    bgProcessRecWorker.ReportProgress(7);
                                }
                                );
                                // Switches the summary panel to the CRM status view. The geocoding
                                // result controls are hidden, and the CRM grid is moved to where
                                // those controls would have been.
                                Invoke((MethodInvoker)delegate
                                {
                                    progressBar.Visible = false;
                                    lblDownloadAndUpdatePrg.Visible = false;

                                    pnlRecordsSummary.Visible = true;

                                    label15.Visible = false;
                                    lblBingSuccess.Visible = false;
                                    lblBingFailed.Visible = false;
                                    bingMapStatusDataGrid.Visible = false;

                                    label14.Visible = true;
                                    lblSucessRecords.Visible = true;
                                    lblFailedRecords.Visible = false;
                                    crmStatusDataGrid.Visible = true;

                                    label14.Location = new Point(3, 55);
                                    lblSucessRecords.Location = new Point(4, 77);
                                    crmStatusDataGrid.Location = new Point(3, 103);
                                    crmStatusDataGrid.Size = new Size(563, 100);

                                    btnFinish.Text = "Finish";


                                    // Builds the per-entity success and failure counts from the
                                    // status columns filled during the update step.
                                    ShowTerritoryAlignmentReport();

                                    btnShowSummaryGTH.Visible = true;
                                    btnDownloadResults.Visible = true;
                                }
                                );



                            }
                            else
                            {
                                // Reached when the entity collection had records but the DataTable
                                // is empty. The user is returned to view selection.
                                MessageBox.Show("No records found.");
                                ShowEntityViewSelectionPanel();
                            }
                        }
                        );
                    }
                }
                else
                {
                    // Resets the wizard to the entity selection step, with its label bold, so the
                    // user can pick another view.
                    MessageBox.Show("No records found.");
                    progBarRetrieveRecords.Visible = false;
                    lblRetrieveRecords.Text = "";
                    pnlConnectionDetail.Visible = false;
                    pnlResults.Visible = false;
                    pnlEntityDetails.Visible = true;
                    pnlEntityDetails.Location = new Point(255, 55);
                    pnlEntityDetails.Size = new Size(645, 399);
                    lblEntitySelection.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Bold);
                    lblResultsLogSetting.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                    lblConnectionDetail.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                    lblProgress.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                    lblErr.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                    entityViewDataGrid.Visible = true;
                }

            }
            catch (Exception ex)
            {
                // Messages are compared in lower case. On one of these session or timeout messages
                // the handler logs in again and then re-runs itself from the start. Each further
                // failure of the same kind adds another recursive attempt.
                if (ex.Message.ToLowerInvariant().Contains("the security token could not be authenticated or authorized") ||
                    ex.Message.ToLowerInvariant().Contains("this could also be due to an http request context being aborted by the server") ||
                     ex.Message.ToLowerInvariant().Contains("an unsecured or incorrectly secured fault was received from the other party") ||
                     ex.Message.ToLowerInvariant().Contains("the request channel timed out while waiting for a reply") ||
                    ex.Message.ToLowerInvariant().Contains("the http request is unauthorized with client authentication scheme 'anonymous'.") &&
                    !(ex.Message.ToLowerInvariant().Contains("A connection that was expected to be kept alive was closed by the server"))
                    )
                {
                    // Logging in again before the retry gives the recursive call a fresh service
                    // connection.
                    _crmHandler.Login(_config);
                    btnResNext_Click(this, new EventArgs());
                }
                else
                {

                    ShowError(functionName, ex);
                }
            }
        }




        /// <summary>
        /// Switches the wizard to the progress step. It hides the other panels and the result
        /// buttons. The navigation label for the active step is bold and the others are regular.
        /// </summary>
        public void ShowHideResultPannel()
        {
            string functionName = "showHideResultPannel";
            try
            {
                pnlConnectionDetail.Visible = false;
                pnlEntityDetails.Visible = false;
                pnlResults.Visible = false;

                // The progress bar is shown here, but its range is set separately by
                // ShowProgressbar.
                pnlProgress.Visible = true;
                progressBar.Visible = true;

                btnFinish.Text = "Close";
                btnDownloadResults.Visible = false;
                btnShowSummaryGTH.Visible = false;

                lblDownloadAndUpdatePrg.Visible = true;

                pnlProgress.Location = new Point(255, 55);
                pnlProgress.Size = new Size(645, 399);


                // Only lblProgress is bold, which marks the progress step as current in the side
                // navigation.
                lblProgress.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Bold);
                lblResultsLogSetting.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                lblConnectionDetail.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                lblEntitySelection.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                lblErr.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
            }
            catch (Exception ex)
            {
                ShowError(functionName, ex);
            }
        }


        /// <summary>
        /// Fills crmStatusDataGrid with one row per combination of EntityName and ViewId. Each row
        /// shows two descriptive columns of the group's first row, followed by its success and
        /// failure counts from CRMStatus.
        /// </summary>
        public void ShowTerritoryAlignmentReport()
        {
            string functionName = "ShowTerritoryAlignmentReport";

            try
            {
                crmStatusDataGrid.Rows.Clear();
                // Counts rows with a non-empty Guid as the total. Both this and the next count
                // require the table to have Guid and CRMStatus columns.
                int totalRecords = _dtEntityRecords.AsEnumerable().Where(p => !string.IsNullOrEmpty(p.Field<string>("Guid"))).ToList().Count;
                // Counts both Success and Failed rows, so the "assigned" figure is every record an
                // update was attempted for. Rows left with an empty status are not counted.
                int totalAssignedtherritories = _dtEntityRecords.AsEnumerable().Where(p => (p.Field<string>("CRMStatus") == "Success" || p.Field<string>("CRMStatus") == "Failed")).ToList().Count;

                lblSucessRecords.Text = "Total Assigned Records : " + totalAssignedtherritories.ToString();
                lblTotalProcessedRec.Text = "Total: " + totalRecords.ToString();

                // Groups rows by entity and view, so records from several views of the same entity
                // are reported separately.
                var results = (_dtEntityRecords.AsEnumerable()
                  .GroupBy(p => new { logicalName = p.Field<string>("EntityName"), viewId = p.Field<string>("ViewId") })
                  .Select(grid => grid).ToList());

                foreach (var res in results)
                {
                    List<DataRow> rowResult = res.ToList();

                    // Filters by positions 11 and 10 of the first row's values, which the grouping
                    // assumes are ViewId and EntityName. Inserting or reordering columns before
                    // them would change which rows match.
                    List<DataRow> totalSuccessTerritory = _dtEntityRecords.AsEnumerable().Where(row => row.Field<string>("CRMStatus") == "Success" && row.Field<string>("ViewId") == rowResult[0].ItemArray[11].ToString() && row.Field<string>("EntityName") == rowResult[0].ItemArray[10].ToString()).ToList();
                    var totalFailed = _dtEntityRecords.AsEnumerable().Where(row => row.Field<string>("CRMStatus") == "Failed" && row.Field<string>("ViewId") == rowResult[0].ItemArray[11].ToString() && row.Field<string>("EntityName") == rowResult[0].ItemArray[10].ToString()).ToList();

                    // A group always has at least one row, so rowResult[0] exists. Positions 13
                    // and 12 supply the first two grid cells.
                    crmStatusDataGrid.Rows.Add(rowResult[0].ItemArray[13] == null ? "" : rowResult[0].ItemArray[13].ToString(), rowResult[0].ItemArray[12] == null ? "" : rowResult[0].ItemArray[12].ToString(), totalSuccessTerritory.Count(), totalFailed.Count());

                }
            }
            catch (Exception ex)
            {
                ShowError(functionName, ex);
            }
        }



        /// <summary>
        /// Sends the queued Update requests in ExecuteMultiple batches. lowerCount and upperCount
        /// are the start and inclusive end of the first batch, and every later batch is 100
        /// requests. For example, 250 updates with (0, 99) are sent as 0–99, 100–199 and 200–249.
        /// An empty list sends nothing.
        /// </summary>
        public void updateEntityRecords(List<Microsoft.Xrm.Sdk.Entity> entityRecordsCollForUpdate, int lowerCount, int upperCount)
        {
            var groups = entityRecordsCollForUpdate.GroupBy(a => a.Id);
            string functionName = "updateEntityRecords";
            int LowerCount = lowerCount;
            int upperCount1 = upperCount;
            try
            {
                // Clamps the first batch's end to the list size, so a short list does not index
                // past its end. The check inside the loop then lowers it to the last valid index.
                if (upperCount1 > entityRecordsCollForUpdate.Count)
                {
                    upperCount1 = entityRecordsCollForUpdate.Count;
                }
                // The loop variable is advanced inside the body to the end of each batch. The
                // loop's own increment then moves it to the start of the next batch.
                for (int i = LowerCount; i < entityRecordsCollForUpdate.Count; i++)
                {
                    // ContinueOnError lets one failing update leave the rest of the batch running.
                    // ReturnResponses makes successful requests return a response too, which
                    // CheckSuccedRecords needs in order to mark rows as Success.
                    ExecuteMultipleRequest executeMultipleRequest = new ExecuteMultipleRequest
                    {
                        Settings = new ExecuteMultipleSettings()
                        {
                            ContinueOnError = true,
                            ReturnResponses = true
                        },
                        Requests = new OrganizationRequestCollection()
                    };
                    // For 50 updates, the first end is clamped to 50 and then to 49, giving a
                    // single batch of 0–49.
                    if (!(upperCount1 < entityRecordsCollForUpdate.Count))
                    {
                        upperCount1 = entityRecordsCollForUpdate.Count - 1;
                    }
                    // The end index is inclusive, so the batch from i to upperCount1 holds
                    // upperCount1 − i + 1 requests.
                    for (int j = i; j <= upperCount1; j++)
                    {
                        UpdateRequest updateRequest = new UpdateRequest()
                        {
                            Target = entityRecordsCollForUpdate[j]
                        };

                        executeMultipleRequest.Requests.Add(updateRequest);
                    }

                    // Execute all the above requests in a single service call.
                    var outputResponse = (ExecuteMultipleResponse)_crmHandler._service.Execute(executeMultipleRequest);
                    // Statuses are written after each batch, so rows from batches that finished
                    // keep their results even if a later batch throws.
                    CheckSuccedRecords(outputResponse, executeMultipleRequest);
                    // After the 0–99 batch, i becomes 99, lowerCount 99 and the next end 199. The
                    // for increment then starts the next batch at 100.
                    i = upperCount1;
                    lowerCount = upperCount1;
                    upperCount1 = i + 100;
                    if (!(upperCount1 < entityRecordsCollForUpdate.Count))
                    {
                        upperCount1 = entityRecordsCollForUpdate.Count - 1;
                    }
                }
            }
            catch (Exception ex)
            {
                // On the same session or timeout messages as the click handler, it logs in again.
                // It then continues from the saved indexes, so it resumes near where it stopped
                // rather than resending the whole list.
                if (ex.Message.ToLowerInvariant().Contains("the security token could not be authenticated or authorized") ||
                 ex.Message.ToLowerInvariant().Contains("this could also be due to an http request context being aborted by the server") ||
                 ex.Message.ToLowerInvariant().Contains("an unsecured or incorrectly secured fault was received from the other party") ||
                 ex.Message.ToLowerInvariant().Contains("the request channel timed out while waiting for a reply") ||
                   ex.Message.ToLowerInvariant().Contains("the http request is unauthorized with client authentication scheme 'anonymous'.") &&
                    !(ex.Message.ToLowerInvariant().Contains("A connection that was expected to be kept alive was closed by the server"))
                 )
                {
                    _crmHandler.Login(_config);
                    updateEntityRecords(entityRecordsCollForUpdate, lowerCount, upperCount1);
                }
                else
                {

                    ShowError(functionName, ex);
                }
            }
        }

        /// <summary>
        /// Maps each ExecuteMultiple response back to its request through RequestIndex. It then
        /// writes Success, or Failed with the fault message, into the DataTable row whose Guid
        /// column matches the request target's Id.
        /// </summary>
        private void CheckSuccedRecords(ExecuteMultipleResponse multipleResponse, ExecuteMultipleRequest multipleRequest)
        {
            String functionName = "CheckSuccedRecords>>";
            try
            {
                foreach (var res in multipleResponse.Responses)
                {
                    // The response carries only an index into the request collection, so the
                    // record Id is read from that request's Target parameter.
                    Guid saEntityGUID = ((Microsoft.Xrm.Sdk.Entity)multipleRequest.Requests[res.RequestIndex].Parameters["Target"]).Id;

                    // The comparison is between strings, so the Guid column must hold ids in the
                    // same form that Guid.ToString() produces.
                    DataRow drSaEntity = _dtEntityRecords.AsEnumerable().Where(myRow => myRow.Field<string>("Guid") == saEntityGUID.ToString())
           .FirstOrDefault<DataRow>();
                    // If no row matches, IndexOf returns −1 and the indexer below throws. The
                    // exception surfaces through the catch block as a wrapped exception.
                    int rowIndex = _dtEntityRecords.Rows.IndexOf(drSaEntity);

                    if (res.Fault != null)
                    {
                        _dtEntityRecords.Rows[rowIndex]["CRMStatus"] = "Failed";
                        _dtEntityRecords.Rows[rowIndex]["CRMDescription"] = (res.Fault.Message != null ? res.Fault.Message.ToString() : "");
                    }
                    else
                    {
                        _dtEntityRecords.Rows[rowIndex]["CRMStatus"] = "Success";
                        _dtEntityRecords.Rows[rowIndex]["CRMDescription"] = "";
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrows with the method name prefixed to the message. The caller's catch then
                // sees it, and its message checks still match the original text.
                throw new Exception(functionName + ex.Message);
            }
        }

        /// <summary>
        /// Resets the progress bar to a range of 1..40, starting at 1, with a step of 5. The eight
        /// steps from 1 to 40 cover the whole bar.
        /// </summary>
        private void ShowProgressbar()
        {
            string functionName = "ShowProgressbar: ";

            int count = 40;
            try
            {
                // Minimum is set before Value, so Value = 1 always stays within the range.
                progressBar.Minimum = 1;
                progressBar.Maximum = count;
                progressBar.Value = 1;
                progressBar.Step = 5;
            }
            catch (Exception ex)
            {
                ShowError(functionName, ex);
            }
        }

        /// <summary>
        /// Prepares the parameters for a Bing batch geocoding job and starts CreateJob
        /// asynchronously. It returns as soon as the job has started. DownloadResultsCompleted is
        /// called on completion, with the same parameters dictionary as its state.
        /// </summary>
        private void BatchGeocoding()
        {
            string functionName = "BatchGeocoding: ";

            string dataformat = "";
            var bingMapKey = "";
            var description = "";
            string inputFile = "";
            IAsyncResult obj = null; DownloadResultsSucessfully DownloadResultsSucessful = null;
            Dictionary<string, object> parameters = new Dictionary<string, object>();

            string strFileUploadRes = string.Empty;
            try
            {
                bgProcessRecWorker.ReportProgress(1);
                _batchGeocode = new BatchGeocode();

                bingMapKey = _crmHandler.RetrieveBingMapKey();

                _decryptionHandler = new Decryption();
                // The key is stored encrypted in CRM and is decrypted before it is sent with the
                // job.
                bingMapKey = _decryptionHandler.decryptKey(bingMapKey);
                
                dataformat = "xml";
                // Builds the job label from the UTC day, month, year, hour, minute and second
                // without zero padding, so a value of 9 seconds appears as "9".
                description = "Batch Geocoding Job " + DateTime.UtcNow.Day.ToString() + "/" + DateTime.UtcNow.Month.ToString() + "/" + DateTime.UtcNow.Year.ToString() + " " + DateTime.UtcNow.Hour.ToString() + ":" + DateTime.UtcNow.Minute.ToString() + ":" + DateTime.UtcNow.Second.ToString();

                parameters.Add("BINGMAPKEY", bingMapKey);
                parameters.Add("DATAFORMAT", dataformat);
                parameters.Add("DESCRIPTION", description);
                // Passes the DataTable and the entity map themselves, so the job works with the
                // same row and mapping data the form uses.
                parameters.Add("SELETEDRECORDS", _dtEntityRecords);
                parameters.Add("ENTITYMAP", _dicEntityMap);
                bgProcessRecWorker.ReportProgress(2);
                DownloadResultsSucessful = _batchGeocode.CreateJob;
                // BeginInvoke runs CreateJob on another thread. Any exception from it is not
                // caught by the catch block here.
                obj = DownloadResultsSucessful.BeginInvoke(parameters, DownloadResultsCompleted, parameters);

            }
            catch (Exception ex)
            {
                ShowError(functionName, ex);
            }
        }

    } }
