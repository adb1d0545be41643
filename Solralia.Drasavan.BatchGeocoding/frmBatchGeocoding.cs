/*
 * Runs a step-by-step Windows Forms wizard that connects to a Dynamics CRM organization through
 * the Xrm SDK, then lets the user pick between batch geocoding and workflow execution and choose
 * entities and views. Every step is a panel placed at the same spot and size. Moving to a step
 * means hiding the other panels and bolding that step's label in the side list. The constructor
 * loads saved connection settings into the controls and into _config. btnNext_Click then validates
 * the inputs, writes them back to the exe's config file, logs in through _crmHandler and checks
 * the license before showing the choose-option panel. The entity selection and results panels
 * follow, and _crmHandler and _config carry the connection state between the steps.
 */
using ClosedXML.Excel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Solralia.Drasavan.BatchGeocoding
{
    public partial class frmBatchGeocoding : Form
    {
        /// <summary>
        /// Captured in the constructor from SynchronizationContext.Current, so it holds the UI
        /// context only when the form is built on the UI thread.
        /// </summary>
        private readonly SynchronizationContext synchronizationContext;
        #region Global Variable.

        private Button btnClose;
        private Label label3;
        private Label label4;
        private TextBox txtUserName;
        private TextBox txtServerUrl;
        private TextBox txtPassword;
        private Label label1;
        private Button btnNext;
        private Panel panel1;
        private Button btnCancel;
        private Panel pnlConnectionDetail;
        private Panel pnlEntityDetails;
        private Button btnEntSelCancel;
        private Button btnEntSelNext;
        private Label label10;
        private Label label11;
        private ComboBox cmbViews;
        private ComboBox cmbEntity;
        private CheckBox chkAllRecords;
        private Label label7;
        private Panel pnlResults;
        private Button btnDownloadResults;
        private Button btnResCancel;
        private Button btnResNext;
        private Panel pnlProgress;
        private Button btnFinish;
        private ProgressBar progressBar;
        private Button btnEntSelBack;
        private Button btnResBack;
        private ComboBox cmbOrgName;
        private Label label2;
        private Button btnShowResults;
        private CheckBox chkEmail;
        private TextBox txtEmail;
        private Label label12;
        private Label lblEmail;
        private RadioButton rdoOffice365;
        private RadioButton rdoIfd;
        private RadioButton rdoOnPremise;
        private Panel panel2;
        private Label lblEntitySelection;
        private Label lblConnectionDetail;
        private Label lblResultsLogSetting;
        private Label lblProgress;
        private Label lblErr;
        private ProgressBar progressbarConnection;
        private Panel divUpper;
        private Label lblWelcome;
        private PictureBox pictureBox1;
        private Label label5;
        private ProgressBar progressBarResults;
        private Panel pnlError;
        private RichTextBox txtError;
        private Button btnHome;
        private ErrorProvider errorProvider;
        private Label label6;
        private Label lblTotalRecCount;
        private Label lblRecordSummary;
        private Label lblFailedRecords;
        private Label lblSucessRecords;
        private Label lblTotalProcessedRec;
        private Panel pnlRecordsSummary;
        private System.ComponentModel.BackgroundWorker bgProcessRecWorker;
        private Label lblDownloadAndUpdatePrg;
        private Button btnExecuteWF;
        private ComboBox cmbWFList;
        private Label lblWFList;
        private Label label9;
        private Button btnExecuteWFhome;
        private Button btnWFClose;
        private Panel pnlChooseOption;
        private RadioButton rdoExecuteWF;
        private RadioButton rdoGeocode;
        private Button btnChooseOption;
        private Label lblChooseOption;
        private Button button1;
        private Button btnShowSummaryGTH;
        private Label label15;
        private Label label14;
        private DataGridView entityViewDataGrid;
        private Label lblBingFailed;
        private Label lblBingSuccess;
        private DataGridView crmStatusDataGrid;
        private DataGridView bingMapStatusDataGrid;
        private ProgressBar progBarRetrieveRecords;
        private Label lblRetrieveRecords;
        /// <summary>
        /// Holds the CRM connection for the whole wizard. btnNext_Click passes its _service to
        /// license validation once Login returns true, and btnHome_Click treats a non-null _service
        /// as an open connection.
        /// </summary>
        private CRMHandler _crmHandler = new CRMHandler();
        private AssignmentRule _assignmentRule = new AssignmentRule();
        private EncryptDecryptHandler _encryptDecryptHandler = new EncryptDecryptHandler();
        /// <summary>
        /// Stays null until the constructor runs ReadConfigDetail. That method assigns this field
        /// and also returns it, so the constructor's assignment stores the same instance again.
        /// </summary>
        private ConfigurationDetails _config = null;
        public DataTable _dtEntityRecords = new DataTable();
        private List<DataTable> _dtEntityAllRecords = new List<DataTable>();
        private DataTable _dtEntityRecordsRef = new DataTable();
        private Dictionary<string, object> _dicEntityMap = new Dictionary<string, object>();
        private DataGridViewTextBoxColumn EntityRecord;
        private DataGridViewTextBoxColumn View_Name;
        private DataGridViewTextBoxColumn All_Records;
        private DataGridViewButtonColumn Delete;
        private DataGridViewTextBoxColumn ViewID;
        private DataGridViewTextBoxColumn FetchXML;
        private DataGridViewTextBoxColumn Entity;
        private DataGridViewTextBoxColumn BingEntityName;
        private DataGridViewTextBoxColumn BingViewName;
        private DataGridViewTextBoxColumn BingSucced;
        private DataGridViewTextBoxColumn BingFailed;
        private DataGridViewTextBoxColumn EntityName;
        private DataGridViewTextBoxColumn ViewName;
        private DataGridViewTextBoxColumn Succeed;
        private DataGridViewTextBoxColumn Failed;
        private BatchGeocode _batchGeocode = null;
        private Decryption _decryptionHandler = null;
        private Guid _wfId = Guid.Empty;
        private Dictionary<string, object> _wfList = new Dictionary<string, object>();
        private DataTable _wfDataTable = null;
        private LicenseValidations licValidation = new LicenseValidations();
        private List<Microsoft.Xrm.Sdk.Entity> entityRecordsCollForUpdate = new List<Microsoft.Xrm.Sdk.Entity>();
        private Dictionary<string, string> _territoryCollection = new Dictionary<string, string>();
        private Dictionary<string, string> _entityterritoryCollection = new Dictionary<string, string>();
        private DateTime previousTime = DateTime.Now;
        private TextBox txtAppKey;
        private TextBox txtClientId;
        private Label lblAppKey;
        private Label lblClientId;
        private CheckBox chkAppUser;
        private Label lblAppUser;
        private RadioButton rdInstallWS;
        private Button btnInstall;
        private Button btnUninstall;
        private System.ComponentModel.IContainer components = null;
        #endregion

        #region Public_Method

        /// <summary>
        /// InitializeComponent has to run first because ReadConfigDetail writes into the text boxes
        /// and the organization combo. DesignPanel then reads those control values to decide
        /// whether the connection step can be skipped.
        /// </summary>
        public frmBatchGeocoding()
        {
            InitializeComponent();
            synchronizationContext = SynchronizationContext.Current;
            _config = ReadConfigDetail();
            DesignPanel();
        }

        /// <summary>
        /// Designs connection panel
        /// </summary>
        private void DesignPanel()
        {
            // This prefix goes to ShowError so that a reported exception names the step it came
            // from.
            const string sourceMethod = "DesignConnectionPanel: ";
            try
            {
                // When the config file supplied a server, user, password and organization, the
                // connection panel is skipped. DesignChooseOptionPanel gets null here, so no
                // license pack data is read on this path.
                if (txtServerUrl.Text != string.Empty && txtUserName.Text != string.Empty &&
                    txtPassword.Text != string.Empty && cmbOrgName.SelectedValue != null)
                {
                    DesignChooseOptionPanel(null);
                }
                else
                {
                    // This branch selects Office 365 even when ReadConfigDetail checked a
                    // different endpoint radio button from the config file.
                    rdoOffice365.Checked = true;
                    SetOffice365LoginSetting();
                    pnlEntityDetails.Visible = false;
                    pnlResults.Visible = false;
                    pnlProgress.Visible = false;
                    pnlError.Visible = false;

                    //Panel setting
                    pnlConnectionDetail.Location = new Point(255, 55);
                    // Every wizard panel gets this same location and size, so the panels stack in
                    // one area and only the visible one shows.
                    pnlConnectionDetail.Size = new Size(645, 399);

                    //Label setting
                    lblConnectionDetail.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Bold);
                    lblResultsLogSetting.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                    lblEntitySelection.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                    lblProgress.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                    lblErr.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                } if (txtPassword.Text != string.Empty)
                {
                    // This runs after either branch. When no password was loaded, btnNext keeps
                    // the Enabled state it was given at design time.
                    btnNext.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                ShowError(sourceMethod, ex);
            }
        }

        /// <summary>
        /// Read details from config file
        /// </summary>
        /// <returns>ConfigurationDetails</returns>
        private ConfigurationDetails ReadConfigDetail()
        {
            // A new ConfigurationDetails is built on every call, so values from an earlier call
            // are dropped. A key missing from appSettings leaves its property at the default and
            // its control unchanged.
            _config = new ConfigurationDetails();
            const string sourceMethod = "ReadConfigDetail: ";
            var organizations = new Dictionary<string, object>();
            try
            {
                if (ConfigurationManager.AppSettings["SERVERURL"] != null)
                {
                    txtServerUrl.Text = "";
                    txtServerUrl.Text = ConfigurationManager.AppSettings["SERVERURL"];
                    _config.ServerAddress = ConfigurationManager.AppSettings["SERVERURL"];
                }
                if (ConfigurationManager.AppSettings["ORGNAME"] != null)
                {
                    _config.OrganizationName = ConfigurationManager.AppSettings["ORGNAME"];
                    // The single organization name is used as both key and value. The combo binds
                    // to the KeyValuePair list with ValueMember "Key", so SelectedValue returns
                    // that name.
                    organizations.Add(_config.OrganizationName, _config.OrganizationName);
                    cmbOrgName.Enabled = true;
                    cmbOrgName.DataSource = organizations.ToList();
                    cmbOrgName.DisplayMember = "Value";
                    cmbOrgName.ValueMember = "Key";
                }
                if (ConfigurationManager.AppSettings["USERNAME"] != null)
                {
                    txtUserName.Text = "";
                    // Credentials is created only in this branch, and the PASSWORD branch below
                    // sets its password, so a saved password depends on USERNAME also being
                    // present.
                    _config.Credentials = new System.ServiceModel.Description.ClientCredentials();
                    txtUserName.Text = ConfigurationManager.AppSettings["USERNAME"];
                    _config.Credentials.UserName.UserName = ConfigurationManager.AppSettings["USERNAME"];
                }
                if (ConfigurationManager.AppSettings["PASSWORD"] != null)
                {
                    txtPassword.Text = "";

                    // The stored value is the one UpdateAppConfig encrypted with the same handler,
                    // so decrypting here gives back the typed password.
                    txtPassword.Text =
                        _encryptDecryptHandler.Decrypt(ConfigurationManager.AppSettings["PASSWORD"]);
                    _config.Credentials.UserName.Password = txtPassword.Text;
                }
                if (ConfigurationManager.AppSettings["ENDPOINTTYPE"] != null)
                {
                    // Values are lowercased before matching. "ActiveDirectory", written by
                    // UpdateAppConfig from the enum name, therefore matches "activedirectory".
                    // "appuser" or any unknown value matches no case, which leaves EndpointType at
                    // its default and checks no radio button. LiveId sets the endpoint but checks
                    // no radio button.
                    switch (ConfigurationManager.AppSettings["ENDPOINTTYPE"].ToLowerInvariant())
                    {
                        case "activedirectory":
                            _config.EndpointType = AuthenticationProviderType.ActiveDirectory;
                            rdoOnPremise.Checked = true;
                            break;
                        case "federation":
                            _config.EndpointType = AuthenticationProviderType.Federation;
                            rdoIfd.Checked = true;
                            break;
                        case "liveid":
                            _config.EndpointType = AuthenticationProviderType.LiveId;
                            break;
                        case "onlinefederation":
                            _config.EndpointType = AuthenticationProviderType.OnlineFederation;
                            rdoOffice365.Checked = true;
                            break;
                    }
                }
                // The app key and client id go into _config only. They are not copied back into
                // txtAppKey or txtClientId.
                if (ConfigurationManager.AppSettings["APPKEY"] != null)
                {
                    _config.AppKey = ConfigurationManager.AppSettings["APPKEY"];
                }
                if (ConfigurationManager.AppSettings["CLIENTID"] != null)
                {
                    _config.ClientId = ConfigurationManager.AppSettings["CLIENTID"];
                }
            }
            catch (Exception ex)
            {
                ShowError(sourceMethod, ex);
            }
            // Returns the same object that was just assigned to _config.
            return _config;
        }

        /// <summary>
        /// To update config file
        /// </summary>
        /// <param name="config">config parameter</param>
        private void UpdateAppConfig(Configuration config)
        {
            const string sourceMethod = "UpdateAppConfig: ";
            try
            {
                // All seven keys are cleared first, so each Add below starts from an absent key
                // instead of meeting an entry from the previous save.
                RemoveConfigDetail(config);

                string strServerAddress = txtServerUrl.Text;
                // Only one trailing slash is removed, so a value ending in two slashes is saved
                // with one.
                if (strServerAddress.EndsWith("/"))
                {
                    strServerAddress = strServerAddress.Remove(strServerAddress.Length - 1);
                }
                config.AppSettings.Settings.Add("SERVERURL", strServerAddress);
                // The organization comes from the bound SelectedValue when there is one. Otherwise
                // it is the typed combo text, which matters when the combo was switched to Simple
                // style because no organizations came back. If both are empty, an empty string is
                // saved.
                config.AppSettings.Settings.Add("ORGNAME", cmbOrgName.SelectedValue != null
                    ? cmbOrgName.SelectedValue.ToString()
                    : (cmbOrgName.Text != null && cmbOrgName.Text != "") ? cmbOrgName.Text : "");
                config.AppSettings.Settings.Add("USERNAME", txtUserName.Text);
                // The password is saved encrypted, and ReadConfigDetail decrypts it with the same
                // handler when reading it back.
                string pass = _encryptDecryptHandler.Encrypt(txtPassword.Text);
                config.AppSettings.Settings.Add("PASSWORD", pass);
                config.AppSettings.Settings.Add("CLIENTID", txtClientId.Text);
                config.AppSettings.Settings.Add("APPKEY", txtAppKey.Text);
                // The first checked option decides the endpoint. The app-user entry is written
                // only when none of the three radio buttons is checked.
                if (rdoOnPremise.Checked)
                {
                    config.AppSettings.Settings.Add("ENDPOINTTYPE",
                        AuthenticationProviderType.ActiveDirectory.ToString());
                }
                else if (rdoIfd.Checked)
                {
                    config.AppSettings.Settings.Add("ENDPOINTTYPE", "federation");
                }
                else if (rdoOffice365.Checked)
                {
                    config.AppSettings.Settings.Add("ENDPOINTTYPE", "onlinefederation");
                }
                else if (chkAppUser.Checked)
                {
                    config.AppSettings.Settings.Add("ENDPOINTTYPE", "appuser");
                }
                // The save writes all settings. RefreshSection makes
                // ConfigurationManager.AppSettings reread the file instead of returning cached
                // values, so the ReadConfigDetail call that follows rebuilds _config and the
                // controls from what was just saved.
                config.Save(ConfigurationSaveMode.Full);
                ConfigurationManager.RefreshSection("appSettings");
                _config = ReadConfigDetail();
            }
            catch (Exception ex)
            {
                ShowError(sourceMethod, ex);
            }
        }

        /// <summary>
        /// To Remove config details
        /// </summary>
        /// <param name="config"></param>
        private void RemoveConfigDetail(Configuration config)
        {
            const string sourceMethod = "RemoveConfigDetail: ";
            try
            {
                // These removals change the in-memory Configuration only. Nothing reaches the file
                // until the caller calls Save.
                config.AppSettings.Settings.Remove("SERVERURL");
                config.AppSettings.Settings.Remove("ORGNAME");
                config.AppSettings.Settings.Remove("USERNAME");
                config.AppSettings.Settings.Remove("PASSWORD");
                config.AppSettings.Settings.Remove("ENDPOINTTYPE");
                config.AppSettings.Settings.Remove("CLIENTID");
                config.AppSettings.Settings.Remove("APPKEY");
            }
            catch (Exception ex)
            {
                ShowError(sourceMethod, ex);
            }
        }

        /// <summary>
        /// On server address leave retrieve organizations from server.
        /// </summary>
        /// <param name="sender">object parameter.</param>
        /// <param name="e">eventargs parameter.</param>
        private void txtServerUrl_Leave(object sender, EventArgs e)
        {
            // Organizations are fetched only for on-premise connections. For Office 365 and IFD,
            // leaving the server box does not touch the organization combo.
            Dictionary<string, object> organizations = new Dictionary<string, object>();
            const string sourceMethod = "GetOrganizations: ";
            try
            {
                if (rdoOnPremise.Checked)
                {
                    progressbarConnection.Visible = true;
                    progressbarConnection.Minimum = 0;
                    // The bar runs from 0 to 30. It is pushed to 5, 10 and 30 as the lookup moves
                    // along, then hidden.
                    progressbarConnection.Maximum = 30;
                    progressbarConnection.PerformStep();
                    progressbarConnection.Value = 5;
                    // The shared _config is changed in place, with the typed server address and
                    // the Active Directory endpoint, before any login happens.
                    _config.ServerAddress = txtServerUrl.Text;
                    //Retrieve organizations from server.
                    _config.EndpointType = AuthenticationProviderType.ActiveDirectory;
                    organizations = _crmHandler.GetOrganizations(_config);
                    progressbarConnection.Value = 10;

                    if (organizations.Count > 0)
                    {
                        cmbOrgName.Enabled = true;
                        cmbOrgName.DataSource = organizations.ToList();
                        cmbOrgName.DisplayMember = "Value";
                        cmbOrgName.ValueMember = "Key";
                    }
                    else
                    {
                        // When no organizations come back, the combo becomes a plain text box so a
                        // name can be typed. UpdateAppConfig then saves that name from
                        // cmbOrgName.Text.
                        cmbOrgName.DropDownStyle = ComboBoxStyle.Simple;
                    }
                    progressbarConnection.Value = 30;
                    progressbarConnection.Visible = false;
                }
            }
            catch (Exception ex)
            {
                ShowError(sourceMethod, ex);
            }
        }

        /// <summary>
        /// Sets a 5 to 40 range with a step of 5. As a worked case, DesignEntitySelectionPanel
        /// calls PerformStep to move from 5 to 10, sets 15 directly, then 20 before hiding the bar.
        /// </summary>
        private void ShowConnProgressbar()
        {
            progressbarConnection.Visible = true;
            progressbarConnection.Minimum = 5;
            progressbarConnection.Maximum = 40;
            progressbarConnection.Value = 5;
            progressbarConnection.Step = 5;
        }

        #endregion

        #region Form_Events

        /// <summary>
        /// On next button click.
        /// </summary>
        /// <param name="sender">Object.</param>
        /// <param name="e">Event Argument</param>
        private void btnNext_Click(object sender, EventArgs e)
        {
            // Each field's error is set or cleared on its own, so every missing field is flagged
            // in one pass. success turns false if any check fails.
            const string sourceMethod = "btnNext_Click: ";
            bool success = true;
            var licenseResponse = new Dictionary<string, string>();
            try
            {
                ////Validation on required fields.
                if (txtServerUrl.Text == string.Empty)
                {
                    errorProvider.SetError(txtServerUrl, "Please enter server url");
                    success = false;
                }
                else
                {
                    errorProvider.SetError(txtServerUrl, "");
                }
                // App-user mode requires only the client id and app key. The other modes require a
                // user name and password, plus an organization for on-premise.
                if (chkAppUser.Checked)
                {
                    if (txtClientId.Text == string.Empty)
                    {
                        errorProvider.SetError(txtClientId, "Please enter client id.");
                        success = false;
                    }
                    else
                    {
                        errorProvider.SetError(txtClientId, "");
                    }
                    if (txtAppKey.Text == string.Empty)
                    {
                        errorProvider.SetError(txtAppKey, "Please enter app key.");
                        success = false;
                    }
                    else
                    {
                        errorProvider.SetError(txtAppKey, "");
                    }
                }
                else
                {
                    if (rdoOnPremise.Checked)
                    {
                        if (cmbOrgName.Text == null)
                        {
                            errorProvider.SetError(cmbOrgName, "Select organization");
                            success = false;
                        }
                        else
                        {
                            errorProvider.SetError(cmbOrgName, "");
                        }
                    }
                    if (txtUserName.Text == string.Empty)
                    {
                        errorProvider.SetError(txtUserName, "Please enter user name");
                        success = false;
                    }
                    else
                    {
                        errorProvider.SetError(txtUserName, "");
                    }

                    if (txtPassword.Text == string.Empty)
                    {
                        errorProvider.SetError(txtPassword, "Please enter password");
                        success = false;
                    }
                    else
                    {
                        errorProvider.SetError(txtPassword, "");
                    }
                }

                if (success)
                {
                    // Settings are written to the exe's config file before login is tried, so they
                    // stay saved even if Login returns false.
                    if (_config != null)
                    {
                        Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                        UpdateAppConfig(config);
                    }

                    // When Login returns false, this method shows nothing more and the connection
                    // panel stays on screen.
                    if (_crmHandler.Login(_config))
                    {
                        var licenseDetails = new Dictionary<string, string>();
                        var additionalData = new Dictionary<string, string>();
                        // License validation uses the new service, the server address and the
                        // product name "Drasavan". The call fills licenseDetails by ref.
                        licenseResponse = licValidation.LicenseValidation(_crmHandler._service, _config.ServerAddress, null, "Drasavan", ref licenseDetails);
                        // When the "AddtionalDetails" entry is present, it is decrypted and parsed
                        // into additionalData, which DesignChooseOptionPanel later reads for pack
                        // details.
                        if (licenseDetails.ContainsKey("AddtionalDetails"))
                            additionalData = licValidation.GetDecryptedData(new Decryption().decryptKey(licenseDetails["AddtionalDetails"]), null);
                        // Any entry in the response is treated as a blocking license message. Its
                        // "Message" value is shown and the application exits. An empty response
                        // lets the wizard continue.
                        if (licenseResponse.Count > 0)
                        {
                            MessageBox.Show(licenseResponse["Message"]);
                            Application.Exit();
                        }
                        else
                        {
                            DesignChooseOptionPanel(additionalData);
                        }
                    }
                }
                else
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                ShowError(sourceMethod, ex);
            }
        }

        /// <summary>
        /// Resets the wizard to the choose-option step: it hides the other panels, places this
        /// panel, hides the install and uninstall buttons and preselects geocoding. Pack details
        /// are read only when the dictionary has a "Data" key, which only btnNext_Click can pass
        /// after a login.
        /// </summary>
        private void DesignChooseOptionPanel(Dictionary<string, string> addtionalData)
        {
            const string sourceMethod = "DesignChooseOptionPanel ";
            try
            {
                pnlChooseOption.Visible = true;
                pnlConnectionDetail.Location = new Point(255, 55);
                pnlConnectionDetail.Size = new Size(645, 399);
                pnlConnectionDetail.Visible = false;
                pnlEntityDetails.Visible = false;
                pnlProgress.Visible = false;
                pnlResults.Visible = false;
                pnlRecordsSummary.Visible = false;
                pnlChooseOption.Location = new Point(255, 55);
                pnlChooseOption.Size = new Size(645, 399);
                lblChooseOption.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Bold);
                lblResultsLogSetting.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                lblEntitySelection.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                lblConnectionDetail.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                lblProgress.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                lblErr.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                btnUninstall.Visible = false;
                btnInstall.Visible = false;
                rdoGeocode.Checked = true;
                if (addtionalData != null)
                {
                    if (addtionalData.ContainsKey("Data"))
                    {
                        ReadDrasavanPackDetails(addtionalData["Data"]);
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError(sourceMethod, ex);
            }
        }

        /// <summary>
        /// To design entityselection panel.
        /// </summary>
        private void DesignEntitySelectionPanel()
        {
            // Workflow execution is refused when _crmHandler reports that territory management is
            // not active. Otherwise the entity list is loaded, and rdoGeocode.Checked tells
            // RetrieveEntityName which kind of list to return.
            const string sourceMethod = "DesignEntitySelectionPanel: ";
            Dictionary<string, object> entities = new Dictionary<string, object>();
            try
            {
                if (rdoExecuteWF.Checked && !_crmHandler.isTerrMgmAppActive)
                {
                    MessageBox.Show("Territory Management is not available in your subscription. Please contact support@vendor.example.");
                }
                else
                {
                    ShowConnProgressbar();
                    progressbarConnection.PerformStep();
                    progressbarConnection.Value = 15;
                    //Retrieves entities in dictionary.
                    entities = _crmHandler.RetrieveEntityName(rdoGeocode.Checked);

                    if (entities.Count > 0)
                    {
                        // The combo is bound to key/value pairs, so SelectedValue gives the entity
                        // key and the user sees the display value.
                        cmbEntity.DataSource = entities.ToList();
                        cmbEntity.ValueMember = "Key";
                        cmbEntity.DisplayMember = "Value";
                        pnlConnectionDetail.Visible = false;

                        //Panel setting

                        pnlChooseOption.Visible = false;
                        pnlEntityDetails.Visible = true;
                        pnlEntityDetails.Location = new Point(255, 55);
                        pnlEntityDetails.Size = new Size(645, 399);
                        btnShowResults.Visible = true;
                        btnEntSelBack.Visible = true;
                        btnEntSelNext.Visible = true;
                        // The Next button starts disabled here, and this method never enables it.
                        btnEntSelNext.Enabled = false;

                        btnEntSelCancel.Visible = true;
                        lblWFList.Visible = false;
                        cmbWFList.Visible = false;
                        btnExecuteWF.Visible = false;
                        btnExecuteWFhome.Visible = false;
                        btnWFClose.Visible = false;
                        cmbViews.Enabled = true;
                        chkAllRecords.Checked = false;
                        // The entity/view grid is hidden each time this panel is built, and the
                        // all-records checkbox is cleared.
                        if (entityViewDataGrid.Visible)
                        {
                            entityViewDataGrid.Visible = false;
                        }
                        //Label setting
                        lblEntitySelection.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Bold);
                        lblChooseOption.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                        lblConnectionDetail.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                        lblResultsLogSetting.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                        lblProgress.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);

                        progressbarConnection.Value = 20;
                        progressbarConnection.Visible = false;

                    }
                    else
                    {
                        // An empty entity list gets a message that depends on the chosen option.
                        // For workflows, the field named in the message depends on whether the
                        // handler allows multiple territories.
                        if (rdoGeocode.Checked)
                        {
                            MessageBox.Show("Please create Entity maps for the required entity(ies) to perform Batch Geocoding.");
                        }
                        else if (rdoExecuteWF.Checked)
                        {
                            MessageBox.Show("Please select the value for " + (_crmHandler.isAllowMultipleTerr ? "Territory Relationship" : "Territory") + " field in Entity maps for the required entity(ies).");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError(sourceMethod, ex);
            }
        }

        /// <summary>
        /// To design connection panel on home button click.
        /// </summary>
        /// <param name="sender">Object.</param>
        /// <param name="e">Event Argument.</param>
        private void btnHome_Click(object sender, EventArgs e)
        {
            const string sourceMethod = "btnHome_Click";
            try
            {
                // A non-null _service is taken to mean an open connection. In that case
                // DesignChooseOptionPanel runs last and hides pnlEntityDetails again, so the
                // choose-option panel is what shows.
                if (_crmHandler._service != null)
                {
                    pnlConnectionDetail.Visible = false;
                    pnlEntityDetails.Visible = true;
                    pnlResults.Visible = false;
                    pnlProgress.Visible = false;
                    pnlError.Visible = false;
                    lblErr.Visible = false;
                    progressbarConnection.Visible = false;
                    DesignChooseOptionPanel(null);
                }
                else
                {
                    pnlConnectionDetail.Visible = true;
                    pnlEntityDetails.Visible = false;
                    pnlResults.Visible = false;
                    pnlProgress.Visible = false;
                    pnlError.Visible = false;
                    lblErr.Visible = false;

                    //Panel setting
                    pnlConnectionDetail.Location = new Point(255, 55);
                    pnlConnectionDetail.Size = new Size(645, 399);

                    //Label setting
                    lblConnectionDetail.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Bold);
                    lblResultsLogSetting.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                    lblEntitySelection.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                    lblProgress.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                    lblErr.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                    progressbarConnection.Visible = false;
                    // Organizations are fetched only in on-premise mode, so the combo is locked
                    // for Office 365 and IFD.
                    if (rdoOffice365.Checked || rdoIfd.Checked)
                    {
                        cmbOrgName.Enabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError(sourceMethod, ex);
            }
        }

        /// <summary>
        /// To close the application on cancel click.
        /// </summary>
        /// <param name="sender">Object.</param>
        /// <param name="e">Event Argument.</param>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            CloseApplication();
        }

        /// <summary>
        /// To go to results panel on next button click.
        /// </summary>
        /// <param name="sender">Object.</param>
        /// <param name="e">Event Argument.</param>
        private void btnEntSelNext_Click(object sender, EventArgs e)
        {
            const string sourceMethod = "btnEntNext_Click: ";
            try
            {
                // At least one row in entityViewDataGrid is required before moving on. Otherwise a
                // message is shown and the entity panel stays.
                if (entityViewDataGrid.Rows.Count > 0)
                {
                    if (entityViewDataGrid.Visible)
                    {
                        entityViewDataGrid.Visible = false;
                    }
                    progressBarResults.Visible = false;
                    // The Home button is hidden on the results step.
                    btnHome.Visible = false;
                    //Panel Setting
                    pnlConnectionDetail.Visible = false;
                    pnlEntityDetails.Visible = false;
                    pnlProgress.Visible = false;
                    pnlResults.Visible = true;
                    pnlResults.Location = new Point(255, 55);
                    pnlResults.Size = new Size(645, 399);

                    //Label Setting
                    lblResultsLogSetting.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Bold);
                    lblEntitySelection.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                    lblConnectionDetail.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                    lblProgress.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);
                    lblErr.Font = new Font("Microsoft Sans Serif", 10, FontStyle.Regular);

                    // The email box and checkbox are cleared each time this step opens, so no
                    // earlier address carries over.
                    txtEmail.Text = "";
                    chkEmail.Checked = false;
                }
                else
                {
                    MessageBox.Show("Please add atleast one entity record in grid.");
                }
            }
            catch (Exception ex)
            {
                ShowError(sourceMethod, ex);
            }
        }
        #endregion
    }
}
