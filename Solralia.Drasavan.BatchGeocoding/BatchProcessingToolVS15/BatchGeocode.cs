using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Solralia;

namespace BatchProcessingToolVS15
{
    /// <summary>
    /// Bing Maps Geocode Dataflow client: uploads the selected records' addresses as a GeocodeFeed, waits for the job
    /// to complete and hands back the links of its succeeded and failed results
    /// </summary>
    public class BatchGeocode
    {
        #region Variable Declarations
        private const string GeocodeNamespace = "http://schemas.microsoft.com/search/local/2010/5/geocode";
        private const string RestNamespace = "http://schemas.microsoft.com/search/local/ws/rest/v1";
        private const int StatusCheckInterval = 2000;

        public string ErrorMessage = string.Empty;

        public class DownloadDetails
        {
            public string jobStatus { get; set; }
            public string suceededlink { get; set; }
            public string failedlink { get; set; }
        }
        #endregion

        #region Create Job
        /// <summary>
        /// Creates the geocode job of the selected records, waits until Bing has processed it and adds its
        /// download details to the parameters as STATUSDETAILS
        /// </summary>
        /// <param name="dicCreateJobDetails">BINGMAPKEY, DATAFORMAT, DESCRIPTION, SELETEDRECORDS and ENTITYMAP</param>
        public void CreateJob(Dictionary<string, object> dicCreateJobDetails)
        {
            string functionName = "CreateJob: ";
            string bingMapKey = string.Empty;
            string dataFormat = string.Empty;
            string description = string.Empty;
            string statusUrl = string.Empty;
            DownloadDetails statusDetails = null;
            try
            {
                bingMapKey = (string)dicCreateJobDetails["BINGMAPKEY"];
                dataFormat = (string)dicCreateJobDetails["DATAFORMAT"];
                description = (string)dicCreateJobDetails["DESCRIPTION"];

                statusUrl = UploadGeocodeFeed(CreateGeocodeFeed((DataTable)dicCreateJobDetails["SELETEDRECORDS"]), dataFormat, description, bingMapKey);

                statusDetails = CheckStatus(statusUrl, bingMapKey);
                while (statusDetails.jobStatus == "Pending")
                {
                    Thread.Sleep(StatusCheckInterval);
                    statusDetails = CheckStatus(statusUrl, bingMapKey);
                }
                if (statusDetails.jobStatus != "Completed")
                {
                    throw new Exception("The geocode job ended with status " + statusDetails.jobStatus + ".");
                }
                dicCreateJobDetails["STATUSDETAILS"] = statusDetails;
            }
            catch (Exception ex)
            {
                ErrorMessage = functionName + ex.Message;
            }
        }

        /// <summary>
        /// Writes the addresses of the selected records as a GeocodeFeed (version 2.0), one entity per record
        /// </summary>
        /// <param name="dtSelectedRecords">Records retrieved from the selected views</param>
        private byte[] CreateGeocodeFeed(DataTable dtSelectedRecords)
        {
            string functionName = "CreateGeocodeFeed: ";
            MemoryStream feed = new MemoryStream();
            try
            {
                using (XmlWriter writer = XmlWriter.Create(feed, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                {
                    writer.WriteStartElement("GeocodeFeed", GeocodeNamespace);
                    writer.WriteAttributeString("Version", "2.0");
                    foreach (DataRow row in dtSelectedRecords.Rows)
                    {
                        if (string.IsNullOrEmpty(Convert.ToString(row["Guid"])))
                        {
                            continue;
                        }
                        writer.WriteStartElement("GeocodeEntity", GeocodeNamespace);
                        writer.WriteAttributeString("Id", Convert.ToString(row["Guid"]));
                        writer.WriteStartElement("GeocodeRequest", GeocodeNamespace);
                        writer.WriteAttributeString("Culture", "en-US");
                        writer.WriteStartElement("Address", GeocodeNamespace);
                        writer.WriteAttributeString("AddressLine", Convert.ToString(row["Address"]).Trim());
                        writer.WriteAttributeString("Locality", Convert.ToString(row["City"]));
                        writer.WriteAttributeString("AdminDistrict", Convert.ToString(row["State"]));
                        writer.WriteAttributeString("District", Convert.ToString(row["County"]));
                        writer.WriteAttributeString("PostalCode", Convert.ToString(row["PostalCode"]));
                        writer.WriteAttributeString("CountryRegion", Convert.ToString(row["Country"]));
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(functionName + ex.Message);
            }
            return feed.ToArray();
        }

        /// <summary>
        /// Uploads the feed as a new geocode dataflow job
        /// </summary>
        /// <returns>The job's status URL</returns>
        private string UploadGeocodeFeed(byte[] geocodeFeed, string dataFormat, string description, string bingMapKey)
        {
            string functionName = "UploadGeocodeFeed: ";
            string statusUrl = string.Empty;
            try
            {
                UriBuilder uri = new UriBuilder(Hosts.BingDataflow + "/REST/v1/Dataflows/Geocode");
                uri.Query = "input=" + dataFormat + "&output=xml&description=" + Uri.EscapeDataString(description) + "&key=" + Uri.EscapeDataString(bingMapKey);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri.Uri);
                request.Method = "POST";
                request.ContentType = "application/xml";
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(geocodeFeed, 0, geocodeFeed.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode != HttpStatusCode.Created)
                        throw new Exception("An HTTP error status code was encountered when creating the geocode job.");

                    statusUrl = response.GetResponseHeader("Location");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(functionName + ex.Message);
            }
            return statusUrl;
        }
        #endregion

        #region Check Status
        /// <summary>
        /// Reads the job's status and, once it is completed, the links of its succeeded and failed results
        /// </summary>
        private DownloadDetails CheckStatus(string statusUrl, string bingMapKey)
        {
            string functionName = "CheckStatus: ";
            DownloadDetails statusDetails = new DownloadDetails();
            XmlDocument statusXml = new XmlDocument();
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(statusUrl + "?output=xml&key=" + Uri.EscapeDataString(bingMapKey));
                request.Method = "GET";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new Exception("An HTTP error status code was encountered when checking the geocode job.");

                    statusXml.Load(response.GetResponseStream());
                }

                XmlNamespaceManager nsmgr = new XmlNamespaceManager(statusXml.NameTable);
                nsmgr.AddNamespace("rest", RestNamespace);
                statusDetails.jobStatus = statusXml.SelectSingleNode("//rest:DataflowJob/rest:Status", nsmgr).InnerText;
                if (statusDetails.jobStatus == "Completed")
                {
                    foreach (XmlNode link in statusXml.SelectNodes("//rest:DataflowJob/rest:Link[@role='output']", nsmgr))
                    {
                        if (link.Attributes["name"].Value == "succeeded")
                            statusDetails.suceededlink = link.InnerText;
                        else if (link.Attributes["name"].Value == "failed")
                            statusDetails.failedlink = link.InnerText;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(functionName + ex.Message);
            }
            return statusDetails;
        }
        #endregion
    }
}
