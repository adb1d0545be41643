/*
 * Logs in to a CRM organization, then reads and writes territory, geography and note records for
 * the clustering work. Login has two paths. With a client id and app key, it gets an Azure AD
 * token through ADAL and wraps it in a web proxy client. Otherwise it builds the organization
 * service URI from the endpoint type and authenticates through an OrganizationServiceProxy, which
 * also creates the query context. Both paths set the shared _service field, which every retrieve
 * and update method goes through, so Login must succeed first. Each retrieve and update method
 * except ErrorReport rethrows failures as a plain Exception carrying only the original message.
 */
using Solralia.Drasavan.Clustering;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Solralia.Drasavan.Clustering
{
    public partial class CRMHandler
    {
        #region Global_Object
        /// <summary>
        /// Login sets this on both paths, and every retrieve and update call uses it, so those
        /// calls fail before a successful Login.
        /// </summary>
        public IOrganizationService _service = null;
        /// <summary>
        /// Only GetOrganizationProxy creates this context. After a login through the client id and
        /// app key path it stays null, and the parameterless UpdateGeographies fails.
        /// </summary>
        public OrganizationServiceContext _context = null;
        #endregion

        #region CRM_Handler
        /// <summary>
        /// Used only on the token path. Login reads its LastCrmError when the client is not ready
        /// and takes the service proxy from it when it is.
        /// </summary>
        private Microsoft.Xrm.Tooling.Connector.CrmServiceClient _crmServiceClient = null;

        /// <summary>
        /// A server certificate passes only when the SSL check reported no policy errors, so any
        /// name mismatch, chain or availability error rejects the connection.
        /// </summary>
        private static bool AcceptAllCertificatePolicy(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// This method is used for Logging-In CRM.
        /// </summary>
        /// <param name="configuration"/>
        /// <returns>True if log-in is successful else throws exception.</returns>
        public bool Login(ConfigurationDetails configuration)
        {
            #region Variable_Declaration
            string logStr = "Login: ";
            bool loginsuccess = false;
            #endregion

            #region Try

            try
            {
                // ServicePointManager settings apply to every HTTP connection in the process, not
                // only the CRM ones. TLS 1.0, 1.1 and 1.2 are all allowed for the handshake.
                ServicePointManager.ServerCertificateValidationCallback = AcceptAllCertificatePolicy;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                // Both ClientId and AppKey must be non-empty to take the token path. If either is
                // missing, the endpoint type decides how the credentials in the configuration are
                // used.
                if (!string.IsNullOrEmpty(configuration.ClientId) && !string.IsNullOrEmpty(configuration.AppKey))
                {
                    #region Create Connection With Client Id And App Key
                    AuthenticationResult result = null;

                    #region Variables

                    string cSAccessToken = string.Empty;
                  
                    #endregion

                   
                    #region Client Credentials
                    ClientCredential credential = new ClientCredential(configuration.ClientId, configuration.AppKey);
                    #endregion

                    #region Acquire Token 

                    // ServerAddress plus "/api/data/" is used only to discover the token
                    // authority; the token itself is requested for ServerAddress as the resource.
                    // Blocking on Result wraps any failure in an AggregateException, and that
                    // message is what the outer catch reports.
                    result = GetAuthenticationContext(credential, configuration.ServerAddress + "/api/data/").AcquireTokenAsync(configuration.ServerAddress, credential).Result;

                    #endregion

                  
                    cSAccessToken = result.AccessToken;
                 
                    
                    // A false result becomes an exception carrying the client's last CRM error, so
                    // this path never returns false.
                    loginsuccess = CrmServiceClient(cSAccessToken, configuration.ServerAddress);

                    if (!loginsuccess)
                    {
                        string crmError = _crmServiceClient.LastCrmError;
                        throw new Exception(logStr + crmError);
                    }
                    else
                    {
                        // Uses the SOAP service proxy when the tooling client exposes one, and
                        // falls back to the web proxy client built from the token.
                        if (_crmServiceClient.OrganizationServiceProxy != null)
                        {
                            _service = _crmServiceClient.OrganizationServiceProxy;
                        }
                        else
                        {
                            _service = _crmServiceClient.OrganizationWebProxyClient;
                        }
                    }

                    #endregion
                }

                else
                {
                    #region Create Connection With User Name And Password
                    // The lowercased enum name selects the case; for example,
                    // AuthenticationProviderType.OnlineFederation gives "onlinefederation". Any
                    // other value, such as None, matches no case and leaves OrganizationUri as
                    // already set in the configuration.
                    switch (configuration.EndpointType.ToString().ToLowerInvariant())
                    {
                        case "activedirectory":
                            configuration.OrganizationUri = new Uri(string.Concat(configuration.ServerAddress + "/" + configuration.OrganizationName, "/XRMServices/2011/Organization.svc"));
                            configuration.EndpointType = AuthenticationProviderType.ActiveDirectory;
                            break;
                        case "federation":
                            if (Convert.ToString(configuration.ServerAddress).ToLowerInvariant().Contains(Convert.ToString(configuration.OrganizationName)))
                            {
                                configuration.OrganizationUri = new Uri(configuration.ServerAddress + "/XRMServices/2011/Organization.svc");
                                configuration.EndpointType = AuthenticationProviderType.Federation;
                                break;
                            }
                            
                            configuration.OrganizationUri = new Uri(string.Concat(configuration.ServerAddress + "/" + configuration.OrganizationName, "/XRMServices/2011/Organization.svc"));
                            configuration.EndpointType = AuthenticationProviderType.Federation;
                            break;

                        case "liveid":
                            // Live ID and online federation connect at the server address itself,
                            // with no organization segment in the path.
                            configuration.OrganizationUri = new Uri(string.Concat(configuration.ServerAddress, "/XRMServices/2011/Organization.svc"));
                            configuration.EndpointType = AuthenticationProviderType.LiveId;
                            break;
                        case "onlinefederation":
                            configuration.OrganizationUri = new Uri(string.Concat(configuration.ServerAddress, "/XRMServices/2011/Organization.svc"));
                            configuration.EndpointType = AuthenticationProviderType.OnlineFederation;
                            break;
                    }

                    // Returns true or throws, so Login as a whole either returns true or throws an
                    // exception prefixed with "Login: ".
                    loginsuccess = GetOrganizationProxy(configuration);
                    #endregion
                }

            }
            catch (Exception ex)
            {
                // Failures from GetOrganizationProxy already carry its own prefix, giving messages
                // such as "Login: GetOrganizationProxy: ...". The original exception type and
                // stack trace are not kept.
                throw new Exception(logStr + ex.Message);
            }

            return loginsuccess;
            #endregion
        }

        /// <summary>
        /// This method is used to create the organization proxy and test the connection.
        /// </summary>
        /// <param name="serverConfiguration"/>
        /// <returns>True if the connection succeeds.</returns>
        private bool GetOrganizationProxy(ConfigurationDetails serverConfiguration)
        {
            #region Variables_Declaration

            string logStr = "GetOrganizationProxy: ";
            bool booleanReturnType = false;
            #endregion

            #region Try

            try
            {

                #region Asingn Value To _Service
                // GetProxy fills in OrganizationServiceManagement on the configuration object. For
                // endpoints other than Active Directory it also fills in
                // OrganizationTokenResponse.
                OrganizationServiceProxy proxyReturn = GetProxy<IOrganizationService, OrganizationServiceProxy>(serverConfiguration);
                _service = proxyReturn;
                #endregion

                #region To Save
                this._context = new OrganizationServiceContext(_service);

                // With NoTracking, entities read through the context are not attached to it, so
                // SaveChanges in UpdateGeographies sends only objects explicitly added to or
                // attached on the context.
                this._context.MergeOption = MergeOption.NoTracking;
                #endregion

                #region Test WhoAmIRequest
                // The WhoAmI response is discarded. The request runs only so that bad credentials
                // or an unreachable URI fail here rather than on the first real query.
                WhoAmIRequest request = new WhoAmIRequest();
                WhoAmIResponse response = (WhoAmIResponse)_service.Execute(request);

                #endregion
                // Reached only when WhoAmI succeeded, so this method never returns false; any
                // failure surfaces as an exception prefixed with "GetOrganizationProxy: ".
                booleanReturnType = true;
            }

            catch (Exception ex)
            {

                throw new Exception(logStr + ex.Message);

            }

            #endregion

            return booleanReturnType;

        }

        /// <summary>
        /// This method is used to connect to From CRM.
        /// </summary>
        /// <typeparam name="TService"/>
        /// <typeparam name="TProxy"/>
        /// <param name="currentConfig"/>
        /// <returns>OrganizationServiceProxy.</returns>
        private static OrganizationServiceProxy GetProxy<TService, TProxy>(ConfigurationDetails currentConfig)

            where TService : class

            where TProxy : ServiceProxy<TService>
        {

            // True when the organization service is requested, and only then does the method
            // return a proxy. For any other service type it authenticates (unless the endpoint is
            // Active Directory) and returns null.
            bool flag = typeof(TService).Equals(typeof(IOrganizationService));

            // Organization requests use OrganizationUri and other services use DiscoveryUri, so
            // the endpoint switch in Login must already have set OrganizationUri.
            Uri organizationUri = flag ? currentConfig.OrganizationUri : currentConfig.DiscoveryUri;

            // A management object cached by an earlier call is reused; otherwise CreateManagement
            // builds a new one from the URI.
            IServiceManagement<TService> organizationServiceManagement = (flag && currentConfig.OrganizationServiceManagement != null) ? (IServiceManagement<TService>)currentConfig.OrganizationServiceManagement : ServiceConfigurationFactory.CreateManagement<TService>(organizationUri);

            if (flag)
            {

                // The management object is stored only while no token exists, so once a token has
                // been obtained the stored management object is not replaced.
                if (currentConfig.OrganizationTokenResponse == null)

                {
                    currentConfig.OrganizationServiceManagement = (IServiceManagement<IOrganizationService>)organizationServiceManagement;
                }

            }

            AuthenticationCredentials authCredentials = new AuthenticationCredentials();

            // A user principal name takes precedence over ClientCredentials, and only one of the
            // two goes into the authentication request.
            if (!string.IsNullOrWhiteSpace(currentConfig.UserPrincipalName))
            {
                authCredentials.UserPrincipalName = currentConfig.UserPrincipalName;
            }

            else
            {
                authCredentials.ClientCredentials = currentConfig.Credentials;
            }

            // Active Directory skips the token exchange and passes the client credentials
            // directly. Every other endpoint type authenticates first and gets a security token.
            if (currentConfig.EndpointType != AuthenticationProviderType.ActiveDirectory)
            {

                // Live ID also needs the device credentials from the configuration, passed as
                // supporting credentials.
                if (currentConfig.EndpointType == AuthenticationProviderType.LiveId)
                {
                    authCredentials.SupportingCredentials = new AuthenticationCredentials
                    {
                        ClientCredentials = currentConfig.DeviceCredentials
                    };
                }

                AuthenticationCredentials tokenCredentials = organizationServiceManagement.Authenticate(authCredentials);

                if (flag)
                {
                    // The token is saved on the configuration, so later calls sharing the same
                    // ConfigurationDetails instance can use it.
                    currentConfig.OrganizationTokenResponse = tokenCredentials.SecurityTokenResponse;
                    return new OrganizationServiceProxy(currentConfig.OrganizationServiceManagement, currentConfig.OrganizationTokenResponse);
                }

            }

            if (flag)
            {
                // Reached for Active Directory, where the proxy takes the client credentials
                // instead of a token.
                return new OrganizationServiceProxy(currentConfig.OrganizationServiceManagement, authCredentials.ClientCredentials);
            }

            return null;
        }

        /// <summary>
        /// This method is used to get Authentication Context.
        /// </summary>
        /// <param name="clientcred"/>
        /// <param name="resourceURL"/>
        /// <returns>AuthenticationContext.</returns>
        public AuthenticationContext GetAuthenticationContext(ClientCredential clientcred, string resourceURL)
        {
            string connectionParameter = string.Empty;
            AuthenticationParameters authParam = null;
            string authority = string.Empty;
            AuthenticationContext authenticationContext = null;
            try
            {
                // ADAL reads the authority from the bearer challenge that the resource URL returns
                // to an unauthenticated request. Blocking on Result means a failure arrives
                // wrapped in an AggregateException.
                authParam = AuthenticationParameters.CreateFromResourceUrlAsync(new Uri(resourceURL)).Result;
                authority = authParam.Authority;

                authenticationContext = new AuthenticationContext(authority);
                // Clearing the cache makes AcquireTokenAsync request a new token instead of
                // returning a cached one for the same client and resource.
                authenticationContext.TokenCache.Clear();
            }
            catch (Exception ex)
            {
                // Rethrown with only the message text, so the caller cannot tell a bad URL from a
                // network failure by exception type.
                throw new Exception(ex.Message);
            }

            return authenticationContext;
        }

        /// <summary>
        /// Builds the tooling client over the web endpoint with the bearer token attached. It
        /// returns the client's IsReady flag instead of throwing when the connection is not usable.
        /// </summary>
        private bool CrmServiceClient(string token, string organizationUrl)
        {
            bool loginSuccess = false;
            OrganizationWebProxyClient webclient = null;
            try
            {
                // The second argument turns off strong types, so results come back as late-bound
                // Entity objects.
                webclient = new OrganizationWebProxyClient(GetServiceUrl(organizationUrl), false);
                {
                    webclient.HeaderToken = token;
                    _crmServiceClient = new Microsoft.Xrm.Tooling.Connector.CrmServiceClient(webclient);
                    loginSuccess = _crmServiceClient.IsReady;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return loginSuccess;
        }

        private Uri GetServiceUrl(string organizationUrl)
        {
            return new Uri(organizationUrl + "/xrmservices/2011/organization.svc/web?SdkClientVersion=8.0");
        }

        #endregion

        #region CRM_Entity
        #region RetrieveTerritories

        /// <summary>
        /// This method is used to Retrieve Territories.
        /// </summary>
        /// <returns>EntityCollection.</returns>
        public EntityCollection RetrieveTerritories()
        {
            EntityCollection territories = null;
            string strQuery = string.Empty;
            FetchExpression query = null;

            #region Try

            try
            {
                #region Fetch_Query 
                // Selects territories with lorleza_status 3 and inner-joins their geographies that
                // already have territory information, so a territory without such a geography is
                // left out. Each row carries the geography id as the aliased value
                // "geography.lorleza_geographyid". Distinct removes only rows that are identical
                // in every column. UpdateTerritory later sets the status to 2, which removes a
                // territory from this result.
                strQuery = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                <entity name='territory'>
                <attribute name='name' />
                <attribute name='territoryid' />
                <attribute name='lorleza_numberofterritories' />
                <attribute name='lorleza_entityinformation' />                
                <filter type='and'>
                <condition attribute='lorleza_status' operator='eq' value='3' />
                </filter>
                <link-entity name='lorleza_geography' from='lorleza_territoryid' to='territoryid' alias='geography'>
                <attribute name='lorleza_geographyid' />
                <filter type='and'>
                <condition attribute='lorleza_territoryinformation' operator='not-null' />
                </filter>
                </link-entity>
                </entity>
                </fetch>";
                #region Execute

                query = new FetchExpression(strQuery);
                territories = _service.RetrieveMultiple(query);

                #endregion

                #endregion

            }

            catch (Exception ex)
            {

                throw new Exception(ex.Message);

            }

            #endregion


            return territories;
        }

        #endregion

        #region RetrieveGeographyNotes

        /// <summary>
        /// This method is used to retrieve Geography Notes.
        /// </summary> 
        /// <param name="geographyId"/>
        /// <returns>Entity.</returns>
        public Entity RetrieveGeographyNotes(string geographyId)
        {
            Entity note = null;
            EntityCollection annotations = null;
            string strQuery = string.Empty;
            FetchExpression query = null;

            #region Try

            try
            {

                #region Fetch_Query

                // Finds notes attached to the given geography whose file name contains "Draft
                // Territory" anywhere, returning only the document body. SecurityElement.Escape
                // turns quotes, ampersands and angle brackets in the id into XML entities, so the
                // value cannot end the attribute early.
                strQuery =
                    "<fetch version = '1.0' output-format = 'xml-platform' mapping = 'logical' distinct = 'false'>" +
                    "<entity name = 'annotation'>" +
                    "<attribute name = 'documentbody'/>" +
                    "<filter type = 'and'>" +
                    "<condition attribute = 'filename' operator= 'like' value = '%Draft Territory%'/>" +
                    "</filter>" +
                    "<link-entity name = 'lorleza_geography' from = 'lorleza_geographyid' to = 'objectid' alias = 'ad'>" +
                    "<filter type = 'and'>" +
                    "<condition attribute = 'lorleza_geographyid' operator= 'eq' value = '" + SecurityElement.Escape(geographyId) + "'/>" +
                    "</filter>" +
                    "</link-entity>" +
                    "</entity>" +
                    "</fetch>";
                #endregion

                #region Excecute

                query = new FetchExpression(strQuery);

                annotations = _service.RetrieveMultiple(query);

                #endregion

                // With no matching note the method returns null. With several, it takes the first
                // in whatever order the server returned, since the query sets no sort.
                if (annotations.Entities.Count > 0)
                {

                    note = annotations.Entities[0];

                }

            }

            catch (Exception ex)
            {

                throw new Exception(ex.Message);

            }

            #endregion

            return note;
        }

        #endregion

        #region RetrieveTerrGeographies

        /// <summary>
        /// This method is used to retrieve Terr Geographies.
        /// </summary> 
        /// <param name="terrId"/>
        /// <returns>EntityCollection.</returns>
        public EntityCollection RetrieveTerrGeographies(Guid terrId)
        {
            EntityCollection geographies = null;
            string strQuery = string.Empty;
            FetchExpression query = null;

            #region Try

            try
            {

                #region Fetch_Query

                // This is the reverse of the join in RetrieveTerritories: it returns only the
                // territory's geographies whose territory information is still null, plus the
                // region value that UpdateGeographies matches on. A Guid prints only hex digits
                // and hyphens, so it goes into the XML without escaping.
                strQuery =
                    @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                <entity name='lorleza_geography'>
                <attribute name='lorleza_geographyid'/>
                <attribute name='lorleza_name'/>
                <attribute name='lorleza_regionvalue'/>
                <filter type='and'>
                <condition attribute='lorleza_territoryid' operator='eq'  value='" + terrId + @"'/>
                <condition attribute='lorleza_territoryinformation' operator='null'/>
                </filter>
                </entity>
                </fetch>";
                #endregion

                #region Excecute
                query = new FetchExpression(strQuery);
                geographies = _service.RetrieveMultiple(query);

                #endregion

            }

            catch (Exception ex)
            {

                throw new Exception(ex.Message);

            }

            #endregion

            return geographies;
        }

        #endregion

        #region UpdateGeographyAndNote
        /// <summary>
        /// This method is used to Update Geography And Note to CRM.
        /// </summary>
        /// <param name="geographyId"/>
        /// <param name="noteId"/>
        /// <param name="finalClusterJSONString"/>
        /// <param name="terrInformation"/>
        /// <param name="firstgeoTerrInfoJSON"/>
        /// <param name="draftTerritoryId"/>
        /// <param name="color"/>

        public void UpdateGeographyAndNote(string geographyId, Guid noteId, string finalClusterJSONString, string terrInformation, string firstgeoTerrInfoJSON, string draftTerritoryId, string color)
        {

            #region Try

            try
            {

                #region Update Geography

                // The geography and the note are saved by two separate Update calls, so if the
                // note update fails the geography changes are already stored.
                Entity updObj = new Entity("lorleza_geography");
                // A geographyId that is not a valid Guid string throws a FormatException here,
                // before anything is written.
                updObj.Id = new Guid(geographyId);
                updObj["lorleza_territoryinformation"] = terrInformation;
                updObj["lorleza_territorydetails"] = firstgeoTerrInfoJSON;

                updObj["lorleza_territoryuniqueid"] = draftTerritoryId;

                updObj["lorleza_color"] = color;

                _service.Update(updObj);

                #endregion

                #region Update Note

                Entity ann = new Entity("annotation", noteId);
                byte[] byteArray;
                // The note body is stored as Base64 of the UTF-8 bytes; for example, "{}" becomes
                // bytes 7B 7D and then "e30=".
                byteArray = Encoding.UTF8.GetBytes(finalClusterJSONString);
                string textBody = Convert.ToBase64String(byteArray);
                ann.Attributes["documentbody"] = textBody;
                _service.Update(ann);

                #endregion

            }

            catch (Exception ex)
            {

                throw new Exception(ex.Message);

            }

            #endregion

        }
        #endregion

        #region UpdateTerritory

        /// <summary>
        /// This method is used to Update Territory information to CRM.
        /// </summary>
        /// <param name="terrId"/>
        public void UpdateTerritory(Guid terrId)
        {
            #region Variable_Declaration
            Entity territory = null;
            #endregion

            #region Try

            try
            {
                // Sets the status to 2 and clears any error text left by ErrorReport in one
                // update. The status change removes the territory from RetrieveTerritories
                // results.
                territory = new Entity("territory", terrId);
                territory["lorleza_status"] = new OptionSetValue(2);
                territory["lorleza_errordescription"] = "";
                _service.Update(territory);

            }

            catch (Exception ex)
            {

                throw new Exception(ex.Message);

            }

            #endregion

        }
        #endregion

        #region UpdateGeographies

        /// <summary>
        /// This method is used to Update Geographies.
        /// </summary>
        /// <param name="geographies"/>
        /// <param name="terrInfoJSON"/>
        /// <param name="draftTerritoryId"/>
        /// <param name="color"/>
        /// <param name="region"/>

        public void UpdateGeographies(EntityCollection geographies, string terrInfoJSON, string draftTerritoryId, string color, string region)
        {
            #region Try

            try
            {

                #region Update_Geography_table_for_Shape_if_we_got_Big
                // Keeps only geographies whose region value equals region, compared
                // case-sensitively. Records without the attribute are skipped, and a non-string
                // value makes the cast throw.
                var geographyGuidList = geographies.Entities
                       .Where(geo => ((geo.Contains("lorleza_regionvalue")) && ((string)geo["lorleza_regionvalue"] == region)))
                       .Select(geo => new { geograpyId = geo.Id }).ToList();

                // Each geography is updated in its own call, so a failure part-way leaves the
                // earlier ones updated and the rest untouched.
                foreach (var geo in geographyGuidList)
                {
                    // Unlike UpdateGeographyAndNote, this does not write
                    // lorleza_territoryinformation, so geographies that matched
                    // RetrieveTerrGeographies still match it afterwards.
                    Entity updObj = new Entity("lorleza_geography");
                    updObj.Id = geo.geograpyId;
                    updObj.Attributes["lorleza_territorydetails"] = terrInfoJSON;
                    updObj.Attributes["lorleza_territoryuniqueid"] = draftTerritoryId;
                    updObj.Attributes["lorleza_color"] = color;
                    _service.Update(updObj);
                }

                #endregion

            }

            catch (Exception ex)
            {

                throw new Exception(ex.Message);

            }

            #endregion

        }

        /// <summary>
        /// This method is used to Update Geographies.
        /// </summary>
        public void UpdateGeographies()
        {

            #region Try

            try
            {
                // Sends only the changes that were added to or attached on _context. Requires a
                // login through GetOrganizationProxy, the only place the context is created.
                _context.SaveChanges();

            }

            catch (Exception ex)
            {

                throw new Exception(ex.Message);

            }

            #endregion

        }

        #endregion

        /// <summary>
        /// This method is used to report error.
        /// </summary>
        /// <param name="terrId"/>
        /// <param name="errorDesc"/>
        public void ErrorReport(Guid terrId, string errorDesc)
        {
            Entity territory = null;
            // Failures are swallowed, including a null _service, so reporting an error never
            // raises a second exception. The status is not touched.
            try
            {
                territory = new Entity("territory", terrId);
                territory["lorleza_errordescription"] = errorDesc;
                _service.Update(territory);
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
