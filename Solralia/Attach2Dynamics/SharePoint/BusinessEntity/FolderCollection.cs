/*
 * Pairs a list of folder strings with one UploadPath; the list starts null, not empty.
 */
using Solralia.Attach2Dynamics.SharePoint.Helper;
using Microsoft.Xrm.Sdk;
using System.Collections.Generic;

namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
{
    public class FolderCollection
    {
        public List<string> Folders { get; set; }
        public string UploadPath { get; set; }
    }
}
