/*
 * Geocodes a record's address when the record is created, or when an update changes its mapped
 * address columns, and writes the returned latitude and longitude back to the record. Execute
 * hands each call to a fresh instance. Its StartProcess skips records flagged as geocoded, checks
 * the license, and loads the entity's column map from lorleza_entitymap into instance fields.
 * CompareAddressAndSetAdd then reads the mapped values into inputAdd. LicenseValidationsSuccess
 * checks or creates the usage record, builds one address string, calls the geocoder, runs an
 * action and updates the coordinates. The map must load before the comparison, and the comparison
 * must run before geocoding, because each step reads fields the previous one filled.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Solralia.Drasavan.GeocodingPlugin
{
    public class GeoCodeAddress : IPlugin
    {
        #region Global variables

        /// <summary>
        /// Per-call state shared by the helpers. RetreiveEntityMap fills inputAttrParams with the
        /// names of the source address columns and outputAttrParams with the names of the
        /// coordinate columns. CompareAddressAndSetAdd fills inputAdd with the values read through
        /// those names, and LicenseValidationsSuccess reads inputAdd and outputAttrParams. Calling
        /// them out of that order leaves a later step reading unfilled values.
        /// </summary>
        InputAttributeParams inputAttrParams = new InputAttributeParams();
        OutputAttributeParams outputAttrParams = new OutputAttributeParams();
        InputAddress inputAdd = new InputAddress();
        #endregion

        #region Execute

        /// <summary>
        /// Platform entry point. The organization service is created for context.UserId, the
        /// calling user, so every query, create and update below runs under that user's security
        /// roles.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory organizationServiceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = organizationServiceFactory.CreateOrganizationService(context.UserId);

            try
            {
                tracingService.Trace("Starts the plugin");

                #region Call StartProcess

                // The work runs on a new GeoCodeAddress rather than on this instance. The column
                // map and address held in the instance fields therefore start fresh on each
                // execution and are never shared with another execution that reuses the registered
                // plugin instance.
                new GeoCodeAddress().StartProcess(tracingService, context, service);

                #endregion Call StartProcess
            }
            catch (InvalidPluginExecutionException ex)
            {
                // Every failure leaves as an InvalidPluginExecutionException carrying only the
                // message, which the platform reports as the operation's error. Inner methods have
                // already added their names, so a message reads like 'StartProcess :
                // LicenseValidationsSuccess : ...'.
                throw new InvalidPluginExecutionException(ex.Message);
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }

        }

        #endregion

        #region StartProcess

        /// <summary>
        /// Decides whether this execution geocodes anything. It returns quietly, without an error,
        /// in four cases: Target is missing or not an Entity, the incoming lorleza_geocoderecord is
        /// true, license validation returns any entry, or no lorleza_entitymap row exists for the
        /// entity. Once those checks pass, a Create is geocoded unconditionally. An Update is
        /// geocoded only when images named PreImage and PostImage are both present and the mapped
        /// address values differ between them.
        /// </summary>
        private void StartProcess(ITracingService tracingService, IPluginExecutionContext context, IOrganizationService service)
        {
            string _errorHeader = "StartProcess";


            Entity target = new Entity();
            bool isInvalidGeoCodeValue = false;
            bool isGeoCodeRecord = false;
            string orgName = string.Empty;
            LicenseValidations licenseValidations = null;
            Dictionary<string, string> _licenseValidationDetails = new Dictionary<string, string>();
            Entity drasavanusage = new Entity();
            bool isAllowGeocode = false;


            #region Try-Catch

            try
            {
                tracingService.Trace("Inside function: " + _errorHeader);
                if (context.InputParameters.Contains("Target"))
                {
                    tracingService.Trace("Pluggin triggered on - " + context.MessageName.ToLower());
                    tracingService.Trace("Inside Target Entity");
                    if (context.InputParameters["Target"] is Entity)
                    {

                        target = (Entity)context.InputParameters["Target"];

                        tracingService.Trace("Plugin triggered on -" + context.MessageName.ToLower());

                        tracingService.Trace("Entity Type of target : " + target.LogicalName);


                        # region Check the Geocoded Record
                        // A true result means this save sets lorleza_geocoderecord to true, and
                        // such a save is left alone.
                        isInvalidGeoCodeValue = GetGeocodedRecord(target, tracingService, context, service);
                        #endregion

                        if (!isInvalidGeoCodeValue)
                        {

                            #region Check the subscription info

                            orgName = !string.IsNullOrEmpty(context.OrganizationName) ? context.OrganizationName : string.Empty;

                            licenseValidations = new LicenseValidations();

                            Dictionary<string, string> _licenseDetails = new Dictionary<string, string>();

                            // LicenseValidation fills _licenseDetails through the ref parameter;
                            // later steps read keys such as LicenseKey, AddtionalDetails,
                            // LicenseStartDate and LicenseEndDate from it. The returned dictionary
                            // signals a failed validation by holding any entry at all.
                            _licenseValidationDetails = licenseValidations.LicenseValidation(service, orgName, tracingService, "Drasavan", ref _licenseDetails);

                            #endregion

                            #region If there are no valid license
                            // On a failed license, the Message entry is traced and the method
                            // returns without throwing. The save itself still succeeds; the record
                            // is just not geocoded.
                            if (_licenseValidationDetails.Count > 0)
                            {
                                tracingService.Trace(_licenseValidationDetails["Message"]);
                                return;
                            }

                            #endregion
                            else
                            {

                                #region Check Address Fields are set in lorleza_entitymap
                                // Loads the column map for the target's entity into the instance
                                // fields. A false result, meaning no map row exists, skips
                                // geocoding.
                                if (RetreiveEntityMap(tracingService, context, service, target))
                                {

                                    #region Update
                                    // On Create the target itself holds the new values, so it is
                                    // passed as the post-image with no pre-image. The comparison
                                    // result is ignored here, because every create with a map is
                                    // geocoded. Mapped columns not sent in the create read as
                                    // empty strings.
                                    if (context.MessageName.ToLower() == "create")
                                    {
                                        tracingService.Trace("Simply update the Address");
                                        CompareAddressAndSetAdd(null, target, tracingService);
                                        isGeoCodeRecord = true;
                                    }
                                    else if (context.MessageName.ToLower() == "update")
                                    {
                                        #region Check for Pre Post Image
                                        // Both images must be registered on the step under these
                                        // exact names. The post-image supplies the full address
                                        // even when the update changed only one column. Without
                                        // either image, an update is never geocoded.
                                        if (context.PreEntityImages.Contains("PreImage") && context.PreEntityImages["PreImage"] != null &&
                                              context.PostEntityImages.Contains("PostImage") && context.PostEntityImages["PostImage"] != null)
                                        {
                                            tracingService.Trace("Get the Pre Post Images");

                                            Entity preImageEntity = (Entity)context.PreEntityImages["PreImage"];
                                            Entity postImageEntity = (Entity)context.PostEntityImages["PostImage"];


                                            tracingService.Trace("Compare Address");
                                            // Besides comparing, this call fills inputAdd from the
                                            // post-image, and the geocoding step reads it from
                                            // there.
                                            bool isSameAddress = CompareAddressAndSetAdd(preImageEntity, postImageEntity, tracingService);
                                            tracingService.Trace("Address Compared");

                                            if (!isSameAddress)
                                            {
                                                isGeoCodeRecord = true;
                                            }
                                        }
                                        #endregion
                                    }

                                    tracingService.Trace("Geocde Record:" + isGeoCodeRecord.ToString());

                                    if (isGeoCodeRecord == true)
                                    {
                                        // Passes both license dictionaries on. _licenseDetails
                                        // carries the key and the dates. _licenseValidationDetails
                                        // is empty at this point and gains IsValid and Message
                                        // entries if the usage limit is exceeded.
                                        LicenseValidationsSuccess(tracingService, context, service, _licenseDetails, _licenseValidationDetails, target);
                                    }
                                    #endregion
                                }
                                #endregion
                            }
                        }
                    }
                }
            }

            #endregion Try-Catch

            #region Catch

            catch (InvalidPluginExecutionException e)
            {
                // Wrapping adds this method's name in front of any prefix an inner method already
                // added, so the final message shows the call path.
                throw new InvalidPluginExecutionException(_errorHeader + " : " + e.Message);
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException(_errorHeader + " : " + e.Message);
            }

            #endregion Catch
        }

        #endregion StartProcess

        #region ReadUserPrivileges

        private bool ReadUserPrivileges(ITracingService tracingService, IPluginExecutionContext context, IOrganizationService service)
        {
            bool recordFound = true;
            string fetch = string.Empty;
            FetchExpression queryExpression = null;
            EntityCollection expCoEntities = null;

            try
            {

                #region check user have the privileges

                tracingService.Trace("read user have the privileges");
                fetch = "<fetch distinct='false' no-lock='false' mapping='logical'>";
                fetch += "<entity name='privilege'><attribute name='accessright' /><attribute name='canbebasic' /><attribute name='name' />";
                fetch += "<attribute name='privilegeid' /><attribute name='canbeentityreference' /><attribute name='canbeglobal' />";
                fetch += "<attribute name='canbeparententityreference' /><attribute name='canbelocal' /><attribute name='canbedeep' />";
                fetch += "<filter type='or'><condition attribute='name' operator='eq' value='prvReadikl_entitymap' /><condition attribute='name' operator='eq' value='prvReadikl_inogiclicensedetails' /></filter>";
                fetch += "</entity></fetch>";
                queryExpression = new FetchExpression(fetch);
                expCoEntities = service.RetrieveMultiple(queryExpression);

                if (expCoEntities.Entities.Count != 0)
                {
                    fetch = "<fetch><entity name='role' ><attribute name='name' /><link-entity name='systemuserroles' from='roleid' to='roleid' link-type='inner' alias='SUR' ><link-entity name='systemuser' from='systemuserid' to='systemuserid' link-type='inner' alias='user' ><attribute name='businessunitid' /><attribute name='fullname' /><attribute name='domainname' /><filter><condition attribute='systemuserid' operator='eq' value='" + context.UserId.ToString() + "' /></filter></link-entity></link-entity><link-entity name='role' from='roleid' to='parentrootroleid' link-type='inner' alias='parentrootrole' ><link-entity name='roleprivileges' from='roleid' to='roleid' link-type='inner' alias='privrole' intersect='true' ><attribute name='privilegedepthmask' /><link-entity name='privilege' from='privilegeid' to='privilegeid' link-type='inner' alias='priv' ><attribute name='accessright' /></link-entity><link-entity name='privilegeobjecttypecodes' from='privilegeid' to='privilegeid' link-type='inner' alias='POTC' ><attribute name='objecttypecode' /><attribute name='privilegeid' /></link-entity></link-entity></link-entity></entity></fetch>";
                    queryExpression = new FetchExpression(fetch);
                    EntityCollection resRet = service.RetrieveMultiple(queryExpression);

                    for (int i = 0; i < expCoEntities.Entities.Count; i++)
                    {
                        if (resRet.Entities.Any(x => ((EntityReference)((AliasedValue)x.Attributes["POTC.privilegeid"]).Value).Id == (Guid)expCoEntities.Entities[0].Attributes["privilegeid"]))
                        {
                            recordFound = true;
                        }
                        else
                        {
                            recordFound = false;
                            break;
                        }
                    }
                }
                else
                {
                    recordFound = false;
                }


                #endregion

                tracingService.Trace("Has privileges :" + recordFound.ToString());
            }
            catch (Exception)
            {
                throw;
            }

            return recordFound;
        }

        #endregion

        #region LicenseValidationsSuccess

        /// <summary>
        /// Runs once the record is due for geocoding. It first works out whether the organization
        /// uses its own map key; if so, the usage limit is not checked. Otherwise it loads or
        /// creates the active usage record and stops with an error when the limit is exceeded. It
        /// then joins the non-empty parts of inputAdd into one string, geocodes it, runs
        /// lorleza_SolraliaDrasavanGeoCodingAction, and writes the coordinates when a location
        /// comes back.
        /// </summary>
        private void LicenseValidationsSuccess(ITracingService tracingService, IPluginExecutionContext context, IOrganizationService service,
            Dictionary<string, string> licenseDetails, Dictionary<string, string> licenseValidationDetails, Entity target)
        {
            #region Variables

            string _currentMethodName = "LicenseValidationsSuccess";
            LicenseValidations licenseValidations = new LicenseValidations();
            Decryption decrypt = null;
            string descryptString = string.Empty;
            string encryptedData = string.Empty;
            bool checkuserownkey = false;
            Dictionary<string, string> _LicenseDataDetails = new Dictionary<string, string>();
            Dictionary<string, string> _licenseVersionInfo = new Dictionary<string, string>();
            Entity drasavanusage = null;
            Entity drasavanusage1 = null;
            EncryptDecryptHandler encryptDecryptHandler = new EncryptDecryptHandler();
            // Limits given to a newly created usage record. The trial figure applies to licenses
            // spanning fewer than 180 days and the production figure to longer ones;
            // CreateUsageRec makes that choice.
            int allowedLimitTrial = 25000;
            int allowedLimitProd = 50000;
            string actionName = "Geocode";
            int geocodeCount = 1;
            string errorMsg = "You have exhausted geocoding limit, no further records can be geocoded. please conatct your CRM administrator for further extension.";
            Dictionary<string, string> address = new Dictionary<string, string>();
            // Despite its name, this holds the free-text address passed to the geocoder.
            string RequestURI = string.Empty;

            GeoCodingHandler geocodingHandler = new GeoCodingHandler();
            RetrieveLocation resLocation = null;

            #endregion

            #region try - catch

            try
            {

                #region check the user own license key

                // The license key and the optional additional details are both decrypted and
                // parsed into dictionaries. Only the additional details are checked for
                // ownbingmapKeyflag. With no LicenseKey entry, checkuserownkey stays false and the
                // usage limit applies.
                if (licenseDetails.Count > 0 && licenseDetails.ContainsKey("LicenseKey"))
                {
                    decrypt = new Decryption();
                    descryptString = decrypt.decryptKey(licenseDetails["LicenseKey"]);

                    //get the decrypted value in CRM settings dictionary
                    _LicenseDataDetails = licenseValidations.GetDecryptedData(descryptString, tracingService);

                    if (licenseDetails.ContainsKey("AddtionalDetails"))
                    {
                        encryptedData = decrypt.decryptKey(licenseDetails["AddtionalDetails"]);

                        //get the decrypted value in CRM settings dictionary
                        _licenseVersionInfo = licenseValidations.GetDecryptedData(encryptedData, tracingService);
                    }

                    if (_licenseVersionInfo.ContainsKey("ownbingmapKeyflag"))
                    {
                        // Convert.ToBoolean accepts 'true' or 'false' in any letter case and
                        // throws FormatException on other text; the catch below turns that into a
                        // plugin error.
                        checkuserownkey = Convert.ToBoolean(_licenseVersionInfo["ownbingmapKeyflag"].ToString());
                    }
                }
                tracingService.Trace("checkuserownkey: " + checkuserownkey.ToString());
                #endregion

                #region operations if user doesnt have their own key
                if (checkuserownkey == false)
                {
                    #region check usage in lorleza_drasavanusage

                    // Returns the first active usage record, or creates one if none exists. It
                    // returns null when the retrieval throws, and a null record skips the limit
                    // check entirely.
                    drasavanusage = RetrieveDrasavanUsage(service, ref tracingService, licenseDetails, allowedLimitTrial, allowedLimitProd, encryptDecryptHandler);

                    if (drasavanusage != null)
                    {
                        // When the limit is exceeded, three things happen: the failure dictionary
                        // gets IsValid set to false and the limit message, a notification email is
                        // sent with those details, and the thrown error fails the save with that
                        // message.
                        if (!IsAllowGeocode(service, ref tracingService, drasavanusage, encryptDecryptHandler))
                        {
                            licenseValidationDetails["IsValid"] = "false";
                            licenseValidationDetails["Message"] = errorMsg;
                            tracingService.Trace("Message: " + errorMsg);
                            licenseValidations.createAndSendEmail(service, licenseValidationDetails, _LicenseDataDetails, licenseDetails, tracingService);
                            throw new InvalidPluginExecutionException(errorMsg);
                        }
                    }
                    #endregion
                }
                #endregion

                // Geocoding goes ahead only if at least one mapped address part has a value. A
                // record whose mapped columns are all empty is neither geocoded nor passed to the
                // action below.
                if (!string.IsNullOrEmpty(inputAdd.AddressLine1) || !string.IsNullOrEmpty(inputAdd.AddressLine2) || !string.IsNullOrEmpty(inputAdd.AddressLine3) || !string.IsNullOrEmpty(inputAdd.City)
                    || !string.IsNullOrEmpty(inputAdd.State) || !string.IsNullOrEmpty(inputAdd.County) || !string.IsNullOrEmpty(inputAdd.ZipCode) || !string.IsNullOrEmpty(inputAdd.Country))
                {
                    tracingService.Trace("Found the valid address");

                    // Parts are appended in a fixed order: AddressLine1 to AddressLine3, county,
                    // city, state, zip code, then country, each followed by a space. For example,
                    // AddressLine1 '1 Main St', City 'Springfield' and Country 'USA' give '1 Main
                    // St Springfield USA ' with a trailing space. The address dictionary collects
                    // the same parts under upper-case keys.
                    if (!string.IsNullOrEmpty(inputAdd.AddressLine1))
                    {
                        address.Add("ADDRESSLINE1", inputAdd.AddressLine1);
                        RequestURI = RequestURI + inputAdd.AddressLine1 + " ";
                    }
                    if (!string.IsNullOrEmpty(inputAdd.AddressLine2))
                    {
                        address.Add("ADDRESSLINE2", inputAdd.AddressLine2);
                        RequestURI = RequestURI + inputAdd.AddressLine2 + " ";
                    }
                    if (!string.IsNullOrEmpty(inputAdd.AddressLine3))
                    {
                        address.Add("ADDRESSLINE3", inputAdd.AddressLine3);
                        RequestURI = RequestURI + inputAdd.AddressLine3 + " ";
                    }
                    if (!string.IsNullOrEmpty(inputAdd.County))
                    {
                        address.Add("COUNTY", inputAdd.County);
                        RequestURI = RequestURI + inputAdd.County + " ";
                    }
                    if (!string.IsNullOrEmpty(inputAdd.City))
                    {
                        address.Add("CITY", inputAdd.City);
                        RequestURI = RequestURI + inputAdd.City + " ";
                    }
                    if (!string.IsNullOrEmpty(inputAdd.State))
                    {
                        address.Add("STATE", inputAdd.State);
                        RequestURI = RequestURI + inputAdd.State + " ";
                    }
                    if (!string.IsNullOrEmpty(inputAdd.ZipCode))
                    {
                        address.Add("ZIPCODE", inputAdd.ZipCode);
                        RequestURI = RequestURI + inputAdd.ZipCode + " ";
                    }
                    if (!string.IsNullOrEmpty(inputAdd.Country))
                    {
                        address.Add("COUNTRY", inputAdd.Country);
                        RequestURI = RequestURI + inputAdd.Country + " ";
                    }


                    tracingService.Trace("Address: "+ RequestURI);

                    // A null result from GeoCode means no coordinates are written to the record.
                    resLocation = geocodingHandler.GeoCode(service, RequestURI, ref tracingService);

                    tracingService.Trace("Collection Retreived:");


                    #region Increment the usage count
                    #region Execute  bound action

                    // The action runs after every geocode call here, whether or not a location
                    // came back, and before the record update. An error from the action fails the
                    // whole operation before any coordinates are written.
                    ExecuteCustomGlobalAction(service, "lorleza_SolraliaDrasavanGeoCodingAction");

                    #endregion
                    if (resLocation != null)
                    {
                        tracingService.Trace("latitude: " + resLocation.latitude);
                        tracingService.Trace("longitude: " + resLocation.longitude);
                        // Customer address rows are written to the fixed latitude and longitude
                        // columns, addressed by the context's primary entity id. The map's output
                        // column names are not used for them.
                        if (context.PrimaryEntityName.ToLowerInvariant() == "customeraddress")
                        {
                            Entity ent = new Entity();
                            ent.LogicalName = "customeraddress";
                            ent.Id = context.PrimaryEntityId;
                            ent["latitude"] = Convert.ToDouble(resLocation.latitude);
                            ent["longitude"] = Convert.ToDouble(resLocation.longitude);
                            service.Update(ent);

                        }
                        else
                        {
                            tracingService.Trace("Update");
                            // Other entities take their coordinate column names from the map
                            // loaded by RetreiveEntityMap. A new Entity holding only the id and
                            // the two coordinates is sent, so the update writes no other column of
                            // the record.
                            Entity entity = new Entity();
                            entity.LogicalName = target.LogicalName;
                            entity.Id = target.Id;
                            entity[outputAttrParams.Latitude] = Convert.ToDouble(resLocation.latitude);
                            entity[outputAttrParams.Longitude] = Convert.ToDouble(resLocation.longitude);
                            service.Update(entity);
                        }
                    }
                       
                    #endregion
                }
                       
                }
            
            #endregion try - catch

            #region Catch

            catch (InvalidPluginExecutionException e)
            {
                throw new InvalidPluginExecutionException(_currentMethodName + " : " + e.Message);
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException(_currentMethodName + " : " + e.Message);
            }
            #endregion Catch
        }

        #endregion

        #region GetGeocodedRecord

        /// <summary>
        /// Reads lorleza_geocoderecord from the target only. On Update the result is therefore true
        /// only when this save itself sets the flag to true. A missing or false flag returns false
        /// and processing continues.
        /// </summary>
        private bool GetGeocodedRecord(Entity target, ITracingService tracingService, IPluginExecutionContext context, IOrganizationService service)
        {
            bool ret = false;
            string _currentMethodName = "GetGeocodedRecord";
            #region try - catch

            try
            {
                tracingService.Trace("Check Record is geocoded");
                if (target.Attributes.Contains("lorleza_geocoderecord"))
                {
                    if (Convert.ToBoolean(target.Attributes["lorleza_geocoderecord"]))
                    {
                        ret = true;
                    }
                }
                tracingService.Trace("Checked Record is geocoded");
            }

            #endregion try - catch

            #region Catch

            catch (InvalidPluginExecutionException e)
            {
                throw new InvalidPluginExecutionException(_currentMethodName + " : " + e.Message);
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException(_currentMethodName + " : " + e.Message);
            }

            #endregion Catch
            return ret;
        }

        #endregion

        #region lorleza_RetrieveDrasavanUsage
        /// <summary>
        /// Uses the first active usage record returned. The query has no sort order, so with
        /// several active rows which one is picked is not fixed. When none exists, one is created
        /// through CreateUsageRec. Any exception, including one from the create, is swallowed, and
        /// the method returns whatever was assigned so far, which can be null.
        /// </summary>
        private Entity RetrieveDrasavanUsage(IOrganizationService service, ref ITracingService tracingService, Dictionary<string, string> licenseDetails,
           int allowedLimitTrial, int allowedLimitProd, EncryptDecryptHandler encryptDecryptHandler)
        {
            string fetchXML = string.Empty;
            FetchExpression query = null;
            EntityCollection ec = null;
            Entity drasavanusage = null;

            try
            {
                // no-lock lets the read proceed without waiting on row locks. The filter keeps
                // only statecode 0, the active rows.
                fetchXML = @"<fetch version='1.0' output-format='xml-platform' no-lock ='true' mapping='logical' distinct='false'>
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
                query = new FetchExpression(fetchXML);
                ec = service.RetrieveMultiple(query);
                if (ec.Entities.Count > 0)
                {
                    tracingService.Trace("drasavanusage rec found");
                    drasavanusage = ec.Entities[0];
                }
                else
                {
                    drasavanusage = CreateUsageRec(service, ref tracingService, licenseDetails, allowedLimitTrial, allowedLimitProd, encryptDecryptHandler);
                }
            }
            catch (Exception)
            {

            }
            return drasavanusage;
        }

        /// <summary>
        /// Creates the usage record for the license period. The limit depends on the whole days
        /// between the license start and end dates. A 365-day span gets allowedLimitProd (50000
        /// from the caller), and a 30-day span gets allowedLimitTrial (25000); any span of 180 days
        /// or more counts as production. The limit is stored both encrypted and as a plain integer.
        /// </summary>
        private Entity CreateUsageRec(IOrganizationService service, ref ITracingService tracingService, Dictionary<string, string> licenseDetails,
           int allowedLimitTrial, int allowedLimitProd, EncryptDecryptHandler encryptDecryptHandler)
        {
            Entity drasavanusage = null;
            int diffDate = 0;
            try
            {
                drasavanusage = new Entity("lorleza_drasavanusage");
                drasavanusage["lorleza_name"] = "Geocoding usage from " + licenseDetails["LicenseStartDate"] + " to " + licenseDetails["LicenseEndDate"];
                // Both dates are parsed by Convert.ToDateTime under the current culture and
                // reduced to their date part, so the time of day never changes the day count.
                diffDate = (Convert.ToDateTime(licenseDetails["LicenseEndDate"]).Date - Convert.ToDateTime(licenseDetails["LicenseStartDate"]).Date).Days;
                if (diffDate >= 180 || diffDate >= 365)
                {
                    drasavanusage["lorleza_allowedlimit"] = encryptDecryptHandler.Encrypt(allowedLimitProd.ToString());
                    drasavanusage["lorleza_allowedlimitplaintext"] = Convert.ToInt32(allowedLimitProd);
                }
                else
                {
                    drasavanusage["lorleza_allowedlimit"] = encryptDecryptHandler.Encrypt(allowedLimitTrial.ToString());
                    drasavanusage["lorleza_allowedlimitplaintext"] = Convert.ToInt32(allowedLimitTrial);
                }
                // The count starts as the plain string '0' rather than an encrypted value.
                // IsAllowGeocode reads '0' as zero without decrypting it.
                drasavanusage["lorleza_currentcount"] = "0";
                drasavanusage["lorleza_startdate"] = Convert.ToDateTime(licenseDetails["LicenseStartDate"]);
                drasavanusage["lorleza_enddate"] = Convert.ToDateTime(licenseDetails["LicenseEndDate"]);
                tracingService.Trace("drasavanusage before create");
                Guid id = service.Create(drasavanusage);
                tracingService.Trace("drasavanusage rec created");
                // The Id is set only after a successful create. If any earlier step throws, for
                // example on a missing LicenseStartDate key, the catch swallows it and the caller
                // receives the unsaved, partly filled entity with no Id.
                drasavanusage.Id = id;
            }
            catch (Exception)
            {

            }
            return drasavanusage;
        }


        /// <summary>
        /// Compares the decrypted allowed limit with the decrypted current count and refuses only
        /// when the count is strictly greater. For example, a limit of 50000 with a count of 50000
        /// still allows geocoding, while a count of 50001 refuses it. A missing limit column leaves
        /// the limit at 0. Any decryption or parse error is swallowed, and the result stays true.
        /// </summary>
        private bool IsAllowGeocode(IOrganizationService service, ref ITracingService tracingService, Entity drasavanusage, EncryptDecryptHandler encryptDecryptHandler)
        {
            string fetchXML = string.Empty;
            int allowedLimit = 0;
            int currentCount = 0;
            bool isAllowGeocode = true;
            try
            {
                if (drasavanusage != null)
                {
                    if (drasavanusage.Attributes.Contains("lorleza_allowedlimit"))
                    {
                        allowedLimit = Convert.ToInt32(encryptDecryptHandler.Decrypt(Convert.ToString(drasavanusage["lorleza_allowedlimit"])));
                        tracingService.Trace("allowedLimit " + allowedLimit);
                    }
                    // The value '0' is the plain starting value written by CreateUsageRec and is
                    // skipped; any other value goes through Decrypt before parsing.
                    if (drasavanusage.Attributes.Contains("lorleza_currentcount") && Convert.ToString(drasavanusage["lorleza_currentcount"]) != "0")
                    {
                        currentCount = Convert.ToInt32(encryptDecryptHandler.Decrypt(Convert.ToString(drasavanusage["lorleza_currentcount"])));
                        tracingService.Trace("currentCount " + currentCount);
                    }
                    if (allowedLimit < currentCount)
                    {
                        isAllowGeocode = false;
                    }
                    tracingService.Trace("isAllowGeocode " + isAllowGeocode.ToString());
                }
            }
            catch (Exception)
            {

            }
            return isAllowGeocode;
        }
        #endregion
        #region RetreiveEntityMap
        /// <summary>
        /// Looks up the lorleza_entitymap row whose lorleza_entityname equals the target's logical
        /// name in lower case; SecurityElement.Escape keeps quotes or angle brackets in the name
        /// from breaking the FetchXML. Only the first row is read. A mapped name is copied only
        /// when present and a string, so an unmapped part keeps its previous value. Returns true
        /// whenever a row exists, even if it maps nothing.
        /// </summary>
        private bool RetreiveEntityMap(ITracingService tracingService, IPluginExecutionContext context, IOrganizationService service, Entity target)
        {
            string _currentMethodName = "RetreiveEntityMap";
            string fetchXML = string.Empty;
            FetchExpression query = null;
            EntityCollection ec = null;
            bool ret = false;
            try
            {

                fetchXML = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'><entity name='lorleza_entitymap'><attribute name='lorleza_entitymapid' /><attribute name='lorleza_address_line1' /><attribute name='lorleza_address_line2' /><attribute name='lorleza_address_line3' /><attribute name='lorleza_city' /><attribute name='lorleza_county' /><attribute name='lorleza_state' /><attribute name='lorleza_country' /><attribute name='lorleza_zipcode' /><attribute name='lorleza_longitude' /><attribute name='lorleza_latitude' /><filter type='and'><condition attribute='lorleza_entityname' operator='eq' value='" + System.Security.SecurityElement.Escape(target.LogicalName.ToLower()) + "' /></filter></entity></fetch>";
                query = new FetchExpression(fetchXML);
                ec = service.RetrieveMultiple(query);
                tracingService.Trace("fetched theEntity Map");
                if (ec.Entities.Count != 0)
                {
                    ret = true;
                    if (ec.Entities[0].Attributes.Contains("lorleza_address_line1") && ec.Entities[0].Attributes["lorleza_address_line1"] is string)
                    {
                        inputAttrParams.AddressLine1 = Convert.ToString(ec.Entities[0].Attributes["lorleza_address_line1"]);
                    }

                    if (ec.Entities[0].Attributes.Contains("lorleza_address_line2") && ec.Entities[0].Attributes["lorleza_address_line2"] is string)
                    {
                        inputAttrParams.AddressLine2 = Convert.ToString(ec.Entities[0].Attributes["lorleza_address_line2"]);
                    }

                    if (ec.Entities[0].Attributes.Contains("lorleza_address_line3") && ec.Entities[0].Attributes["lorleza_address_line3"] is string)
                    {
                        inputAttrParams.AddressLine3 = Convert.ToString(ec.Entities[0].Attributes["lorleza_address_line3"]);
                    }

                    if (ec.Entities[0].Attributes.Contains("lorleza_city") && ec.Entities[0].Attributes["lorleza_city"] is string)
                    {
                        inputAttrParams.City = Convert.ToString(ec.Entities[0].Attributes["lorleza_city"]);
                    }

                    if (ec.Entities[0].Attributes.Contains("lorleza_county") && ec.Entities[0].Attributes["lorleza_county"] is string)
                    {
                        inputAttrParams.County = Convert.ToString(ec.Entities[0].Attributes["lorleza_county"]);
                    }

                    if (ec.Entities[0].Attributes.Contains("lorleza_state") && ec.Entities[0].Attributes["lorleza_state"] is string)
                    {
                        inputAttrParams.State = Convert.ToString(ec.Entities[0].Attributes["lorleza_state"]);
                    }

                    if (ec.Entities[0].Attributes.Contains("lorleza_country") && ec.Entities[0].Attributes["lorleza_country"] is string)
                    {
                        inputAttrParams.Country = Convert.ToString(ec.Entities[0].Attributes["lorleza_country"]);
                    }


                    if (ec.Entities[0].Attributes.Contains("lorleza_zipcode") && ec.Entities[0].Attributes["lorleza_zipcode"] is string)
                    {
                        inputAttrParams.ZipCode = Convert.ToString(ec.Entities[0].Attributes["lorleza_zipcode"]);
                    }

                    // The longitude and latitude entries hold the names of the columns that
                    // receive the coordinates, not coordinate values.
                    if (ec.Entities[0].Attributes.Contains("lorleza_longitude") && ec.Entities[0].Attributes["lorleza_longitude"] is string)
                    {
                        outputAttrParams.Longitude = Convert.ToString(ec.Entities[0].Attributes["lorleza_longitude"]);
                    }
                    if (ec.Entities[0].Attributes.Contains("lorleza_latitude") && ec.Entities[0].Attributes["lorleza_latitude"] is string)
                    {
                        outputAttrParams.Latitude = Convert.ToString(ec.Entities[0].Attributes["lorleza_latitude"]);
                    }
                }
                tracingService.Trace("Address Field is Set");
            }
            #region Catch

            catch (InvalidPluginExecutionException e)
            {
                throw new InvalidPluginExecutionException(_currentMethodName + " : " + e.Message);
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException(_currentMethodName + " : " + e.Message);
            }
            #endregion
            return ret;
        }
        #endregion

        #region CompareAddressAndSetAdd
        /// <summary>
        /// Reads each mapped address column from both images, stores the post value in inputAdd,
        /// and reports whether the two sets of values match. Matching ignores spaces and letter
        /// case and does not depend on position: each post value only has to equal some pre value.
        /// For example, pre ['1 Main St', 'Paris'] and post ['PARIS', '1mainst'] count as the same.
        /// With a null pre-image and at least one mapped column the result is false. With nothing
        /// mapped, both lists are empty and the result is also false.
        /// </summary>
        private bool CompareAddressAndSetAdd(Entity preImageEntity, Entity postImageEntity, ITracingService tracingService)
        {
            string _currentMethodName = "CompareAddressAndSetAdd ";
            bool isAddressSame = false;
            List<string> PreAddArray = new List<string>();
            List<string> postAddArray = new List<string>();
            try
            {

                // Pre and post values are added for the same mapped columns in the same order, so
                // the two lists have equal length whenever a pre-image is given.
                if (inputAttrParams != null && !string.IsNullOrEmpty(inputAttrParams.AddressLine1))
                {
                    if (preImageEntity != null)
                    {
                        PreAddArray.Add(GetFieldValue(preImageEntity, inputAttrParams.AddressLine1, tracingService));
                    }
                    string addressLine1 = GetFieldValue(postImageEntity, inputAttrParams.AddressLine1, tracingService);
                    postAddArray.Add(addressLine1);
                    inputAdd.AddressLine1 = addressLine1;
                }

                if (inputAttrParams != null && !string.IsNullOrEmpty(inputAttrParams.AddressLine2))
                {
                    if (preImageEntity != null)
                    {
                        PreAddArray.Add(GetFieldValue(preImageEntity, inputAttrParams.AddressLine2, tracingService));
                    }
                    string addressLine2 = GetFieldValue(postImageEntity, inputAttrParams.AddressLine2, tracingService);
                    postAddArray.Add(addressLine2);
                    inputAdd.AddressLine2 = addressLine2;
                }

                if (inputAttrParams != null && !string.IsNullOrEmpty(inputAttrParams.AddressLine3))
                {
                    if (preImageEntity != null)
                    {
                        PreAddArray.Add(GetFieldValue(preImageEntity, inputAttrParams.AddressLine3, tracingService));
                    }
                    string addressLine3 = GetFieldValue(postImageEntity, inputAttrParams.AddressLine3, tracingService);
                    postAddArray.Add(addressLine3);
                    inputAdd.AddressLine3 = addressLine3;
                }

                if (inputAttrParams != null && !string.IsNullOrEmpty(inputAttrParams.City))
                {
                    if (preImageEntity != null)
                    {
                        PreAddArray.Add(GetFieldValue(preImageEntity, inputAttrParams.City, tracingService));
                    }
                    string city = GetFieldValue(postImageEntity, inputAttrParams.City, tracingService);
                    postAddArray.Add(city);
                    inputAdd.City = city;
                }

                if (inputAttrParams != null && !string.IsNullOrEmpty(inputAttrParams.County))
                {
                    if (preImageEntity != null)
                    {
                        PreAddArray.Add(GetFieldValue(preImageEntity, inputAttrParams.County, tracingService));
                    }
                    string county = GetFieldValue(postImageEntity, inputAttrParams.County, tracingService);
                    postAddArray.Add(county);
                    inputAdd.County = county;
                }

                if (inputAttrParams != null && !string.IsNullOrEmpty(inputAttrParams.State))
                {
                    if (preImageEntity != null)
                    {
                        PreAddArray.Add(GetFieldValue(preImageEntity, inputAttrParams.State, tracingService));
                    }
                    string state = GetFieldValue(postImageEntity, inputAttrParams.State, tracingService);
                    postAddArray.Add(state);
                    inputAdd.State = state;
                }

                if (inputAttrParams != null && !string.IsNullOrEmpty(inputAttrParams.Country))
                {
                    if (preImageEntity != null)
                    {
                        PreAddArray.Add(GetFieldValue(preImageEntity, inputAttrParams.Country, tracingService));
                    }
                    string country = GetFieldValue(postImageEntity, inputAttrParams.Country, tracingService);
                    postAddArray.Add(country);
                    inputAdd.Country = country;
                }

                if (inputAttrParams != null && !string.IsNullOrEmpty(inputAttrParams.ZipCode))
                {
                    if (preImageEntity != null)
                    {
                        PreAddArray.Add(GetFieldValue(preImageEntity, inputAttrParams.ZipCode, tracingService));
                    }
                    string zipCode = GetFieldValue(postImageEntity, inputAttrParams.ZipCode, tracingService);
                    postAddArray.Add(zipCode);
                    inputAdd.ZipCode = zipCode;
                }
                // The lengths differ only when no pre-image was passed and at least one column is
                // mapped, as on Create.
                if (PreAddArray.Count() != postAddArray.Count())
                {
                    isAddressSame = false;
                }
                else
                {
                    for (int i = 0; i < postAddArray.Count(); i++)
                    {
                        if (PreAddArray.Any(x => x.Replace(" ", "").Trim().ToLower() == postAddArray[i].Replace(" ", "").Trim().ToLower()))
                        {
                            isAddressSame = true;
                        }
                        else
                        {
                            isAddressSame = false;
                            break;
                        }
                    }
                }
            }
            #region Catch

            catch (InvalidPluginExecutionException e)
            {
                throw new InvalidPluginExecutionException(_currentMethodName + " : " + e.Message);
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException(_currentMethodName + " : " + e.Message);
            }
            #endregion
            return isAddressSame;
        }
        #endregion

        #region GetFieldValue
        /// <summary>
        /// Turns one column of an image into text for comparison and geocoding. Strings are kept as
        /// they are, lookups become the referenced record's Name, and option sets become their
        /// label from FormattedValues. Any other type, a missing column, a null image or any
        /// exception gives the empty string, and the finally block traces the value on every path.
        /// </summary>
        private string GetFieldValue(Entity imageEntity, string column, ITracingService tracingService)
        {
            string _currentMethodName = "GetFieldValue";
            string fieldValue = string.Empty;
            string fieldType = string.Empty;
            #region try - catch

            try
            {
                tracingService.Trace("In GetFieldValue: " + column);
                if ((imageEntity != null) && (imageEntity.Attributes.Contains(column)))
                {
                    tracingService.Trace("Inside imageEntity");
                    try
                    {
                        // The lower-cased runtime type name picks the conversion below; an
                        // OptionSetValue column, for example, yields 'optionsetvalue', while Money
                        // or integer columns fall to the default case.
                        fieldType = imageEntity[column].GetType().Name.ToLowerInvariant();
                        tracingService.Trace("Type: " + imageEntity[column].GetType().Name.ToLowerInvariant());
                    }
                    catch (Exception ex)
                    { }
                    switch (fieldType)
                    {
                        case "string":
                            fieldValue = Convert.ToString(imageEntity.GetAttributeValue<string>(column));
                            break;
                        case "entityreference":
                            fieldValue = imageEntity.GetAttributeValue<EntityReference>(column) == null ? "" : imageEntity.GetAttributeValue<EntityReference>(column).Name;
                            break;
                        case "optionsetvalue":
                            // The label from FormattedValues is used, not the numeric option
                            // value. When no label is present, the indexer throws and the outer
                            // catch leaves the result empty.
                            fieldValue = imageEntity.FormattedValues[column];
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (System.Exception e)
            {
            }
            #endregion try - catch

            #region catch and return value
            finally
            {
                tracingService.Trace("fieldValue: " + fieldValue);
            }
            #endregion catch and return value

            return fieldValue;
        }

        #endregion

        /// <summary>
        /// Executes a global action
        /// </summary>
        public void ExecuteCustomGlobalAction(IOrganizationService service, string actionName)
        {
            // Runs the named action with no input parameters and discards its response. Any
            // failure is rethrown as a plain Exception carrying only the message, and
            // LicenseValidationsSuccess then wraps it under its own name.
            try
            {
                // Now create a generic request and set it's request name
                OrganizationRequest request1 = new OrganizationRequest(actionName);
                // Execute the request
                OrganizationResponse response = service.Execute(request1);
            }
            catch (Exception ex)
            {

                throw new Exception(ex.Message);
            }
        }
    }
}
