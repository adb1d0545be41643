/*
 * One result row named by FileRef, FileLeafRef, File_Size, File_Type and CreatedOn, all strings,
 * so size and date need parsing.
 */
using Solralia.Attach2Dynamics.SharePoint.Helper;
using Microsoft.Xrm.Sdk;

namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
{
    public class Row
    {
        public string FileRef { get; set; }
        public string File_Size { get; set; }
        public string File_Type { get; set; }
        public string FileLeafRef { get; set; }
        public string CreatedOn { get; set; }
    }
}
