/*
 * Connects to a CRM organization and runs the queries and updates behind a batch geocoding tool.
 * Login creates the shared _service and _context in one of two ways: from an OAuth access token
 * (the "appuser" endpoint), or from an endpoint-specific proxy. Almost every other method depends
 * on that state. Records are read through FetchXML or QueryExpression and paged by the CreateXml
 * overloads, which stamp page, paging-cookie and count attributes onto the fetch element. New
 * coordinates are queued on _context by AddEntityInContext and sent together by UpdateRecords,
 * while usage and audit records limit and count geocoding and the polygon helpers test points
 * against territory shapes.
 */
using BatchProcessingTool;
using ClosedXML.Excel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Discovery;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;
using Microsoft.Xrm.Tooling.Connector;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.IO;
using System.Net;
using System.Xml;
using System.Diagnostics;
using System.Threading;
using System.Globalization;
using System.Windows.Forms;

namespace Solralia.Drasavan.BatchGeocoding
{
    public partial class CRMHandler
    {
        #region Public Variables Declarations

        /// <summary>
        /// Set by Login (directly or through GetOrganizationProxy) and null until then. Most query,
        /// Execute, Update and Associate calls in this class go through this field, so Login must
        /// succeed before any of them is used.
        /// </summary>
        public IOrganizationService _service = null;
        /// <summary>
        /// Tracking context built over the same client as _service. AddEntityInContext queues
        /// changes here and UpdateRecords sends them, so pending updates live only in this object
        /// between those calls. Each Login assigns a fresh context.
        /// </summary>
        public OrganizationServiceContext _context = null;

        /// <summary>
        /// Reads and writes the same _service field that Login fills, so assigning through this
        /// property changes the connection every later call in this class uses.
        /// </summary>
        public IOrganizationService Service
        {
            get
            {
                return _service;
            }
            set
            {
                _service = value;
            }
        }
        #endregion Public Variables Declarations

        #region Private Variables Declarations

        /// <summary>
        /// Filled only on the token path, by the CrmServiceClient(token, url) helper. Login then
        /// reads LastCrmError and the proxy objects from it, so those reads assume the helper ran
        /// first.
        /// </summary>
        private CrmServiceClient _crmServiceClient = null;
        /// <summary>
        /// Encrypts and decrypts the usage counters and allowed limit kept on usage records.
        /// IsAllowGeocode, CreateUsageRec and UpdateDrasavanUsageAndDrasavanAudit must round-trip
        /// values through this same handler for the numbers to agree.
        /// </summary>
        private EncryptDecryptHandler _encryptDecryptHandler = new EncryptDecryptHandler();
        /// <summary>
        /// Written into a new usage record by CreateUsageRec: the trial figure for license periods
        /// under 180 days and the production figure otherwise. After that, IsAllowGeocode reads the
        /// limit back from the record rather than from these fields.
        /// </summary>
        public int _allowedLimitTrial = 25000;
        public int _allowedLimitProd = 150000;
        /// <summary>
        /// Every page fetched by RetrieveRecords is appended here, across all calls. Nothing in
        /// this class clears it, so it keeps growing for the lifetime of the handler.
        /// </summary>
        public EntityCollection _entityRecords = new EntityCollection();
        /// <summary>
        /// Set to true by RetrieveEntityName when the default configuration allows multiple
        /// territories. No method in this class sets it back to false.
        /// </summary>
        public bool isAllowMultipleTerr = false;
        public bool isTerrMgmAppActive = false;
        #endregion Private Variables Declarations

        #region  Login Method for CRMHandler

        /// <summary>
        /// Accepts a server certificate only when the SSL policy check reports no errors. Login and
        /// GetOrganizations install it on ServicePointManager, which makes it apply to every HTTPS
        /// connection in the process, not just CRM calls.
        /// </summary>
        private static bool ValidateServerCertificate(Object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
        /// <summary>
        /// Login to CRM with the required credentials
        /// </summary>
        /// <param name="configuration">Login Credentials</param>
        public bool Login(ConfigurationDetails configuration)
        {
            string methodName = "Login: ";
            bool status = false;
            try
            {
                ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate);
                // Configure the security protocols used by this client
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // The ENDPOINTTYPE app setting picks the login path. "appuser" uses a client id
                // and app key to get an OAuth token, and any other value falls through to the
                // switch on configuration.EndpointType. If the setting is absent, ToLowerInvariant
                // on null throws and the catch reports it with the "Login: " prefix.
                if (ConfigurationManager.AppSettings["ENDPOINTTYPE"].ToLowerInvariant() == "appuser")
                {
                    AuthenticationResult authenticationResult = null;
                    string accessToken = string.Empty;
                    // The client credential pairs ClientId with AppKey. The authority is
                    // discovered from the server's /api/data/ endpoint, and the token is then
                    // requested for ServerAddress as the resource. Reading .Result blocks the
                    // caller until the token arrives.
                    ClientCredential clientcred = new ClientCredential(configuration.ClientId, configuration.AppKey);
                    AuthenticationContext authenticationContext = GetAuthenticationContext(clientcred, configuration.ServerAddress + "/api/data/");
                    authenticationResult = authenticationContext.AcquireTokenAsync(configuration.ServerAddress, clientcred).Result;
                    accessToken = authenticationResult.AccessToken;

                    // The helper fills _crmServiceClient and reports IsReady. When it is not
                    // ready, the client's LastCrmError text becomes the exception message, so
                    // _service and _context are never assigned for a failed connection.
                    status = CrmServiceClient(accessToken, configuration.ServerAddress);
                    if (!status)
                    {
                        string errorMessage = _crmServiceClient.LastCrmError;
                        throw new Exception(methodName + errorMessage);
                    }
                    // The classic service proxy is used when the client exposes one, and the web
                    // proxy client otherwise. _context and _service always wrap the same object,
                    // so tracked changes and direct calls share one connection.
                    if (_crmServiceClient.OrganizationServiceProxy != null)
                    {
                        _context = new OrganizationServiceContext(_crmServiceClient.OrganizationServiceProxy);
                        _service = _crmServiceClient.OrganizationServiceProxy;
                    }
                    else
                    {
                        _context = new OrganizationServiceContext(_crmServiceClient.OrganizationWebProxyClient);
                        _service = _crmServiceClient.OrganizationWebProxyClient;
                    }
                }
                else
                {
                    // Builds OrganizationUri for the chosen endpoint type and writes the matching
                    // AuthenticationProviderType back onto the configuration. An unrecognised type
                    // matches no case, which leaves OrganizationUri as it was before
                    // GetOrganizationProxy runs.
                    switch (configuration.EndpointType.ToString().ToLowerInvariant())
                    {
                        case "activedirectory":
                            configuration.OrganizationUri = new Uri(configuration.ServerAddress + "/" + configuration.OrganizationName + "/XRMServices/2011/Organization.svc");
                            configuration.EndpointType = AuthenticationProviderType.ActiveDirectory;
                            break;
                        case "federation":
                            if (Convert.ToString(configuration.ServerAddress).ToLowerInvariant().Contains(Convert.ToString(configuration.OrganizationName)))
                            {
                                configuration.OrganizationUri = new Uri(configuration.ServerAddress + "/XRMServices/2011/Organization.svc");
                                configuration.EndpointType = AuthenticationProviderType.Federation;
                                break;
                            }
                            configuration.OrganizationUri = new Uri(configuration.ServerAddress + "/" + configuration.OrganizationName + "/XRMServices/2011/Organization.svc");
                            configuration.EndpointType = AuthenticationProviderType.Federation;
                            break;
                        case "liveid":
                            configuration.OrganizationUri = new Uri(configuration.ServerAddress + "/XRMServices/2011/Organization.svc");
                            configuration.EndpointType = AuthenticationProviderType.LiveId;
                            break;
                        case "onlinefederation":
                            configuration.OrganizationUri = new Uri(configuration.ServerAddress + "/XRMServices/2011/Organization.svc");
                            configuration.EndpointType = AuthenticationProviderType.OnlineFederation;
                            break;
                    }
                    status = GetOrganizationProxy(configuration);
                }//Login using username and password
            }
            catch (Exception ex)
            {
                // Every failure, including one raised inside the token path, is rethrown as a new
                // Exception that carries only "Login: " plus the message. The inner exception and
                // its stack are not kept.
                throw new Exception(methodName + ex.Message);
            }
            return status;
        } //Login to CRM

