/*
 * Decides whether an incoming API request may run by loading a usage record for the given license
 * details and a related audit record, then returning the CRM handler's limit check on them.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Crm.Sdk;

namespace Solralia.Drasavan.API
{
    public partial class APIhandler : IPlugin
    {
        /// <summary>
        /// Method to validate that incoming request for execution is allowed or not
        /// </summary>
        /// <param name="licenseDetails">> Dictionary containing license details</param>
        /// <param name="service">> IOrganization Service object</param>
        private bool IsAllowAPIRequest(Dictionary<string, string> licenseDetails, IOrganizationService service)
        {
            // Starts as false, so the request is refused unless the limit check returns true.
            bool isAllowed = false;
            Entity entity = null;
            Entity licenseAudit = null;
            // The same handler instance is passed to both the usage lookup and the limit check.
            EncryptDecryptHandler encryption = new EncryptDecryptHandler();
            try
            {
                entity = _crmHandler.RetrieveDrasavanUsage(service, licenseDetails, encryption);
                licenseAudit = _crmHandler.RetrieveDrasavanAudit(service, 4, entity.Id, entity);
                if (entity != null)
                {
                    isAllowed = _crmHandler.ValidateLimitAndUpdateDrasavanUsage(entity, service, licenseAudit, encryption);
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept, so callers lose the original exception type and stack
                // trace.
                throw new Exception(ex.Message);
            }

            return isAllowed;
        }
        /// <summary>
        /// Must be assigned before IsAllowAPIRequest runs, since that method calls it without a
        /// null check.
        /// </summary>
        private CRMHandler _crmHandler = null;
    }
}
