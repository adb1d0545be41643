/*
 * Finishes a batch geocoding run and runs the screens around it. When geocoding results arrive
 * through an asynchronous callback, each returned entity is queued for CRM with a field map for
 * its entity type, and each save outcome is written back into the shared _dtEntityRecords table as
 * CRMStatus and CRMDescription. That table then drives the on-screen summary grids, the optional
 * email body built as CSV text, and the Excel export with one sheet per view. Control changes on
 * the callback path go through Invoke because that path runs off the UI thread. The remaining
 * handlers reset and lay out the login fields for each deployment type and handle closing.
 */
using ClosedXML.Excel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using static BatchProcessingToolVS15.BatchGeocode;

namespace Solralia.Drasavan.BatchGeocoding
{
    public partial class frmBatchGeocoding : Form
    {
        #region After geocode process done.
        /// <summary>
        /// Callback for the asynchronous download. Its AsyncState must be the argument dictionary
        /// that DownloadResults expects. The steps run in a fixed order: download, map and queue
        /// each entity, save, record outcomes, show the summary, then optionally send email and
        /// show the finish controls. Any exception goes to ShowError, and the steps after the one
        /// that failed are skipped.
        /// </summary>
        private void DownloadResultsCompleted(IAsyncResult results)
        {
            List<EntityInfo> entities = null;
            Dictionary<string, object> args = new Dictionary<string, object>();
            // Cache of field maps keyed by entity name. It is filled as entity types appear, so
            // RetrieveEntityMap runs once for each entity type in the batch. For example, 500
            // account records lead to a single retrieval.
            Dictionary<string, object> entityMappingSchema = new Dictionary<string, object>();
            Dictionary<string, object> entityMap = new Dictionary<string, object>();
            try
            {
                args = results.AsyncState as Dictionary<string, Object>;
                entities = DownloadResults(args);
                Invoke(new MethodInvoker(() => { progressBar.Value = 25; }));

                // Now we have to update records in CRM.
                bgProcessRecWorker.ReportProgress(3);
                foreach (var entity in entities)
                {
                    // Entities without a name are neither mapped nor queued, so they get no save
                    // result and their CRMStatus stays empty.
                    if (entity.EntityName != null)
                    {
                        // Checks the cache by comparing names in lower case. A non-empty result
                        // means the map for this entity type was already retrieved.
                        Dictionary<string, object> attributesMap = (Dictionary<string, object>)entityMappingSchema.Where(item => item.Key.ToLower().Equals(entity.EntityName.ToLower())).Select(n => new { n.Key, n.Value }).ToDictionary(n => n.Key, n => n.Value);
                        if (attributesMap.Count > 0)
                        {
                            entityMap = (Dictionary<string, object>)attributesMap[entity.EntityName];
                        }

                        else
                        {
                            // For the first entity of a type, the map is fetched and stored in the
                            // cache under the entity's name as given.
                            entityMap = _crmHandler.RetrieveEntityMap(entity.EntityName);
                            entityMappingSchema.Add(entity.EntityName, entityMap);
                        }
                        // Every named entity is queued first. UpdateRecords is then called once,
                        // after the loop.
                        _crmHandler.AddEntityInContext(entity, entityMap);
                    }
                }
                // Each result pairs the request it answers with an Error that is null on success.
                // The loop below uses the request's Target entity to find the matching table row.
                SaveChangesResultCollection results1 = _crmHandler.UpdateRecords(_config);

                // The two status columns are added only when missing, so an existing table keeps
                // its values. They must exist before ShowProgressSummary filters on them and
                // before ExportTheResults reads them.
                if (!_dtEntityRecords.Columns.Contains("CRMStatus"))
                {
                    _dtEntityRecords.Columns.Add("CRMStatus", typeof(string));
                }
                if (!_dtEntityRecords.Columns.Contains("CRMDescription"))
                {
                    _dtEntityRecords.Columns.Add("CRMDescription", typeof(string));
                }
                foreach (var saveResult in results1)
                {
                    Entity rowEnity = saveResult.Request["Target"] as Entity;
                    // Finds the table row whose Guid column text equals the saved entity's Id. Its
                    // row index is then used to write both status cells.
                    DataRow NewRow = _dtEntityRecords.Select("Guid='" + rowEnity.Id + "'").FirstOrDefault();
                    int rowIndex = _dtEntityRecords.Rows.IndexOf(NewRow);
                    if (saveResult.Error != null)
                    {
                        _dtEntityRecords.Rows[rowIndex]["CRMStatus"] = "Failed";
                        _dtEntityRecords.Rows[rowIndex]["CRMDescription"] = saveResult.Error;
                    }
                    else
                    {
                        _dtEntityRecords.Rows[rowIndex]["CRMStatus"] = "Success";
                        _dtEntityRecords.Rows[rowIndex]["CRMDescription"] = "";
                    }
                }
                // Passes the field _dtEntityRecords in as the argument, so the summary reads the
                // outcomes just written.
                ShowProgressSummary(entities, _dtEntityRecords);

                // Runs on the UI thread because SendMail reads the email and user name text boxes
                // directly.
                Invoke(new MethodInvoker(() => { if (chkEmail.Checked) SendMail(); }));
                Invoke(new MethodInvoker(() => { btnDownloadResults.Visible = true; }));
                Invoke(new MethodInvoker(() => { btnShowSummaryGTH.Visible = true; }));
                Invoke(new MethodInvoker(() => { progressBar.Visible = false; }));
                Invoke(new MethodInvoker(() => { lblDownloadAndUpdatePrg.Visible = false; }));
                Invoke(new MethodInvoker(() => { btnFinish.Visible = true; }));
                Invoke(new MethodInvoker(() => { btnFinish.Text = "Finish"; }));
                Invoke(new MethodInvoker(() => { progressBar.Value = 40; }));
                Invoke(new MethodInvoker(() => { MessageBox.Show("Geocoding completed"); }));
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Fills the results panel from the record table. Labels show the overall CRM and geocoding
        /// success and failure counts, and each grid gets one row per entity and view pair. Both
        /// grids are cleared first, so a repeated call replaces their rows rather than adding to
        /// them. A row is counted only when its status is exactly 'Success' or 'Failed'; any other
        /// value, including an empty one, falls in neither count.
        /// </summary>
        private void ShowProgressSummary(List<EntityInfo> lstEntityInfo, DataTable _dtEntityRecords)
        {
            String successString = string.Empty;
            String failureString = string.Empty;
            String bingSuccessString = string.Empty;
            String bingFailureString = string.Empty;
            try
            {
                Invoke(new MethodInvoker(() => { crmStatusDataGrid.Rows.Clear(); bingMapStatusDataGrid.Rows.Clear(); }));
                Invoke(new MethodInvoker(() =>
                {
                    pnlRecordsSummary.Visible = true;
                    label15.Visible = true;
                    lblBingSuccess.Visible = true;
                    lblBingFailed.Visible = true;
                    bingMapStatusDataGrid.Visible = true;
                    label14.Visible = true;
                    lblSucessRecords.Visible = true;
                    lblFailedRecords.Visible = true;
                    crmStatusDataGrid.Visible = true;
                    // These fixed positions place the CRM block below the geocoding block inside
                    // the summary panel.
                    label14.Location = new Point(4, 194);
                    lblSucessRecords.Location = new Point(4, 219);
                    crmStatusDataGrid.Location = new Point(4, 242);
                    crmStatusDataGrid.Size = new System.Drawing.Size(563, 77);
                }));
                // The total is the length of the downloaded entity list, not the number of rows in
                // the table.
                Invoke(new MethodInvoker(() => { lblTotalProcessedRec.Text = "Total processed records: " + lstEntityInfo.Count; }));
                successString = "CRMStatus = 'Success'";
                // DataTable.Select returns the rows that match the filter expression. The
                // expression names CRMStatus, so that column must already exist.
                DataRow[] dtSucess = _dtEntityRecords.Select(successString);
                
                Invoke(new MethodInvoker(() =>
                {
                    lblSucessRecords.Text = "Succeeded: " + dtSucess.Count();
                    // Groups rows by the pair of EntityName and ViewId. Rows for the same entity
                    // that come from two different views therefore get separate grid rows.
                    var results = (from p in _dtEntityRecords.AsEnumerable()
                                   group p by new { EntityName = p.Field<string>("EntityName"), ViewId = p.Field<string>("ViewId") } into grid
                                   select grid).ToList();
                    foreach (var items in results)
                    {
                        var rowResult = items.ToList();
                        // Each group's key is read by position from its first row: ItemArray index
                        // 11 is compared with ViewId and index 10 with EntityName. The table's
                        // column order must keep those columns at these positions. The counts are
                        // taken over the whole table for that pair.
                        var dtSuLst = _dtEntityRecords.AsEnumerable().Where(p => p.Field<string>("CRMStatus") == "Success" && p.Field<string>("ViewId") == rowResult[0].ItemArray[11].ToString() && p.Field<string>("EntityName") == rowResult[0].ItemArray[10].ToString()).ToList();
                        var dtFailLst = _dtEntityRecords.AsEnumerable().Where(p => p.Field<string>("CRMStatus") == "Failed" && p.Field<string>("ViewId") == rowResult[0].ItemArray[11].ToString() && p.Field<string>("EntityName") == rowResult[0].ItemArray[10].ToString()).ToList();
                        // Positions 13 and 12 fill the first two grid cells, followed by the
                        // success and failure counts. For a group of three rows with two Success
                        // and one Failed, the grid row ends with 2 and 1.
                        crmStatusDataGrid.Rows.Add((rowResult[0].ItemArray[13] != null ? rowResult[0].ItemArray[13].ToString() : ""), rowResult[0].ItemArray[12] != null ? rowResult[0].ItemArray[12].ToString() : "", dtSuLst.Count(), dtFailLst.Count());
                    }

                }));
                failureString = "CRMStatus = 'Failed'";
                DataRow[] dtFailure = _dtEntityRecords.Select(failureString);
                Invoke(new MethodInvoker(() =>
                {
                    lblFailedRecords.Text = "Failed: " + dtFailure.Count();

                }));
                bingSuccessString = "BingStatus = 'Success'";
                DataRow[] dtBingSucess = _dtEntityRecords.Select(bingSuccessString);
                Invoke(new MethodInvoker(() =>
                {
                    lblBingSuccess.Text = "Succeeded: " + dtBingSucess.Count();

                    // Uses the same grouping as the CRM grid, but counts on BingStatus instead.
                    var results1 = (from p in _dtEntityRecords.AsEnumerable()
                                    group p by new { EntityName = p.Field<string>("EntityName"), ViewId = p.Field<string>("ViewId") } into grid
                                    select grid).ToList();
                    foreach (var items in results1)
                    {
                        var rowResult = items.ToList();
                        var dtSuLst = _dtEntityRecords.AsEnumerable().Where(p => p.Field<string>("BingStatus") == "Success" && p.Field<string>("ViewId") == rowResult[0].ItemArray[11].ToString() && p.Field<string>("EntityName") == rowResult[0].ItemArray[10].ToString()).ToList();
                        var dtFailLst = _dtEntityRecords.AsEnumerable().Where(p => p.Field<string>("BingStatus") == "Failed" && p.Field<string>("ViewId") == rowResult[0].ItemArray[11].ToString() && p.Field<string>("EntityName") == rowResult[0].ItemArray[10].ToString()).ToList();
                        bingMapStatusDataGrid.Rows.Add((rowResult[0].ItemArray[13] != null ? rowResult[0].ItemArray[13].ToString() : ""), rowResult[0].ItemArray[12] != null ? rowResult[0].ItemArray[12].ToString() : "", dtSuLst.Count(), dtFailLst.Count());
                    }

                }));
                bingFailureString = "BingStatus = 'Failed'";
                DataRow[] dtBingFailure = _dtEntityRecords.Select(bingFailureString);
                Invoke(new MethodInvoker(() =>
                {
                    lblBingFailed.Text = "Failed: " + dtBingFailure.Count();
                }));
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Replaces the progress panel with the error panel. It shows the exception message
        /// followed by the geocoder's own ErrorMessage text, resets the step labels to regular
        /// weight and shows the home button. Each change goes through Invoke, so the background
        /// callback can call it.
        /// </summary>
        private void ShowError(Exception ex)
        {
            Invoke(new MethodInvoker(() => { txtError.Visible = true; }));
            Invoke(new MethodInvoker(() => { txtError.Location = new System.Drawing.Point(10, 10); }));
            Invoke(new MethodInvoker(() => { txtError.Size = new System.Drawing.Size(600, 350); }));
            Invoke(new MethodInvoker(() => { txtError.Text = ex.Message + _batchGeocode.ErrorMessage; }));

            Invoke(new MethodInvoker(() => { progressBar.Visible = false; }));

            Invoke(new MethodInvoker(() => { pnlError.Visible = true; }));
            Invoke(new MethodInvoker(() => { pnlProgress.Visible = false; }));
            Invoke(new MethodInvoker(() => { pnlError.Location = new System.Drawing.Point(255, 55); }));
            Invoke(new MethodInvoker(() => { pnlError.Size = new System.Drawing.Size(645, 399); }));
            Invoke(new MethodInvoker(() => { lblErr.Visible = true; }));
            Invoke(new MethodInvoker(() => { lblErr.Font = new System.Drawing.Font("Microsoft Sans Serif", 10, FontStyle.Bold); }));

            Invoke(new MethodInvoker(() => { pnlConnectionDetail.Visible = false; }));
            Invoke(new MethodInvoker(() => { pnlEntityDetails.Visible = false; }));
            Invoke(new MethodInvoker(() => { pnlResults.Visible = false; }));

            Invoke(new MethodInvoker(() => { lblResultsLogSetting.Font = new System.Drawing.Font("Microsoft Sans Serif", 10, FontStyle.Regular); }));
            Invoke(new MethodInvoker(() => { lblEntitySelection.Font = new System.Drawing.Font("Microsoft Sans Serif", 10, FontStyle.Regular); }));
            Invoke(new MethodInvoker(() => { lblProgress.Font = new System.Drawing.Font("Microsoft Sans Serif", 10, FontStyle.Regular); }));
            Invoke(new MethodInvoker(() => { lblConnectionDetail.Font = new System.Drawing.Font("Microsoft Sans Serif", 10, FontStyle.Regular); }));
            Invoke(new MethodInvoker(() => { btnHome.Visible = true; }));
        }

        /// <summary>
        /// Builds the CSV text from the record table. It passes that text to the CRM handler
        /// together with the address, the user name and whether the geocode option was selected.
        /// Failures go to the two-argument ShowError.
        /// </summary>
        private void SendMail()
        {
            string functionName = "SendMail: ";
            string emailTo = string.Empty;
            string geocodeResults = string.Empty;
            string smtpUserName = string.Empty;
            try
            {
                emailTo = txtEmail.Text;
                smtpUserName = txtUserName.Text;
                geocodeResults = GetGeocodeResults();
                _crmHandler.SendMail(txtEmail.Text, geocodeResults, smtpUserName, rdoGeocode.Checked);
            }
            catch (Exception ex)
            {
                ShowError(functionName, ex);
            }
        }

        private void btnResCancel_Click(object sender, EventArgs e)
        {
            CloseApplication();
        }

        /// <summary>
        /// When the button reads Finish, as set at the end of DownloadResultsCompleted, the
        /// application exits without asking. The comparison ignores case. Any other caption goes
        /// through the confirmation prompt, and any exception is ignored.
        /// </summary>
        private void btnFinish_Click(object sender, EventArgs e)
        {
            try
            {
                if (btnFinish.Text.ToLowerInvariant() == "finish")
                {
                    Application.Exit();
                }
                else
                    CloseApplication();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Exits only when the user answers Yes. Answering No leaves the form as it is.
        /// </summary>
        private void CloseApplication()
        {
            string functionName = "CloseApplication: ";
            try
            {
                DialogResult diag = MessageBox.Show("Do you want to close?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (diag == DialogResult.Yes)
                {
                    Application.Exit();
                }
            }
            catch (Exception ex)
            {
                ShowError(functionName, ex);
            }
        }

        /// <summary>
        /// Variant of ShowError that hides every step panel and both progress bars and puts the
        /// caller's name in front of the message. Two messages are replaced: the exact
        /// invalid-credentials text is shown on its own, and any message containing 'privilege'
        /// becomes a fixed notice. Everything else shows the name, the message and the inner
        /// exception. Unlike the one-argument form, it does not add the geocoder's ErrorMessage.
        /// </summary>
        private void ShowError(string functionName, Exception ex)
        {
            Invoke(new MethodInvoker(() => { pnlConnectionDetail.Visible = false; }));
            Invoke(new MethodInvoker(() => { pnlEntityDetails.Visible = false; }));
            Invoke(new MethodInvoker(() => { pnlProgress.Visible = false; }));
            Invoke(new MethodInvoker(() => { pnlResults.Visible = false; }));
            Invoke(new MethodInvoker(() => { progressBarResults.Visible = false; }));
            Invoke(new MethodInvoker(() => { progressbarConnection.Visible = false; }));

            Invoke(new MethodInvoker(() => { txtError.Visible = true; }));
            Invoke(new MethodInvoker(() => { txtError.Location = new System.Drawing.Point(10, 10); }));
            Invoke(new MethodInvoker(() => { txtError.Size = new System.Drawing.Size(600, 350); }));

            Invoke(new MethodInvoker(() => { pnlError.Visible = true; }));
            Invoke(new MethodInvoker(() => { pnlError.Location = new System.Drawing.Point(255, 55); }));
            Invoke(new MethodInvoker(() => { pnlError.Size = new System.Drawing.Size(645, 399); }));
            Invoke(new MethodInvoker(() => { lblErr.Visible = true; }));
            Invoke(new MethodInvoker(() => { lblErr.Font = new System.Drawing.Font("Microsoft Sans Serif", 10, FontStyle.Bold); }));
            Invoke(new MethodInvoker(() => { lblResultsLogSetting.Font = new System.Drawing.Font("Microsoft Sans Serif", 10, FontStyle.Regular); }));
            Invoke(new MethodInvoker(() => { lblEntitySelection.Font = new System.Drawing.Font("Microsoft Sans Serif", 10, FontStyle.Regular); }));
            Invoke(new MethodInvoker(() => { lblProgress.Font = new System.Drawing.Font("Microsoft Sans Serif", 10, FontStyle.Regular); }));
            Invoke(new MethodInvoker(() => { lblConnectionDetail.Font = new System.Drawing.Font("Microsoft Sans Serif", 10, FontStyle.Regular); }));

            Invoke(new MethodInvoker(() =>
            {
                if (ex.Message == "Invalid credentials. Please check and try again.")
                {
                    txtError.Text = ex.Message;
                }
                else if (ex.Message.Contains("privilege"))
                {
                    txtError.Text = "User Does not have privilige to run this batch Geocoding Tool.";
                }
                else
                {
                    txtError.Text = functionName + ": " + ex.Message + "InnerException: " + ex.InnerException;
                }
            }));
        }

        /// <summary>
        /// Opens a save dialog limited to .xlsx files, and ExportTheResults runs whatever the user
        /// chooses. After Cancel, the new dialog's FileName stays empty, so no file is written.
        /// Exceptions here are ignored.
        /// </summary>
        private void btnDownloadResults_Click(object sender, EventArgs e)
        {
            SaveFileDialog saveDialog = null;
            string functionName = "btnDownloadResults_Click: ";
            try
            {
                //Display the save dialog
                saveDialog = new SaveFileDialog();
                saveDialog.Filter = "Excel Files|*.xlsx";
                saveDialog.ShowDialog();
                ExportTheResults(saveDialog);
                
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes one worksheet per entity and view pair into a single workbook at the chosen path.
        /// First it fills in descriptions and territories on _dtEntityRecords itself. Later
        /// summaries and emails therefore see the same text.
        /// </summary>
        private void ExportTheResults(SaveFileDialog saveDialog)
        {
            StreamWriter SW = null;
            DataTable dtCSV = new DataTable();
            string functionName = "ExportTheResults: ";
            try
            {
                var workbook = new XLWorkbook();

                foreach (DataRow row in _dtEntityRecords.Rows)
                {
                    // A DBNull cell also converts to an empty string. Rows that never received a
                    // save outcome, such as unnamed entities, therefore take this branch.
                    if (row["CRMStatus"].ToString() == "")
                    {
                        // A row counts as not geocoded only when both coordinates are empty. When
                        // coordinates are present, an empty value at position 14 means no
                        // geography matched.
                        if (row["Latitude"].ToString() == "" && row["Longitude"].ToString() == "")
                            row["CRMDescription"] = "Record is not geocoded.";
                        else
                        {
                            if (row.ItemArray[14].ToString() == "")
                                row["CRMDescription"] = "The record does not lie in any geography.";
                        }
                    }
                    else
                    {
                        // Rows that received a save outcome get their Territory from
                        // _territoryCollection by Guid when the geocode option is not selected. A
                        // Guid missing from the collection leaves the current value unchanged.
                        if (!rdoGeocode.Checked)
                        {
                            string guid = row["Guid"].ToString();
                            if (_territoryCollection.ContainsKey(guid))
                            {
                                row["Territory"] = _territoryCollection[guid].ToString();
                            }
                        }
                    }
                }

                // The grouping query is deferred, so it runs only when the loop below enumerates
                // it, after the descriptions above have been set.
                var dtResults = (from p in _dtEntityRecords.AsEnumerable()
                                 group p by new { EntityName = p.Field<string>("EntityName"), ViewId = p.Field<string>("ViewId") } into grid
                                 select grid);

                if (!string.IsNullOrEmpty(saveDialog.FileName))
                {
                    var fileName = Path.GetFullPath(saveDialog.FileName).ToString();
                    if (_dtEntityRecords != null)
                    {
                        foreach (var items in dtResults)
                        {
                            DataTable dtActualResult = new DataTable();
                            // Copies the group's rows into a new table, so columns can be dropped
                            // and renamed without changing _dtEntityRecords.
                            dtActualResult = items.CopyToDataTable();
                            // The internal key columns are dropped from the sheet, and the renames
                            // below give readable headers.
                            if (dtActualResult.Columns.Contains("Guid"))
                            {
                                dtActualResult.Columns.Remove("Guid");
                            }
                            if (dtActualResult.Columns.Contains("ViewId"))
                            {
                                dtActualResult.Columns.Remove("ViewId");
                            }
                            if (dtActualResult.Columns.Contains("EntityName"))
                            {
                                dtActualResult.Columns.Remove("EntityName");
                            }
                            if (dtActualResult.Columns.Contains("BingStatus"))
                            {
                                dtActualResult.Columns["BingStatus"].ColumnName = "Bing Status";
                            }
                            if (dtActualResult.Columns.Contains("BingDescription"))
                            {
                                dtActualResult.Columns["BingDescription"].ColumnName = "Bing Description";
                            }
                            if (dtActualResult.Columns.Contains("CRMStatus"))
                            {
                                dtActualResult.Columns["CRMStatus"].ColumnName = "CRM Status";
                            }
                            if (dtActualResult.Columns.Contains("CRMDescription"))
                            {
                                dtActualResult.Columns["CRMDescription"].ColumnName = "CRM Description";
                            }
                            if (dtActualResult.Columns.Contains("DisplayName"))
                            {
                                dtActualResult.Columns["DisplayName"].ColumnName = "Entity Name";
                            }
                            if (dtActualResult.Columns.Contains("PostalCode"))
                            {
                                dtActualResult.Columns["PostalCode"].ColumnName = "Postal Code";
                            }
                            if (dtActualResult.Columns.Contains("ViewName"))
                            {
                                dtActualResult.Columns["ViewName"].ColumnName = "View Name";
                            }

                            // Reads the renamed headers, so it depends on the renames above. Each
                            // group has at least one row, so Rows[0] exists. Characters other than
                            // letters, digits, underscore and space are removed, and the name is
                            // cut to 25 characters. For example, 'Active Accounts_Account' (23
                            // characters) stays whole, while a 30-character name keeps only its
                            // first 25.
                            string sheetName = dtActualResult.Rows[0]["View Name"].ToString() + "_" + dtActualResult.Rows[0]["Entity Name"].ToString();
                            sheetName = Regex.Replace(sheetName, "[^0-9a-zA-Z_ ]+", "");
                            workbook.Worksheets.Add(dtActualResult, (sheetName.Length < 25 ? sheetName.ToString() : sheetName.Substring(0, 25)));
                        }
                        // The workbook is saved once, after every group has its own sheet.
                        workbook.SaveAs(fileName);
                    }
                }

            }
            catch (Exception ex)
            {
                ShowError(functionName, ex);
            }
            finally
            {
                SW?.Close();
            }
        }

        /// <summary>
        /// Turns the whole record table into CSV text for the email body. The header joins the
        /// column names with commas and drops the trailing comma. Each data value is wrapped in
        /// double quotes and followed by a comma, so with columns A and B a row reads "1","2",
        /// followed by a newline. When the table is null, the result is an empty string.
        /// </summary>
        private string GetGeocodeResults()
        {
            string functionName = "GetGeocodeResults: ";
            StringBuilder csv = null;
            try
            {
                csv = new StringBuilder();
                
                if (_dtEntityRecords != null)
                {
                    foreach (DataColumn column in _dtEntityRecords.Columns)
                    {
                        csv.Append(column.ColumnName + ",");
                    }
                    csv.Remove(csv.Length - 1, 1);
                    csv.Append(Environment.NewLine);
                    foreach (DataRow row in _dtEntityRecords.Rows)
                    {
                        for (int i = 0; i < _dtEntityRecords.Columns.Count; i++)
                        {
                            csv.Append("\"" + row[i].ToString() + "\",");
                        }
                        csv.Append(Environment.NewLine);
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError(functionName, ex);
            }
            return csv.ToString();
        }

        /// <summary>
        /// Choosing on-premise resets every connection field and the stored configuration. It then
        /// shows the organisation list, user name and password at fixed positions and hides the
        /// client id and app key fields. It also unchecks the app-user box.
        /// </summary>
        private void rdoOnPremise_CheckedChanged(object sender, EventArgs e)
        {
            if (rdoOnPremise.Checked)
            {
                EnableAndClearControls();
                cmbOrgName.Enabled = true;
                cmbOrgName.DataSource = null;
                label2.Visible = true;
                cmbOrgName.Visible = true;
                txtUserName.Visible = true;
                label3.Visible = true;
                txtPassword.Visible = true;
                label4.Visible = true;

                lblClientId.Visible = false;
                txtClientId.Visible = false;
                lblAppKey.Visible = false;
                txtAppKey.Visible = false;

                cmbOrgName.Location = new Point(164, 137);
                label2.Location = new Point(37, 138);
                txtUserName.Location = new Point(164, 171);
                label3.Location = new Point(37, 174);
                txtPassword.Location = new Point(164, 203);
                label4.Location = new Point(37, 206);
                chkAppUser.Checked = false;
            }
        }

        /// <summary>
        /// Clears and re-enables the five connection text boxes and removes their validation
        /// messages. It replaces _config with a new ConfigurationDetails, so details entered under
        /// the previous deployment choice are discarded.
        /// </summary>
        private void EnableAndClearControls()
        {
            txtServerUrl.Enabled = true;
            txtUserName.Enabled = true;
            txtPassword.Enabled = true;
            txtClientId.Enabled = true;
            txtAppKey.Enabled = true;

            txtServerUrl.Text = string.Empty;
            txtUserName.Text = string.Empty;
            txtPassword.Text = string.Empty;
            txtClientId.Text = string.Empty;
            txtAppKey.Text = string.Empty;
            errorProvider.SetError(cmbOrgName, "");
            errorProvider.SetError(txtUserName, "");
            errorProvider.SetError(txtPassword, "");
            errorProvider.SetError(txtServerUrl, "");
            errorProvider.SetError(txtClientId, "");
            errorProvider.SetError(txtAppKey, "");
            _config = new ConfigurationDetails();
        }

        /// <summary>
        /// Applies the same reset and layout as the on-premise choice.
        /// </summary>
        private void rdoIfd_CheckedChanged(object sender, EventArgs e)
        {
            if (rdoIfd.Checked)
            {
                EnableAndClearControls();
                cmbOrgName.DataSource = null;
                cmbOrgName.Enabled = true;
                label2.Visible = true;
                cmbOrgName.Visible = true;
                txtUserName.Visible = true;
                label3.Visible = true;
                txtPassword.Visible = true;
                label4.Visible = true;

                lblClientId.Visible = false;
                txtClientId.Visible = false;
                lblAppKey.Visible = false;
                txtAppKey.Visible = false;

                cmbOrgName.Location = new Point(164, 137);
                label2.Location = new Point(37, 138);
                txtUserName.Location = new Point(164, 171);
                label3.Location = new Point(37, 174);
                txtPassword.Location = new Point(164, 203);
                label4.Location = new Point(37, 206);
                chkAppUser.Checked = false;
            }
        }

        private void rdoOnline_CheckedChanged(object sender, EventArgs e)
        {
            
        }
        private void rdoOffice365_CheckedChanged(object sender, EventArgs e)
        {
            if (rdoOffice365.Checked)
            {
                SetOffice365LoginSetting();
            }
        }

        /// <summary>
        /// Resets all connection fields and hides the organisation list, the client id and the app
        /// key. It moves the user name and password rows up to y 137 and 171, where the
        /// organisation and user name rows sit in the other modes. It also unchecks the app-user
        /// box.
        /// </summary>
        private void SetOffice365LoginSetting()
        {
            EnableAndClearControls();
            cmbOrgName.Enabled = false;
            cmbOrgName.DataSource = null;
            txtClientId.Enabled = false;
            txtAppKey.Enabled = false;
            cmbOrgName.Visible = false;
            label2.Visible = false;
            cmbOrgName.Visible = false;

            lblClientId.Visible = false;
            txtClientId.Visible = false;
            lblAppKey.Visible = false;
            txtAppKey.Visible = false;

            txtUserName.Visible = true;
            label3.Visible = true;
            txtPassword.Visible = true;
            label4.Visible = true;

            txtUserName.Location = new Point(164, 137);
            label3.Location = new Point(37, 138);
            txtPassword.Location = new Point(164, 171);
            label4.Location = new Point(37, 174);
            chkAppUser.Checked = false;
        }

        private void rdoAppUser_CheckedChanged(object sender, EventArgs e)
        {

        }

        #endregion
    }
}
