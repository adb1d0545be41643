/*
 * Two-field holder: a url string and an isEditLink flag that is false unless set.
 */
using Solralia.Attach2Dynamics.SharePoint.Helper;
using Microsoft.Xrm.Sdk;

namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
{
    public class CreateLink
    {
        public string url { get; set; }
        public bool isEditLink { get; set; }
    }
}
