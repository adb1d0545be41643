/*
 * Holds the connection settings that Login reads, and also state written back during login. The
 * endpoint switch sets OrganizationUri and EndpointType. GetProxy caches the service management
 * object and the security token here, so later calls with the same instance reuse them.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Discovery;
using System;
using System.ServiceModel.Description;

namespace Solralia.Drasavan.Clustering
{
    public class ConfigurationDetails
    {
        public string ServerAddress;
        public string OrganizationName;
        public string AppKey;
        public string ClientId;
        public Uri DiscoveryUri;
        public Uri OrganizationUri;
        public Uri HomeRealmUri = null;
        public ClientCredentials DeviceCredentials = null;
        public ClientCredentials Credentials = null;
        public AuthenticationProviderType EndpointType;
        public string UserPrincipalName;
        public IServiceConfiguration<IDiscoveryService> discoConfig = null;
        public SecurityTokenResponse userToken = null;
        internal IServiceManagement<IOrganizationService> OrganizationServiceManagement;
        internal SecurityTokenResponse OrganizationTokenResponse;
        internal short AuthFailureCount = 0;
    }
}
