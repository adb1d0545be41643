/*
 * ConnectorType and AuthType pin explicit integer values, so stored integers must match these
 * numbers exactly when cast.
 */
using Solralia.Attach2Dynamics.SharePoint.Helper;
using Microsoft.Xrm.Sdk;

namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
{
    public enum ConnectorType
    {
        SharePoint = 966620000,

        Dropbox = 966620001
    }

    public enum AuthType
    {
        Credential = 966620000,

        App = 966620001
    }
}