        /// <summary>
        /// Gets the Organization Proxy
        /// </summary>
        /// <param name="serverConfiguration">Login Credentials</param>
        /// <returns>boolean</returns>
        private bool GetOrganizationProxy(ConfigurationDetails serverConfiguration)
        {
            string methodName = "GetOrganizationProxy: ";
            bool status = false;
            try
            {
                // Online federation skips GetProxy and builds an OAuth connection string from the
                // stored user name and password. The web proxy client is preferred over the
                // service proxy here, which is the opposite order from the token path in Login.
                if (serverConfiguration.EndpointType.ToString().ToLowerInvariant() == "onlinefederation")
                {
                    string conn = "AuthType=OAuth;Url= " + serverConfiguration.ServerAddress + ";Username=" + serverConfiguration.Credentials.UserName.UserName + ";Password=" + serverConfiguration.Credentials.UserName.Password + ";AppId=<your-app-id>; RedirectUri=<your-redirect-uri>;LoginPrompt=Auto";
                    CrmServiceClient oRG = new CrmServiceClient(conn);
                    _service = oRG.OrganizationWebProxyClient != null ? (IOrganizationService)oRG.OrganizationWebProxyClient : (IOrganizationService)oRG.OrganizationServiceProxy;
                    _context = new OrganizationServiceContext(oRG);
                }
                else
                {
                    OrganizationServiceProxy organizationProxy = GetProxy<IOrganizationService, OrganizationServiceProxy>(serverConfiguration);
                    _service = organizationProxy;
                    _context = new OrganizationServiceContext(_service);
                }


                // WhoAmI serves as a round-trip check and its response is ignored. A failed call
                // throws before status is set, so this method returns true only after one request
                // has succeeded with the new proxy.
                WhoAmIRequest request = new WhoAmIRequest();
                WhoAmIResponse response = (WhoAmIResponse)_service.Execute(request);

                status = true;
            }
            catch (Exception ex)
            {
                throw new Exception(methodName + ex.Message);
            }
            return status;
        }
        /// <summary>
        /// GetProxy 
        /// </summary>
        private static OrganizationServiceProxy GetProxy<TService, TProxy>(ConfigurationDetails currentConfig)
      where TService : class
      where TProxy : ServiceProxy<TService>
        {
            // The type check decides both the target URI and the return value.
            // IOrganizationService uses OrganizationUri, while any other service type uses
            // DiscoveryUri and ends in the final null return.
            bool isOrgService = typeof(TService).Equals(typeof(IOrganizationService));
            Uri serviceUri = isOrgService
                ? currentConfig.OrganizationUri
                : currentConfig.DiscoveryUri;

            // An existing OrganizationServiceManagement on the configuration is reused for
            // organization requests, which avoids downloading the service metadata again.
            // Otherwise a new management object is created from the URI.
            IServiceManagement<TService> serviceConfiguration = isOrgService &&
                                                                currentConfig.OrganizationServiceManagement != null
                ? (IServiceManagement<TService>)currentConfig.OrganizationServiceManagement
                : ServiceConfigurationFactory.CreateManagement<TService>(serviceUri);

            // The management object is cached only while no token response is stored yet. Later
            // calls therefore keep the management that matches the token saved further down.
            if (isOrgService)
            {
                // store disposable management objects
                if (currentConfig.OrganizationTokenResponse == null)
                {
                    currentConfig.OrganizationServiceManagement = (IServiceManagement<IOrganizationService>)serviceConfiguration;
                }
            }

            AuthenticationCredentials authenticationCredentials = new AuthenticationCredentials();
            // A user principal name, when present, takes precedence; otherwise the stored client
            // credentials are used. Exactly one of the two is set on the request.
            if (!string.IsNullOrWhiteSpace(currentConfig.UserPrincipalName))
            {
                authenticationCredentials.UserPrincipalName = currentConfig.UserPrincipalName;
            }
            else
            {
                authenticationCredentials.ClientCredentials = currentConfig.Credentials;
            }

            // Every endpoint except Active Directory first exchanges the credentials for a
            // security token. LiveId also sends the device credentials as supporting credentials,
            // which the LiveId service needs before it will issue the token.
            if (currentConfig.EndpointType != AuthenticationProviderType.ActiveDirectory)
            {
                if (currentConfig.EndpointType == AuthenticationProviderType.LiveId)
                {
                    authenticationCredentials.SupportingCredentials = new AuthenticationCredentials();
                    authenticationCredentials.SupportingCredentials.ClientCredentials = currentConfig.DeviceCredentials;
                }

                // Send AuthenticationCredential header for accessing Microsoft Crm Server Webservice
                AuthenticationCredentials tokenCredentials = serviceConfiguration.Authenticate(authenticationCredentials);

                // Get a token to store in the disposable information object
                if (isOrgService)
                {
                    // The token is saved on the configuration before the proxy is created. Later
                    // GetProxy calls then skip re-caching management, because
                    // OrganizationTokenResponse is no longer null.
                    currentConfig.OrganizationTokenResponse = tokenCredentials.SecurityTokenResponse;
                    return new OrganizationServiceProxy(currentConfig.OrganizationServiceManagement, currentConfig.OrganizationTokenResponse);
                }
            }



            // Active Directory reaches this point without a token and gets a proxy built from
            // Windows client credentials. The method is declared to return
            // OrganizationServiceProxy whatever TProxy is.
            if (isOrgService)
            {
                return new OrganizationServiceProxy(currentConfig.OrganizationServiceManagement, authenticationCredentials.ClientCredentials);
            }
            else
            {
                return null;
            }

           
        }
        #endregion  Login Method for CRMHandler

        #region  Supporting Login Methods
        /// <summary>
        /// Gets available organization name for the user in CRM
        /// </summary>
        /// <param name="crmConfig">Set of user credentials</param>
        public Dictionary<string, object> GetOrganizations(ConfigurationDetails crmConfig)
        {
            string sOrgName = string.Empty;
            DiscoveryServiceProxy srvDis = null;
            Dictionary<string, object> dicOrg = new Dictionary<string, object>();
            try
            {
                crmConfig.DiscoveryUri = new Uri(string.Format("{0}/XRMServices/2011/Discovery.svc", crmConfig.ServerAddress));
                crmConfig.discoConfig = ServiceConfigurationFactory.CreateConfiguration<IDiscoveryService>(crmConfig.DiscoveryUri);
                ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate);

                // The using block disposes the discovery proxy after the single
                // RetrieveOrganizations call, whether or not that call succeeds.
                srvDis = new DiscoveryServiceProxy(crmConfig.discoConfig, crmConfig.Credentials);
                using (srvDis)
                {
                    RetrieveOrganizationsRequest orgRequest = new RetrieveOrganizationsRequest();
                    RetrieveOrganizationsResponse orgResponse
                      = (RetrieveOrganizationsResponse)srvDis.Execute(orgRequest);

                    if (orgResponse.Details != null)
                    {
                        foreach (OrganizationDetail org in orgResponse.Details)
                        {
                            // Keys are unique names and values are friendly names. Add throws on a
                            // repeated unique name, and the empty catch below then returns only
                            // the entries added before it.
                            dicOrg.Add(org.UniqueName, org.FriendlyName);
                        }
                    }

                }//Disposing discovery proxy
            }
            catch (Exception)
            {

            }

            // Failures are swallowed, so an empty dictionary is returned both when the user has no
            // organizations and when discovery fails.
            return dicOrg;
        }//GetOrganizations

       
        #endregion  Supporting Login Methods

