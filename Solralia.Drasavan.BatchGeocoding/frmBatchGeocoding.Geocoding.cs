/*
 * Event handlers and helpers for the batch geocoding form cover three flows: checking wizard
 * input, downloading Bing batch geocode results into the selected-records table, and running a
 * chosen workflow or territory assignment over CRM records. DownloadResults fetches the success
 * and failure result feeds using the map key. It hands each stream to DownloadSuccess or
 * DownloadFail, which write coordinates and statuses into the shared DataTable by matching its
 * Guid column and append EntityInfo entries to one list. The background worker runs BatchGeocoding
 * off the UI thread and reports numbered stages, which the ProgressChanged handler turns into
 * progress text. RetrieveCRMRecords loads records for every entity/view grid row, and
 * AssignMultipleTerritory tests the loaded records' coordinates against geography polygons,
 * queuing territory updates and recording territory names and ids per record.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace Solralia.Drasavan.BatchGeocoding
{
    public partial class frmBatchGeocoding : Form
    {
        /// <summary>
        /// Used to handle status of CheckBox which displays the email textbox
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void chkEmailLink_CheckedChanged(object sender, EventArgs e)
        {
            // Both email controls follow the checkbox. ShowEntityViewSelectionPanel unchecks it,
            // and when the state changes this handler hides them again.
            if (chkEmail.Checked)
            {
                lblEmail.Visible = true;
                txtEmail.Visible = true;
            }
            else
            {
                lblEmail.Visible = false;
                txtEmail.Visible = false;

            }
        }

        private void txtPassword_Leave(object sender, EventArgs e)
        {
            // This handler only ever enables Next. If the password is cleared after Next was
            // enabled, Next stays enabled.
            if (txtPassword.Text != string.Empty)
            {
                btnNext.Enabled = true;
            }
        }

        private void chkAllRecords_CheckedChanged(object sender, EventArgs e)
        {
            string source = "chkAllRecords_CheckedChanged: ";

            try
            {
                // Setting SelectedIndex to -1 leaves no view selected, so cmbViews.SelectedValue
                // becomes null. btnExecuteWF_Click depends on that when it requires either a view
                // or this checkbox.
                if (chkAllRecords.Checked)
                {
                    cmbViews.Enabled = false;
                    cmbViews.SelectedIndex = -1;
                }
                else
                {
                    cmbViews.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                ShowError(source, ex);

            }
        }

        private void txtServerUrl_Validating(object sender, CancelEventArgs e)
        {
            // None of these Validating handlers sets e.Cancel, so focus can always leave the
            // field. They only show or clear the ErrorProvider icon, and the empty message clears
            // it.
            if (txtServerUrl.Text == string.Empty)
            {
                errorProvider.SetError(txtServerUrl, "Please enter server url");
            }
            else
            {
                errorProvider.SetError(txtServerUrl, "");
            }
        }

        private void cmbOrgName_Validating(object sender, CancelEventArgs e)
        {
            // The organization is checked only for on-premise connections. For other connection
            // types, any earlier error icon on the combo is left as it was.
            if (rdoOnPremise.Checked)
            {
                if (string.IsNullOrEmpty(cmbOrgName.Text))
                {
                    errorProvider.SetError(cmbOrgName, "Please select organization.");
                }
                else
                {
                    errorProvider.SetError(cmbOrgName, "");
                }
            }
        }

        private void txtUserName_Validating(object sender, CancelEventArgs e)
        {
            if (txtUserName.Text == string.Empty)
            {
                errorProvider.SetError(txtUserName, "Please enter user name");
            }
            else
            {
                errorProvider.SetError(txtUserName, "");
            }
        }

        private void txtPassword_Validating(object sender, CancelEventArgs e)
        {
            if (txtPassword.Text == string.Empty)
            {
                errorProvider.SetError(txtPassword, "Please enter password");
            }
            else
            {
                errorProvider.SetError(txtPassword, "");
            }
        }

        private void bgProcessRecWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Runs the whole geocoding job on the BackgroundWorker thread. Its stages are
                // reported as numbered progress values that bgProcessRecWorker_ProgressChanged
                // turns into text.
                BatchGeocoding();
            }
            catch (Exception) { }
        }

        private void bgProcessRecWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Stages 1 to 3 belong to geocoding: reading config, fetching from Bing, and updating
            // CRM. Stages 4 to 7 belong to territory alignment. Each stage sets a fixed bar value
            // and then PerformStep adds the bar's Step, so the bar position reflects the stage
            // rather than an actual percentage.
            switch (e.ProgressPercentage)
            {
                case 1:
                    progressBar.Value = 1;
                    progressBar.PerformStep();
                    lblDownloadAndUpdatePrg.Text = "Reading config values from CRM";
                    lblDownloadAndUpdatePrg.Refresh();
                    break;

                case 2:
                    progressBar.Value = 5;
                    progressBar.PerformStep();
                    lblDownloadAndUpdatePrg.Text = "Fetching geocode data from Bing map";
                    lblDownloadAndUpdatePrg.Refresh();
                    break;

                case 3:
                    // This stage marshals its control updates through Invoke, so they run on the
                    // thread that owns the form. The other cases update the controls directly.
                    Invoke((MethodInvoker)(() =>
                    {
                        progressBar.Value = 30;
                        progressBar.PerformStep();
                        lblDownloadAndUpdatePrg.Text = "Updating records in CRM";
                        lblDownloadAndUpdatePrg.Refresh();
                    }));
                    break;

                case 4:
                    progressBar.Value = 10;
                    progressBar.PerformStep();
                    lblDownloadAndUpdatePrg.Text = "Retrieve territories with their geographies from CRM";
                    lblDownloadAndUpdatePrg.Refresh();
                    break;

                case 5:
                    progressBar.Value = 20;
                    progressBar.PerformStep();
                    lblDownloadAndUpdatePrg.Text = "Perform territory alignment process";
                    lblDownloadAndUpdatePrg.Refresh();
                    break;

                case 6:
                    progressBar.Value = 30;
                    progressBar.PerformStep();
                    lblDownloadAndUpdatePrg.Text = "Update CRM records with territory value";
                    lblDownloadAndUpdatePrg.Refresh();
                    break;

                case 7:
                    progressBar.Value = 40;
                    progressBar.PerformStep();
                    lblDownloadAndUpdatePrg.Text = "Prepare territory alignment process result";
                    lblDownloadAndUpdatePrg.Refresh();
                    break;
            }

        }

        private void bgProcessRecWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

        }

        /// <summary>
        /// The caller passes everything through one dictionary. The keys are BINGMAPKEY,
        /// SELETEDRECORDS (the DataTable of chosen records, with that spelling), ENTITYMAP and
        /// STATUSDETAILS. The returned list holds entries from the success feed first and entries
        /// from the failure feed after them.
        /// </summary>
        public List<EntityInfo> DownloadResults(Dictionary<string, object> dicDownloadResults)
        {
            string source = "DownloadResults: ";
            string line = string.Empty;
            string strContent = string.Empty;
            string strContent1 = string.Empty;
            BatchGeocode.DownloadDetails geocodedetails = null;
            string strBingMapKey = string.Empty;
            DataTable dtSelectedRecrods = null;
            Dictionary<string, object> dicEntityMap = null;
            List<EntityInfo> lstEntityInfo = new List<EntityInfo>();

            try
            {
                // A missing BINGMAPKEY leaves the key empty and the request is still sent. A
                // missing STATUSDETAILS leaves geocodedetails null, and the link checks below then
                // throw into the catch.
                if (dicDownloadResults.ContainsKey("BINGMAPKEY"))
                    strBingMapKey = (string)dicDownloadResults["BINGMAPKEY"];

                if (dicDownloadResults.ContainsKey("SELETEDRECORDS"))
                    dtSelectedRecrods = (DataTable)dicDownloadResults["SELETEDRECORDS"];

                if (dicDownloadResults.ContainsKey("ENTITYMAP"))
                    dicEntityMap = (Dictionary<string, object>)dicDownloadResults["ENTITYMAP"];

                if (dicDownloadResults.ContainsKey("STATUSDETAILS"))
                    geocodedetails = (BatchGeocode.DownloadDetails)dicDownloadResults["STATUSDETAILS"];

                // The success and failure feeds are handled independently. Either one is skipped
                // when its link is null or empty, so a job with no failures downloads only the
                // success feed.
                if (geocodedetails.suceededlink != null && !geocodedetails.suceededlink.Equals(string.Empty))
                {

                    // The map key is appended as the only query parameter. This assumes the link
                    // carries no query string of its own.
                    UriBuilder uri = new UriBuilder(geocodedetails.suceededlink + "?key=" + strBingMapKey);

                    HttpWebRequest hwr = (HttpWebRequest)WebRequest.Create(uri.Uri);
                    hwr.Method = "GET";

                    using (HttpWebResponse hwrc = (HttpWebResponse)hwr.GetResponse())
                    {
                        // GetResponse already throws WebException for error statuses. This check
                        // also rejects other non-200 replies, such as 204 or an unfollowed
                        // redirect.
                        if (hwrc.StatusCode != HttpStatusCode.OK)
                            throw new Exception(
                                "An HTTP error status code was encountered when downloading results.");


                        using (Stream s = hwrc.GetResponseStream())
                        {
                            using (StreamReader sr = new StreamReader(s))
                            {
                                // DownloadSuccess fills lstEntityInfo through the ref parameter
                                // and also returns it, so assigning the result keeps the same
                                // list.
                                lstEntityInfo = DownloadSuccess(ref lstEntityInfo, sr, dtSelectedRecrods, dicEntityMap);
                            }
                            // Invoke runs the change on the form's UI thread, because this method
                            // can run on the background worker, where touching controls directly
                            // is not allowed.
                            Invoke((MethodInvoker)(() =>
                            {
                                btnHome.Visible = true;
                            }));
                        }
                    }
                }
                if (geocodedetails.failedlink != null && !geocodedetails.failedlink.Equals(string.Empty))
                {
                    UriBuilder uri = new UriBuilder(geocodedetails.failedlink + "?key=" + strBingMapKey);

                    HttpWebRequest hwr = (HttpWebRequest)WebRequest.Create(uri.Uri);
                    hwr.Method = "GET";

                    using (HttpWebResponse hwrc = (HttpWebResponse)hwr.GetResponse())
                    {
                        if (hwrc.StatusCode != HttpStatusCode.OK)
                            throw new Exception(
                                "An HTTP error status code was encountered when downloading results.");


                        using (Stream s = hwrc.GetResponseStream())
                        {
                            using (StreamReader sr = new StreamReader(s))
                            {
                                // Failure entries are appended to the same list the success feed
                                // filled. Rows in dtSelectedRecrods get BingStatus and
                                // BingDescription values.
                                lstEntityInfo = DownloadFail(ref lstEntityInfo, sr, dtSelectedRecrods);

                                Invoke((MethodInvoker)(() =>
                                {
                                    btnHome.Visible = true;

                                }));
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // The wrapped message is the source prefix plus the full ToString of the original
                // exception, stack trace included. No inner exception is kept.
                throw new Exception(source + ex);
            }
            return lstEntityInfo;
        }

        /// <summary>
        /// The table must already have Guid, EntityName, Latitude and Longitude columns. Only
        /// BingStatus is added here if it is missing.
        /// </summary>
        private List<EntityInfo> DownloadSuccess(ref List<EntityInfo> lstEntityInfo, StreamReader streamReader, DataTable dtResults, Dictionary<string, object> dicEntityMap)
        {
            string source = "DownloadSuccess: ";
            string line = string.Empty;
            XmlDocument xmlDoc = null;
            XmlNamespaceManager xNamespaceMan = null;
            XmlNodeList GeocodeEntityNodeList = null;
            EntityInfo entityInfo = null;

            StringBuilder sb = new StringBuilder();

            try
            {
                // This replaces the calling thread's culture with invariant en-US formatting,
                // ignoring user overrides, and leaves it in place after the method returns. Later
                // parsing and formatting on that thread use '.' as the decimal separator.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US", false);

                if (!dtResults.Columns.Contains("BingStatus"))
                    dtResults.Columns.Add("BingStatus", typeof(string));

                // Lines are joined without separators. That is harmless for XML, whose line breaks
                // between elements carry no meaning.
                while ((line = streamReader.ReadLine()) != null)
                {
                    sb.Append(line);
                }
                xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(sb.ToString());

                xNamespaceMan = new XmlNamespaceManager(xmlDoc.NameTable);
                // The prefix dyn is bound to the geocode dataflow namespace. The XPath below needs
                // it because the feed's elements live in that namespace and unprefixed names would
                // match nothing.
                xNamespaceMan.AddNamespace("dyn", "http://schemas.microsoft.com/search/local/2010/5/geocode");

                GeocodeEntityNodeList = xmlDoc.SelectNodes("//dyn:GeocodeFeed/dyn:GeocodeEntity", xNamespaceMan);
                // Precondition: the table must have at least as many rows as the feed has
                // GeocodeEntity nodes, because rows[node] is read by position before the entity is
                // matched by Guid.
                for (int node = 0; GeocodeEntityNodeList.Count > node; node++)
                {
                    entityInfo = new EntityInfo();
                    // The position check only gates the lookup. The name itself comes from the row
                    // whose Guid equals the node's Id, and it is null when no row has that Guid.
                    if (dtResults.Rows[node]["EntityName"] != null && !(dtResults.Rows[node]["EntityName"] == (object)""))
                    {
                        entityInfo.EntityName = dtResults.AsEnumerable().Where(entityName => entityName.Field<string>("Guid") == GeocodeEntityNodeList[node].Attributes["Id"].Value).Select(entityName => entityName.Field<string>("EntityName")).FirstOrDefault();
                    }

                    if (GeocodeEntityNodeList[node] != null && GeocodeEntityNodeList[node].Attributes["Id"] != null)
                        entityInfo.Id = GeocodeEntityNodeList[node].Attributes["Id"].Value;

                    XmlNode entityChildNode = GeocodeEntityNodeList.Item(node);
                    XmlNode geocodeResponseNode = entityChildNode["GeocodeResponse"];

                    // The StatusCode child element is read without a null check, so every entity
                    // in the success feed must carry one.
                    XmlNode StatusCodeNode = entityChildNode["StatusCode"];
                    entityInfo.Status = StatusCodeNode.InnerText;
                    if (geocodeResponseNode != null)
                    {
                        // Each child of GeocodeResponse can overwrite the coordinates, so the last
                        // child with Latitude and Longitude wins. For example, if the children
                        // carry 47.60 and then 47.61, the row gets 47.61.
                        foreach (XmlNode childLocation in geocodeResponseNode)
                        {
                            if (childLocation.Attributes["Latitude"] != null)
                                entityInfo.Latitude = childLocation.Attributes["Latitude"].Value;

                            if (childLocation.Attributes["Longitude"] != null)
                                entityInfo.Longitude = childLocation.Attributes["Longitude"].Value;
                        }
                    }
                    else
                    {
                        // An entity with no GeocodeResponse is still marked Success, but with 0/0
                        // coordinates. AssignMultipleTerritory skips records whose latitude or
                        // longitude is 0, so such records get no territory there.
                        entityInfo.Status = "Success";
                        entityInfo.Latitude = "0";
                        entityInfo.Longitude = "0";
                    }
                    // The row is found again by Guid, so results land on the matching record even
                    // if the feed order differs from the table order. If no row matches, IndexOf
                    // gives -1 and the indexer throws.
                    DataRow dr = dtResults.Select("Guid='" + entityInfo.Id + "'").FirstOrDefault();
                    int index = dtResults.Rows.IndexOf(dr);

                    dtResults.Rows[index]["Latitude"] = entityInfo.Latitude;
                    dtResults.Rows[index]["Longitude"] = entityInfo.Longitude;
                    dtResults.Rows[index]["BingStatus"] = entityInfo.Status;

                    lstEntityInfo.Add(entityInfo);

                }

            }
            catch (Exception ex)
            {
                // Here the source is the message and the original exception is kept as the inner
                // exception, unlike the other catch blocks in this file.
                throw new Exception(source, ex);
            }

            return lstEntityInfo;
        }

        //Converts a number into string
        public string changeNumber(decimal locValue)
        {
            // Rebuilding the culture from its name brings back the user's regional overrides. That
            // includes after DownloadSuccess has set en-US without overrides on this thread.
            CultureInfo currentCulture1 = new CultureInfo(Thread.CurrentThread.CurrentCulture.Name);
            Thread.CurrentThread.CurrentCulture = currentCulture1;
            // The F format gives fixed-point output with the culture's default decimal digits. For
            // example, 3.5m becomes 3.50 under en-US and 3,50 under a culture that uses a comma
            // separator.
            return locValue.ToString("F");
        }

        private List<EntityInfo> DownloadFail(ref List<EntityInfo> lstEntityInfo, StreamReader reader, DataTable dtResults)
        {
            string source = "DownloadFail: ";
            string line;
            string strContent = string.Empty;
            XmlDocument xmlDoc = null;
            XmlNamespaceManager xNamespaceMan = null;
            XmlNodeList GeocodeEntityNodeList = null;
            EntityInfo entityInfo = null;

            try
            {
                // Both result columns are added only when missing. That lets this run after
                // DownloadSuccess on the same table without a duplicate-column error.
                if (!dtResults.Columns.Contains("BingStatus"))
                    dtResults.Columns.Add("BingStatus", typeof(string));

                if (!dtResults.Columns.Contains("BingDescription"))
                    dtResults.Columns.Add("BingDescription", typeof(string));

                while ((line = reader.ReadLine()) != null)
                {
                    strContent += line;

                }
                xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(strContent);
                xNamespaceMan = new XmlNamespaceManager(xmlDoc.NameTable);
                xNamespaceMan.AddNamespace("dyn", "http://schemas.microsoft.com/search/local/2010/5/geocode");

                GeocodeEntityNodeList = xmlDoc.SelectNodes("//dyn:GeocodeFeed/dyn:GeocodeEntity", xNamespaceMan);
                for (int node = 0; GeocodeEntityNodeList.Count > node; node++)
                {
                    entityInfo = new EntityInfo();

                    // GeocodeEntity nodes without an Id attribute are skipped entirely and never
                    // reach the returned list.
                    if (GeocodeEntityNodeList[node].Attributes["Id"] != null)
                    {
                        entityInfo.Id = GeocodeEntityNodeList[node].Attributes["Id"].Value;
                        XmlNode entityChildNode = GeocodeEntityNodeList.Item(node);
                        XmlNode geocodeResponseNode = entityChildNode["GeocodeResponse"];

                        // With an empty table, the entity is still added to the list, but no row
                        // is written.
                        if (dtResults.Rows.Count > 0)
                        {
                            DataRow dr = dtResults.Select("Guid='" + entityInfo.Id + "'").FirstOrDefault();
                            int index = dtResults.Rows.IndexOf(dr);


                            if (geocodeResponseNode != null)
                            {
                                // Status becomes Failed only when GeocodeResponse has a StatusCode
                                // attribute. The description is the FaultReason attribute when
                                // present. Without either attribute, the EntityInfo defaults stay
                                // in place.
                                if (geocodeResponseNode.Attributes["StatusCode"] != null)
                                {
                                    entityInfo.Status = "Failed";
                                }
                                if (geocodeResponseNode.Attributes["FaultReason"] != null)
                                {
                                    entityInfo.Description = geocodeResponseNode.Attributes["FaultReason"].Value;
                                }
                            }
                            else
                            {
                                // An entity with no GeocodeResponse clears both values on its row.
                                entityInfo.Status = null;
                                entityInfo.Description = null;
                            }

                            // As in DownloadSuccess, the Guid lookup must find a row. Otherwise
                            // index is -1 and the write throws.
                            dtResults.Rows[index]["BingStatus"] = entityInfo.Status;
                            dtResults.Rows[index]["BingDescription"] = entityInfo.Description;
                        }

                        lstEntityInfo.Add(entityInfo);
                    }
                }

            }
            catch (Exception ex)
            {
                // Only the message is kept here, so the original stack trace and exception type
                // are lost to the caller.
                throw new Exception(source + ex.Message);
            }

            return lstEntityInfo;

        }

        #region Workflow Execution
        private void GetWFList()
        {
            string source = "GetWFList ";
            // Reset first, so a failure or a cached null result leaves no workflow table from an
            // earlier entity. btnExecuteWF_Click reads _wfDataTable.
            _wfDataTable = null;
            try
            {
                // _wfList caches the workflow table per entity logical name, so CRM is queried
                // only the first time an entity is chosen. A null result is cached too and is
                // never re-queried.
                if (!_wfList.ContainsKey(cmbEntity.SelectedValue.ToString()))
                {
                    _wfDataTable = _crmHandler.ReadWorkflowsList(cmbEntity.SelectedValue.ToString());
                    _wfList[cmbEntity.SelectedValue.ToString()] = _wfDataTable;

                }
                if (_wfList[cmbEntity.SelectedValue.ToString()] != null)
                {
                    _wfDataTable = (DataTable)_wfList[cmbEntity.SelectedValue.ToString()];
                    cmbWFList.DataSource = _wfDataTable;
                    // The combo's values are workflow Guids and its visible text is the workflow
                    // Name. btnExecuteWF_Click looks up the selected Guid in _wfDataTable.
                    cmbWFList.ValueMember = "Guid";
                    cmbWFList.DisplayMember = "Name";
                }

            }
            catch (Exception ex)
            {
                ShowError(source, ex);
            }
        }
        private void btnExecuteWF_Click(object sender, EventArgs e)
        {
            string source = "btnExecuteWF_Click ";
            int progesscounter = 1;
            string strFetch = string.Empty;

            try
            {
                // The checks run in order: the entity placeholder text (compared
                // case-insensitively), then a view or the all-records box, then a workflow. The
                // first failure shows a message and stops.
                if (cmbEntity.SelectedValue != null && cmbEntity.SelectedValue.ToString().ToLowerInvariant() == "select entity")
                {
                    MessageBox.Show("Please select entity.");
                    return;
                }
                else if (!chkAllRecords.Checked && cmbViews.SelectedValue == null)
                {
                    MessageBox.Show("Please select either view or check All records checkbox.");
                    return;
                }
                else if (cmbWFList.SelectedValue == null)
                {
                    MessageBox.Show("Please select workflow.");
                    return;
                }
                else
                {
                    progressBarResults.Visible = true;
                    // The empty arguments make RetrieveEntityMap build the fetch query from the
                    // form's current selection. The loop below then reads _dtEntityRecords as it
                    // stands after RetrieveAndBindRecords.
                    RetrieveEntityMap(ref strFetch, "", "", false);
                    RetrieveAndBindRecords(strFetch, "", "", "");

                    // The workflow row is looked up by the selected Guid in the table that
                    // GetWFList bound to the combo.
                    DataRow dr = _wfDataTable.Select("Guid='" + cmbWFList.SelectedValue.ToString() + "'").FirstOrDefault();

                    progressBarResults.Minimum = 0;
                    // The bar runs from 0 to the record count, and the counter sets it before each
                    // call. With 3 records it shows 1, 2 and 3, reaching the end as the last
                    // workflow starts.
                    progressBarResults.Maximum = _dtEntityRecords.Rows.Count;
                    progressBarResults.PerformStep();


                    foreach (DataRow row in _dtEntityRecords.Rows)
                    {
                        progressBarResults.Value = progesscounter;
                        progesscounter++;

                        // Workflows are started one record at a time on the UI thread. If one call
                        // throws, the loop stops, but workflows already started for earlier
                        // records are not undone.
                        _crmHandler.ExecuteWF(new Guid(row["Guid"].ToString()), new Guid(dr["Guid"].ToString()));
                    }
                    MessageBox.Show("Workflow executed for all records.");
                    progressBarResults.Visible = false;
                    btnExecuteWFhome.Visible = true;
                    btnWFClose.Visible = true;
                }
            }
            catch (Exception ex)
            {
                ShowError(source, ex);
            }

        }

        #endregion

        #region Show multiple entity and views

        private void btnChooseOption_Click(object sender, EventArgs e)
        {
            // The grid is cleared before the option check, so pressing the button without choosing
            // an option still empties the entity/view list.
            entityViewDataGrid.Rows.Clear();
            if (!rdoGeocode.Checked && !rdoExecuteWF.Checked)
            {
                MessageBox.Show("Please choose option");
                return;
            }
            DesignEntitySelectionPanel();
        }

        private void entityViewDataGrid_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            DataGridView dgv = (DataGridView)sender;

            // Only clicks in the button column of a data row remove the row. RowIndex -1 is the
            // header, which is ignored.
            if (dgv.Columns[e.ColumnIndex] is DataGridViewButtonColumn && e.RowIndex >= 0)
            {
                entityViewDataGrid.Rows.Remove(entityViewDataGrid.Rows[e.RowIndex]);
            }
        }
        private void ShowEntityViewSelectionPanel()
        {
            string source = "ShowEntityViewSelectionPanel";

            try
            {

                // The bold label marks the entity selection step as the current wizard step, and
                // the other step labels are reset to regular.
                progressBar.Visible = false;
                lblDownloadAndUpdatePrg.Visible = false;
                entityViewDataGrid.Visible = true;
                btnHome.Visible = true;
                pnlConnectionDetail.Visible = true;
                pnlEntityDetails.Visible = true;
                pnlProgress.Visible = true;
                pnlResults.Visible = false;
                pnlEntityDetails.Visible = true;
                lblResultsLogSetting.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                lblEntitySelection.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Bold);
                lblConnectionDetail.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                lblProgress.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                lblErr.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);

                txtEmail.Text = "";
                // Unchecking raises chkEmailLink_CheckedChanged, which hides the email label and
                // textbox together with the cleared address.
                chkEmail.Checked = false;

            }
            catch (Exception ex)
            {
                ShowError(source, ex);
            }
        }

        /// <summary>
        /// Used to retrieve records from CRM
        /// </summary>
        private void RetrieveCRMRecords()
        {
            string source = "RetrieveCRMRecords";
            string strFetch = string.Empty;
            try
            {
                // The records table, the handler's record collection and both territory
                // dictionaries are emptied first, so records from an earlier run don't mix into
                // this one.
                _dtEntityRecordsRef.Clear();
                _crmHandler._entityRecords.Entities.Clear();
                _territoryCollection.Clear();
                _entityterritoryCollection.Clear();

                progBarRetrieveRecords.Visible = true;
                lblRetrieveRecords.Visible = true;
                // The bar runs from 1 to 40. Setting 10 and then PerformStep with Step 5 shows 15.
                // Each grid row sets 30 and steps to 35, and the final step at 40 stays at the
                // maximum.
                progBarRetrieveRecords.Minimum = 1;
                progBarRetrieveRecords.Maximum = 40;
                progBarRetrieveRecords.Value = 10;
                progBarRetrieveRecords.Step = 5;
                lblRetrieveRecords.Text = "Retrieve CRM Records";
                lblRetrieveRecords.Refresh();
                progBarRetrieveRecords.PerformStep();

                // Rows without an Entity value, such as the grid's new-row placeholder, are
                // skipped. Other cells are read by index: 5 and the boolean in 2 go to
                // RetrieveEntityMap, and 4, 1 and 0 go to RetrieveAndBindRecords. Cell 0 must not
                // be null.
                foreach (DataGridViewRow row in entityViewDataGrid.Rows)
                {
                    if (row.Cells["Entity"].Value != null)
                    {
                        // strFetch is passed by ref and reused for each row, so each
                        // RetrieveEntityMap call replaces the previous row's query before it is
                        // used.
                        RetrieveEntityMap(ref strFetch, row.Cells["Entity"].Value.ToString(), row.Cells[5].Value.ToString(), Convert.ToBoolean(row.Cells[2].Value));
                        progBarRetrieveRecords.Value = 30;
                        progBarRetrieveRecords.PerformStep();
                        RetrieveAndBindRecords(strFetch, row.Cells[4].Value != null ? row.Cells[4].Value.ToString() : "", row.Cells[1].Value != null ? row.Cells[1].Value.ToString() : "", row.Cells[0].Value.ToString());
                    }
                }
                progBarRetrieveRecords.Value = 40;

                progBarRetrieveRecords.PerformStep();
            }
            catch (Exception ex)
            {
                ShowError(source, ex);
            }



        }

        #endregion

        /// <summary>
        /// The recEntityMap argument is overwritten for each record before it is read, so the value
        /// the caller passes has no effect. recEntityMapCollection serves as a cache of entity maps
        /// by logical name and gains entries.
        /// </summary>
        private void AssignMultipleTerritory(EntityCollection allGeography, Dictionary<string, object> recEntityMapCollection, Dictionary<string, object> recEntityMap)
        {
            Territory territory = null;
            string strGeographyName = "";
            bool isFromEntity = false;

            // Both dictionaries are replaced with new, empty ones on each call. They are keyed by
            // record Guid string and hold comma-joined territory names and territory ids.
            _entityterritoryCollection = new Dictionary<string, string>();
            _territoryCollection = new Dictionary<string, string>();

            try
            {
                if (allGeography != null && allGeography.Entities.Count > 0)
                {
                    foreach (Entity geographyRec in allGeography.Entities)
                    {
                        List<List<Location>> allGeographyList = new List<List<Location>>();
                        string[] strGeographyList = null;
                        // The coordinates value, or the text from the geography's notes when the
                        // field is absent, holds several polygons separated by "|||". Each
                        // non-empty piece is parsed by ProcessGeographies into location lists.
                        var strSplitChars = new[] { "|||" };

                        if (geographyRec.Attributes.Contains("lorleza_name"))
                        {
                            strGeographyName = geographyRec["lorleza_name"].ToString();
                        }
                        if (geographyRec.Attributes.Contains("lorleza_coordinates"))
                        {
                            strGeographyList = Convert.ToString(geographyRec["lorleza_coordinates"]).Split(strSplitChars, StringSplitOptions.None);
                        }
                        else
                        {
                            String strgeography = string.Empty;
                            strgeography = _crmHandler.RetrieveGeographyNotes(geographyRec.Id, _crmHandler._service);
                            strGeographyList = Convert.ToString(strgeography).Split(strSplitChars, StringSplitOptions.None);
                        }


                        for (Int32 rec = 0; rec < strGeographyList.Length; rec++)
                        {
                            if (!string.IsNullOrEmpty(strGeographyList[rec]))
                            {
                                allGeographyList.AddRange(_crmHandler.ProcessGeographies(Convert.ToString(strGeographyList[rec])));
                            }
                        }

                        // A snapshot copy of the loaded records is iterated, so every geography is
                        // tested against the same set of records.
                        List<Entity> queryResults = new List<Entity>(_crmHandler._entityRecords.Entities);
                        foreach (Entity item in queryResults)
                        {
                            if (geographyRec.Attributes.Contains("lorleza_territoryid"))
                            {
                                territory = new Territory();
                                territory.Id = ((EntityReference)geographyRec["lorleza_territoryid"]).Id.ToString();
                            }
                            else
                            {
                                territory = new Territory();
                                territory.Id = "";

                            }

                            // A record is considered only when it has a Guid and its id list does
                            // not already contain this territory id. This stops the same territory
                            // from being added twice when geographies repeat.
                            if (item.Id != Guid.Empty && (!_entityterritoryCollection.ContainsKey(item.Id.ToString()) || !_entityterritoryCollection[item.Id.ToString()].Contains(territory.Id.ToString())))
                            {
                                if (recEntityMapCollection.ContainsKey(item.LogicalName.ToLower()))
                                {
                                    recEntityMap = (Dictionary<string, object>)recEntityMapCollection[item.LogicalName.ToLower()];
                                }
                                else
                                {
                                    // Retrieve Entity Map to perform print operation.
                                    recEntityMap = _crmHandler.RetrieveEntityMap(item.LogicalName);
                                    recEntityMapCollection.Add(item.LogicalName, recEntityMap);
                                }
                                // Only entity types whose map names a non-empty
                                // MultipleTerritoryId field take part. Other records are left
                                // unchanged.
                                if (recEntityMap.ContainsKey("MultipleTerritoryId") && !string.IsNullOrEmpty(recEntityMap["MultipleTerritoryId"].ToString()))
                                {
                                    isFromEntity = false;
                                    // The point test needs both coordinate fields present and
                                    // non-zero. For example, a record at 0/0 (as written for
                                    // entities without a geocode response) is never placed.
                                    if (item.Attributes.ContainsKey(recEntityMap["Latitude"].ToString()) && item.Attributes.ContainsKey(recEntityMap["Longitude"].ToString())
                                        && Convert.ToDouble(item[recEntityMap["Latitude"].ToString()]) != 0 && Convert.ToDouble(item[recEntityMap["Longitude"].ToString()]) != 0)
                                    {
                                        foreach (List<Location> cord in allGeographyList)
                                        {
                                            // The polygons are tried in order, and the first one
                                            // containing the point ends the search. One hit is
                                            // enough to assign the geography's territory.
                                            isFromEntity = _crmHandler.polygonSearch(cord, Convert.ToDouble(item[recEntityMap["Latitude"].ToString()]), Convert.ToDouble(item[recEntityMap["Longitude"].ToString()]));
                                            if (isFromEntity)
                                                break;
                                        }
                                    }

                                    if (isFromEntity && geographyRec.Attributes.Contains("lorleza_territoryid"))
                                    {

                                        if (recEntityMap.ContainsKey("MultipleTerritoryId"))
                                        {
                                            territory.Id = ((EntityReference)geographyRec["lorleza_territoryid"]).Id.ToString();
                                            Entity ter = new Entity(item.LogicalName);
                                            // The update entity carries only the territory lookup
                                            // and the same record Id, so other fields of the
                                            // record are left untouched by the update.
                                            ter[recEntityMap["MultipleTerritoryId"].ToString()] = new EntityReference("territory", new Guid(territory.Id));
                                            ter.Id = new Guid(item.Id.ToString());

                                            // When the map names an override field that the record
                                            // has, its current value is copied into the update
                                            // unchanged.
                                            if (recEntityMap.ContainsKey("OverrideTerritory") && item.Attributes.Contains(recEntityMap["OverrideTerritory"].ToString()))
                                            {
                                                ter[recEntityMap["OverrideTerritory"].ToString()] = item[recEntityMap["OverrideTerritory"]
                                                    .ToString()];
                                            }

                                            // Each geography a record falls in adds its own update
                                            // entity. A record inside two territories therefore
                                            // appears twice in entityRecordsCollForUpdate.
                                            entityRecordsCollForUpdate.Add(ter);

                                            // For a record already tracked, the new territory is
                                            // appended. For example, North with id1 followed by
                                            // South with id2 gives "North,South" and "id1,id2".
                                            if (_territoryCollection.ContainsKey(item.Id.ToString()) && _entityterritoryCollection.ContainsKey(item.Id.ToString()) && !_entityterritoryCollection[item.Id.ToString()].Contains(territory.Id.ToString()))
                                            {
                                                string terr = ((EntityReference)geographyRec["lorleza_territoryid"]).Name.ToString();
                                                if (!string.IsNullOrEmpty(_territoryCollection[item.Id.ToString()]))
                                                {
                                                    _territoryCollection[item.Id.ToString()] = _territoryCollection[item.Id.ToString()].ToString() + "," + terr;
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
                                                // The first match for a record starts both entries
                                                // with this territory's name and id.
                                                if (!_territoryCollection.ContainsKey(item.Id.ToString()))
                                                {
                                                    _territoryCollection.Add(item.Id.ToString(), ((EntityReference)geographyRec["lorleza_territoryid"]).Name.ToString());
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
                throw;
            }

        }

    }
}
