/*
 * One display row per file; size and modified_on are strings, so numeric or date handling needs
 * parsing, and isChecked defaults to false.
 */
using Solralia.Attach2Dynamics.SharePoint.Helper;
using Microsoft.Xrm.Sdk;

namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
{
    public class GridDefinition
    {
        public string fileName { get; set; }
        public string fileType { get; set; }
        public string size { get; set; }
        public string path_display { get; set; }
        public bool isChecked { get; set; }
        public string modified_on { get; set; }
    }
}
