/*
 * Lets the user build a list in entityViewDataGrid, where each row pairs an entity with either one
 * of its views or all of its records, and stores a FetchXML query extended with the entity's
 * mapped address, coordinate and territory attributes. Choosing an entity loads its views from
 * _crmHandler. The add handler then validates the choice and calls RetrieveEntityMap, which fills
 * the shared _dicEntityMap and appends attributes built by GenerateAddressXML. It checks for
 * duplicates with checkUniqueEntityAndView before writing a row. RetrieveAndBindRecords merges
 * query results into _dtEntityRecordsRef, and the back buttons switch panels and step-label fonts.
 */
using ClosedXML.Excel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Resources;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Solralia.Drasavan.BatchGeocoding
{
    #region Form(s)

    public partial class frmBatchGeocoding : Form
    {
        #region Event(s)
        /// <summary>
        /// added parameter checking for various combination of entity/view/all records checkbox.
        /// </summary>
        private void btnAddRecordInDataGrid(object sender, EventArgs e)
        {
            // methodName is passed to ShowError, so any exception raised below is reported under
            // this handler's name.
            string methodName = "btnAddRecordInDataGrid";
            // fetchXml is filled by RetrieveEntityMap through its ref parameter and stays empty if
            // neither the entity map nor the selected view supplies a query.
            string fetchXml = string.Empty;
            ViewsInfo selectedView = null;
            List<DataGridViewRow> SelRows = new List<DataGridViewRow>();
            String alertMessage = string.Empty;
            try
            {
                if (cmbEntity.SelectedValue != null)
                {
                    // When the selected value is the placeholder text "select entity" (compared
                    // case-insensitively), the handler prompts and stops before touching the grid.
                    if (cmbEntity.SelectedValue.ToString().ToLowerInvariant() == "select entity")
                    {
                        MessageBox.Show("Please select entity.");
                        return;
                    }
                }
                // Continues only with a real entity and with either the all-records box ticked or
                // a view chosen; anything else falls to the prompt in the else branch.
                if (cmbEntity.SelectedValue != null && cmbEntity.SelectedValue.ToString().ToLowerInvariant() != "select entity" && (chkAllRecords.Checked || cmbViews.SelectedValue != null))
                {
                    // SelectedItem is cast to ViewsInfo because cmbViews is bound to the
                    // List<ViewsInfo> loaded in cmbEntity_SelectedIndexChanged; it is null when
                    // nothing is selected.
                    selectedView = (ViewsInfo)cmbViews.SelectedItem;
                    // The query is built before any grid change, so every row written below stores
                    // the final FetchXML with the address attributes appended; in all-records mode
                    // the map's own Fetchxml entry takes precedence over the view's query.
                    RetrieveEntityMap(ref fetchXml, cmbEntity.SelectedValue.ToString(), selectedView != null ? selectedView.FetchXML : string.Empty, chkAllRecords.Checked);
                    // An empty grid skips all duplicate checks and goes straight to the first-row
                    // branch at the end.
                    if (entityViewDataGrid.Rows.Count > 0)
                    {
                        // Guid.Empty is passed when no view is selected; in all-records mode the
                        // id is not compared at all.
                        alertMessage = checkUniqueEntityAndView(selectedView != null ? selectedView.Id : Guid.Empty, cmbEntity.SelectedValue.ToString(), chkAllRecords.Checked);
                        if (string.IsNullOrEmpty(alertMessage))
                        {
                            if (chkAllRecords.Checked)
                            {
                                // has conditionals - Add records in list to delete & then add
                                foreach (DataGridViewRow row in entityViewDataGrid.Rows)
                                {

                                    // Rows passing this Entity-cell test are collected first and
                                    // removed afterwards, because removing from Rows while
                                    // enumerating it would disturb the enumeration.
                                    if (row.Cells["Entity"].Value == cmbEntity.SelectedValue.ToString())
                                    {
                                        SelRows.Add(row);
                                    }
                                }
                                if (SelRows.Count > 0) // entry exists for this entity
                                {
                                    string message = "This will delete the views added for this Entity. Do you want to continue?";
                                    // Button2 is the default, so pressing Enter picks No. Only Yes
                                    // removes the rows and adds the replacement; No and Cancel
                                    // leave the grid unchanged and add nothing.
                                    DialogResult result = MessageBox.Show(message, "The Question", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                                    if (result.ToString() == "Yes")
                                    {
                                        foreach (DataGridViewRow removeRow in SelRows)
                                        {
                                            entityViewDataGrid.Rows.Remove(removeRow);
                                        }
                                        //add single row with all= true
                                        entityViewDataGrid.Rows.Add();
                                        // Each write addresses Rows.Count - 1, the row just
                                        // appended. The six cells hold the display name, view
                                        // label, all-records flag, view id, query and entity
                                        // value. In this branch the box is ticked, so every
                                        // ternary resolves to its all-records value.
                                        entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["EntityRecord"].Value = cmbEntity.GetItemText(cmbEntity.SelectedItem).ToString();
                                        entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["View_Name"].Value = chkAllRecords.Checked ? "All Records" : selectedView.Name.ToString();
                                        entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["All_Records"].Value = chkAllRecords.Checked ? true : false;
                                        // ViewID is an empty string for all-records rows, so
                                        // checkUniqueEntityAndView's view-mode ToString comparison
                                        // does not fail on them.
                                        entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["ViewID"].Value = chkAllRecords.Checked ? "" : selectedView.Id.ToString();
                                        entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["FetchXML"].Value = fetchXml.ToString();
                                        entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["Entity"].Value = cmbEntity.SelectedValue.ToString();
                                    }
                                }
                                else
                                {
                                    // No earlier row matched the entity, so the all-records row is
                                    // appended without asking.
                                    entityViewDataGrid.Rows.Add();
                                    entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["EntityRecord"].Value = cmbEntity.GetItemText(cmbEntity.SelectedItem).ToString();
                                    entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["View_Name"].Value = chkAllRecords.Checked ? "All Records" : selectedView.Name.ToString();
                                    entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["All_Records"].Value = chkAllRecords.Checked ? true : false;
                                    entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["ViewID"].Value = chkAllRecords.Checked ? "" : selectedView.Id.ToString();
                                    entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["FetchXML"].Value = fetchXml.ToString();
                                    entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["Entity"].Value = cmbEntity.SelectedValue.ToString();
                                }
                            }
                            else
                            {
                                // In view mode a view row is refused when the entity already has
                                // an all-records row. The bool cast holds for rows this handler
                                // writes, because each one sets All_Records to true or false.
                                foreach (DataGridViewRow row in entityViewDataGrid.Rows)
                                {
                                    if (row.Cells["Entity"].Value == cmbEntity.SelectedValue.ToString() && (bool)row.Cells["All_Records"].Value == true)
                                    {
                                        // break stops at the first conflict; the message is shown
                                        // below and no row is added.
                                        alertMessage = "Please remove all records for this Entity to add this view.";
                                        break;
                                    }
                                }
                                if (string.IsNullOrEmpty(alertMessage))
                                {
                                    entityViewDataGrid.Rows.Add();
                                    entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["EntityRecord"].Value = cmbEntity.GetItemText(cmbEntity.SelectedItem).ToString();
                                    entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["View_Name"].Value = chkAllRecords.Checked ? "All Records" : selectedView.Name.ToString();
                                    entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["All_Records"].Value = chkAllRecords.Checked ? true : false;
                                    entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["ViewID"].Value = chkAllRecords.Checked ? "" : selectedView.Id.ToString();
                                    entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["FetchXML"].Value = fetchXml.ToString();
                                    entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["Entity"].Value = cmbEntity.SelectedValue.ToString();
                                }
                                else
                                {
                                    MessageBox.Show(alertMessage);
                                }
                            }
                        }
                        else
                        {
                            MessageBox.Show(alertMessage);
                        }
                    }
                    else
                    {
                        // On the first row the grid is made visible and btnEntSelNext is enabled,
                        // so the next step becomes reachable once a row exists.
                        entityViewDataGrid.Visible = true;
                        entityViewDataGrid.Rows.Add();
                        entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["EntityRecord"].Value = cmbEntity.GetItemText(cmbEntity.SelectedItem).ToString();
                        entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["View_Name"].Value = chkAllRecords.Checked ? "All Records" : selectedView.Name.ToString();
                        entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["All_Records"].Value = chkAllRecords.Checked ? true : false;
                        entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["ViewID"].Value = chkAllRecords.Checked ? "" : selectedView.Id.ToString();
                        entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["FetchXML"].Value = fetchXml.ToString();
                        entityViewDataGrid.Rows[Convert.ToInt32(entityViewDataGrid.Rows.Count - 1)].Cells["Entity"].Value = cmbEntity.SelectedValue.ToString();
                        btnEntSelNext.Enabled = true;
                    }
                    // The checkbox is cleared after every attempt in this branch, whether a row
                    // was added or refused or the dialog was declined. The next add therefore
                    // starts in view mode.
                    chkAllRecords.Checked = false;
                }
                else
                {
                    // This branch is reached when no entity is chosen or neither mode is set. The
                    // prompt is skipped only when the box is ticked and a view is also selected.
                    if (!chkAllRecords.Checked || cmbViews.SelectedValue == null)
                    {
                        // if view list is not empty - give choice of choosing either view or checkbox.
                        // if view list is empty, give choice of choosing checkbox only.
                        MessageBox.Show("Please select entity view or all records.");
                    }
                }


            }
            catch (Exception err)
            {
                ShowError(methodName, err);
            }
        }

        /// <summary>
        /// Scans every grid row and returns an alert text, or an empty string when the pair may be
        /// added; callers treat empty as permission to add. In all-records mode it looks for an
        /// existing all-records row for the entity; otherwise it compares each row's ViewID text
        /// with viewId. Any exception, such as ToString on a null ViewID cell, is rethrown as a new
        /// Exception carrying only the message, which the caller's ShowError then reports.
        /// </summary>
        public string checkUniqueEntityAndView(Guid viewId, string entityName, bool checkAllRecords)
        {
            string alertMessage=string.Empty;
            try
            {
                //Checks for if uniquess is established.
               foreach (DataGridViewRow row in entityViewDataGrid.Rows)
                {
                    if (checkAllRecords)
                    {
                        // There is no break here, so the loop keeps scanning, but every match sets
                        // the same text, so the result equals stopping at the first match.
                        if (row.Cells["Entity"].Value == entityName && (bool)row.Cells["All_Records"].Value == checkAllRecords)
                        {
                         
                            alertMessage = "All records of this Entity are already added.";
                        }
                    }
                    else
                    {
                        // Substring(0, Length) returns the whole string, so this compares the full
                        // ViewID text with the guid in its default hyphenated form, the same form
                        // the add handler stores via Id.ToString().
                        if (row.Cells["Entity"].Value == entityName && row.Cells["ViewID"].Value.ToString() == viewId.ToString().Substring(0,viewId.ToString().Length))
                        {
                            alertMessage = "This view is already added.";
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            return alertMessage;
        }

        /// <summary>
        /// Runs the query only when fetchXml is non-empty. It passes the entity map, view id and
        /// name, display name and the accumulating table itself to _crmHandler.RetrieveRecords,
        /// then merges the returned table into _dtEntityRecordsRef. _dtEntityRecords is pointed at
        /// that same table object only once it holds at least one row, so an empty result leaves
        /// the earlier _dtEntityRecords in place.
        /// </summary>
        private void RetrieveAndBindRecords(string fetchXml, string viewId, string viewName, string displayName)
        {
            if (fetchXml != string.Empty)
            {
                _dtEntityRecordsRef.Merge(_crmHandler.RetrieveRecords(_dicEntityMap, fetchXml, viewId, viewName, _dtEntityRecordsRef, displayName));
            }
            if (_dtEntityRecordsRef != null)
            {
                if (_dtEntityRecordsRef.Rows.Count > 0)
                {
                    _dtEntityRecords = _dtEntityRecordsRef;
                }
            }
        }

        /// <summary>
        /// Loads the attribute map for entityName into _dicEntityMap, which GenerateAddressXML and
        /// RetrieveAndBindRecords also read. It picks the base query from the map's "Fetchxml"
        /// entry when allRecords is set and that key exists, otherwise from viewFetchXml if
        /// non-empty; failing both, fetchXml is left as passed. Errors go to ShowError rather than
        /// being thrown, so the caller carries on with whatever fetchXml holds.
        /// </summary>
        private void RetrieveEntityMap(ref string fetchXml, string entityName, string viewFetchXml,bool allRecords)
        {
            string methodName = "RetrieveEntityMap ";
            string test = string.Empty;
            try
            {
                _dicEntityMap = _crmHandler.RetrieveEntityMap(entityName);
                if (allRecords && _dicEntityMap.ContainsKey("Fetchxml"))
                {
                    fetchXml = _dicEntityMap["Fetchxml"].ToString();
                }
                else if (viewFetchXml != null && viewFetchXml != "")
                {
                    fetchXml = viewFetchXml;
                }
                if (fetchXml != null && fetchXml != "")
                {
                    // Example: "<fetch><entity name='x'><attribute name='a'/></entity></fetch>" is
                    // cut at the first "</entity>" to "<fetch><entity name='x'><attribute
                    // name='a'/>". The mapped attributes are appended and "</entity></fetch>"
                    // closes it again; anything after the first closing tag is dropped. The query
                    // must contain "</entity>", because IndexOf returns -1 otherwise and Remove
                    // then throws.
                    int index = fetchXml.IndexOf("</entity>");
                    fetchXml = fetchXml.Remove(index);
                    fetchXml = fetchXml + GenerateAddressXML(_dicEntityMap);
                    fetchXml = fetchXml + "</entity></fetch>";
                }
                }
                catch (Exception err)
            {
                ShowError(methodName, err);
            }
        }

        /// <summary>
        /// Returns FetchXML attribute elements, one per mapped field, checked in a fixed order:
        /// three address lines, city, state, county, country, postal code, latitude, longitude,
        /// override territory and territory id. A key is skipped when it is absent or when its
        /// value converts to null or an empty string. Example: a map holding City = "address1_city"
        /// and State = "" yields only &lt;attribute name="address1_city"/&gt;. An empty map returns
        /// an empty string.
        /// </summary>
        private string GenerateAddressXML(Dictionary<string, object> entityMap)
        {
            string fetchXml = string.Empty;


            if (entityMap.ContainsKey("Address1_line1") && !string.IsNullOrEmpty(Convert.ToString(entityMap["Address1_line1"])))
            {
                fetchXml += "<attribute name=\"" + entityMap["Address1_line1"] + "\"/>";
            }
            if (entityMap.ContainsKey("Address1_line2") && !string.IsNullOrEmpty(Convert.ToString(entityMap["Address1_line2"])))
            {
                fetchXml += "<attribute name=\"" + entityMap["Address1_line2"] + "\"/>";
            }
            if (entityMap.ContainsKey("Address1_line3") && !string.IsNullOrEmpty(Convert.ToString(entityMap["Address1_line3"])))
            {
                fetchXml += "<attribute name=\"" + entityMap["Address1_line3"] + "\"/>";
            }
            if (entityMap.ContainsKey("City") && !string.IsNullOrEmpty(Convert.ToString(entityMap["City"])))
            {
                fetchXml += "<attribute name=\"" + entityMap["City"] + "\"/>";
            }
            if (entityMap.ContainsKey("State") && !string.IsNullOrEmpty(Convert.ToString(entityMap["State"])))
            {
                fetchXml += "<attribute name=\"" + entityMap["State"] + "\"/>";
            }
            if (entityMap.ContainsKey("County") && !string.IsNullOrEmpty(Convert.ToString(entityMap["County"])))
            {
                fetchXml += "<attribute name=\"" + entityMap["County"] + "\"/>";
            }
            if (entityMap.ContainsKey("Country") && !string.IsNullOrEmpty(Convert.ToString(entityMap["Country"])))
            {
                fetchXml += "<attribute name=\"" + entityMap["Country"] + "\"/>";
            }
            if (entityMap.ContainsKey("Postalcode") && !string.IsNullOrEmpty(Convert.ToString(entityMap["Postalcode"])))
            {
                fetchXml += "<attribute name=\"" + entityMap["Postalcode"] + "\"/>";
            }
            if (entityMap.ContainsKey("Latitude") && !string.IsNullOrEmpty(Convert.ToString(entityMap["Latitude"])))
            {
                fetchXml += "<attribute name=\"" + entityMap["Latitude"] + "\"/>";
            }
            if (entityMap.ContainsKey("Longitude") && !string.IsNullOrEmpty(Convert.ToString(entityMap["Longitude"])))
            {
                fetchXml += "<attribute name=\"" + entityMap["Longitude"] + "\"/>";
            }
            if (entityMap.ContainsKey("OverrideTerritory") && !string.IsNullOrEmpty(Convert.ToString(entityMap["OverrideTerritory"])))
            {
                fetchXml += "<attribute name=\"" + entityMap["OverrideTerritory"] + "\"/>";
            }
            if (entityMap.ContainsKey("TerritoryId") && !string.IsNullOrEmpty(Convert.ToString(entityMap["TerritoryId"])))
            {
                fetchXml += "<attribute name=\"" + entityMap["TerritoryId"] + "\"/>";
            }

            return fetchXml;
        }

        /// <summary>
        /// Resets the count label and both the view and workflow lists on every change, so nothing
        /// from the previous entity remains. Views are then reloaded only for a real entity; two
        /// placeholder values, "select entity" and "[select entity, select entity]", are recognised
        /// and skipped.
        /// </summary>
        private void cmbEntity_SelectedIndexChanged(object sender, EventArgs e)
        {
            string methodName = "cmbEntity_SelectedIndexChanged";
            string entityName = string.Empty;
            Dictionary<string, object> dic = new Dictionary<string, object>();
            List<ViewsInfo> lstViews = null;
            try
            {
                lblTotalRecCount.Visible = false;
                lblTotalRecCount.Text = "";
                cmbViews.DataSource = null;
                cmbWFList.DataSource = null;
                if (cmbEntity.SelectedValue != null)
                {
                    if (cmbEntity.SelectedValue.ToString().ToLowerInvariant() != "select entity" && cmbEntity.SelectedValue.ToString().ToLowerInvariant() != "[select entity, select entity]")
                    {
                        entityName = cmbEntity.SelectedValue.ToString();
                        lstViews = _crmHandler.RetrieveViews(entityName);
                        // DataSource is set before DisplayMember and ValueMember, so the combo
                        // shows ViewsInfo.Name and reports Id as SelectedValue.
                        cmbViews.DataSource = lstViews;
                        cmbViews.DisplayMember = "Name";
                        cmbViews.ValueMember = "Id";
                        // The workflow list is fetched only when rdoExecuteWF is checked;
                        // otherwise cmbWFList stays unbound after the reset above.
                        if (rdoExecuteWF.Checked)
                        {
                            GetWFList();
                        }
                    }
                }
            }
            catch (Exception err)
            {
                ShowError(methodName, err);
            }
        }

        /// <summary>
        /// Returns from entity selection to the option-choosing step. It hides the connection and
        /// entity panels, shows pnlChooseOption, and bolds lblConnectionDetail while the other step
        /// labels are set to regular weight.
        /// </summary>
        private void btnEntSelBack_Click(object sender, EventArgs e)
        {
            string methodName = "btnEntBack_Click: ";
            try
            {
                pnlConnectionDetail.Visible = false;
                pnlChooseOption.Visible = true;
                // The hidden connection panel is still moved and resized, to the same location and
                // size btnResBack uses for pnlEntityDetails, so it appears in that spot when shown
                // again.
                pnlConnectionDetail.Location = new Point(255, 55);
                pnlConnectionDetail.Size = new Size(645, 399);
                lblConnectionDetail.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Bold);
                lblEntitySelection.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                lblResultsLogSetting.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                lblProgress.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                lblErr.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                pnlEntityDetails.Visible = false;

                // The organisation combo is locked only for these two connection options; for the
                // others its enabled state is left as it was.
                if (rdoOffice365.Checked || rdoIfd.Checked)
                {
                    cmbOrgName.Enabled = false;
                }
            }
            catch (Exception err)
            {
                ShowError(methodName, err);
            }

        }

        private void btnEntSelCancel_Click(object sender, EventArgs e)
        {
            CloseApplication();
        }

        /// <summary>
        /// Returns from the results step to entity selection. It hides the results and connection
        /// panels, shows pnlEntityDetails at the shared step location and size, and bolds
        /// lblEntitySelection. The grid is made visible again, so rows added earlier reappear
        /// unchanged.
        /// </summary>
        private void btnResBack_Click(object sender, EventArgs e)
        {
            string methodName = "btnResBack_Click: ";
            try
            {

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
            catch (Exception err)
            {
                ShowError(methodName, err);
            }
        }        
        #endregion
    }
    #endregion
}
