/*
 * Validates a product license held in a CRM record and, when a check fails, may email a
 * notification. LicenseValidation reads the active license record for the product, decrypts its
 * key and its optional additional-details field, and parses each into a key/value dictionary.
 * ValidateLicDetails then runs its checks in a fixed order and stops at the first one that returns
 * a non-empty result. The _product field is set first and drives the record query, the team query
 * and the email text. Settings decrypted from the license replace _notification before any email
 * is decided, and a send interval is checked against the record's last-notification time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Solralia.Drasavan.AssignTerritory;
using Solralia.Drasavan.AssignTerritoryWorkflow;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;
using System.Activities;
using Microsoft.Crm.Sdk.Messages;



namespace Solralia
{ 
    // LicenseValidation - The Consumer class.
    public class LicenseValidations
    {
        #region global members

        /// <summary>
        /// Product for the current call. LicenseValidation sets it before anything else reads it.
        /// The fetch queries use it lower-cased and XML-escaped, and the email placeholders use it
        /// as given.
        /// </summary>
        string _product = "";

        /// <summary>
        /// Starts with the defaults: empty From and To, and NotifyInterval "0". GetNotificationData
        /// replaces it only when the decrypted license has a key containing "notification".
        /// </summary>
        Notification _notification = new Notification();

        #endregion global members

        #region Consumer's Methods

        ///<summary>
        /// Fetches license details and checks for validation.
        ///</summary>
        /// <returns>
        /// Return isLicenseValid status
        /// </returns>
        /// <param name="service">
        /// service Object
        /// </param>
        /// <param name="addtionalData">
        /// Dictionary containing aditional details
        /// </param>
        /// <param name="orgName">
        /// Organization Name
        /// </param>
        /// <param name="tracingService">
        /// tracingService Object
        /// </param>
        /// <param name="productName">
        /// productName Name
        /// </param>
        public const string MSG_PRODUCT = "Invalid product name: Licensed product name: ";
        public const string MSG_ORGANIZATION = "Invalid organization name: Licensed organization name: ";
        public const string MSG_SERVER = "Invalid server name. Licensed server name: ";
        public const string MSG_CRMVERSION = "Invalid CRM Version. Licensed CRM Version: ";
        /// <summary>
        /// ValidateLicensePeriod appends the licensed end date, converted to a DateTime, to this
        /// text.
        /// </summary>
        public const string MSG_LICENSEPERIOD = "License period expired. License expired on: ";
        public const string MSG_MAINTENACEPERIOD = "Maintenance period expired. Maintenance expired on: ";
        /// <summary>
        /// ValidateUserCount appends the licensed count as it appears in the decrypted data.
        /// </summary>
        public const string MSG_USERLICENSES = "Active user count exceeds the user license limit. Licensed user count: ";
        /// <summary>
        /// validateLicenseKey puts the field key in place of FIELDNAME and then appends both values
        /// in angle brackets.
        /// </summary>
        public const string MSG_FILETAMPARED = "License file has been tampered with [Tampered field: FIELDNAME]";
        /// <summary>
        /// LicenseValidation fills the PRODUCTNAME and ORGNAME placeholders when no usable license
        /// record is found.
        /// </summary>
        public const string MSG_LICENSEMISSING = "License missing for product [PRODUCTNAME] and org [ORGNAME]";
        public const string MSG_DUPLICENSE = "More than 1 license found for product[PRODUCTNAME]";
        /// <summary>
        /// Returns an empty dictionary when productName is empty. A failed check returns "IsValid"
        /// = "false" and a "Message", plus "VersionMismatch" for a CRM version failure.
        /// addtionalData is replaced through the ref parameter only when the record has additional
        /// details; otherwise the caller's dictionary is left as it was. Any exception reaches the
        /// caller as a plain Exception that carries only the inner message.
        /// </summary>
        public Dictionary<string, string> LicenseValidation(IOrganizationService service, string orgName, ITracingService tracingService, string productName, ref Dictionary<string, string> addtionalData)
        {

            Dictionary<string, string> licenseValidation = new Dictionary<string, string>();
            Dictionary<string, string> licenseDetails = new Dictionary<string, string>();
            Dictionary<string, string> decryptedLicenseDetails = new Dictionary<string, string>();
            Decryption decrypt = null;
            string licenseKey = string.Empty;
            string addtionalDetails = string.Empty;
            try
            {
                // A null or empty product name returns at once, so no query, validation or email
                // takes place.
                if (string.IsNullOrEmpty(productName))
                {
                    return licenseValidation;
                }
                // Must be set before ReadLicenseRecord runs, because the fetch filter is built
                // from this field.
                _product = productName;
                // Read license records
                licenseDetails = ReadLicenseRecord(service);

                // decrypt license key
                if (licenseDetails.Count > 0 && licenseDetails.ContainsKey("LicenseKey"))
                {
                    // The stored key is decrypted to plain text, and GetDecryptedData parses that
                    // text into fields. The same Decryption instance is reused below for the
                    // additional details.
                    decrypt = new Decryption();
                    licenseKey = decrypt.decryptKey(licenseDetails["LicenseKey"]);

                    // Get descrypted license details
                    decryptedLicenseDetails = GetDecryptedData(licenseKey, tracingService);

                    //get additional details
                    if (licenseDetails.ContainsKey("AddtionalDetails"))
                    {
                        // Decrypted and parsed the same way as the license key. Because the
                        // parameter is a ref, the parsed dictionary replaces the caller's
                        // dictionary.
                        addtionalDetails = decrypt.decryptKey(licenseDetails["AddtionalDetails"]);
                        addtionalData = GetDecryptedData(addtionalDetails, tracingService);

                    }
                    // validate license key
                    licenseValidation = ValidateLicDetails(decryptedLicenseDetails, licenseDetails, service, tracingService);       
                }
                else
                {
                    // Reached when no active record matched or the record had no key. For example,
                    // product "Sales" and org "Org1" give "License missing for product [Sales] and
                    // org [Org1]". This path returns before the email logic runs.
                    licenseValidation["IsValid"] = "false";
                    licenseValidation["Message"] = MSG_LICENSEMISSING.Replace("PRODUCTNAME", _product).Replace("ORGNAME", orgName);
                    return licenseValidation;
                }

                //send Email in case of invalid or expired Solralia license key file
                if (licenseValidation.Count > 0 && decryptedLicenseDetails.Count > 0)
                {
                    // get notification data
                    GetNotificationData(decryptedLicenseDetails);

                    // send eMail if notification object exists
                    if (!(string.IsNullOrEmpty(_notification.From) || (string.IsNullOrEmpty(_notification.To) && _notification.NotifyToSolralia == false)))
                    {   
                        // if license notificatin has been send before
                        if (licenseDetails.Keys.Contains("LastNotificationSent") && !string.IsNullOrEmpty(licenseDetails["LastNotificationSent"]))
                        {
                            // Emails are considered only when From is set and either To is set or
                            // the account-notify flag is on. If a previous send time is stored,
                            // IsEmailNotificationSent decides whether the interval has passed. If
                            // none is stored, the email goes out at once.
                            if (!IsEmailNotificationSent(service, licenseDetails, licenseValidation, decryptedLicenseDetails))
                            {
                                CreateSendEmail(service, licenseDetails, licenseValidation);
                            }
                        }
                        else
                        {
                            CreateSendEmail(service, licenseDetails, licenseValidation);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The rethrow keeps only the message text. An InvalidPluginExecutionException
                // thrown by a validator therefore reaches the caller as a plain Exception.
                throw new Exception(ex.Message);
            }
            return licenseValidation;
        }

        /// <summary>
        /// This method reads the license record
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        private Dictionary<string, string> ReadLicenseRecord(IOrganizationService service)
        {
            string qFetch = "";
            // Put in front of the error message so that the rethrown exception names the method
            // that failed.
            string strMethodName = "ReadLicenseRecord ";
            FetchExpression fetchExp = null;
            EntityCollection entityCollection = null;
            Dictionary<string, string> licenseDetails = new Dictionary<string, string>();
            try
            {

                //Create fetch xml string with column name to get license details from license entity
                //filter condition
                // 1. product.
                qFetch = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                   <entity name='lorleza_inogiclicensedetails'>
                   <attribute name='lorleza_inogiclicensedetailsid' />
                   <attribute name='lorleza_name' />
                   <attribute name='lorleza_userlicenses' />
                   <attribute name='statecode' />
                   <attribute name='lorleza_specialcase' />
                   <attribute name='lorleza_server' />
                   <attribute name='lorleza_productname' />
                   <attribute name='lorleza_organization' />
                   <attribute name='lorleza_maintenancestartdate' />
                   <attribute name='lorleza_maintenanceenddate' />
                   <attribute name='lorleza_licensetype' />
                   <attribute name='lorleza_licensestartdate' />
                   <attribute name='lorleza_licensekey' />
                   <attribute name='lorleza_licenseid' />
                   <attribute name='lorleza_licenseenddate' />
                   <attribute name='lorleza_customer' />
                   <attribute name='lorleza_crmversion' />
                   <attribute name='lorleza_lastnotificationsent' />
                   <attribute name='lorleza_additionaldetails' />
                   <filter type='and'>
                   <condition attribute='lorleza_productname' operator='eq' value='" + System.Security.SecurityElement.Escape(_product.ToLowerInvariant()) + @"' />
                    <condition attribute='statecode' operator='eq' value='0' />
                   </filter>
                   </entity>
                   </fetch>";
                // The query matches active records (statecode 0) whose product name equals the
                // lower-cased _product. Escaping keeps quotes or angle brackets in the name from
                // changing the fetch XML.
                fetchExp = new FetchExpression(qFetch);

                // fetch results
                entityCollection = service.RetrieveMultiple(fetchExp);
                // Only the first returned record is read, and any further matches are ignored.
                // With no match the dictionary stays empty, and LicenseValidation reports the
                // license as missing.
                if (entityCollection.Entities.Count > 0)
                {
                    //In case of fidning more than one license record for same product
                    Entity licenseEntity = entityCollection.Entities[0];
                    // The logical name and the id are needed later: GetEmailTemplate instantiates
                    // the template against this record, and the last-notification time is written
                    // back to it.
                    licenseDetails.Add("EntityPrimaryName", licenseEntity.LogicalName);
                    // Only attributes the record holds are added, so a blank column gives no key
                    // and validateLicenseKey skips that field. Each of the four dates is converted
                    // to universal time, cut to the date and written as a short date string.
                    // GetDecryptedData gives the decrypted dates the same form, so the two can be
                    // compared as strings.
                    licenseDetails.Add("RecordId", licenseEntity.Id.ToString());

                    // if customer field contains value
                    if (licenseEntity.Attributes.ContainsKey("lorleza_customer"))
                        licenseDetails.Add("Customer", Convert.ToString(licenseEntity.Attributes["lorleza_customer"]));

                    //if product name field contains value
                    if (licenseEntity.Attributes.ContainsKey("lorleza_productname"))
                        licenseDetails.Add("Product", Convert.ToString(licenseEntity.Attributes["lorleza_productname"]));

                    //if organization name field contains value
                    if (licenseEntity.Attributes.ContainsKey("lorleza_organization"))
                        licenseDetails.Add("Organization", Convert.ToString(licenseEntity.Attributes["lorleza_organization"]));

                    //if server name field contains value
                    if (licenseEntity.Attributes.ContainsKey("lorleza_server"))
                        licenseDetails.Add("Server", Convert.ToString(licenseEntity.Attributes["lorleza_server"]));

                    //if CRM version field contains value
                    if (licenseEntity.Attributes.ContainsKey("lorleza_crmversion"))
                        licenseDetails.Add("CRMVersion", Convert.ToString(licenseEntity.Attributes["lorleza_crmversion"]));


                    //if license type field contains value
                    if (licenseEntity.Attributes.ContainsKey("lorleza_licensetype"))
                        licenseDetails.Add("LicenseType", Convert.ToString(licenseEntity.Attributes["lorleza_licensetype"]));

                    //if license startdate  field contains value
                    if (licenseEntity.Attributes.ContainsKey("lorleza_licensestartdate"))
                        licenseDetails.Add("LicenseStartDate", Convert.ToDateTime(licenseEntity.Attributes["lorleza_licensestartdate"].ToString()).ToUniversalTime().Date.ToShortDateString());

                    //if license end date field contains value
                    if (licenseEntity.Attributes.ContainsKey("lorleza_licenseenddate"))
                        licenseDetails.Add("LicenseEndDate", Convert.ToDateTime(licenseEntity.Attributes["lorleza_licenseenddate"].ToString()).ToUniversalTime().Date.ToShortDateString());

                    //if maintenance startdate field contains value
                    if (licenseEntity.Attributes.ContainsKey("lorleza_maintenancestartdate"))
                        licenseDetails.Add("MaintenanceStartDate", Convert.ToDateTime(licenseEntity.Attributes["lorleza_maintenancestartdate"].ToString()).ToUniversalTime().Date.ToShortDateString());
                    
                    //if maintenance end field contains value
                    if (licenseEntity.Attributes.ContainsKey("lorleza_maintenanceenddate"))
                        licenseDetails.Add("MaintenanceEndDate", Convert.ToDateTime(licenseEntity.Attributes["lorleza_maintenanceenddate"].ToString()).ToUniversalTime().Date.ToShortDateString());

                    //if user license field contains value
                    if (licenseEntity.Attributes.ContainsKey("lorleza_userlicenses"))
                        licenseDetails.Add("UserLicenses", Convert.ToString(licenseEntity.Attributes["lorleza_userlicenses"]));

                    //if special case field contains value
                    if (licenseEntity.Attributes.ContainsKey("lorleza_specialcase"))
                        licenseDetails.Add("SpecialCase", Convert.ToString(licenseEntity.Attributes["lorleza_specialcase"]));

                    //if license id field contains value
                    if (licenseEntity.Attributes.ContainsKey("lorleza_licenseid"))
                        licenseDetails.Add("LicenseId", Convert.ToString(licenseEntity.Attributes["lorleza_licenseid"]));

                    //if license key field contains value
                    if (licenseEntity.Attributes.ContainsKey("lorleza_licensekey"))
                        licenseDetails.Add("LicenseKey", Convert.ToString(licenseEntity.Attributes["lorleza_licensekey"]));

                    //if last notification sent field contains value
                    if (licenseEntity.Attributes.ContainsKey("lorleza_lastnotificationsent"))
                        licenseDetails.Add("LastNotificationSent", Convert.ToString(licenseEntity.Attributes["lorleza_lastnotificationsent"]));

                    //if additional details field contains value
                    if (licenseEntity.Attributes.ContainsKey("lorleza_additionaldetails"))
                        licenseDetails.Add("AddtionalDetails", Convert.ToString(licenseEntity.Attributes["lorleza_additionaldetails"]));
                  
                }
            }
            catch (Exception ex)
            {
                
                // The method name is prefixed so the failing step shows in the message that
                // reaches the caller.
                throw new Exception(strMethodName + ex.Message); 
            }
            // Empty when no active record matched the product.
            return licenseDetails;
        }

        /// <summary>
        /// Read decrypted license data and split data to get key value pair 
        /// </summary>
        /// <param name="licenseKey"></param>
        /// <returns></returns>
        private Dictionary<string, string> GetDecryptedData(string licenseKey, ITracingService tracing)
        {
            string strMethodName = "GetDecryptedData: ";
            string[] pairs = null;
            string strControlSep = string.Empty;
            string strDataSep = string.Empty;
            Dictionary<string, string> dictDecryptedData = null;

            try
            {
                dictDecryptedData = new Dictionary<string, string>();

                // separator control char
                strControlSep = "$$";
                // The pair separator is used as a whole string. The "$$" control separator is used
                // only as a char array, below.
                strDataSep = "||";

                //Split decrypted license file data with control character and get key value pair.
                var controlChar = strControlSep.ToCharArray();
                string[] stringSeparators = new string[] { strDataSep };

                // Splitting on the chars of "$$" splits at every '$' and drops empty pieces. For
                // example, "A||1$$B||2" gives "A||1" and "B||2". A '$' inside a value would split
                // that value too.
                pairs = licenseKey.Split(controlChar, StringSplitOptions.RemoveEmptyEntries);

                /*Add data to dictionary object*/
                foreach (var pair in pairs)
                {
                    // For example, "A||1" splits on the whole "||" into "A" and "1". Empty pieces
                    // are removed, so "A||" gives only "A".
                    string[] keyValue = pair.Split(stringSeparators, StringSplitOptions.RemoveEmptyEntries);
                    // A pair without exactly two parts keeps its first part as the key with an
                    // empty value. A repeated key makes Dictionary.Add throw, and the catch
                    // rethrows that with the method name.
                    if (keyValue.Length != 2)
                        dictDecryptedData.Add(keyValue[0].ToString(), "");
                    if (keyValue.Length == 2)
                        dictDecryptedData.Add(keyValue[0].ToString(), keyValue[1].ToString());
                }

                // convert string date in to date format.
                if (dictDecryptedData.ContainsKey("LicenseStartDate"))
                {
                    // The dates are given the UTC short-date form that ReadLicenseRecord uses, so
                    // validateLicenseKey compares like with like. A date key with an empty or
                    // unparseable value throws FormatException here.
                    dictDecryptedData["LicenseStartDate"] = Convert.ToDateTime(dictDecryptedData["LicenseStartDate"].ToString()).ToUniversalTime().Date.ToShortDateString();
                }
                if (dictDecryptedData.ContainsKey("LicenseEndDate"))
                {
                    dictDecryptedData["LicenseEndDate"] = Convert.ToDateTime(dictDecryptedData["LicenseEndDate"].ToString()).ToUniversalTime().Date.ToShortDateString();
                }
                if (dictDecryptedData.ContainsKey("MaintenanceStartDate"))
                {
                    dictDecryptedData["MaintenanceStartDate"] = !dictDecryptedData.ContainsKey("MaintenanceStartDate") ? "" : Convert.ToDateTime(dictDecryptedData["MaintenanceStartDate"].ToString()).ToUniversalTime().Date.ToShortDateString(); ;
                }
                if (dictDecryptedData.ContainsKey("MaintenanceEndDate"))
                {
                    dictDecryptedData["MaintenanceEndDate"] = !dictDecryptedData.ContainsKey("MaintenanceEndDate") ? "" : Convert.ToDateTime(dictDecryptedData["MaintenanceEndDate"].ToString()).ToUniversalTime().Date.ToShortDateString();
                }
                /* Add orignal Data of license file to dictionary */
                if (dictDecryptedData.ContainsKey("Data"))
                {
                    dictDecryptedData["Data"] = dictDecryptedData.ContainsKey("Data") ? dictDecryptedData["Data"].ToString() : "";
                }
                if (dictDecryptedData.ContainsKey("Data"))
                {
                    // The raw "Data" value is also stored under "AddtionalDetails", next to the
                    // parsed fields.
                    dictDecryptedData["AddtionalDetails"] = dictDecryptedData.ContainsKey("Data") ? dictDecryptedData["Data"].ToString() : "";
                }
            }
            catch (Exception ex)
            {
                throw new Exception(strMethodName + " : " + ex.Message); 
            }
            // An empty input string gives an empty dictionary.
            return dictDecryptedData;
        }

        /// <summary>
        /// validate license file key value pairs
        /// </summary>
        /// <param name="decryptedLicenseDetails"></param>
        /// <param name="licenseDetails"></param>
        /// <returns></returns>
        private Dictionary<string, string> ValidateLicDetails(Dictionary<string, string> decryptedLicenseDetails, Dictionary<string, string> licenseDetails, IOrganizationService service, ITracingService trace)
        {
            Dictionary<string, string> licenseValidation = new Dictionary<string, string>();
            // The checks run in this order: tamper, product, organization, CRM version, user
            // count, period. Each later check runs only while the result is still empty, so the
            // first non-empty result is returned and the service calls of later checks are
            // skipped.
            try
            {
                //Validate license file
                licenseValidation = validateLicenseKey(decryptedLicenseDetails, licenseDetails);

                // validate product name
                if (licenseValidation.Count == 0)
                    licenseValidation = ValidateProductName(decryptedLicenseDetails, licenseDetails);

                // validate organisation name
                if (licenseValidation.Count == 0)
                    licenseValidation = ValidateOrganizationName(decryptedLicenseDetails, licenseDetails);

                // validate CRM Version
                if (licenseValidation.Count == 0)
                    licenseValidation = ValidateCRMVersion(decryptedLicenseDetails, service);

                // validate User licences
                if (licenseValidation.Count == 0)
                    licenseValidation = ValidateUserCount(decryptedLicenseDetails, service);

                // validate license and maintenance 
                if (licenseValidation.Count == 0)
                    licenseValidation = ValidateLicensePeriod(decryptedLicenseDetails);
            }catch(Exception e)
            {
                // Rethrows with the message only, which turns an InvalidPluginExecutionException
                // from a check into a plain Exception.
                throw new Exception(e.Message); 
            }
               
            return licenseValidation;
        }
   
        /// <summary>
        /// Validate tamper the data
        /// </summary>
        /// <param name="decryptedLicenseDetails"></param>
        /// <param name="licenseDetails"></param>
        /// <returns></returns>
        private Dictionary<string, string> validateLicenseKey(Dictionary<string, string> decryptedLicenseDetails, Dictionary<string, string> licenseDetails)
        {
            string strMethodName = "validateLicenseKey ";

            // These fields are compared between the stored record and the decrypted key. A field
            // missing on either side is not compared.
            string[] myArray = { "Server", "Organization", "CRMVersion", "LicenseStartDate",
                "LicenseEndDate", "MaintenanceStartDate", "MaintenanceEndDate",
                "UserLicenses", "SpecialCase", "Customer", "Product","LicenseType","LicenseId" };

            Dictionary<string, string> validationResult = new Dictionary<string, string>();
            try
            {
                // match values for all columns
                foreach (var fieldName in myArray)
                {
                    if (licenseDetails.ContainsKey(fieldName) && decryptedLicenseDetails.ContainsKey(fieldName))
                    {
                        // The comparison ignores case through ToUpper but does not trim. The loop
                        // stops at the first mismatch. For example, Server "crm01" against "CRM02"
                        // gives "License file has been tampered with [Tampered field:
                        // Server]<crm01 != CRM02>".
                        if (licenseDetails[fieldName].ToString().ToUpper() != decryptedLicenseDetails[fieldName].ToString().ToUpper())
                        {
                            //If key value pair tampered, return fail status
                            validationResult["IsValid"] = "false";
                            validationResult["Message"] = MSG_FILETAMPARED.Replace("FIELDNAME", fieldName) + "<" +
                                        licenseDetails[fieldName].ToString() + " != " +
                                        decryptedLicenseDetails[fieldName].ToString() + ">";
                            break;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Only an unexpected error such as a null value lands here. A mismatch is
                // returned, not thrown.
                throw new Exception(strMethodName + " : " + ex.Message); 
            }
            return validationResult;
        }
        /// <summary>
        /// Validate product name
        /// </summary>
        /// <param name="decryptedLicenseDetails"></param>
        /// <param name="licenseDetails"></param>
        /// <returns></returns>
        private Dictionary<string, string> ValidateProductName(Dictionary<string, string> decryptedLicenseDetails, Dictionary<string, string> licenseDetails)
        {
            Dictionary<string, string> validationResult = new Dictionary<string, string>();
            // Both sides are indexed directly, so a missing "Product" key throws
            // KeyNotFoundException, which is rethrown with a prefix. The values are compared after
            // lower-casing and trimming.
            try
            {
                // match product name from license file and license entity data
                if (licenseDetails["Product"].ToString().ToLowerInvariant().Trim() != decryptedLicenseDetails["Product"].ToString().ToLowerInvariant().Trim())
                {
                    validationResult["IsValid"] = "false";
                    // The message shows the licensed value from the decrypted key, not the value
                    // stored on the record.
                    validationResult["Message"] = MSG_PRODUCT + decryptedLicenseDetails["Product"];
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error while validating ProductName name : " + ex.Message);
            }

            return validationResult;
        }
        /// <summary>
        /// Validate organization name
        /// </summary>
        /// <param name="decryptedLicenseDetails"></param>
        /// <param name="licenseDetails"></param>
        /// <returns></returns>
        private Dictionary<string, string> ValidateOrganizationName(Dictionary<string, string> decryptedLicenseDetails, Dictionary<string, string> licenseDetails)
        {
            Dictionary<string, string> validationResult = new Dictionary<string, string>();
            // Works like the product check, but compares "Organization" and rethrows as
            // InvalidPluginExecutionException.
            try
            {
                // match organization name from license file and license entity data
                if (licenseDetails["Organization"].ToString().ToLowerInvariant().Trim() != decryptedLicenseDetails["Organization"].ToString().ToLowerInvariant().Trim())
                {
                    validationResult["IsValid"] = "false";
                    validationResult["Message"] = MSG_ORGANIZATION + decryptedLicenseDetails["Organization"];
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Error while validating ProductName name : " + ex.Message);
            }

            return validationResult;
        }

        /// <summary>
        /// Validate the server name
        /// </summary>
        /// <param name="decryptedLicenseDetails"></param>
        /// <param name="serverURL"></param>
        /// <returns></returns>
        private Dictionary<string, string> ValidateServerName(Dictionary<string, string> decryptedLicenseDetails, string serverURL)
        {
            Dictionary<string, string> validationResult = new Dictionary<string, string>();
            try
            {
                var url = new Uri(serverURL);

                // The licensed server is lower-cased and trimmed. The host is lower-cased only.
                if (decryptedLicenseDetails["Server"].ToString().ToLowerInvariant().Trim() != url.Host.ToLowerInvariant())
                {
                    //If the licensed server name does not match the host, return valid as false
                    validationResult["IsValid"] = "false";
                    validationResult["Message"] = MSG_SERVER + decryptedLicenseDetails["Server"];
                    
                }
               
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Error while validating server name : " + ex.Message);
            }
            return validationResult;
        }
        /// <summary>
        /// Validate the CRM version
        /// </summary>
        /// <param name="decryptedLicenseDetails"></param>
        /// <param name="service"></param>
        /// <returns></returns>
        private Dictionary<string, string> ValidateCRMVersion(Dictionary<string, string> decryptedLicenseDetails, IOrganizationService service)
        {
            Dictionary<string, string> validationResult = new Dictionary<string, string>();

            string CRMVersion = string.Empty;
            try
            {
                RetrieveVersionRequest reqVersion = new RetrieveVersionRequest();
                RetrieveVersionResponse resVersion = (RetrieveVersionResponse)service.Execute(reqVersion);
                // Keeps the first three characters of the reported version, so "M.N.build" gives
                // "M.N". A version shorter than three characters makes Substring throw.
                CRMVersion = resVersion.Version.Substring(0, 3);

                // Only the part before the first dot is compared on each side. With a licensed
                // "M.x", any reported "M.y" passes, and a different major value fails.
                if (decryptedLicenseDetails["CRMVersion"].ToString().ToLowerInvariant().Trim().Split('.')[0] != CRMVersion.Split('.')[0])
                {
                    //If CRM major version does not match return valid as false
                    validationResult["IsValid"] = "false";
                    validationResult["Message"] = MSG_CRMVERSION + decryptedLicenseDetails["CRMVersion"];
                    // This extra key makes RetrieveEmailTemplate choose the other template title
                    // for the notification email.
                    validationResult["VersionMismatch"] = MSG_CRMVERSION + decryptedLicenseDetails["CRMVersion"];
                }

            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Error while validating server name : " + ex.Message);
            }


            return validationResult;
        }
        /// <summary>
        /// Validate the user count
        /// </summary>
        /// <param name="decryptedLicenseDetails"></param>
        /// <param name="service"></param>
        /// <returns></returns>
        private Dictionary<string, string> ValidateUserCount(Dictionary<string, string> decryptedLicenseDetails, IOrganizationService service)
        {
            int usersCount = 0;
            Dictionary<string, string> validationResult = new Dictionary<string, string>();
            EntityCollection users = null;
            try
            {


                // Convert.ToInt32 returns 0 for a null string and throws for non-numeric text. A
                // missing "UserLicenses" key throws KeyNotFoundException before that.
                if (Convert.ToInt32(decryptedLicenseDetails["UserLicenses"]) == 0)
                {
                    validationResult["IsValid"] = "true";
                }

                //Get users count
                users = ReadUserCount(service);

                // The users counted are the distinct members of the team whose name equals the
                // lower-cased product. A null result leaves the count at 0.
                if (users != null)
                {
                    usersCount = users.Entities.Count;
                }
                // With no members counted, the limit is not checked. Otherwise the check fails
                // when the licensed count is below the member count. For example, 5 licenses and 6
                // members fails, and 6 and 6 passes.
                if (decryptedLicenseDetails["UserLicenses"] != null && usersCount != 0)
                {
                    //If user license count not match with criteria return valid as false
                    if (Convert.ToInt32(decryptedLicenseDetails["UserLicenses"]) < Convert.ToInt32(usersCount))
                    {
                        //If user license count not match with criteria return valid as false
                        validationResult["IsValid"] = "false";
                        validationResult["Message"] = MSG_USERLICENSES + decryptedLicenseDetails["UserLicenses"];
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Error while validating user count : " + ex.Message);
            }
            return validationResult;
        }
        private EntityCollection ReadUserCount(IOrganizationService service)
        {
            string query = string.Empty;
            string productTeamName = _product.ToLowerInvariant();
            FetchExpression fetchExp = null;
            EntityCollection ec = null;
            try
            {
                // distinct='true' counts a user once even with several membership rows. The team
                // name is escaped the same way as in ReadLicenseRecord.
                query = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
              <entity name='systemuser'>
              <attribute name='fullname' />
              <attribute name='businessunitid' />
              <attribute name='systemuserid' />
              <link-entity name='teammembership' from='systemuserid' to='systemuserid' visible='false' intersect='true'>
              <link-entity name='team' from='teamid' to='teamid' alias='team'>
              <filter type='and'>
              <condition attribute='name' operator='eq' value='"+ System.Security.SecurityElement.Escape(productTeamName) +@"' />
              </filter>
              </link-entity>
              </link-entity>
              </entity>
              </fetch>";

                fetchExp = new FetchExpression(query);
                ec = service.RetrieveMultiple(fetchExp);

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return ec;
        }
        /// <summary>
        /// Validate license period
        /// </summary>
        /// <param name="decryptedLicenseDetails"></param>
        /// <returns></returns>
        private Dictionary<string, string> ValidateLicensePeriod(Dictionary<string, string> decryptedLicenseDetails)
        {
            Dictionary<string, string> validationResult = new Dictionary<string, string>();
            // MaxValue stays in place only when the stored string is null. A missing key throws
            // KeyNotFoundException instead.
            DateTime licenseStartDate = DateTime.MaxValue;
            DateTime licenseEndDate = DateTime.MaxValue;
            string message = string.Empty;
           
            try
            {
                // Uses the server's local time. The stored dates were normalized from universal
                // time, and only the date parts are compared below.
                DateTime todayDate = System.DateTime.Now;

                if (decryptedLicenseDetails["LicenseStartDate"] != null)
                {
                    licenseStartDate = Convert.ToDateTime(decryptedLicenseDetails["LicenseStartDate"]);
                }
                if (decryptedLicenseDetails["LicenseEndDate"] != null)
                {
                    licenseEndDate = Convert.ToDateTime(decryptedLicenseDetails["LicenseEndDate"]);
                }
                // This failure does not return. If the checks below also fail, they overwrite the
                // message.
                if (licenseStartDate.Date > licenseEndDate.Date)
                {
                    validationResult["IsValid"] = "false";
                    validationResult["Message"] = "Start date can not be greater than end date.";
                }

                // A start date still in the future returns at once, with the start date in the
                // message.
                if (todayDate.Date < licenseStartDate.Date)
                {
                    validationResult["IsValid"] = "false";
                    validationResult["Message"] = "Your subscription will be start on :" + Convert.ToDateTime(decryptedLicenseDetails["LicenseStartDate"]).Date;
                    return validationResult;
                }
                // Today equal to the end date still passes. For example, with the end date on day
                // 20, today on day 20 passes and day 21 fails with MSG_LICENSEPERIOD and the end
                // date.
                if (todayDate.Date < licenseStartDate.Date || todayDate.Date > licenseEndDate.Date)
                {
                    validationResult["Message"] = MSG_LICENSEPERIOD + Convert.ToDateTime(decryptedLicenseDetails["LicenseEndDate"]).Date;
                    validationResult["IsValid"] = "false";
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Error while validating ValidateLicensePeriod : " + ex.Message);
            }

            return validationResult;
        }
        /// <summary>
        /// send notification to client
        /// </summary>
        /// <param name="service"></param>
        /// <param name="licenseDetails"></param>
        /// <param name="licenseValidation"></param>
        private void CreateSendEmail(IOrganizationService service, Dictionary<string, string> licenseDetails, Dictionary<string, string> licenseValidation)
        {
            EntityCollection fromEmailAddress = new EntityCollection();
            EntityCollection toEmailAddress = new EntityCollection();
            EntityCollection ccEmailAddress = new EntityCollection();
            Entity emailTemplate = null;

            string toName = "";

            try
            {
                //Get email template
                emailTemplate = GetEmailTemplate(service, licenseDetails, licenseValidation);

                // With no matching template, nothing is created or sent and the method returns
                // quietly.
                if (emailTemplate != null)
                {
                    //Add Email addressess
                    if (GetEmailAddresses(service, ref fromEmailAddress, ref toEmailAddress, ref ccEmailAddress, ref toName))
                    {
                        //Create Email
                        Entity eMail = new Entity("email");

                        if (emailTemplate.Contains("subject") && !string.IsNullOrEmpty(emailTemplate.GetAttributeValue<string>("subject")))
                        {
                            string subject = emailTemplate.GetAttributeValue<string>("subject");
                            // Only "#productname#" is replaced in the subject.
                            subject = subject.Replace("#productname#", _product);
                            eMail["subject"] = subject;
                        }

                        if (emailTemplate.Contains("description") && !string.IsNullOrEmpty(emailTemplate.GetAttributeValue<string>("description")))
                        {
                            string template = emailTemplate.GetAttributeValue<string>("description");

                            if (!string.IsNullOrEmpty(template))
                            {
                                // "#name#" becomes the name gathered by GetEmailAddresses.
                                // "#productname#" and "#solutionname#" both become _product.
                                // "#error#" becomes the validation message, so licenseValidation
                                // must hold a "Message" key.
                                template = template.Replace("#name#", toName).
                                   Replace("#productname#", _product).Replace("#solutionname#", _product).Replace("#error#", licenseValidation["Message"]);
                                eMail["description"] = template;
                            }
                        }
                        // The activity-party collections are filled by GetEmailAddresses. An empty
                        // "to" or "cc" collection is still assigned.
                        eMail["from"] = fromEmailAddress;
                        eMail["to"] = toEmailAddress;
                        eMail["cc"] = ccEmailAddress;

                        // The record's last-notification time is written after the email is
                        // created and before it is sent. A failure in SendEmail therefore still
                        // leaves the timestamp moved forward.
                        Guid emailID = service.Create(eMail);
                        if (emailID != Guid.Empty)
                        {
                            //Update solralia license details
                            UpdateSolraliaLicenseDetails(service, licenseDetails);

                            // Send Email
                            SendEmailRequest sendEmailreq = new SendEmailRequest
                            {
                                EmailId = emailID,
                                TrackingToken = "",
                                IssueSend = true
                            };

                            // IssueSend = true asks the platform to deliver the email rather than
                            // only mark it as sent. The response is not read.
                            SendEmailResponse sendEmailresp = (SendEmailResponse)service.Execute(sendEmailreq);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message); 
            }
        }
       
        /// <summary>
        /// Update solralia license details
        /// </summary>
        /// <param name="service"></param>
        /// <param name="licenseDetails"></param>
        private void UpdateSolraliaLicenseDetails(IOrganizationService service, Dictionary<string, string> licenseDetails)
        {
            try
            {
                // The time is stored in UTC. IsEmailNotificationSent later parses it back from its
                // string form.
                DateTime utcdatetime = System.DateTime.UtcNow;
                Entity entity = new Entity("lorleza_inogiclicensedetails");
                // RecordId comes from ReadLicenseRecord. Only the timestamp column is set, so the
                // update changes nothing else on the record.
                entity.Id = Guid.Parse(licenseDetails["RecordId"]);
                entity["lorleza_lastnotificationsent"] = utcdatetime;
                service.Update(entity);
            }
            catch (Exception ex)
            {
                
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// get email address
        /// </summary>
        /// <param name="service"></param>
        /// <param name="fromEmailAddress"></param>
        /// <param name="toEmailAddress"></param>
        /// <param name="ccEmailAddress"></param>
        /// <returns></returns>
        private bool GetEmailAddresses(IOrganizationService service, ref EntityCollection fromEmailAddress, ref EntityCollection toEmailAddress, ref EntityCollection ccEmailAddress, ref string toName)
        {
            EntityCollection systemUserCollection = null;
            EntityCollection accountCollection = null;
            bool result = false;

            try
            {
                // get system users
                systemUserCollection = RetrieveSystemUser(service);
                // get accounts
                accountCollection = RetrieveAccount(service);

                // add validated email from address
                ValidateEmailAddress(service, _notification.From, ref fromEmailAddress, systemUserCollection, false, ref toName);

                // add validated email to address
                if (!string.IsNullOrEmpty(_notification.To))
                {
                    // To entries are matched against the active users loaded above. Entries with
                    // no matching user are dropped.
                    ValidateEmailAddress(service, _notification.To, ref toEmailAddress, systemUserCollection, false, ref toName);
                }
                else
                {
                    toName = "";
                }

                // add validated solralia email address
                if (accountCollection != null && accountCollection.Entities.Count > 0 && _notification.NotifyToSolralia == true)
                {
                    // Only the first returned account is used, and only when the notify flag is on
                    // and its primary email is not empty. That account goes into cc.
                    var primaryEmail = accountCollection[0].Contains("emailaddress1") ? accountCollection[0].GetAttributeValue<string>("emailaddress1"):"";
                    if (!string.IsNullOrEmpty(primaryEmail))
                    {
                        ValidateEmailAddress(service, primaryEmail, ref ccEmailAddress, accountCollection, true, ref toName);
                    }
                }
                // True whenever no exception occurred, even if every collection stayed empty.
                result = true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return result;
        }
        /// <summary>
        /// validate email addresses
        /// </summary>
        /// <param name="service"></param>
        /// <param name="users"></param>
        /// <param name="validEmailAddressColl"></param>
        /// <param name="systemUserColl"></param>
        /// <param name="isNotify"></param>
        private void ValidateEmailAddress(IOrganizationService service, string users, ref EntityCollection validEmailAddressColl, EntityCollection systemUserColl, bool isNotify, ref string toName)
        {
            Guid systemUserRec = Guid.Empty;
            try
            {
                // Entries are separated by ';'. An entry in the form "Label(addr)" is split at '('
                // and its ')' removed, which gives "addr". An entry without exactly one '(' is
                // ignored unless isNotify is set.
                var emailIds = users.Split(';');

                if (emailIds.Count() > 0)
                {
                    foreach (var email in emailIds)
                    {
                        var emailFormats = email.Split('(');

                        if (emailFormats.Count() == 2)
                        {
                            // when email address contains 
                            var replaceEmailSection = emailFormats[1].Replace(")", "");
                            // In notify mode the address text is not used. The first record of the
                            // given collection becomes the party as an account reference, whatever
                            // form the entry has.
                            if (isNotify)
                            {
                                var activityParty = new Entity("activityparty");
                                activityParty["partyid"] = new EntityReference("account", systemUserColl[0].Id);
                                validEmailAddressColl.Entities.Add(activityParty);
                            }
                            else
                            {
                                if (systemUserColl != null && systemUserColl.Entities.Count > 0)
                                {
                                    // The match is an exact, case-sensitive string comparison with
                                    // internalemailaddress. The first matching user becomes the
                                    // party.
                                    var activeSystemUserRecord = systemUserColl.Entities.Where(s => s.GetAttributeValue<string>("internalemailaddress") == replaceEmailSection).ToList();

                                    if (activeSystemUserRecord != null && activeSystemUserRecord.Count() > 0)
                                    {
                                        var activityParty = new Entity("activityparty");
                                        activityParty["partyid"] = new EntityReference("systemuser", activeSystemUserRecord[0].Id);
                                        validEmailAddressColl.Entities.Add(activityParty);
                                    }
                                }
                            }
                        }
                        else
                        {
                            var activityParty = new Entity("activityparty");
                            if (isNotify)
                            {
                                // Adds the same first account for every entry, so an entry list
                                // split into several parts adds that account more than once.
                                activityParty["partyid"] = new EntityReference("account", systemUserColl[0].Id);
                                validEmailAddressColl.Entities.Add(activityParty);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// get system users
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        private EntityCollection RetrieveSystemUser(IOrganizationService service)
        {
            EntityCollection ec = null;
            try
            {
                string fetchQuery = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                <entity name='systemuser'>
                                <attribute name='fullname' />
                                <attribute name='systemuserid' />
                                <attribute name='internalemailaddress' />
                                <order attribute='fullname' descending='false' />
                                <filter type='and'>
                                    <condition attribute='isdisabled' operator='eq' value='0' />
                                    <condition attribute='internalemailaddress' operator='not-null' />
                                </filter>
                                </entity>
                                </fetch>";

                // Loads active (not disabled) users that have a primary email, ordered by full
                // name, so that ValidateEmailAddress can look addresses up.
                ec = service.RetrieveMultiple(new FetchExpression(fetchQuery));


            }
            catch (Exception ex)
            {
                
                throw new Exception(ex.Message);
            }
            return ec;
        }
        /// <summary>
        /// get accounts
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        private EntityCollection RetrieveAccount(IOrganizationService service)
        {
            EntityCollection ec = null;
            try
            {
                string fetchQuery = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                <entity name='account'>
                                <attribute name='name' />
                                <attribute name='emailaddress1' />
                                <attribute name='accountid' />
                                <order attribute='name' descending='false' />
                                <filter type='and'>
                                    <condition attribute='name' operator='eq' value='Solralia' />
                                    <condition attribute='statecode' operator='eq' value='0' />
                                </filter>
                                </entity>
                                </fetch>";

                // Loads active accounts whose name equals the literal in the filter.
                // GetEmailAddresses uses only the first of them.
                ec = service.RetrieveMultiple(new FetchExpression(fetchQuery));


            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return ec;
        }
        /// <summary>
        /// method to get email template
        /// </summary>
        /// <param name="service"></param>
        /// <param name="licenseDetails"></param>
        /// <param name="licenseValidation"></param>
        /// <returns></returns>
        private Entity GetEmailTemplate(IOrganizationService service, Dictionary<string, string> licenseDetails, Dictionary<string, string> licenseValidation)
        {
            EntityCollection ec = null;
            Entity emailTemplate = null;
            try
            {
                //Get email Template
                ec = RetrieveEmailTemplate(service, licenseValidation);
                // The first template returned by RetrieveEmailTemplate is used.
                if (ec != null && ec.Entities.Count() > 0)
                {
                    // Instantiating against the license record fills the template's placeholders
                    // from that record. The first entity returned carries the resolved subject and
                    // description.
                    var instantiateTemplateRequest = new InstantiateTemplateRequest()
                    {
                        TemplateId = ec[0].Id,
                        ObjectId = Guid.Parse(licenseDetails["RecordId"]),
                        ObjectType = licenseDetails["EntityPrimaryName"]
                    };

                    var instantiateTemplateResponse = (InstantiateTemplateResponse)service.Execute(instantiateTemplateRequest);
                    var entityCollection = (EntityCollection)instantiateTemplateResponse["EntityCollection"];

                    if (entityCollection != null && entityCollection.Entities.Count > 0)
                    {
                        emailTemplate = entityCollection[0];
                    }
                }

            }
            catch (Exception ex)
            {
                
                throw new Exception(ex.Message);
            }
            return emailTemplate;
        }
        /// <summary>
        /// get crm emailtemplate for SOLRALIA license notification
        /// </summary>
        /// <param name="service"></param>
        /// <param name="licenseValidation"></param>
        /// <returns></returns>
        private EntityCollection RetrieveEmailTemplate(IOrganizationService service, Dictionary<string, string> licenseValidation)
        {
            EntityCollection ec = null;
            string fetchQuery = "";
            string strcondation = "";  
            try
            {  
                // A "VersionMismatch" key from ValidateCRMVersion selects one template title, and
                // any other failure selects the other. Both queries keep only templates in the
                // calling user's language.
                if (licenseValidation.ContainsKey("VersionMismatch"))
                {
                   strcondation = "<condition attribute='title' operator='eq' value='Solralia License Notification' />";
                }
                else
                {
                    strcondation = "<condition attribute='title' operator='eq' value='Miscellaneous License Notification' />";
                }
               
                fetchQuery = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                <entity name='template'>
                                <attribute name='title' />
                                <attribute name='templatetypecode' />
                                <attribute name='ispersonal' />
                                <attribute name='languagecode' />
                                <attribute name='templateid' />
                                <order attribute='title' descending='false' />
                                <filter type='and'>
                                    <condition attribute='languagecode' operator='eq-userlanguage' />" + strcondation + "</filter>" +
                                "</entity>" +
                                "</fetch>";


                ec = service.RetrieveMultiple(new FetchExpression(fetchQuery));
            }
            catch (Exception ex)
            {
                
                throw new Exception(ex.Message);
            }

            return ec;
        }
        /// <summary>
        /// Check if today mail sent
        /// </summary>
        /// <param name="service"></param>
        /// <param name="licenseDetails"></param>
        /// <param name="licenseValidation"></param>
        /// <param name="decryptedLicenseDetails"></param>
        /// <returns></returns>
        private bool IsEmailNotificationSent(IOrganizationService service, Dictionary<string, string> licenseDetails, Dictionary<string, string> licenseValidation, Dictionary<string, string> decryptedLicenseDetails)
        {
            bool isNotificationSent = true;
            DateTime? lastNotificationSent = null;
            string notifyIntervel = "";

            try
            {
                // Convert.ToDateTime parses the stored string and throws if it is not a valid
                // date.
                lastNotificationSent = Convert.ToDateTime(licenseDetails["LastNotificationSent"]);

                if (lastNotificationSent!=null)
                {
                    notifyIntervel = _notification.NotifyInterval;

                    // An empty interval keeps the result true, so no email is sent. A non-numeric
                    // interval throws in Convert.ToInt32.
                    if (!string.IsNullOrEmpty(notifyIntervel))
                    {
                        DateTime todayDate = System.DateTime.Now.Date;
                        // The stored time keeps its time of day, and today is taken at midnight.
                        // For example, a send at 10:00 on day 10 with interval "7" gives day 17 at
                        // 10:00, which is later than midnight on day 17. The next email is
                        // therefore allowed from day 18.
                        DateTime nextDateToSendEmail = lastNotificationSent.Value.AddDays(Convert.ToInt32(notifyIntervel));

                        if (nextDateToSendEmail<=todayDate)
                        {
                            isNotificationSent = false;
                        }
                    }
                }
                else
                {
                    isNotificationSent = false;
                }
              
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return isNotificationSent;
        }
        /// <summary>
        /// get notification details
        /// </summary>
        /// <param name="decryptedLicenseDetails"></param>
        private void GetNotificationData(Dictionary<string, string> decryptedLicenseDetails)
        {
            try
            {
                // Keys are matched without regard to case on the substring "notification". When
                // several keys match, the first one in the dictionary's enumeration is used.
                var notification = decryptedLicenseDetails.Where(d => d.Key.ToLower().Contains("notification")).ToList();

                if (notification!=null && notification.Count()>0)
                {
                    // The Deserialize extension turns the value into a new Notification. That
                    // replaces all the defaults, including NotifyInterval.
                    _notification = notification[0].Value.Deserialize<Notification>();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

        }
        #endregion
    }

}
