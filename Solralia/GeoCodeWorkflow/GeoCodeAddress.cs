/*
 * Geocodes an address as a custom workflow step: it checks the license, enforces a usage quota,
 * builds one address string from the optional input parts, sends it to GeoCodingHandler, and then
 * either writes the coordinates onto a customeraddress record or returns them as output arguments.
 * Execute drives the flow. RetrieveDrasavanUsage finds the active lorleza_drasavanusage record, or
 * creates one through CreateUsageRec, and IsAllowGeocode compares that record's decrypted limit
 * and count. The quota check is skipped when the decrypted additional license details set
 * ownbingmapKeyflag to true. Any failure inside Execute surfaces as an
 * InvalidPluginExecutionException carrying the original message.
 */
using System;
using System.Activities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using Solralia;
using Solralia.Drasavan;
using Solralia.Drasavan.Geocoding;

namespace GeoCodeWorkflow
{
    public sealed class GeoCodeAddress : CodeActivity
    {
        /// <summary>
        /// Every input is optional: a null part is skipped when the address string is built. The
        /// parts are concatenated in the order Execute checks them, not the order they are declared
        /// here, so County comes before City.
        /// </summary>
        [Input("Street1")]
        public InArgument<string> AddressLine1 { get; set; }

        [Input("Street2")]
        public InArgument<string> AddressLine2 { get; set; }

        [Input("Street3")]
        public InArgument<string> AddressLine3 { get; set; }

        [Input("City")]
        public InArgument<string> City { get; set; }

        [Input("StateOrProvince")]
        public InArgument<string> State { get; set; }

        [Input("County")]
        public InArgument<string> County { get; set; }

        [Input("Country")]
        public InArgument<string> Country { get; set; }

        [Input("Zip/PostalCode")]
        public InArgument<string> ZipCode { get; set; }


        /// <summary>
        /// The Latitude, Longitude and Rating outputs are set only when geocoding returns a result
        /// and the primary entity is not customeraddress; ErrorMessage is never set in Execute.
        /// </summary>
        [Output("Latitude")]
        public OutArgument<decimal> Latitude { get; set; }

        [Output("Longitude")]
        public OutArgument<decimal> Longitude { get; set; }

        [Output("Rating")]
        public OutArgument<string> Rating { get; set; }

        [Output("ErrorMessage")]
        public OutArgument<string> ErrorMessage { get; set; }

