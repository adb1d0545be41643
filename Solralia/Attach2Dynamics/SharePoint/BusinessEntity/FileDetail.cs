/*
 * Flat holder for one file: file_name, path, base64 content text and status, all strings that stay
 * null until assigned.
 */
using Solralia.Attach2Dynamics.SharePoint.Helper;
using Microsoft.Xrm.Sdk;

namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
{
    public class FileDetail
    {
        public string file_name { get; set; }
        public string path { get; set; }
        public string base64 { get; set; }
        public string status { get; set; }
    }
}
