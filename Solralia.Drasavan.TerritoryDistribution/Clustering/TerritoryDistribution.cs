/*
 * Runs as a Windows service that, on each timer tick, reads connection settings from the app
 * config, logs into Dynamics CRM through the Xrm SDK, checks the product license and splits each
 * territory's geography data into clusters that become draft territories. Each tick calls
 * PerformClustering, which runs ReadConfigDetail, then CRMHandler.Login, then license validation,
 * then ProcessTerritories. ProcessTerritories decodes the geography note and hands it to
 * ClusteringHandler, and ClusteringAndUpdateGeographies writes the coloured clusters back to the
 * geographies and the note. The _isProgress flag is shared by the timer handler and
 * PerformClustering so that ticks are skipped while a run is marked in progress, and each run may
 * reset the timer interval from configuration.
 */
using Solralia.Drasavan.TerritoryDistribution;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Tooling.Connector;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel.Description;
using System.ServiceProcess;
using System.Timers;

namespace Solralia.Drasavan.Clustering
{
    public class TerritoryDistribution : ServiceBase
    {
        /// <summary>
        /// Created in InitializeComponent; its interval is set at start-up and may be replaced by
        /// RUNINTERVAL on every run.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// Set true at the start of PerformClustering and back to false when a run finishes or when
        /// timer_Elapsed catches a failure, so a tick that arrives while it is true does nothing.
        /// </summary>
        private bool _isProgress = false;
        private System.ComponentModel.IContainer components = null;

        public TerritoryDistribution()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Overrides the two-minute interval from InitializeComponent with one minute, so the first
        /// run comes about a minute after start; later runs use RUNINTERVAL if it is configured.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            timer.Enabled = true;
            timer.Interval = 60000;
        }

        protected override void OnStop()
        {
        }