        #region  Public RetrieveEntityName Method for CRMHandler
        /// <summary>
        /// Retrieve Entity Name
        /// </summary>
        /// <returns>Dictionary object having Entity's Logical Name and Entity's displayName</returns>
        public Dictionary<string, object> RetrieveEntityName(bool isBatchGeocode)
        {
            Dictionary<string, object> _entityNames = new Dictionary<string, object>();
            string fetchEntityName = string.Empty;
            try
            {
                // Batch mode lists entity maps that have no linkto, have both latitude and
                // longitude set, and whose name matches neither the territory nor the checkin
                // pattern. In the FetchXML like pattern, "[_]" matches a literal underscore rather
                // than any single character.
                if (isBatchGeocode)
                {
                    //If to get Distinct entities from Lorleza_EntityMap which are (not like lorleza_checkinentity and territory) and have latitude and longitude fields in EntityMap and not LinkTo any other entity.
                    fetchEntityName = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                    <entity name='lorleza_entitymap'>
                    <attribute name='lorleza_entitymapid' />
                    <attribute name='lorleza_entityname' />
                    <order attribute='lorleza_entityname' descending='false' />
                    <filter type='and'>     
                        <filter type='and'>              
                            <condition attribute='lorleza_linkto' operator='null' />
                            <condition attribute='lorleza_latitude' operator='not-null' />
                            <condition attribute='lorleza_longitude' operator='not-null' />
                            <condition attribute='lorleza_entityname' operator='not-like' value='%territory%' />
                            <condition attribute='lorleza_entityname' operator='not-like' value='%lorleza[_]checkinentity%' />
                         </filter>
                    </filter>
                    </entity>
                    </fetch>";
                     
                }
                else
                {
                    // Outside batch mode, the default configuration record chooses between two
                    // filters. Maps with a multiple-territory field are listed when multiple
                    // territories are allowed, and maps with a single territory field otherwise.
                    Entity _defaultConfig = RetrieveDefaultConfigurationRecord();
                    // The checks short-circuit in order: record present, attribute present,
                    // non-empty text, then true. A missing record or attribute therefore falls to
                    // the single-territory query without throwing.
                    if (_defaultConfig != null && _defaultConfig.Attributes.Contains("lorleza_allowmultipleterritory") && !string.IsNullOrEmpty(_defaultConfig.Attributes["lorleza_allowmultipleterritory"].ToString()) && Convert.ToBoolean(_defaultConfig.Attributes["lorleza_allowmultipleterritory"]))
                    {
                        fetchEntityName = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                            <entity name='lorleza_entitymap'>
                            <attribute name='lorleza_entitymapid' />
                            <attribute name='lorleza_entityname' />
                            <order attribute='lorleza_entityname' descending='false' />
                            <filter type='and'>                   
                                <condition attribute='lorleza_linkto' operator='null' />
                                <condition attribute='lorleza_multipleterritory' operator='not-null' />
                            </filter>
                            </entity>
                            </fetch>";
                        isAllowMultipleTerr = true;
                    }
                    else
                    {
                        fetchEntityName = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                            <entity name='lorleza_entitymap'>
                            <attribute name='lorleza_entitymapid' />
                            <attribute name='lorleza_entityname' />
                            <order attribute='lorleza_entityname' descending='false' />
                            <filter type='and'>                   
                                <condition attribute='lorleza_linkto' operator='null' />
                                <condition attribute='lorleza_territory' operator='not-null' />
                            </filter>
                            </entity>
                            </fetch>";
                    }
                }

                FetchExpression fetchEntityNames = new FetchExpression(fetchEntityName);
                EntityCollection _entityCollection = _service.RetrieveMultiple(fetchEntityNames);

                // The "Select Entity" entry is added first, and only when at least one map was
                // returned. An empty result yields an empty dictionary with no entry at all.
                if (_entityCollection.Entities.Count > 0)
                {
                    _entityNames.Add("Select Entity", "Select Entity");

                    foreach (Entity _entity in _entityCollection.Entities)
                    {
                        //Storing the EntityMap name and Entity logicalname
                        var entityname = _entity.Attributes.Contains("lorleza_entityname") ? (string)_entity.Attributes["lorleza_entityname"] : "";

                        // Metadata is fetched once per returned map row, duplicates included, and
                        // each fetch is a separate Execute call. The dictionary value is the
                        // user-localized display label of that entity.
                        EntityMetadata m_entityMetadata = ReterieveEntityMetadata(entityname.ToLower());

                        // The fetch runs with distinct='false', so the same entity can appear in
                        // several maps. Only its first occurrence is kept, keyed by the name
                        // exactly as stored on the map.
                        if (!_entityNames.ContainsKey(entityname))
                        {
                            _entityNames.Add(entityname, m_entityMetadata.DisplayName.UserLocalizedLabel.Label.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return _entityNames;
        }
        #endregion  Public RetrieveEntityName Method for CRMHandler

        #region   Public RetrieveEntityMap Method for CRMHandler

        /// <summary>
        /// Retrieves mapped attributes of the entity stored into entitymap entity
        /// </summary>
        /// <param name="entityName"></param>
        public Dictionary<string, object> RetrieveEntityMap(string entityName)
        {
            Dictionary<string, object> _entityMap = new Dictionary<string, object>();
            try
            {
                // The entity name is escaped with SecurityElement.Escape before it is spliced into
                // the condition value, so quotes and angle brackets cannot break out of the
                // FetchXML attribute.
                string fetchEntityMap = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                    <entity name='lorleza_entitymap'>
                    <attribute name='lorleza_entitymapid' />
                    <attribute name='lorleza_entityname' />
                    <attribute name='lorleza_zipcode' />
                    <attribute name='lorleza_title' />
                    <attribute name='lorleza_longitude' />
                    <attribute name='lorleza_latitude' />
                    <attribute name='lorleza_county' />
                    <attribute name='lorleza_country' />
                    <attribute name='lorleza_city' />
                    <attribute name='lorleza_address_line3' />
                    <attribute name='lorleza_address_line2' />
                    <attribute name='lorleza_address_line1' />
                    <attribute name='lorleza_state' />
                    <attribute name='lorleza_query' />
                    <attribute name='lorleza_territory' />
                    <attribute name='lorleza_multipleterritory' />
                    <attribute name='lorleza_overrideterritory' />
                    <order attribute='lorleza_entityname' descending='false' />
                    <filter type='and'>
                    <condition attribute='lorleza_entityname' operator='eq' value='" + System.Security.SecurityElement.Escape(entityName) + @"' />
                    <condition attribute='lorleza_linkto' operator='null' />
                    </filter>
                    </entity>
                    </fetch>";

                FetchExpression fetchMap = new FetchExpression(fetchEntityMap);
                EntityCollection _entityMaps = _service.RetrieveMultiple(fetchMap);

                // When several maps match, only the first one fills the dictionary. The "Name" key
                // check turns every later row into a no-op.
                foreach (Entity _entitymap in _entityMaps.Entities)
                {
                    // The keys are fixed names that RetrieveRecords indexes directly, so every key
                    // is always added. An attribute missing from the map becomes an empty string,
                    // and RetrieveRecords then looks up an empty field name for it.
                    if (!_entityMap.ContainsKey("Name"))
                    {
                        _entityMap.Add("Name", _entitymap.Attributes.Contains("lorleza_title") ? (string)_entitymap.Attributes["lorleza_title"] : "");
                        _entityMap.Add("EntityName", _entitymap.Attributes.Contains("lorleza_entityname") ? (string)_entitymap.Attributes["lorleza_entityname"] : "");
                        _entityMap.Add("Address1_line1", _entitymap.Attributes.Contains("lorleza_address_line1") ? (string)_entitymap.Attributes["lorleza_address_line1"] : "");
                        _entityMap.Add("Address1_line2", _entitymap.Attributes.Contains("lorleza_address_line2") ? (string)_entitymap.Attributes["lorleza_address_line2"] : "");
                        _entityMap.Add("Address1_line3", _entitymap.Attributes.Contains("lorleza_address_line3") ? (string)_entitymap.Attributes["lorleza_address_line3"] : "");
                        _entityMap.Add("City", _entitymap.Attributes.Contains("lorleza_city") ? (string)_entitymap.Attributes["lorleza_city"] : "");
                        _entityMap.Add("State", _entitymap.Attributes.Contains("lorleza_state") ? (string)_entitymap.Attributes["lorleza_state"] : "");
                        _entityMap.Add("County", _entitymap.Attributes.Contains("lorleza_county") ? (string)_entitymap.Attributes["lorleza_county"] : "");
                        _entityMap.Add("Country", _entitymap.Attributes.Contains("lorleza_country") ? (string)_entitymap.Attributes["lorleza_country"] : "");
                        _entityMap.Add("Postalcode", _entitymap.Attributes.Contains("lorleza_zipcode") ? (string)_entitymap.Attributes["lorleza_zipcode"] : "");
                        _entityMap.Add("Latitude", _entitymap.Attributes.Contains("lorleza_latitude") ? (string)_entitymap.Attributes["lorleza_latitude"] : "");
                        _entityMap.Add("Longitude", _entitymap.Attributes.Contains("lorleza_longitude") ? (string)_entitymap.Attributes["lorleza_longitude"] : "");
                        _entityMap.Add("TerritoryId", _entitymap.Attributes.Contains("lorleza_territory") ? (string)_entitymap.Attributes["lorleza_territory"] : "");
                        _entityMap.Add("MultipleTerritoryId", _entitymap.Attributes.Contains("lorleza_multipleterritory") ? (string)_entitymap.Attributes["lorleza_multipleterritory"] : "");
                        _entityMap.Add("Fetchxml", _entitymap.Attributes.Contains("lorleza_query") ? (string)_entitymap.Attributes["lorleza_query"] : "");
                        // EntityMapId keeps the raw attribute object, the record's Guid, and is
                        // not cast to string like the other entries.
                        _entityMap.Add("EntityMapId", _entitymap.Attributes.Contains("lorleza_entitymapid") ? _entitymap.Attributes["lorleza_entitymapid"] : "");
                        _entityMap.Add("OverrideTerritory", _entitymap.Attributes.Contains("lorleza_overrideterritory") ? (string)_entitymap.Attributes["lorleza_overrideterritory"] : "");

                    }

                }

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return _entityMap;
        }


        /// <summary>
        /// Retrieves all the system and user views
        /// </summary>
        /// <param name="entityName"></param>
        public List<ViewsInfo> RetrieveViews(string entityName)
        {
            List<ViewsInfo> lstViewInfo = new List<ViewsInfo>();
            string methodName = "RetrieveViews: ";

            try
            {
                // System views are added before user views, and both helpers append to the same
                // list in turn. An exception in either one is rewrapped with this method's prefix.
                RetrieveSystemViews(entityName, ref lstViewInfo);//Retrieves all the system views
                RetrieveUserViews(entityName, ref lstViewInfo);//Retrieves all the user views
            }
            catch (Exception ex)
            {
                throw new Exception(methodName + " " + ex.Message);
            }

            return lstViewInfo;
        }

        /// <summary>
        /// Retrieves system views
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="lstViewInfo"></param>
        private void RetrieveSystemViews(string entityName, ref List<ViewsInfo> lstViewInfo)
        {
            ConditionExpression condition = null;
            ConditionExpression condition2 = null;
            FilterExpression filter = null;
            QueryExpression queryExpression = null;
            EntityCollection records = null;
            ViewsInfo viewsInfo = null;
            string methodName = "RetrieveSystemViews: ";

            try
            {
                // Matches saved queries by returnedtypecode against the lowercased logical name.
                // The second condition keeps only querytype 0 views.
                condition = new ConditionExpression();
                condition.AttributeName = "returnedtypecode";
                condition.Operator = ConditionOperator.Equal;
                condition.Values.Add(entityName.ToLowerInvariant());

                condition2 = new ConditionExpression();
                condition2.AttributeName = "querytype";
                condition2.Operator = ConditionOperator.Equal;
                condition2.Values.Add(0);

                filter = new FilterExpression();
                filter.FilterOperator = LogicalOperator.And;
                filter.Conditions.Add(condition);
                filter.Conditions.Add(condition2);

                queryExpression = new QueryExpression
                {
                    EntityName = "savedquery",
                    ColumnSet = new ColumnSet { AllColumns = true },
                    Criteria = filter
                };

                records = _service.RetrieveMultiple(queryExpression);

                foreach (Entity view in records.Entities)
                {
                    // Views without fetchxml, or with empty fetchxml, are skipped because they
                    // could not be used as a record query.
                    if (view.Attributes.Contains("fetchxml") && (string)view.Attributes["fetchxml"] != "" && (string)view.Attributes["fetchxml"] != null)
                    {
                        viewsInfo = new ViewsInfo();

                        viewsInfo.Id = view.Id;
                        viewsInfo.Name = view.Attributes.Contains("name") ? (string)view.Attributes["name"] : "";
                        viewsInfo.FetchXML = view.Attributes.Contains("fetchxml") ? (string)view.Attributes["fetchxml"] : "";

                        lstViewInfo.Add(viewsInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(methodName + " " + ex.Message);
            }
        }

        /// <summary>
        /// Retrieves all the user views
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="lstViewInfo"></param>
        private void RetrieveUserViews(string entityName, ref List<ViewsInfo> lstViewInfo)
        {
            ConditionExpression condition = null;
            FilterExpression filter = null;
            QueryExpression queryExpression = null;
            ViewsInfo viewsInfo = null;
            string methodName = "RetrieveUserViews: ";

            try
            {
                // User views are matched by entity only, with no querytype filter and no fetchxml
                // check. An entry here can therefore carry an empty FetchXML.
                condition = new ConditionExpression();
                condition.AttributeName = "returnedtypecode";
                condition.Operator = ConditionOperator.Equal;
                condition.Values.Add(entityName.ToLowerInvariant());

                filter = new FilterExpression();
                filter.FilterOperator = LogicalOperator.And;
                filter.Conditions.Add(condition);

                queryExpression = new QueryExpression
                {
                    EntityName = "userquery",
                    ColumnSet = new ColumnSet { AllColumns = true },
                    Criteria = filter
                };

                EntityCollection records = _service.RetrieveMultiple(queryExpression);
                foreach (Entity view in records.Entities)
                {
                    viewsInfo = new ViewsInfo();

                    viewsInfo.Id = view.Id;
                    viewsInfo.Name = view.Attributes.Contains("name") ? (string)view.Attributes["name"] : "";
                    viewsInfo.FetchXML = view.Attributes.Contains("fetchxml") ? (string)view.Attributes["fetchxml"] : "";

                    lstViewInfo.Add(viewsInfo);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(methodName + " " + ex.Message);
            }
        }
        #endregion   Public RetrieveEntityMap Method for CRMHandler

        #region   Retrieve Records Methods for CRMHandler
        /// <summary>
        /// Retrieves Bing maps key
        /// </summary>
        /// <returns>Bing maps key</returns>
        public string RetrieveBingMapKey()
        {
            FetchExpression fetchExpression = null;
            Entity _entityReturn = null;
            EntityCollection _entityCollection = null;
            string bingKey = string.Empty;
            string methodName = "RetrieveBingMapKey: ";

            try
            {
                // Reads map configuration records whose product name equals the literal in the
                // condition. Only the first record in product-name order is used.
                string fetchExpConfig = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                <entity name='lorleza_mapconfigurationdetails'>
                <attribute name='lorleza_mapconfigurationdetailsid' />
                <attribute name='lorleza_productname' />
                <attribute name='lorleza_mapcredentials' />
                <order attribute='lorleza_productname' descending='false' />
                <filter type='and'>
                <condition attribute='lorleza_productname' operator='eq' value='Drasavan' />
                </filter>
                </entity>
                </fetch>";

                fetchExpression = new FetchExpression(fetchExpConfig);
                _entityCollection = _service.RetrieveMultiple(fetchExpression);

                // Three outcomes: no matching record gives an empty string, a record without the
                // credentials attribute gives null, and otherwise the stored credential text is
                // returned.
                if (_entityCollection.Entities.Count > 0)
                {
                    _entityReturn = _entityCollection.Entities[0];

                    bingKey = _entityReturn.Attributes.Contains("lorleza_mapcredentials") ? (string)_entityReturn.Attributes["lorleza_mapcredentials"] : null;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(methodName + " " + ex.Message);
            }
            return bingKey;
        }

        /// <summary>
        /// Retrieves the entity records
        /// </summary>
        /// <param name="entityMap">Entity map attributes retrieved from entity map</param>
        /// <param name="fetchXml">FetchXML is the default fetchxml used for batch geocoding</param>
        /// <param name="viewId">System view id from which the entity name is retrieved</param>
        /// <param name="viewName">System view name from which the entity name is retrieved</param>
        /// <param name="_dtRowRef">Rows already retrieved; records present here are skipped</param>
        /// <param name="displayName">Display name of the entity</param>
        public System.Data.DataTable RetrieveRecords(Dictionary<string, object> entityMap, string fetchXml, string viewId, string viewName, DataTable _dtRowRef, string displayName)
        {
            EntityCollection _records = null;
            int iPage = 1;
            string sCookie = null;
            string address = string.Empty;
            System.Data.DataTable table = null;
            string methodName = "RetrieveRecords: ";

            try
            {
                // The table starts with the fixed column set from CreateDatatable, and the
                // row-building code below writes to those column names.
                table = CreateDatatable();

                // Loops page by page until MoreRecords is false. Each pass rebuilds fetchXml with
                // the current page number and cookie, starting at page 1 with no cookie.
                while (true)
                {
                    // fetchXml is overwritten with the stamped text. XmlAttributeCollection.Append
                    // replaces an attribute of the same name, so on later pages the page and
                    // paging-cookie values are updated rather than duplicated.
                    fetchXml = CreateXml(fetchXml, sCookie, iPage);
                    FetchExpression fetchQuery = new FetchExpression(fetchXml);

                    _records = _service.RetrieveMultiple(fetchQuery);
                    // Each raw page is also added to the shared _entityRecords collection before
                    // any filtering, so records skipped below still end up there.
                    _entityRecords.Entities.AddRange(_records.Entities);

                    if (_records.Entities.Count > 0)
                    {
                        foreach (var entity in _records.Entities)
                        {
                              // Records whose Guid already appears in _dtRowRef are left out. That
                              // table must have a string "Guid" column, and it is scanned in full
                              // once for every incoming record.
                              var GUIDVal = _dtRowRef.AsEnumerable().Where(id => id.Field<string>("Guid") == (entity.Id).ToString()).Select(id => id.Field<string>("Guid")).FirstOrDefault();
                              if (GUIDVal==null)
                            {
                                DataRow newRow = table.NewRow();

                                newRow["Name"] = GetAttributeValue(entity, entityMap["Name"].ToString());

                                // The three address lines are joined with single spaces whether or
                                // not they are empty. For example, "1 Main St", "" and "" gives "1
                                // Main St" followed by two trailing spaces.
                                address = GetAttributeValue(entity, entityMap["Address1_line1"].ToString());
                                address = address + " " + GetAttributeValue(entity, entityMap["Address1_line2"].ToString());
                                address = address + " " + GetAttributeValue(entity, entityMap["Address1_line3"].ToString());

                                newRow["Address"] = address;
                                newRow["City"] = GetAttributeValue(entity, entityMap["City"].ToString());
                                newRow["State"] = GetAttributeValue(entity, entityMap["State"].ToString());
                                newRow["County"] = GetAttributeValue(entity, entityMap["County"].ToString());
                                newRow["Country"] = GetAttributeValue(entity, entityMap["Country"].ToString());
                                newRow["PostalCode"] = GetAttributeValue(entity, entityMap["Postalcode"].ToString());
                                // Coordinates are parsed with the current culture and rounded to
                                // four decimals, so 47.640568 is stored as 47.6406. When the
                                // mapped attribute is absent from the record, 0.0 is stored
                                // instead.
                                newRow["Latitude"] = entity.Attributes.Contains(entityMap["Latitude"].ToString()) ? Math.Round(Convert.ToDouble(GetAttributeValue(entity, entityMap["Latitude"].ToString())), 4) : 0.0;
                                newRow["Longitude"] = entity.Attributes.Contains(entityMap["Longitude"].ToString()) ? Math.Round(Convert.ToDouble(GetAttributeValue(entity, entityMap["Longitude"].ToString())), 4) : 0.0;
                                // The record's Id goes into the Guid column, which is how the
                                // _dtRowRef check above recognises rows on later calls.
                                newRow["Guid"] = entity.Id;

                                if (entityMap["EntityName"] != null && entityMap["EntityName"] != "")
                                {
                                    newRow["EntityName"] = entityMap["EntityName"];
                                }
                                // An empty or null view id is stored as "" and an empty view name
                                // as "All Records". These rules are shared with the placeholder
                                // row below.
                                if (viewId != null && viewId != "")
                                {
                                    newRow["ViewId"] = viewId;
                                }
                                else
                                {
                                    newRow["ViewId"] = "";
                                }
                                if (viewName != null && viewName != "")
                                {
                                    newRow["ViewName"] = viewName;
                                }
                                else
                                {
                                    newRow["ViewName"] = "All Records";
                                }
                                if (displayName != null && displayName != "")
                                {
                                    newRow["DisplayName"] = displayName;
                                }

                                table.Rows.Add(newRow);
                            }                         

                        }
                    }
                    else
                    {
                        // A page with no records still adds one row, holding only entity, view and
                        // display values with blank data columns. The caller therefore sees the
                        // view even when it returns nothing.
                        DataRow newRow = table.NewRow();

                        if (entityMap["EntityName"] != null && entityMap["EntityName"] != "")
                        {
                            newRow["EntityName"] = entityMap["EntityName"];
                        }
                        if (viewId != null && viewId != "")
                        {
                            newRow["ViewId"] = viewId;
                        }
                        else
                        {
                            newRow["ViewId"] = "";
                        }
                        if (viewName != null && viewName != "")
                        {
                            newRow["ViewName"] = viewName;
                        }
                        else
                        {
                            newRow["ViewName"] = "All Records";
                        }
                        if (displayName != null && displayName != "")
                        {
                            newRow["DisplayName"] = displayName;
                        }

                        table.Rows.Add(newRow);

                    }


                    // The server's paging cookie is passed to the next request together with the
                    // next page number. Without it, later pages would have to be rebuilt from
                    // scratch on the server.
                    if (_records.MoreRecords)
                    {
                        ++iPage;
                        sCookie = _records.PagingCookie;
                    }
                    else
                        break;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(methodName + " " + ex.Message);
            }
            return table;
        }

        /// <summary>
        /// Gets Attribute value of the entity
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="attributeName"></param>
        private string GetAttributeValue(Entity entity, string attributeName)
        {
            string methodName = "GetAttributeValue: ";
            string value = string.Empty;

            try
            {
                if (entity.Attributes.ContainsKey(attributeName))
                {
                    // The value is chosen by the lowercased CLR type name of the attribute. A type
                    // name that matches no case below leaves the empty string, as does an
                    // attribute missing from the record.
                    string type = (entity.Attributes[attributeName]).GetType().Name;
                    switch (type.ToLower())
                    {
                        case "integer":
                            value = ((long)entity.Attributes[attributeName]).ToString();
                            break;

                        case "optionsetvalue":
                            // Option sets return their display label from FormattedValues rather
                            // than the numeric value, so the retrieve must have included formatted
                            // values for this key.
                            value = entity.FormattedValues[attributeName];
                            break;

                        case "decimal":
                            value = ((decimal)entity.Attributes[attributeName]).ToString();
                            break;

                        case "entityreference":
                            // A lookup yields the referenced record's Name, not its Id.
                            value = ((EntityReference)entity.Attributes[attributeName]).Name.ToString();
                            break;

                        case "string":
                            value = ((string)entity.Attributes[attributeName]).ToString();
                            break;

                        case "double":
                            value = ((double)entity.Attributes[attributeName]).ToString();
                            break;

                        case "money":
                            value = ((Money)entity.Attributes[attributeName]).Value.ToString();
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(methodName + ex.Message);
            }
            return value;
        }

        /// <summary>
        /// Creates the datatable with all the required columns
        /// </summary>
        /// <returns>Datatable</returns>
        public System.Data.DataTable CreateDatatable()
        {
            System.Data.DataTable table = new System.Data.DataTable();

            try
            {
                // Columns are added with no DataType given, so each holds strings. RetrieveRecords
                // and its callers rely on these exact names.
                table.Columns.Add("Name");
                table.Columns.Add("Address");
                table.Columns.Add("City");
                table.Columns.Add("State");
                table.Columns.Add("County");
                table.Columns.Add("PostalCode");
                table.Columns.Add("Country");
                table.Columns.Add("Latitude");
                table.Columns.Add("Longitude");
                table.Columns.Add("Guid");
                table.Columns.Add("EntityName");
                table.Columns.Add("ViewId");
                table.Columns.Add("ViewName");
                table.Columns.Add("DisplayName");
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return table;
        }

        /// <summary>
        /// Creates Xml
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="cookie"></param>
        /// <param name="page"></param>
        public string CreateXml(string xml, string cookie, int page)
        {
            string xmlReturn = string.Empty;
            XmlDocument doc = null;
            StringReader stringReader = null;
            XmlTextReader reader = null;
            string methodName = "CreateXml ";

            try
            {
                // Parses the FetchXML text into an XmlDocument and hands it to the document
                // overload, which adds the paging attributes and serializes the result.
                stringReader = new StringReader(xml);
                reader = new XmlTextReader(stringReader);

                doc = new XmlDocument();
                doc.Load(reader);

                xmlReturn = CreateXml(doc, cookie, page);
            }
            catch (Exception ex)
            {
                throw new Exception(methodName + " " + ex.Message);
            }
            return xmlReturn;
        }

        /// <summary>
        /// Creates Xml
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="cookie"></param>
        /// <param name="page"></param>
        public string CreateXml(XmlDocument doc, string cookie, int page)
        {
            XmlAttribute cookieAttr = null;
            XmlAttribute pageAttr = null;
            StringBuilder stringBuilder = null;
            StringWriter stringWriter = null;
            XmlTextWriter writer = null;
            string methodName = "CreateXml ";

            try
            {
                // The attributes go on the root fetch element, because FetchXML reads page and
                // paging-cookie from there.
                XmlAttributeCollection attrs = doc.DocumentElement.Attributes;

                // The first request passes a null cookie, so no paging-cookie attribute is
                // written. The cookie is itself XML, and the writer escapes it as an attribute
                // value.
                if (cookie != null)
                {
                    cookieAttr = doc.CreateAttribute("paging-cookie");
                    cookieAttr.Value = cookie;
                    attrs.Append(cookieAttr);
                }

                // The page number is always written, so page 1 is sent explicitly on the first
                // request.
                pageAttr = doc.CreateAttribute("page");
                pageAttr.Value = Convert.ToString(page);
                attrs.Append(pageAttr);

                stringBuilder = new StringBuilder(1024);
                stringWriter = new StringWriter(stringBuilder);

                // The whole document is serialized back to text through a StringBuilder with a
                // starting capacity of 1024 characters, which grows as needed.
                writer = new XmlTextWriter(stringWriter);
                doc.WriteTo(writer);
                writer.Close();
            }
            catch (Exception ex)
            {
                throw new Exception(methodName + " " + ex.Message);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Updates bulk records
        /// </summary>
        public SaveChangesResultCollection UpdateRecords(ConfigurationDetails config)
        {
            string methodName = "UpdateRecords  ";
            SaveChangesResultCollection Result = null;
            try
            {
                // ContinueOnError makes SaveChanges keep going after a failed record and report
                // each failure in the returned collection, so one bad update does not stop the
                // batch.
                Result = _context.SaveChanges(SaveChangesOptions.ContinueOnError);
            }
            catch (Exception ex)
            {
                // Only these lowercased message fragments count as session or connection failures.
                // Any other error is rethrown with the method prefix and no retry.
                if (ex.Message.ToLowerInvariant().Contains("the security token could not be authenticated or authorized")
                    || ex.Message.ToLowerInvariant().Contains("this could also be due to an http request context being aborted by the server")
                    || ex.Message.ToLowerInvariant().Contains("an unsecured or incorrectly secured fault was received from the other party")
                    || ex.Message.ToLowerInvariant().Contains("the request channel timed out while waiting for a reply")
                    || ex.Message.ToLowerInvariant().Contains("the http request is unauthorized with client authentication scheme 'anonymous'.")
                    || ex.Message.ToLowerInvariant().Contains("a connection that was expected to be kept alive was closed by the server"))
                {
                    // Logs in again with the same configuration and retries SaveChanges exactly
                    // once. An exception from the retry propagates without the method prefix.
                    this.Login(config);
                    Result = _context.SaveChanges(SaveChangesOptions.ContinueOnError);
                }
                else
                    throw new Exception(methodName + " " + ex.Message);
            }

            return Result;
        }

        /// <summary>
        /// Retrieves the entity records in batch to have the geography records created at last
        /// </summary>
        /// <param name="entityInfo"></param>
        /// <param name="entityMap"></param>
        public void AddEntityInContext(EntityInfo entityInfo, Dictionary<string, object> entityMap)
        {
            Entity entity = null;
            double latitude = 0;
            double longitude = 0;
            Guid geoId = Guid.Empty;
            string methodName = "AddEntityInContext  ";

            try
            {
                // The entity carries only the mapped latitude and longitude fields plus its Id, so
                // the update writes just those fields. A null EntityName leaves entity null, and
                // the first indexer call then throws.
                if (entityInfo.EntityName != null)
                {
                    entity = new Entity(entityInfo.EntityName.ToLowerInvariant());
                }
                // The text coordinates are converted with the current culture, and the field names
                // come from the map's Latitude and Longitude entries.
                if (entityInfo.Latitude != null && entityMap.ContainsKey("Latitude"))
                {
                    latitude = Convert.ToDouble(entityInfo.Latitude);
                    entity[entityMap["Latitude"].ToString()] = latitude;
                }
                if (entityInfo.Longitude != null && entityMap.ContainsKey("Longitude"))
                {
                    longitude = Convert.ToDouble(entityInfo.Longitude);
                    entity[entityMap["Longitude"].ToString()] = longitude;
                }
                // The Id must parse as a Guid, or the constructor throws and the catch rewraps it
                // with this method's prefix.
                if (entityInfo.Id != null)
                {
                    geoId = new Guid(entityInfo.Id);
                    entity.Id = geoId;
                }

                // The entity is attached to the context if it is not already tracked, then marked
                // as modified so that the next UpdateRecords call sends it as an update.
                if (_context.IsAttached(entity))
                {
                    _context.UpdateObject(entity);
                }
                else
                {
                    _context.Attach(entity);
                    _context.UpdateObject(entity);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(methodName + " " + ex.Message);
            }
        }
        #endregion   Retrieve Records Methods for CRMHandler

        #region   Public Workflow Triggering Methods
        /// <summary>
        /// Read Workflow List
        /// </summary>
        /// <param name="entity">logical name of entity to which workflows belongs</param>
        /// <returns>data table containing the workflows in list bound to the logical name of the entity</returns>
        public System.Data.DataTable ReadWorkflowsList(string entity)
        {
            string fetchExpression = "";
            FetchExpression dataSource = null;
            EntityCollection entitySource = null;
            Nullable<Int32> entityTypeCode = -1;
            System.Data.DataTable workflowTable = null;
            try
            {
                //Retrieve Entity Metadata for getting the entity type code value, so that appropriate worsflows could be read from workflow entity
                EntityMetadata entityMetadata = ReterieveEntityMetadata(entity);
                // The workflow filter needs the numeric object type code, not the logical name, so
                // the entity's metadata is read first.
                entityTypeCode = entityMetadata.ObjectTypeCode;

                //fetch expression for fetching the workflow details from workflow entity
                fetchExpression = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                    <entity name='workflow'>
                                    <attribute name='workflowid' />
                                    <attribute name='name' />               
                                    <attribute name='primaryentity' />
                                    <attribute name='statecode' />  
                                    <attribute name='ownerid' />                     
                                    <filter type='and'>
                                    <condition attribute='type' operator='eq' value='1' />                    
                                    <filter type='or'>
                                    <condition attribute='category' operator='eq' value='0' />
                                    <condition attribute='languagecode' operator='eq-userlanguage' />                    
                                    </filter>
                                    <condition attribute='primaryentity' operator='eq' value='"+ entityTypeCode + @"' />
                                    </filter>
                                    </entity>
                                    </fetch>";

                // The fetch keeps workflows of type 1 for this entity's type code that are either
                // category 0 or in the user's language. Their names and ids fill the table.
                dataSource = new FetchExpression(fetchExpression);
                entitySource = _service.RetrieveMultiple(dataSource);

                workflowTable = CreateWFListDatatable();//creates the Datatable for storing the workflow list

                // Each workflow becomes one row, with a missing name stored as "".
                foreach (var entityRec in entitySource.Entities)
                {
                    DataRow newRow = workflowTable.NewRow();

                    newRow["Name"] = entityRec.Attributes.Contains("name") ? entityRec.Attributes["name"] : "";
                    newRow["Guid"] = entityRec.Id;

                    workflowTable.Rows.Add(newRow);
                }

            }
            catch (Exception Exp)
            {
                throw new Exception(Exp.Message);
            }
            return workflowTable;
        }

        /// <summary>
        /// Creates Datatable for storing the workflow list
        /// </summary>
        public System.Data.DataTable CreateWFListDatatable()
        {
            System.Data.DataTable table = new System.Data.DataTable();
            try
            {
                // Two string columns, read back by name by the code that lists workflows.
                table.Columns.Add("Name");
                table.Columns.Add("Guid");
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return table;

        }
        #endregion   Public Workflow Triggering Methods

        #region   Public Reterieve EntityMetaData Methods

        public EntityMetadata ReterieveEntityMetadata(string entitylogicalname)
        {
            EntityMetadata entityMetadata = null;
            try
            {
                // The Entity object is only used to carry the logical name into the request.
                Entity entity = new Entity(entitylogicalname);
                var request = new RetrieveEntityRequest();
                request.LogicalName = entity.LogicalName;
                // All four metadata filters are requested, so the response includes attributes,
                // privileges and relationships. That is a large payload compared with what
                // RetrieveEntityName and ReadWorkflowsList read from it.
                request.EntityFilters = EntityFilters.Attributes | EntityFilters.Privileges | EntityFilters.Relationships | EntityFilters.Entity;

                RetrieveEntityResponse response = (RetrieveEntityResponse)_service.Execute(request);
                entityMetadata = response.EntityMetadata;
            }
            catch (Exception Exp)
            {
                throw new Exception(Exp.Message);
            }
            return entityMetadata;
        }

        #endregion   Public Reterieve EntityMetaData Methods

        #region Reterieve WorkFlow Methods

        internal void ExecuteWF(Guid entityId, Guid workflowId)
        {
            try
            {
                // Starts the given workflow on one record. The response is not used, so the call
                // only reports failure by throwing.
                ExecuteWorkflowRequest request = new ExecuteWorkflowRequest
                {
                    WorkflowId = workflowId,
                    EntityId = entityId
                };

                ExecuteWorkflowResponse response = (ExecuteWorkflowResponse)_service.Execute(request);
            }
            catch (Exception Exp)
            {
                throw new Exception(Exp.Message);
            }
        }
        #endregion Reterieve WorkFlow Methods

        #region  UpdateDrasavanUsageAndDrasavanAudit Method  and  Supporting Methods
        /// <summary>
        /// Checks whether the selected records can be geocoded within the allowed limit
        /// </summary>
        /// <param name="selectedRecCount"></param>
        /// <param name="currentCount"></param>
        /// <param name="allowedLimit"></param>
        public bool IsAllowGeocode(int selectedRecCount, ref int currentCount, ref int allowedLimit)
        {
            // Starts out allowed. The limit and count are passed by ref so the caller sees the
            // decrypted values. With no usage record, or after any exception, it stays true and
            // the refs keep the values passed in.
            bool isAllowed = true;
            Entity drasavanUsageRec = null;
            try
            {
                drasavanUsageRec = RetrieveDrasavanUsage();

                // RetrieveDrasavanUsage returns null when the license flags an own map key, so no
                // limit is checked in that case.
                if (drasavanUsageRec != null)
                {
                    if (drasavanUsageRec.Attributes.Contains("lorleza_allowedlimit"))
                    {
                        allowedLimit = Convert.ToInt32(_encryptDecryptHandler.Decrypt(Convert.ToString(drasavanUsageRec["lorleza_allowedlimit"])));
                    }
                    // A stored count of "0" is the plain initial value written by CreateUsageRec
                    // and is never decrypted, so currentCount keeps its incoming value.
                    if (drasavanUsageRec.Attributes.Contains("lorleza_currentcount") && Convert.ToString(drasavanUsageRec["lorleza_currentcount"]) != "0")
                    {
                        currentCount = Convert.ToInt32(_encryptDecryptHandler.Decrypt(Convert.ToString(drasavanUsageRec["lorleza_currentcount"])));
                    }
                    // Allowed while the limit covers the current count plus the new selection. For
                    // example, a limit of 25000 with 24990 used and 20 selected gives 25000 <
                    // 25010, so the request is refused.
                    if (allowedLimit < currentCount + selectedRecCount)
                    {
                        isAllowed = false;
                    }
                }
            }
            catch (Exception)
            {
            }
            return isAllowed;
        }

        /// <summary>
        /// Retrieves the active usage record, creating it when none exists
        /// </summary>
        private Entity RetrieveDrasavanUsage()
        {
            string fetch = string.Empty;
            FetchExpression fetchExpression = null;
            EntityCollection usageCollection = null;
            Entity usageEntity = null;
            // Only the server address is read from app settings, and it is passed to the license
            // check.
            ConfigurationDetails configurationDetails = ReadConfigDetail();
            LicenseValidations licenseValidations = new LicenseValidations();
            Dictionary<string, string> licenseDetails = new Dictionary<string, string>();
            Dictionary<string, string> licenseSettings = new Dictionary<string, string>();
            bool ownBingMapKey = false;
            // The license check runs outside the try, so its failures propagate with no rewrapping
            // here. It fills licenseDetails, which CreateUsageRec reads later.
            licenseValidations.LicenseValidation(_service, configurationDetails.ServerAddress, null, "Drasavan", ref licenseDetails);
            if (licenseDetails.ContainsKey("AddtionalDetails"))
                licenseSettings = licenseValidations.GetDecryptedData(new Decryption().decryptKey(licenseDetails["AddtionalDetails"]), null);
            try
            {
                // The additional details are decrypted into settings. When the own-map-key flag is
                // true, no usage record is read or created and null is returned.
                if (licenseSettings.ContainsKey("ownbingmapKeyflag"))
                {
                    ownBingMapKey = Convert.ToBoolean(licenseSettings["ownbingmapKeyflag"].ToString());
                }
                if (!ownBingMapKey)
                {
                    fetch = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                <entity name='lorleza_drasavanusage'>
                <attribute name='lorleza_drasavanusageid' />
                <attribute name='lorleza_name' />
                <attribute name='lorleza_startdate' />
                <attribute name='lorleza_enddate' />
                <attribute name='lorleza_currentcount_plain' />
                <attribute name='lorleza_currentcount' />
                <attribute name='lorleza_allowedlimit' /> 
                <filter type='and'>
                <condition attribute='statecode' operator='eq' value='0' />
                </filter>
                </entity>
                </fetch>";

                    fetchExpression = new FetchExpression(fetch);
                    usageCollection = _service.RetrieveMultiple(fetchExpression);

                    // The first active usage record is reused. When none exists, one is created
                    // from the license period, so a second call finds it.
                    if (usageCollection.Entities.Count > 0)
                    {
                        usageEntity = usageCollection.Entities[0];
                    }
                    else
                    {
                        usageEntity = CreateUsageRec(_service, licenseDetails);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return usageEntity;
        }

        /// <summary>
        /// Creates the usage record for the license period
        /// </summary>
        /// <param name="service"></param>
        /// <param name="licenseDetails"></param>
        private Entity CreateUsageRec(IOrganizationService service, Dictionary<string, string> licenseDetails)
        {
            Entity usageEntity = null;
            int licenseDays = 0;
            try
            {
                // Builds a record from the license start and end dates, which must both be present
                // in licenseDetails and convertible to DateTime.
                usageEntity = new Entity("lorleza_drasavanusage");
                usageEntity["lorleza_name"] = "Geocoding usage from " + licenseDetails["LicenseStartDate"] + " to " + licenseDetails["LicenseEndDate"];
                // The license length in whole days picks the limit. For example, 200 days gets the
                // production limit and 30 days the trial limit, and the cutoff is 180.
                licenseDays = (Convert.ToDateTime(licenseDetails["LicenseEndDate"]).Date - Convert.ToDateTime(licenseDetails["LicenseStartDate"]).Date).Days;
                if (licenseDays >= 180 || licenseDays >= 365)
                {
                    usageEntity["lorleza_allowedlimit"] = _encryptDecryptHandler.Encrypt(_allowedLimitProd.ToString());
                    usageEntity["lorleza_allowedlimitplaintext"] = Convert.ToInt32(_allowedLimitProd);
                }
                else
                {
                    usageEntity["lorleza_allowedlimit"] = _encryptDecryptHandler.Encrypt(_allowedLimitTrial.ToString());
                    usageEntity["lorleza_allowedlimitplaintext"] = Convert.ToInt32(_allowedLimitTrial);
                }
                // The count starts as the plain string "0", which the other methods recognise and
                // skip instead of decrypting.
                usageEntity["lorleza_currentcount"] = "0";
                usageEntity["lorleza_startdate"] = Convert.ToDateTime(licenseDetails["LicenseStartDate"]);
                usageEntity["lorleza_enddate"] = Convert.ToDateTime(licenseDetails["LicenseEndDate"]);
                // The Id returned by Create is set on the in-memory entity so later updates target
                // the new record.
                Guid usageId = service.Create(usageEntity);
                usageEntity.Id = usageId;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return usageEntity;
        }

        /// <summary>
        /// UpdateDrasavanUsageAndDrasavanAudit Method
        /// </summary>
        /// <param name="batchGeocodeCount"></param>
        public void UpdateDrasavanUsageAndDrasavanAudit(int batchGeocodeCount)
        {

            int currentCount = 0;
            Entity drasavanUsagaRec = null;
            Entity drasavanAudit = null;
            // Audit entries are typed 2 and named "Batch". RetrieveDrasavanAudit filters on this
            // same type value.
            int type = 2;
            string typeForAudit = "Batch";
            try
            {
                drasavanUsagaRec = RetrieveDrasavanUsage();

                if (drasavanUsagaRec != null)
                {
                    // A count of "0" is treated as zero without decryption. Otherwise the stored
                    // value is decrypted, the batch count is added, and both encrypted and plain
                    // copies are written, so 100 plus a batch of 25 stores 125.
                    if (drasavanUsagaRec.Attributes.Contains("lorleza_currentcount") && Convert.ToString(drasavanUsagaRec["lorleza_currentcount"]) != "0")
                    {
                        currentCount = Convert.ToInt32(_encryptDecryptHandler.Decrypt(Convert.ToString(drasavanUsagaRec["lorleza_currentcount"])));
                    }
                    currentCount += batchGeocodeCount;
                    drasavanUsagaRec["lorleza_currentcount"] = _encryptDecryptHandler.Encrypt(currentCount.ToString());
                    drasavanUsagaRec["lorleza_currentcount_plain"] = Convert.ToInt32(currentCount);
                    _service.Update(drasavanUsagaRec);

                    // Today's audit entry for this usage record is updated, or created when none
                    // exists. Every exception in this method is swallowed, so callers get no
                    // signal when counting fails.
                    drasavanAudit = RetrieveDrasavanAudit(_service, type, drasavanUsagaRec.Id);

                    CreateUpdateDrasavanAudit(drasavanAudit, drasavanUsagaRec.Id, _service, typeForAudit, type, batchGeocodeCount);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// RetrieveDrasavanAudit
        /// </summary>
        /// <param name="service"></param>
        /// <param name="type"></param>
        /// <param name="drasavanusageId"></param>
        private Entity RetrieveDrasavanAudit(IOrganizationService service, int type, Guid drasavanusageId)
        {
            String fetch = string.Empty;
            FetchExpression fetchEmail = null;
            EntityCollection auditCollection = null;
            Entity auditEntity = null;
            try
            {
                // Matches an audit entry dated today with the given type and usage record, so each
                // usage record has at most one running entry per day and type.
                fetch = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                <entity name='lorleza_drasavanaudit'>
                <attribute name='lorleza_drasavanauditid' />
                <attribute name='lorleza_name' />
                <attribute name='lorleza_type' />
                <attribute name='lorleza_date' />
                <attribute name='lorleza_count' />    
                <attribute name='lorleza_drasavanusage' />                           
                <filter type='and'>
                <condition attribute='lorleza_date' operator='today' />
                <condition attribute='lorleza_type' operator='eq' value='"+type+ @"' />
                 <condition attribute='lorleza_drasavanusage' operator='eq' value='" + drasavanusageId + @"' />
                </filter>
                </entity>
                </fetch>";

                fetchEmail = new FetchExpression(fetch);
                auditCollection = service.RetrieveMultiple(fetchEmail);

                // Only the first match is used. A null result, including after a swallowed
                // failure, makes CreateUpdateDrasavanAudit create a new entry.
                if (auditCollection.Entities.Count > 0)
                {
                    auditEntity = auditCollection.Entities[0];
                }
            }
            catch (Exception)
            {

            }
            return auditEntity;
        }

        /// <summary>
        /// CreateUpdateDrasavanAudit
        /// </summary>
        /// <param name="maplyticaudit"></param>
        /// <param name="drasavanusageId"></param>
        /// <param name="service"></param>
        /// <param name="type"></param>
        /// <param name="typeValue"></param>
        /// <param name="batchGeocodeCount"></param>

        private void CreateUpdateDrasavanAudit(Entity maplyticaudit, Guid drasavanusageId, IOrganizationService service, string type, int typeValue, int batchGeocodeCount)
        {
            DateTime currentdatetime = DateTime.Now;
            try
            {
                // When no entry exists, one is created holding this batch's count. When one
                // exists, the batch is added to it, so 40 earlier plus a batch of 10 becomes 50.
                if (maplyticaudit == null)
                {
                    maplyticaudit = new Entity("lorleza_drasavanaudit");
                    maplyticaudit["lorleza_name"] = "Drasavan Audit for " + type + " on " + currentdatetime;
                    maplyticaudit["lorleza_type"] = new OptionSetValue(typeValue);
                    maplyticaudit["lorleza_date"] = currentdatetime;
                    maplyticaudit["lorleza_count"] = batchGeocodeCount;
                    maplyticaudit["lorleza_drasavanusage"] = new EntityReference("lorleza_drasavanusage", drasavanusageId);
                    service.Create(maplyticaudit);
                }
                else
                {
                    // An existing entry without a count attribute is updated with no change to its
                    // count.
                    if (maplyticaudit.Attributes.Contains("lorleza_count"))
                    {
                        int count = (int)maplyticaudit["lorleza_count"];
                        count = count + batchGeocodeCount;//Adding up new geocoding count to the previous day so that for the day all geocoding could be added up to the audit entity
                        maplyticaudit["lorleza_count"] = count;
                    }
                    service.Update(maplyticaudit);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// To read entered configuration parameters.
        /// </summary>
        /// <returns>Entity</returns>
        private ConfigurationDetails ReadConfigDetail()
        {
            ConfigurationDetails configurationDetails = new ConfigurationDetails();
            try
            {
                // Only ServerAddress is filled, from SERVERURL. Every other field keeps its
                // default, and a missing setting leaves the address null.
                if (ConfigurationManager.AppSettings["SERVERURL"] != null)
                {
                    configurationDetails.ServerAddress = ConfigurationManager.AppSettings["SERVERURL"];
                }
            }
            catch
            {
            }

            return configurationDetails;
        }
        #endregion  UpdateDrasavanUsageAndDrasavanAudit Method  and  Supporting Methods


       
        #region OAUTH Supporting Methods

        public AuthenticationContext GetAuthenticationContext(ClientCredential clientcred, string resourceURL)
        {

            string authority = string.Empty;
            AuthenticationParameters authParam = null;
            string authorizationUri = string.Empty;
            AuthenticationContext authContext = null;

            try
            {
                // The authority is discovered from the resource URL's authentication challenge.
                // .Result blocks until that request completes.
                authParam = AuthenticationParameters.CreateFromResourceUrlAsync(new Uri(resourceURL)).Result;

                authorizationUri = authParam.Authority;
                authContext = new AuthenticationContext(authorizationUri);
                // Clearing the token cache makes the next acquisition go to the authority instead
                // of reusing a cached token.
                authContext.TokenCache.Clear();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return authContext;

        }

        private bool CrmServiceClient(string token, string organizationUrl)
        {
            bool IsReady = false;
            OrganizationWebProxyClient _serviceProxy = null;
            try
            {               

                // The access token is set as the header token on a web proxy client, and that
                // client is wrapped in a CrmServiceClient. IsReady then says whether the
                // connection can be used.
                _serviceProxy = new OrganizationWebProxyClient(GetServiceUrl(organizationUrl), false);
                {
                    _serviceProxy.HeaderToken = token;

                    _crmServiceClient = new CrmServiceClient(_serviceProxy);

                    IsReady = (_crmServiceClient != null ? _crmServiceClient.IsReady : false);

                }

            }
            catch (Exception ex)
            {
                // The whole exception, stack included, is converted to text inside the new
                // message, unlike the other wrappers in this class, which keep only the message.
                throw new Exception("Solralia.InoLink.CRMLib.CrmServiceClient(String token, string organizationUrl): >> " + ex);

            }
            return IsReady;
        }

        private Uri GetServiceUrl(string organizationUrl)
        {

            // Appends the organization web endpoint path and the SdkClientVersion query to the
            // base URL. A trailing slash on organizationUrl would give a double slash.
            return new Uri(organizationUrl + "/xrmservices/2011/organization.svc/web?SdkClientVersion=8.0");

        }
        #endregion OAUTH Login Methods

        #region Drasavan Geography Methods - Get All Geography And Territory based on Account Location

        /// <summary>
        /// Retrieves Territory
        /// </summary>
        public EntityCollection GetTerritory(IOrganizationService service)
        {
            string fetch = string.Empty;
            string entityName = "";
            // Territory geographies are read 250 per page, and every page is gathered into
            // AllRecords.
            int fetchCount = 250;
            int iPage = 1;
            string cookies = null;
            string methodName = "GetTerritory ";
            EntityCollection result = new EntityCollection();
            EntityCollection AllRecords = new EntityCollection();

            try
            {
                // Keeps geographies that have a territory, joined to territories whose status is
                // not 2 or 3 and whose shapefile flag is 0 or null.
                fetch = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                    <entity name='lorleza_geography'>
                    <attribute name='lorleza_geographyid' />
                    <attribute name='lorleza_coordinates' /> 
                    <attribute name='lorleza_name' />
                    <attribute name='lorleza_territoryid' /> 
                    <order attribute='lorleza_name' descending='false' />
                    <filter type='and'>
                    <condition attribute='lorleza_territoryid' operator='not-null' />                            
                    </filter>     
                    <link-entity name='territory' from='territoryid' to='lorleza_territoryid' alias='ab'>
                    <filter type='and'>                    
                    <condition attribute='lorleza_status' operator='not-in'>
                    <value>2</value>
                    <value>3</value>
                    </condition>
                    <filter type='or'>
                    <condition attribute='lorleza_isshapefileterritory' operator='eq' value='0' />
                    <condition attribute='lorleza_isshapefileterritory' operator='null' />
                    </filter>
                    </filter>
                    </link-entity>          
                    </entity>
                    </fetch>";


                // Pages until MoreRecords is false, passing the paging cookie and page number
                // forward each time, as RetrieveRecords does.
                while (true)
                {
                    fetch = CreateXml(fetch, cookies, iPage, fetchCount);
                    FetchExpression fetchQuery = new FetchExpression(fetch);


                    result = service.RetrieveMultiple(fetchQuery);
                    AllRecords.Entities.AddRange(result.Entities);
                
                    if (result.MoreRecords)
                    {
                       
                        iPage++;
                        cookies = result.PagingCookie;
                    }
                    else
                        break;
                }
            }
            catch (Exception exception)
            {
                // Failures surface as InvalidPluginExecutionException. entityName is always empty
                // here, so the message holds an extra space.
                throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(methodName + " " + entityName + " Error " + exception.Message);
            }
            return AllRecords;
        }

        public string CreateXml(string xml, string cookie, int page, int count)
        {
            string xmlReturn = string.Empty;
            XmlDocument doc = null;
            StringReader stringReader = null;
            XmlTextReader reader = null;
            string methodName = "CreateXml ";

            try
            {
                // Same parsing as the three-argument overload, but the document overload also sets
                // a count attribute that fixes the page size.
                stringReader = new StringReader(xml);
                reader = new XmlTextReader(stringReader);

                doc = new XmlDocument();
                doc.Load(reader);

                xmlReturn = CreateXml(doc, cookie, page, count);
            }
            catch (Exception ex)
            {
                throw new Exception(methodName + " " + ex.Message);
            }
            return xmlReturn;
        }

        public string CreateXml(XmlDocument doc, string cookie, int page, int count)
        {
            XmlAttribute cookieAttr = null;
            XmlAttribute pageAttr = null;
            XmlAttribute countAttr = null;
            StringBuilder stringBuilder = null;
            StringWriter stringWriter = null;
            XmlTextWriter writer = null;
            string methodName = "CreateXml ";

            try
            {
                XmlAttributeCollection attrs = doc.DocumentElement.Attributes;

                if (cookie != null)
                {
                    cookieAttr = doc.CreateAttribute("paging-cookie");
                    cookieAttr.Value = cookie;
                    attrs.Append(cookieAttr);
                }

                pageAttr = doc.CreateAttribute("page");
                pageAttr.Value = Convert.ToString(page);
                attrs.Append(pageAttr);

                // The count attribute sets how many records each page returns. As with page,
                // Append replaces a count left over from an earlier pass.
                countAttr = doc.CreateAttribute("count");
                countAttr.Value = Convert.ToString(count);
                attrs.Append(countAttr);

                stringBuilder = new StringBuilder(1024);
                stringWriter = new StringWriter(stringBuilder);

                writer = new XmlTextWriter(stringWriter);
                doc.WriteTo(writer);
                writer.Close();
            }
            catch (Exception ex)
            {
                throw new Exception(methodName + " " + ex.Message);
            }
            return stringBuilder.ToString();
        }
        #endregion

        #region Methods to Get Geography Notes and Process Geographies
        /// <summary>
        /// Gets Notes for the Geography
        /// </summary>
        /// <returns>string</returns>
        public string RetrieveGeographyNotes(Guid geographyId, IOrganizationService service)
        {
            string fetch = "";
            FetchExpression fetchQuery = null;
            EntityCollection _entityAnnotations = null;
            string geographyNotes = string.Empty;

            try
            {
                // Finds notes attached to the geography by joining annotation objectid to the
                // geography id.
                fetch = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>";
                fetch += "<entity name='annotation'>";
                fetch += "<attribute name='subject'/>";
                fetch += "<attribute name='annotationid'/>";
                fetch += "<attribute name='documentbody'/>";
                fetch += "<link-entity name='lorleza_geography' from='lorleza_geographyid' to='objectid' alias='ad'>";
                fetch += "<filter type='and'>";
                fetch += "<condition attribute='lorleza_geographyid' operator='eq' value='" + geographyId + "' />";
                fetch += "</filter></link-entity>";
                fetch += "</entity>";
                fetch += "</fetch>";

                fetchQuery = new FetchExpression(fetch);
                _entityAnnotations = service.RetrieveMultiple(fetchQuery);

                if (_entityAnnotations.Entities.Count > 0)
                {
                    // Only the first returned note is used, with no order given. Its documentbody
                    // is decoded from base64 and read as UTF-8. No notes, or any failure, returns
                    // "".
                    var documentBody = Convert.FromBase64String(_entityAnnotations.Entities[0].Attributes["documentbody"].ToString());
                    geographyNotes = System.Text.Encoding.UTF8.GetString(documentBody);
                }
            }
            catch (Exception)
            {
                
            }

            return geographyNotes;

        }

        /// <summary>
        /// To process geographies including multiple geographies
        /// </summary>
        /// <param name="coordinates"></param>
        public List<List<Location>> ProcessGeographies(string coordinates)
        {
            var locationList = new List<Location>();
            var locations = new List<List<Location>>();
            CultureInfo current = null;
            string[] polygons = null;
            try
            {
                // The string is split on "||". If the first piece has no single '|', the whole
                // string is one ring whose points are the pieces. Otherwise each piece is a
                // separate ring whose points are split on '|'.
                polygons = coordinates.Split(new[] { "||" },
                                        StringSplitOptions.None);

                if (polygons.Length > 0)
                {
                    current = Thread.CurrentThread.CurrentCulture;
                    // For example, "1,2||3,4||5,6" gives one ring of three points, while
                    // "1,2|3,4|5,6||7,8|9,10|11,12" gives two rings of three.
                    if (polygons[0].IndexOf('|') == -1)
                    {
                        for (int l = 0; l < polygons.Length; l++)
                        {
                            var latlon = polygons[l].Split(',');
                            if (latlon.Length > 0)
                            {

                                if (latlon[0] != "" && latlon[0] != "undefined" && latlon[1] != "undefined")
                                {
                                    var points = new Location();
                                    latlon[0] = latlon[0].Replace(".", current.NumberFormat.NumberDecimalSeparator);
                                    latlon[1] = latlon[1].Replace(".", current.NumberFormat.NumberDecimalSeparator);

                                    points.Latitude = Convert.ToDouble(latlon[0]);
                                    points.Longitude = Convert.ToDouble(latlon[1]);
                                    // Points whose latitude or longitude is exactly 0 are dropped,
                                    // as are points with an empty or "undefined" part. A token
                                    // without a comma makes latlon[1] throw, and the catch
                                    // rethrows it.
                                    if (points.Latitude != 0 && points.Longitude != 0)
                                    {
                                        locationList.Add(points);
                                    }
                                }
                            }
                        }

                        locations.Add(locationList);
                    }
                    else
                    {
                        // Multi-ring form: each "||" piece starts a new location list, so rings
                        // never share points.
                        for (int i = 0; i < polygons.Length; i++)

                        {
                            locationList = new List<Location>();
                            // Points inside one ring are separated by single pipes, for example
                            // "1,2|3,4|5,6".
                            var newPolygons = polygons[i].Split('|');
                            for (int j = 0; j < newPolygons.Length; j++)
                            {
                                var latlon = newPolygons[j].Split(',');
                                if (latlon.Length > 0)
                                {
                                    if (latlon[0] != "" && latlon[0] != "undefined" && latlon[1] != "undefined")
                                    {
                                        var points = new Location();
                                        latlon[0] = latlon[0].Replace(".", current.NumberFormat.NumberDecimalSeparator);
                                        latlon[1] = latlon[1].Replace(".", current.NumberFormat.NumberDecimalSeparator);

                                        points.Latitude = Convert.ToDouble(latlon[0]);
                                        points.Longitude = Convert.ToDouble(latlon[1]);
                                        if (points.Latitude != 0 && points.Longitude != 0)
                                        {
                                            locationList.Add(points);
                                        }
                                    }
                                }
                            }

                            locations.Add(locationList);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The message is written to the console before the exception is rewrapped, keeping
                // only the message.
                Console.WriteLine("Geocode " + polygons.ToString());
                throw new Exception(e.Message);
            }

            return locations;
        }

        /// <summary>
        /// To check whether the point lies in the polygon
        /// </summary>
        /// <param name="points"></param>
        /// <param name="lat"></param>
        /// <param name="lon"></param>

        public bool polygonSearch(List<Location> points, double lat, double lon)
        {
            try
            {
                // Even-odd rule along the longitude axis. Each edge from point j to point i that
                // straddles lon is tested, and the count toggles when the edge's latitude at lon
                // lies below lat.
                int i = 0;
                int j = points.Count - 1;
                bool oddNodes = false;
                int difference = 0;

                for (i = 0; i < points.Count; i++)
                {
                    // The straddle test puts the edge ends on opposite sides of lon, so the two
                    // longitudes always differ and the division below never divides by zero.
                    if (((points[i].Longitude < lon && points[j].Longitude >= lon) || (points[j].Longitude < lon && points[i].Longitude >= lon)))
                    {
                        // For the square (0,0),(0,10),(10,10),(10,0) and the point (5,5): the edge
                        // (0,0)-(0,10) meets lon 5 at latitude 0, which is below 5, so it toggles.
                        // The edge (10,10)-(10,0) meets it at 10 and does not, so one crossing
                        // means inside.
                        if (points[i].Latitude + (lon - points[i].Longitude) / (points[j].Longitude - points[i].Longitude) * (points[j].Latitude - points[i].Latitude) < lat)
                        {
                            oddNodes = !oddNodes;
                            difference++;
                        }
                    }
                    j = i;
                }

                // An odd number of crossings means inside. An empty list runs no iterations and
                // returns false.
                return oddNodes;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }
        #endregion

        #region Retrieve Default Configuration Record

        /// <summary>
        /// To retrieve Default Configuration Records
        /// </summary>
        /// <returns>Entity</returns>
        public Entity RetrieveDefaultConfigurationRecord()
        {
            FetchExpression fetchExpression = null;
            Entity _entityReturn = null;
            EntityCollection _entityCollection = null;
            string methodName = "RetrieveDefaultConfigurationRecord: ";
            try
            {
                // Reads the configuration records that have no user, meaning the organization-wide
                // defaults, ordered by product name.
                string fetchExpConfig = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                  <entity name='lorleza_mapconfigurationdetails'>
                                    <attribute name='lorleza_productname' />
                                    <attribute name='createdon' />
                                    <attribute name='lorleza_user' />
                                    <attribute name='lorleza_mapconfigurationdetailsid' />
                                    <attribute name='lorleza_allowmultipleterritory' />
                                    /*Jordan_Ass_Rules*/
                                    <attribute name='lorleza_enableterritoryassignmentrule'/>
                                    <order attribute='lorleza_productname' descending='false' />
                                    <filter type='and'>
                                      <condition attribute='lorleza_user' operator='null' />
                                    </filter>
                                  </entity>
                                </fetch>";

                fetchExpression = new FetchExpression(fetchExpConfig);
                _entityCollection = _service.RetrieveMultiple(fetchExpression);

                // The first record is returned, or null when none exists. RetrieveEntityName
                // treats that null as single-territory mode.
                if (_entityCollection.Entities.Count > 0)
                {
                    _entityReturn = _entityCollection[0];

                }
            }
            catch (Exception ex)
            {
                throw new Exception(methodName + " " + ex.Message);
            }
            return _entityReturn;

        }
        #endregion

        #region Associate Esntity To Territory

        /// <summary>
        /// To associate the entity with a territory if the MultipleTerritory is enabled in Admin settings
        /// </summary>
        /// <param name="entitylogicalname">Logical name of the entity record</param>
        /// <param name="entityid">Id of the entity record</param>
        /// <param name="relationshipname">Name of the relationship used for the association</param>
        /// <param name="territorylist">Territories to associate</param>
        public void AssociateEntityWithTerritory(string entitylogicalname, string entityid, string relationshipname, List<Territory> territorylist)
        {
            string methodName = "AssociateEntityWithTerritory: ";
            try
            {
                // Only territories with both a non-empty Name and a non-empty Id are associated.
                // The others are skipped silently, and an Id that is not a Guid throws.
                EntityReferenceCollection entityreferences = new EntityReferenceCollection();
                foreach (var entity in territorylist)
                {
                    if (!string.IsNullOrEmpty(entity.Name) && !string.IsNullOrEmpty(entity.Id))
                    {
                        Guid territoryid = new Guid(entity.Id);
                        entityreferences.Add(new EntityReference("territory", territoryid));

                    }
                }
                Relationship relationship = new Relationship(relationshipname);
                // The association runs only when both the entity name and the id are given.
                // Otherwise the call does nothing, and the reference collection is sent even if it
                // is empty.
                if (!string.IsNullOrEmpty(entitylogicalname) && !string.IsNullOrEmpty(entityid))
                {
                    Guid entityId = new Guid(entityid);
                    _service.Associate(entitylogicalname, entityId, relationship, entityreferences);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(methodName + " " + ex.Message);
            }
        }
        #endregion

    }
}