        protected override void Execute(CodeActivityContext executionContext)
        {
            var dictAddress = new System.Collections.Generic.Dictionary<string, string>();
            var address = string.Empty;
            GeoCodingHandler geoCodingHandler = null;
            RetrieveLocation objResult = null;
            ITracingService tracingService = null;
            IWorkflowContext context = null;
            IOrganizationServiceFactory factory = null;
            IOrganizationService service = null;
            LicenseValidations lv = null;
            var licenseDetailsResult = new System.Collections.Generic.Dictionary<string, string>();
            Entity ent = null;
            // The same text is used as the exception message and placed in the dictionary handed
            // to the alert when the quota check fails.
            string messageText = "You have exhausted geocoding limit, no further records can be geocoded. please conatct your CRM administrator for further extension.";
            // These are the default quotas written to a new usage record; CreateUsageRec picks one
            // of them from the license duration.
            int allowedLimitTrial = 25000;
            int allowedLimitProd = 50000;
            EncryptDecryptHandler eh = new EncryptDecryptHandler();
            var geocoderName = string.Empty;

            try
            {
                //// Create the context
                tracingService = executionContext.GetExtension<ITracingService>();
                context = executionContext.GetExtension<IWorkflowContext>();
                // Without a workflow context no service can be created, so the step ends silently
                // and leaves all outputs unset.
                if (context == null)
                    return;
                factory = executionContext.GetExtension<IOrganizationServiceFactory>();
                // Requests run as the user named in the workflow context, so that user's
                // privileges apply to the usage query, the record creation and the address update
                // below.
                service = factory.CreateOrganizationService(context.UserId);
                tracingService.Trace("** Start WF **");
                geoCodingHandler = new GeoCodingHandler();
                geocoderName = !string.IsNullOrEmpty(context.OrganizationName) ? context.OrganizationName : string.Empty;

                lv = new LicenseValidations();
                var licenseDetails = new System.Collections.Generic.Dictionary<string, string>();
                // A non-empty result means the license check failed. licenseDetails is passed by
                // ref, and its contents after the call feed the key decryption and the usage
                // record below.
                licenseDetailsResult = lv.LicenseValidation(service, geocoderName, tracingService, "Drasavan", ref licenseDetails);

                if (licenseDetailsResult.Count > 0)
                {
                    // The thrown text comes from the Message entry; if that entry is absent, the
                    // KeyNotFoundException is caught below and rethrown with its own message
                    // instead.
                    throw new InvalidPluginExecutionException(licenseDetailsResult["Message"]);
                }

                Decryption decryption = null;
                string decryptedLicenseKey = string.Empty;
                string decryptedAdditionalDetails = string.Empty;
                bool useOwnMapKey = false;
                var decryptedLicenseData = new System.Collections.Generic.Dictionary<string, string>();
                var additionalDetails = new System.Collections.Generic.Dictionary<string, string>();

                // Without a LicenseKey entry nothing is decrypted, useOwnMapKey stays false, and
                // the quota check runs.
                if (licenseDetails.Count > 0 && licenseDetails.ContainsKey("LicenseKey"))
                {
                    decryption = new Decryption();
                    decryptedLicenseKey = decryption.decryptKey(licenseDetails["LicenseKey"]);
                    decryptedLicenseData = lv.GetDecryptedData(decryptedLicenseKey, tracingService);
                    if (licenseDetails.ContainsKey("AddtionalDetails"))
                    {
                        decryptedAdditionalDetails = decryption.decryptKey(licenseDetails["AddtionalDetails"]);
                        additionalDetails = lv.GetDecryptedData(decryptedAdditionalDetails, tracingService);
                    }
                    // additionalDetails stays empty when AddtionalDetails is absent, so the flag
                    // then defaults to false. Convert.ToBoolean accepts only True or False text,
                    // case-insensitive; any other value throws and ends the step.
                    if (additionalDetails.ContainsKey("ownbingmapKeyflag"))
                    {
                        useOwnMapKey = Convert.ToBoolean(additionalDetails["ownbingmapKeyflag"].ToString());
                    }
                }
                tracingService.Trace("checkuserownkey: " + useOwnMapKey.ToString());

                //// Usage is tracked only when the client does not use their own map key
                if (!useOwnMapKey)
                {
                    // This is null only when the usage query throws; geocoding then proceeds
                    // without any quota check.
                    ent = RetrieveDrasavanUsage(service, ref tracingService, licenseDetails, allowedLimitTrial, allowedLimitProd, eh);

                    if (ent != null)
                    {
                        var result = IsAllowGeocode(service, ref tracingService, ent, eh);
                        if (!result)
                        {
                            // The result dictionary is overwritten with the quota message before
                            // it is handed to createAndSendEmail, and the step then fails with the
                            // same text.
                            licenseDetailsResult["IsValid"] = "false";
                            licenseDetailsResult["Message"] = messageText;
                            tracingService.Trace("Message: " + messageText);
                            //// send email alert here
                            lv.createAndSendEmail(service, licenseDetailsResult, decryptedLicenseData, licenseDetails, tracingService);
                            throw new InvalidPluginExecutionException(messageText);
                        }
                    }
                }

                // Geocoding runs only if at least one part is non-null. An empty string counts as
                // present and contributes just a space.
                if (AddressLine1.Get(executionContext) != null || AddressLine2.Get(executionContext) != null || AddressLine3.Get(executionContext) != null
                    || City.Get(executionContext) != null || State.Get(executionContext) != null || County.Get(executionContext) != null
                    || ZipCode.Get(executionContext) != null || Country.Get(executionContext) != null)
                {
                    // Each present part is appended followed by a space. Example: with only
                    // AddressLine1 "A" and Country "B" set, address becomes "A B " with a trailing
                    // space, and dictAddress holds two keys.
                    if (AddressLine1.Get(executionContext) != null)
                    {
                        dictAddress.Add("ADDRESSLINE1", AddressLine1.Get(executionContext));
                        address = address + AddressLine1.Get(executionContext) + " ";
                    }
                    if (AddressLine2.Get(executionContext) != null)
                    {
                        dictAddress.Add("ADDRESSLINE2", AddressLine2.Get(executionContext));
                        address = address + AddressLine2.Get(executionContext) + " ";
                    }
                    if (AddressLine3.Get(executionContext) != null)
                    {
                        dictAddress.Add("ADDRESSLINE3", AddressLine3.Get(executionContext));
                        address = address + AddressLine3.Get(executionContext) + " ";
                    }
                    if (County.Get(executionContext) != null)
                    {
                        dictAddress.Add("COUNTY", County.Get(executionContext));
                        address = address + County.Get(executionContext) + " ";
                    }
                    if (City.Get(executionContext) != null)
                    {
                        dictAddress.Add("CITY", City.Get(executionContext));
                        address = address + City.Get(executionContext) + " ";
                    }
                    if (State.Get(executionContext) != null)
                    {
                        dictAddress.Add("STATE", State.Get(executionContext));
                        address = address + State.Get(executionContext) + " ";
                    }
                    if (ZipCode.Get(executionContext) != null)
                    {
                        dictAddress.Add("ZIPCODE", ZipCode.Get(executionContext));
                        address = address + ZipCode.Get(executionContext) + " ";
                    }
                    if (Country.Get(executionContext) != null)
                    {
                        dictAddress.Add("COUNTRY", Country.Get(executionContext));
                        address = address + Country.Get(executionContext) + " ";
                    }
                    tracingService.Trace("Address: " + address);
                    // The combined string is the only address data given to the geocoder;
                    // dictAddress is not passed on.
                    objResult = geoCodingHandler.GeoCode(service, address, ref tracingService);
                    // The global action runs right after geocoding, whether or not a result came
                    // back. If it throws, the step fails and no coordinates are saved or returned.
                    ExecuteCustomGlobalAction(service, "lorleza_SolraliaDrasavanGeoCodingAction");

                    if (objResult != null)
                    {
                        tracingService.Trace("latitude: " + objResult.latitude);
                        tracingService.Trace("longitude: " + objResult.longitude);

                        // For customeraddress, the coordinates go straight onto the triggering
                        // record as doubles and the output arguments stay unset. Any other entity
                        // receives them only as outputs, together with Rating.
                        if (context.PrimaryEntityName.ToLowerInvariant() == "customeraddress")
                        {
                            var entCustAddress = new Entity();
                            entCustAddress.LogicalName = "customeraddress";
                            // Only the two coordinate attributes are set on this Entity, so the
                            // Update changes just those fields of the record.
                            entCustAddress.Id = context.PrimaryEntityId;
                            entCustAddress["latitude"] = Convert.ToDouble(objResult.latitude);
                            entCustAddress["longitude"] = Convert.ToDouble(objResult.longitude);
                            service.Update(entCustAddress);
                        }
                        else
                        {
                            Latitude.Set(executionContext, objResult.latitude);
                            Longitude.Set(executionContext, objResult.longitude);
                            Rating.Set(executionContext, objResult.rating);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure, including license and quota failures already raised as
                // InvalidPluginExecutionException, is rewrapped with only its message, so the
                // original stack and inner exception are dropped.
                throw new InvalidPluginExecutionException(e.Message);
            }
        }

        /// <summary>
        /// Takes the first active record returned. The fetch has no ordering, so if several usage
        /// records are active, the one chosen depends on result order. If none exists, a new one is
        /// created from licenseDetails.
        /// </summary>
        private Entity RetrieveDrasavanUsage(IOrganizationService service, ref ITracingService tracingService, System.Collections.Generic.Dictionary<string, string> licenseDetails, int allowedLimitTrial, int allowedLimitProd, EncryptDecryptHandler encryptDecryptHandler)
        {
            string fetchStrUages = string.Empty;

            Entity ent = null;
            try
            {
                fetchStrUages = @"<fetch version='1.0' output-format='xml-platform' no-lock ='true' mapping='logical' distinct='false'>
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


                FetchExpression queryExpUages = new FetchExpression(fetchStrUages);
                EntityCollection ecUages = service.RetrieveMultiple(queryExpUages);

                if (ecUages.Entities.Count > 0)
                {
                    tracingService.Trace("drasavanusage rec found");
                    ent = ecUages.Entities[0];
                }
                else
                {
                    ent = CreateUsageRec(service, ref tracingService, licenseDetails, allowedLimitTrial, allowedLimitProd, encryptDecryptHandler);
                }
            }
            catch (Exception)
            {
                // Only a failure of the query or of the result handling lands here, because
                // CreateUsageRec handles its own exceptions; a null return makes Execute skip the
                // quota check.
                ent = null;
            }

            return ent;
        }

        /// <summary>
        /// Builds and saves the usage record for the license period. The limit is stored twice:
        /// encrypted in lorleza_allowedlimit, which IsAllowGeocode reads back, and as a plain
        /// integer.
        /// </summary>
        private Entity CreateUsageRec(IOrganizationService service, ref ITracingService tracingService, System.Collections.Generic.Dictionary<string, string> licenseDetails, int allowedLimitTrial, int allowedLimitProd, EncryptDecryptHandler encryptDecryptHandler)
        {
            Entity ent = null;
            int daysCount = 0;
            try
            {
                ent = new Entity("lorleza_drasavanusage");
                // This requires LicenseStartDate and LicenseEndDate keys. If either is missing or
                // is not a date, the exception is caught below, and the returned entity is partly
                // filled and has no Id set.
                ent["lorleza_name"] = "Geocoding usage from " + licenseDetails["LicenseStartDate"] + " to " + licenseDetails["LicenseEndDate"];
                // Counts whole days between the start and end dates. Example: a span of 200 days
                // takes the production limit of 50000, and a span of 90 days takes the trial limit
                // of 25000. Any span of 180 days or more takes the first branch.
                daysCount = (Convert.ToDateTime(licenseDetails["LicenseEndDate"]).Date - Convert.ToDateTime(licenseDetails["LicenseStartDate"]).Date).Days;
                if (daysCount >= 180 || daysCount >= 365)
                {
                    ent["lorleza_allowedlimit"] = encryptDecryptHandler.Encrypt(allowedLimitProd.ToString());
                    ent["lorleza_allowedlimitplaintext"] = Convert.ToInt32(allowedLimitProd);
                }
                else
                {
                    ent["lorleza_allowedlimit"] = encryptDecryptHandler.Encrypt(allowedLimitTrial.ToString());
                    ent["lorleza_allowedlimitplaintext"] = Convert.ToInt32(allowedLimitTrial);
                }

                // The count starts as the plain text "0", not encrypted; IsAllowGeocode treats
                // that exact string as zero instead of decrypting it.
                ent["lorleza_currentcount"] = "0";
                ent["lorleza_startdate"] = Convert.ToDateTime(licenseDetails["LicenseStartDate"]);
                ent["lorleza_enddate"] = Convert.ToDateTime(licenseDetails["LicenseEndDate"]);
                tracingService.Trace("drasavanusage before create");
                var id = service.Create(ent);
                tracingService.Trace("drasavanusage rec created");
                // The returned entity is not re-read, so it holds only the values set here plus
                // the new Id.
                ent.Id = id;
            }
            catch (Exception)
            {

            }
            return ent;
        }

        /// <summary>
        /// Returns false when the count exceeds the limit, or when either value cannot be decrypted
        /// or parsed. A null record or a missing attribute leaves that value at 0, so with no limit
        /// attribute any nonzero count blocks geocoding.
        /// </summary>
        private bool IsAllowGeocode(IOrganizationService service, ref ITracingService tracingService, Entity drasavanusage, EncryptDecryptHandler encryptDecryptHandler)
        {
            string messageText = string.Empty;
            int allowedLimit = 0;
            int currentCount = 0;
            bool finalResult = true;

            try
            {
                if (drasavanusage != null)
                {
                    if (drasavanusage.Attributes.Contains("lorleza_allowedlimit"))
                    {
                        allowedLimit = Convert.ToInt32(encryptDecryptHandler.Decrypt(Convert.ToString(drasavanusage["lorleza_allowedlimit"])));
                        tracingService.Trace("allowedLimit " + allowedLimit);
                    }

                    // A count that is still the plain "0" written by CreateUsageRec is skipped
                    // here, because decrypting it would fail.
                    if (drasavanusage.Attributes.Contains("lorleza_currentcount") && Convert.ToString(drasavanusage["lorleza_currentcount"]) != "0")
                    {
                        currentCount = Convert.ToInt32(encryptDecryptHandler.Decrypt(Convert.ToString(drasavanusage["lorleza_currentcount"])));
                        tracingService.Trace("currentCount " + currentCount);
                    }


                    // Equal values still pass. With a limit of 25000, a count of 25000 allows the
                    // call and a count of 25001 blocks it.
                    if (allowedLimit < currentCount)
                    {
                        finalResult = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // A decryption or parse failure blocks geocoding instead of letting it through
                // unchecked.
                tracingService.Trace("Usage limit could not be read: " + ex.Message);
                finalResult = false;
            }
            return finalResult;
        }

        //Custom Global Action for Geocode Address
        public void ExecuteCustomGlobalAction(IOrganizationService service, string actionName)
        {
            try
            {
                // Runs the named action with no parameters; the response is not read.
                OrganizationRequest globalReq = new OrganizationRequest(actionName);
                OrganizationResponse globalRes = service.Execute(globalReq);
            }
            catch (Exception ex)
            {
                // Rethrows as a plain Exception carrying only the message; Execute's catch then
                // wraps that message once more as an InvalidPluginExecutionException.
                throw new Exception(ex.Message);
            }
        }
    }
}
