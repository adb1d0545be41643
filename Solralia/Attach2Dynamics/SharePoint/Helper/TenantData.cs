/*
 * Holds a tenantid and a status, both plain strings, with no validation or formatting applied to
 * either.
 */
using Microsoft.Xrm.Sdk;
using Solralia.Attach2Dynamics.SharePoint.BusinessEntity;
using System.ServiceModel;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Solralia.Attach2Dynamics.SharePoint.Helper
{
    public class TenantData
    {
        public string tenantid { get; set; }
        public string status { get; set; }
    }
}