        /// <summary>
        /// Handles every tick; any exception from the run is swallowed here after clearing
        /// _isProgress, so a failed run does not stop later ticks.
        /// </summary>
        public void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            string strErrorDescription = " timer_Elapsed ";
            try
            {
                // Re-enables the timer so ticks keep coming whatever the run below does.
                timer.Enabled = true;

                if (_isProgress == false)
                {
                    PerformClustering();
                }
            }
            catch (Exception)
            {
                // PerformClustering clears the flag only on success, so without this reset one
                // failure would block every later run.
                _isProgress = false;
            }
        }

        /// <summary>
        /// Runs one full pass. When login fails nothing is processed and the flag is simply
        /// cleared. Any exception is rethrown as a new Exception that carries only the original
        /// message.
        /// </summary>
        private void PerformClustering()
        {
            Dictionary<string, string> errorInfo = new Dictionary<string, string>();
            LicenseValidations licenseValidation = null;
            ConfigurationDetails configurationDetails = null;
            CRMHandler crmHandler = null;
            EntityCollection territoriesList = null;
            string licenseValidationMessage = string.Empty;
            int serviceExecTimeInterval = 0;

            try
            {
                _isProgress = true;
                crmHandler = new CRMHandler();
                licenseValidation = new LicenseValidations();

                configurationDetails = ReadConfigDetail();

                // RUNINTERVAL is in minutes, so 5 gives 5 * 60000 = 300000 ms; zero or a negative
                // value keeps the current interval, and a non-numeric value throws and ends the
                // run.
                if (ConfigurationManager.AppSettings["RUNINTERVAL"] != null)
                {
                    serviceExecTimeInterval = Convert.ToInt32(ConfigurationManager.AppSettings["RUNINTERVAL"]);
                    if (serviceExecTimeInterval > 0 && timer != null)
                    {
                        timer.Interval = serviceExecTimeInterval * 60000;
                    }
                }
                if (crmHandler.Login(configurationDetails))
                {
                    // A non-empty errorInfo means the license check failed; its Message is then
                    // written as the error on every territory instead of clustering them.
                    errorInfo = licenseValidation.LicenseValidation(crmHandler._service, configurationDetails.OrganizationName, null, "Drasavan", ref errorInfo);
                    if (errorInfo.Count > 0)
                    {
                        licenseValidationMessage = errorInfo["Message"];
                    }

                    // Territories are still fetched and the mail still sent when the license check
                    // failed, so each territory gets the license message reported on it.
                    territoriesList = crmHandler.RetrieveTerritories();
                    ProcessTerritories(territoriesList, crmHandler, licenseValidationMessage, ConfigurationManager.AppSettings["USERNAME"]);
                }
                else
                {
                }
                _isProgress = false;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Builds the connection settings from appSettings; each key is optional, and a missing one
        /// leaves the matching property as ConfigurationDetails initialises it. Any exception is
        /// rethrown with the prefix "ReadConfigDetail: ".
        /// </summary>
        private ConfigurationDetails ReadConfigDetail()
        {
            string strErrorDescription = "ReadConfigDetail: ";
            ConfigurationDetails configDetail = new ConfigurationDetails();
            try
            {
                #region Read the configuration details || Add Encryption/Decryption
                if (ConfigurationManager.AppSettings["SERVERURL"] != null)
                {
                    configDetail.ServerAddress = ConfigurationManager.AppSettings["SERVERURL"];
                }

                if (ConfigurationManager.AppSettings["ORGNAME"] != null)
                {
                    configDetail.OrganizationName = ConfigurationManager.AppSettings["ORGNAME"];
                }

                if (ConfigurationManager.AppSettings["USERNAME"] != null)
                {
                    configDetail.Credentials = new ClientCredentials();
                    configDetail.Credentials.UserName.UserName = ConfigurationManager.AppSettings["USERNAME"];
                }

                // The stored password is decrypted by EncryptDecryptHandler and put on the
                // Credentials object created for USERNAME, so it relies on USERNAME being present.
                if (ConfigurationManager.AppSettings["PASSWORD"] != null)
                {
                    configDetail.Credentials.UserName.Password = new EncryptDecryptHandler().Decrypt(ConfigurationManager.AppSettings["PASSWORD"]);
                }

                if (ConfigurationManager.AppSettings["ENDPOINTTYPE"] != null)
                {
                    // Matching ignores case, so "ActiveDirectory" and "ACTIVEDIRECTORY" both
                    // match; any other value leaves EndpointType unchanged.
                    switch (ConfigurationManager.AppSettings["ENDPOINTTYPE"].ToLowerInvariant())
                    {
                        case "activedirectory":
                            configDetail.EndpointType = AuthenticationProviderType.ActiveDirectory;
                            break;
                        case "federation":
                            configDetail.EndpointType = AuthenticationProviderType.Federation;
                            break;
                        case "liveid":
                            configDetail.EndpointType = AuthenticationProviderType.LiveId;
                            break;
                        case "onlinefederation":
                            configDetail.EndpointType = AuthenticationProviderType.OnlineFederation;
                            break;
                    }
                }

                if (ConfigurationManager.AppSettings["APPKEY"] != null)
                {
                    configDetail.AppKey = ConfigurationManager.AppSettings["APPKEY"];
                }
                if (ConfigurationManager.AppSettings["CLIENTID"] != null)
                {
                    configDetail.ClientId = ConfigurationManager.AppSettings["CLIENTID"];
                }
                #endregion

            }
            catch (Exception ex)
            {
                throw new Exception(strErrorDescription + " " + ex.Message);
            }
            return configDetail;
        }

        /// <summary>
        /// Processing the Territories information
        /// </summary>
        /// <param name="territoriesList"></param>
        /// <param name="crmHandler"></param>
        /// <param name="licenseValidationMessage"></param>
        /// <param name="userName"></param>
        private void ProcessTerritories(EntityCollection territoriesList, CRMHandler crmHandler, string licenseValidationMessage, string userName)
        {
            // Each territory is processed in its own try block, so a failure is recorded on that
            // territory by ErrorReport and the loop moves on to the next one; only errors outside
            // the loop propagate.
            string geoInfo = string.Empty;
            short territoryCount = 0;
            string clusteredOrgString = string.Empty;
            ClusteringHandler clusteringLogic = null;
            string geographyId = string.Empty;
            EntityCollection geographiesEntColl = null;
            Entity entNote = null;
            ClusterInfo[] clusterInfo = null;
            string territoryName = string.Empty;

            try
            {
                clusteringLogic = new ClusteringHandler();
                foreach (var terr in territoriesList.Entities)
                {
                    if (!string.IsNullOrEmpty(licenseValidationMessage))
                    {
                        crmHandler.ErrorReport(terr.Id, licenseValidationMessage);
                    }
                    else
                    {
                        try
                        {
                            // These variables live outside the loop, so they are reset here to
                            // keep one territory's geography data from carrying into the next.
                            geoInfo = string.Empty;
                            territoryCount = 0;
                            geographyId = string.Empty;
                            entNote = null;

                            // Read Territory Configuration as per the user input to perform clustering
                            if (terr.Contains("lorleza_numberofterritories"))
                            {
                                // This is the requested number of clusters, and 0 is passed to
                                // ClusterSameSize when the attribute is absent. Convert.ToInt16
                                // throws for values above 32767, and that error is then reported
                                // on this territory.
                                territoryCount = Convert.ToInt16(terr["lorleza_numberofterritories"]);
                            }

                            // Store the Geography ID and retrieve the annotation attached using Geography Id
                            if (terr.Contains("geography.lorleza_geographyid"))
                            {
                                // The id arrives as an AliasedValue from the linked geography
                                // entity in the territory query.
                                geographyId = ((AliasedValue)terr["geography.lorleza_geographyid"]).Value.ToString();
                                entNote = crmHandler.RetrieveGeographyNotes(((AliasedValue)terr["geography.lorleza_geographyid"]).Value.ToString());

                                // Retrieve the Geography Info
                                if (entNote != null && entNote.Attributes.Contains("documentbody"))
                                {
                                    // The note's documentbody is Base64; it is decoded to bytes
                                    // and read as UTF-8 text, which becomes the geography data
                                    // handed to the clusterer. Without a note or a body, geoInfo
                                    // stays empty.
                                    byte[] textAsBytes = Convert.FromBase64String(Convert.ToString(entNote.Attributes["documentbody"]));

                                    geoInfo = System.Text.Encoding.UTF8.GetString(textAsBytes);
                                }
                            }

                            // Retrieving Geographies related to territory
                            territoryName += terr.Contains("name") ? terr["name"] + "," : "";
                            // The name appended just above collects every territory reached this
                            // far, each followed by a comma, for the mail sent after the loop; the
                            // geographies fetched here are the ones updated region by region
                            // later.
                            geographiesEntColl = crmHandler.RetrieveTerrGeographies(terr.Id);

                            // Perform clustering and generate clustered info
                            clusteredOrgString = clusteringLogic.ClusterSameSize(crmHandler._service, geoInfo, territoryCount);
                            // GetRecordsJSON parses the clustering result into ClusterInfo
                            // records, each with the Region and ClusterNumber used below.
                            clusterInfo = clusteringLogic.GetRecordsJSON(clusteredOrgString);

                            //cluster the geographies by creating clusters and then assigning geographies to those clusters
                            ClusteringAndUpdateGeographies(clusterInfo, crmHandler, clusteringLogic, terr, entNote, geographyId, geographiesEntColl);

                            // Update Territory record to ensure the error info field is empty.
                            crmHandler.UpdateTerritory(terr.Id);
                        }
                        catch (Exception exTerrCatch)
                        {
                            crmHandler.ErrorReport(terr.Id, exTerrCatch.Message);
                        }
                    }

                }
                #region To send an email
                // Names were appended as "North,South,"; removing the last comma gives
                // "North,South" for the mail, which is sent even when no name was collected.
                if (territoryName.EndsWith(","))
                {
                    territoryName = territoryName.Remove(territoryName.Length - 1, 1);
                }
                crmHandler.SendMail(userName, territoryName);
                #endregion
            }
            catch (Exception territoryListEx)
            {
                throw new Exception(territoryListEx.Message);
            }
        }

        /// <summary>
        /// Cluster the geographies by creating clusters and then assigning geographies to those clusters
        /// </summary>
        /// <param name="clusterInfo"></param>
        /// <param name="crmHandler"></param>
        /// <param name="clusteringHandler"></param>
        /// <param name="terr"></param>
        /// <param name="entNote"></param>
        /// <param name="geographyId"></param>
        private void ClusteringAndUpdateGeographies(ClusterInfo[] clusterInfo, CRMHandler crmHandler, ClusteringHandler clusteringHandler, Entity terr, Entity entNote, string geographyId, EntityCollection geographiesEntColl)
        {
            // Cluster index used for the "Territory_i" names and "_draftTerritory_i" ids; it goes
            // up once per cluster group.
            int i = 0;
            string finalterrInfo = "[";
            TerritoryInformation territoryInformation = null;
            string draftterrInfo = string.Empty;
            string canvasStyleInfo = string.Empty;
            // Tracks regions already written, so UpdateGeographies is called at most once per
            // region.
            List<string> updatedRegion = new List<string>();
            TerritoryInformation terInfo = null;

            // The final update reads entNote.Id, so a territory without a geography note fails
            // here, and ProcessTerritories reports the message on it.
            try
            {
                #region Assign Cluster Number based on Region
                // All records of a region must end up in one cluster. Within each region group,
                // every record takes the ClusterNumber of the first record in array order, so
                // region R with records numbered 2, 3, 2 becomes 2, 2, 2. The records are changed
                // in place, so the array itself carries the new numbers.
                var regionData = clusterInfo.GroupBy(clu => clu.Region).OrderBy(cluGrp => cluGrp.Key);

                // Check the Cluster Number related to same Region
                foreach (var item in regionData)
                {
                    int count = 0;
                    double clusterNumber = 0;
                    foreach (var value in item)
                    {
                        if (count == 0)
                        {
                            clusterNumber = value.ClusterNumber;
                        }
                        count++;
                        value.ClusterNumber = clusterNumber;
                    }
                }
                #endregion

                #region Create Territories based on Cluster and Assigning Region to New Territories

                // Group the records based upon the cluster number
                var clusterData = clusterInfo.GroupBy(clu => clu.ClusterNumber).OrderBy(cluGrp => cluGrp.Key);

                #region Forming "final territory info" and "annotation color info" JSON
                // Using random method to generate color for each cluster
                Random randomColor = new Random();
                // Clusters are handled in ascending ClusterNumber order after the region merge, so
                // Territory_0 is the lowest remaining number.
                foreach (var item in clusterData)
                {
                    // Next(0x1000000) returns 0 to 0xFFFFFF, formatted as six hex digits, so 255
                    // gives "#0000FF"; colours are random, so two clusters can get the same one.
                    string randColor = string.Format("#{0:X6}", randomColor.Next(0x1000000));

                    // Generating rgba color from hexa color code
                    string rgbaColor = GenerateRgba(randColor, 0.5);
                    // The canvas style is the cluster's rgba at half opacity, then "||" and a
                    // fixed second rgba, for example "0, 0, 255, 0.5||128,0,128,0.5".
                    string canvasColor = rgbaColor + "||128,0,128,0.5";

                    // Forming Final Territory Info from clusters info
                    if (i == 0)
                    {
                        // Only the first cluster fills draftterrInfo and canvasStyleInfo, which go
                        // with the "_draftTerritory_0" id to UpdateGeographyAndNote; with no
                        // clusters both stay empty.
                        territoryInformation = new TerritoryInformation();
                        territoryInformation.TerritoryName = "Territory_" + i;
                        territoryInformation.TerritoryUniqueId = terr.Id + "_draftTerritory_" + i;
                        territoryInformation.ManagerId = "";
                        territoryInformation.DraftTerritoryId = terr.Id.ToString();
                        draftterrInfo = "[" + clusteringHandler.GetTerrInfoJSON(territoryInformation) + "]";
                        canvasStyleInfo = canvasColor;
                    }

                    // Every cluster adds one entry with its colour to the final territory list;
                    // the trailing comma is removed after the loop.
                    terInfo = new TerritoryInformation();
                    terInfo.TerritoryName = "Territory_" + i;
                    terInfo.TerritoryUniqueId = terr.Id + "_draftTerritory_" + i;
                    terInfo.ManagerId = "";
                    terInfo.Color = randColor;
                    finalterrInfo += clusteringHandler.GetTerrInfoJSON(terInfo) + ",";

                    foreach (var itm in item)
                    {
                        // Colour and draft id are written onto each record so that
                        // GetFinalClusterRecJSON serializes them together with the geography data.
                        itm.Color = randColor;
                        itm.TempTerritoryId = terr.Id + "_draftTerritory_" + i;
                        if (!updatedRegion.Contains(itm.Region))
                        {
                            TerritoryInformation territoryInfo = new TerritoryInformation();
                            territoryInfo.TerritoryName = "Territory_" + i;
                            territoryInfo.TerritoryUniqueId = terr.Id + "_draftTerritory_" + i;
                            territoryInfo.ManagerId = "";
                            territoryInfo.DraftTerritoryId = terr.Id.ToString();
                            string terrInfo = "[" + clusteringHandler.GetTerrInfoJSON(territoryInfo) + "]";
                            // Updates this region's geographies with a one-element territory array
                            // and the cluster's canvas colour.
                            crmHandler.UpdateGeographies(geographiesEntColl, terrInfo, terr.Id + "_draftTerritory_" + i, canvasColor, itm.Region);
                            updatedRegion.Add(itm.Region);
                        }
                    }
                    i++;
                }
                #endregion

                #endregion

                // Serializes all records with the merged cluster numbers, colours and draft ids
                // set above.
                string geoInfoFinal = clusteringHandler.GetFinalClusterRecJSON(clusterInfo);

                #region Forming JSON from Information captrued above
                // Closing the list and then removing the character before "]" drops the trailing
                // comma, so "[{a},{b},]" becomes "[{a},{b}]".
                finalterrInfo = finalterrInfo + "]";
                finalterrInfo = finalterrInfo.Remove(finalterrInfo.Length - 2, 1);
                #endregion

                // Update the final information into Geography and Note
                crmHandler.UpdateGeographyAndNote(geographyId, entNote.Id, geoInfoFinal, finalterrInfo, draftterrInfo, terr.Id + "_draftTerritory_0", canvasStyleInfo);
            }
            catch (Exception finalerrorCatch)
            {
                throw new Exception(finalerrorCatch.Message);
            }
        }

        /// <summary>
        /// Parses "#RRGGBB" with ColorTranslator and returns "R, G, B, opacity" in decimal, so
        /// "#1A2B3C" with 0.5 gives "26, 43, 60, 0.5".
        /// </summary>
        static string GenerateRgba(string ploycolor, double opacity)
        {
            System.Drawing.Color polygonColor = System.Drawing.ColorTranslator.FromHtml(ploycolor);
            int red = Convert.ToInt16(polygonColor.R);
            int green = Convert.ToInt16(polygonColor.G);
            int blue = Convert.ToInt16(polygonColor.B);
            return string.Format("{0}, {1}, {2}, {3}", red, green, blue, opacity);
        }

        /// <summary>
        /// Appends a time-stamped line to a daily file in the fixed log folder, named from the
        /// culture-dependent short date with '/' replaced by '_'. File.AppendText creates the file
        /// when it does not exist, and any error while writing is ignored.
        /// </summary>
        public void ProcessLog(string strErrorDescription)
        {
            string strPath = "";
            DateTime currentDate = DateTime.Now.Date;
            StreamWriter sw = null;
            string Logfilepath = "F:\\Processlog\\";

            try
            {
                if (string.IsNullOrEmpty(Logfilepath))
                {

                    strPath = "C:";

                }
                else
                {
                    strPath = Logfilepath;
                }

                if (File.Exists(strPath + "ProcessLog_" + Convert.ToString(currentDate.ToShortDateString().Replace('/', '_')) + ".txt"))
                {

                    if (!String.IsNullOrEmpty(strPath))
                    {
                        using (sw = File.AppendText(strPath + "ProcessLog_" + Convert.ToString(currentDate.ToShortDateString().Replace('/', '_')) + ".txt"))
                        {
                            sw.WriteLine(System.DateTime.Now.ToString() + " : " + strErrorDescription);
                            sw.Close();
                        }
                    }
                }
                else
                {
                    if (!String.IsNullOrEmpty(strPath))
                    {
                        using (sw = File.AppendText(strPath + "ProcessLog_" + Convert.ToString(currentDate.ToShortDateString().Replace('/', '_')) + ".txt"))
                        {
                            sw.WriteLine(System.DateTime.Now.ToString() + " : " + strErrorDescription);
                            sw.Close();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Disposes the designer container created in InitializeComponent before the base service
        /// cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the service name, creates the timer enabled at a two-minute interval and wires its
        /// Elapsed event to timer_Elapsed; OnStart later shortens the interval to one minute.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Solralia.Drasavan.TerritoryDistribution";
            this.timer = new System.Timers.Timer();
            ((System.ComponentModel.ISupportInitialize)(this.timer)).BeginInit();
            this.timer.Enabled = true;
            this.timer.Interval = 120000;
            this.timer.Elapsed += new System.Timers.ElapsedEventHandler(this.timer_Elapsed);
            ((System.ComponentModel.ISupportInitialize)(this.timer)).EndInit();
        }
    }

    #region JSON
    /// <summary>
    /// Serialized by ClusteringHandler.GetTerrInfoJSON into the territory JSON stored on
    /// geographies and the note. Color is set only for entries in the final list, and
    /// DraftTerritoryId only for the draft and per-region entries.
    /// </summary>
    public class TerritoryInformation
    {
        public string TerritoryName { get; set; }
        public string TerritoryUniqueId { get; set; }
        public string ManagerId { get; set; }
        public string Color { get; set; }
        public string DraftTerritoryId { get; set; }
    }
    #endregion JSON
}
