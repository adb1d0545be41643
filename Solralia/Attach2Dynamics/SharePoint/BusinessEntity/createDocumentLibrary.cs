/*
 * Request body with a BaseTemplate int that is 0 when unset, a __metadata type holder, a
 * Description and a Title.
 */
using Solralia.Attach2Dynamics.SharePoint.Helper;
using Microsoft.Xrm.Sdk;

namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
{
    public class createDocumentLibrary
    {
        public int BaseTemplate { get; set; }
        public Metadata1 __metadata { get; set; }
        public string Description { get; set; }
        public string Title { get; set; }
    }
}
