/*
 * Token holder with token_type, expires_in, refresh_token and access_token as strings. expires_in
 * is text, so any expiry arithmetic needs parsing. The snake_case names let name-based JSON
 * serializers map keys with the same spelling.
 */
using Microsoft.Xrm.Sdk;
using Solralia.Attach2Dynamics.SharePoint.BusinessEntity;
using System.ServiceModel;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel.Configuration;
using System.Runtime.Serialization.Json;

namespace Solralia.Attach2Dynamics.SharePoint.Helper
{
    public class TokensParam
    {

        public string token_type { get; set; }
        public string expires_in { get; set; }
        public string refresh_token { get; set; }
        public string access_token { get; set; }
    }
}
