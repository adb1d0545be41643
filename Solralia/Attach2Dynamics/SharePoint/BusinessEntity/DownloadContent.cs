/*
 * Holds base64 file content, its fileName and a status string, with no encoding or checks.
 */
using Solralia.Attach2Dynamics.SharePoint.Helper;
using Microsoft.Xrm.Sdk;

namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
{
    public class DownloadContent
    {
        public string base64 { get; set; }
        public string fileName { get; set; }
        public string status { get; set; }
    }
}
