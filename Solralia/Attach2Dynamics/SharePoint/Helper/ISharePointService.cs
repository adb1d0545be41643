/*
 * One-method contract: CreateFolder takes a site URL and a relative path and returns nothing.
 */
using Solralia.Attach2Dynamics.SharePoint.BusinessEntity;
using Microsoft.Xrm.Sdk;

namespace Solralia.Attach2Dynamics.SharePoint.Helper
{
    public interface ISharePointService
    {
        #region Public Member functions

        void CreateFolder(string siteUrl, string relativePath);
        #endregion Public Member functions
    }
}
