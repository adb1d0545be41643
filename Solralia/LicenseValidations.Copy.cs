/*
 * Checks whether the product named by _product is licensed in the connected CRM organization.
 * LicenseValidation reads the active license record for the product, decrypts its LicenseKey field
 * into key/value pairs, and passes both sets to ValidateLicDetails. That method runs the checks in
 * a fixed order: record fields against the decrypted key, product name, CRM major version, user
 * count, then license period. Each check returns an empty dictionary on success or one holding
 * "IsValid" and "Message" on failure, and the chain stops at the first non-empty result. Errors
 * inside a step are rethrown as exceptions whose message names the step.
 */
namespace Solralia
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Client;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;

    /// <summary>
    /// Holds no instance state besides constants, so one instance can run any number of
    /// validations.
    /// </summary>
    public class LicenseValidations
    {
        /// <summary>
        /// The message prefixes are completed by appending the licensed value, e.g. MSG_PRODUCT +
        /// "Drasavan". The upper-case placeholder words in later constants are filled with
        /// string.Replace.
        /// </summary>
        public const string MSG_PRODUCT = "Invalid product name: \nLicensed product name: ";
        public const string MSG_ORGANIZATION = "Invalid organization name: \nLicensed organization name: ";
        public const string MSG_SERVER = "Invalid server name. \nLicensed server name: ";
        public const string MSG_CRMVERSION = "Invalid CRM Version. \nLicensed CRM Version: ";
        /// <summary>
        /// Unlike the four constants above, these use an escaped backslash, so the text holds a
        /// literal backslash followed by n rather than a line break.
        /// </summary>
        public const string MSG_LICENSEPERIOD = "License period expired. \\nLicense expired on: ";
        public const string MSG_MAINTENACEPERIOD = "Maintenance period expired. \\nMaintenance expired on: ";
        public const string MSG_USERLICENSES = "Active user count exceeds the user license limit. \\nLicensed user count: ";
        public const string MSG_FILETAMPARED = "License file has been tampered with [Tampered field: FIELDNAME]";
        public const string MSG_LICENSEMISSING = "License missing for product[PRODUCTNAME] and org[ORGNAME]";
        public const string MSG_DUPLICENSE = "More than 1 license found for product[PRODUCTNAME]";
        /// <summary>
        /// Used lower-cased in both fetch queries: as the license record's product name and as the
        /// name of the team whose members count as licensed users.
        /// </summary>
        public const string _product = "Drasavan";

        /// <summary>
        /// Replaces the caller's licenseDetails with the fields of the stored license record, so
        /// the caller sees them even when validation fails. The return value is empty when every
        /// check passes; otherwise "IsValid" is "false" and "Message" says why.
        /// </summary>
        public Dictionary<string, string> LicenseValidation(IOrganizationService service, ref Dictionary<string, string> licenseDetails)
        {
            Dictionary<string, string> licenseValidationDetails = new Dictionary<string, string>();
            Dictionary<string, string> decryptedLicensedetails = new Dictionary<string, string>();
            Drasavan.Decryption objEncryDecry = null;
            string license = string.Empty;

            try
            {
                licenseDetails = ReadLicenseRecord(service);
                // A record without a LicenseKey attribute is handled like no record at all,
                // because there is nothing to decrypt and compare against.
                if (licenseDetails.Count > 0 && licenseDetails.ContainsKey("LicenseKey"))
                {
                    objEncryDecry = new Drasavan.Decryption();
                    license = objEncryDecry.decryptKey(licenseDetails["LicenseKey"]);
                    // The decrypted text is a list of Name||Value pairs separated by '$', which
                    // GetDecryptedData turns into a dictionary.
                    decryptedLicensedetails = GetDecryptedData(license);
                    licenseValidationDetails = ValidateLicDetails(decryptedLicensedetails, licenseDetails, service);

                }
                else
                {
                    licenseValidationDetails["IsValid"] = "false";
                    licenseValidationDetails["Message"] = MSG_LICENSEMISSING.Replace("PRODUCTNAME", _product);
                    return licenseValidationDetails;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the step-prefixed ones from the helpers, surfaces here as
                // a plain Exception with the same message text.
                throw new Exception(ex.Message);
            }
            return licenseValidationDetails;
        }

        /// <summary>
        /// (public EE)This function is use read to License record(option -1)
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        private Dictionary<string, string> ReadLicenseRecord(IOrganizationService service)
        {
            string _fSLicenseDetails = "";
            string _errorMessage = "ReadLicenseRecord ";
            FetchExpression _fEAccountDetails = null;
            EntityCollection _eCLicenseDetails = null;
            Dictionary<string, string> licenseDetails = new Dictionary<string, string>();
            try
            {
                // Selects only active license records (statecode 0) whose product name equals the
                // lower-cased _product.
                _fSLicenseDetails = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>\r\n                   <entity name='lorleza_inogiclicensedetails'>\r\n                   <attribute name='lorleza_inogiclicensedetailsid' />\r\n                   <attribute name='lorleza_name' />\r\n                   <attribute name='lorleza_userlicenses' />\r\n                   <attribute name='statecode' />\r\n                   <attribute name='lorleza_specialcase' />\r\n                   <attribute name='lorleza_server' />\r\n                   <attribute name='lorleza_productname' />\r\n                   <attribute name='lorleza_organization' />\r\n                   <attribute name='lorleza_maintenancestartdate' />\r\n                   <attribute name='lorleza_maintenanceenddate' />\r\n                   <attribute name='lorleza_licensetype' />\r\n                   <attribute name='lorleza_licensestartdate' />\r\n                   <attribute name='lorleza_licensekey' />\r\n                   <attribute name='lorleza_licenseid' />\r\n                   <attribute name='lorleza_licenseenddate' />\r\n                   <attribute name='lorleza_customer' />\r\n                   <attribute name='lorleza_crmversion' />\r\n                   <filter type='and'>\r\n                   <condition attribute='lorleza_productname' operator='eq' value='" + _product.ToLowerInvariant() + "' />\r\n                    <condition attribute='statecode' operator='eq' value='0' />\r\n                   </filter>\r\n                   </entity>\r\n                   </fetch>";
                _fEAccountDetails = new FetchExpression(_fSLicenseDetails);
                _eCLicenseDetails = service.RetrieveMultiple(_fEAccountDetails);
                // With no matching record the dictionary stays empty, which LicenseValidation
                // reports as a missing license.
                if (_eCLicenseDetails.Entities.Count > 0)
                {
                    #region LicenseDetails all
                    // Only the first returned record is read; any further active records for the
                    // product are ignored.
                    Entity _eLicenseDetails = _eCLicenseDetails.Entities[0];
                    // Each attribute is copied only when present, so an absent field is also
                    // absent from the dictionary and validateLicenseKey skips comparing it.
                    if (_eLicenseDetails.Attributes.ContainsKey("lorleza_customer"))
                    {
                        licenseDetails["Customer"] = Convert.ToString(_eLicenseDetails.Attributes["lorleza_customer"]);
                    }
                    if (_eLicenseDetails.Attributes.ContainsKey("lorleza_productname"))
                    {
                        licenseDetails["Product"] = Convert.ToString(_eLicenseDetails.Attributes["lorleza_productname"]);
                    }
                    if (_eLicenseDetails.Attributes.ContainsKey("lorleza_organization"))
                    {
                        licenseDetails["Organization"] = Convert.ToString(_eLicenseDetails.Attributes["lorleza_organization"]);
                    }
                    if (_eLicenseDetails.Attributes.ContainsKey("lorleza_server"))
                    {
                        licenseDetails["Server"] = Convert.ToString(_eLicenseDetails.Attributes["lorleza_server"]);
                    }
                    if (_eLicenseDetails.Attributes.ContainsKey("lorleza_crmversion"))
                    {
                        licenseDetails["CRMVersion"] = Convert.ToString(_eLicenseDetails.Attributes["lorleza_crmversion"]);
                    }
                    if (_eLicenseDetails.Attributes.ContainsKey("lorleza_licensetype"))
                    {
                        licenseDetails["LicenseType"] = Convert.ToString(_eLicenseDetails.Attributes["lorleza_licensetype"]);
                    }
                    if (_eLicenseDetails.Attributes.ContainsKey("lorleza_licensestartdate"))
                    {
                        // Dates are cut to their UTC calendar day and formatted with the current
                        // culture's short date pattern, the same steps GetDecryptedData applies,
                        // so the two sides compare as equal strings. For example, 00:00 read as
                        // local time in a zone at UTC+2 becomes 22:00 UTC, so the previous day is
                        // kept.
                        licenseDetails["LicenseStartDate"] = Convert.ToDateTime(_eLicenseDetails.Attributes["lorleza_licensestartdate"].ToString()).ToUniversalTime().Date.ToShortDateString();
                    }
                    if (_eLicenseDetails.Attributes.ContainsKey("lorleza_licenseenddate"))
                    {
                        licenseDetails["LicenseEndDate"] = Convert.ToDateTime(_eLicenseDetails.Attributes["lorleza_licenseenddate"].ToString()).ToUniversalTime().Date.ToShortDateString();
                    }
                    if (_eLicenseDetails.Attributes.ContainsKey("lorleza_maintenancestartdate"))
                    {
                        licenseDetails["MaintenanceStartDate"] = Convert.ToDateTime(_eLicenseDetails.Attributes["lorleza_maintenancestartdate"].ToString()).ToUniversalTime().Date.ToShortDateString();
                    }
                    if (_eLicenseDetails.Attributes.ContainsKey("lorleza_maintenanceenddate"))
                    {
                        licenseDetails["MaintenanceEndDate"] = Convert.ToDateTime(_eLicenseDetails.Attributes["lorleza_maintenanceenddate"].ToString()).ToUniversalTime().Date.ToShortDateString();
                    }
                    if (_eLicenseDetails.Attributes.ContainsKey("lorleza_userlicenses"))
                    {
                        licenseDetails["UserLicenses"] = Convert.ToString(_eLicenseDetails.Attributes["lorleza_userlicenses"]);
                    }
                    if (_eLicenseDetails.Attributes.ContainsKey("lorleza_specialcase"))
                    {
                        licenseDetails["SpecialCase"] = Convert.ToString(_eLicenseDetails.Attributes["lorleza_specialcase"]);
                    }
                    if (_eLicenseDetails.Attributes.ContainsKey("lorleza_licenseid"))
                    {
                        licenseDetails["LicenseId"] = Convert.ToString(_eLicenseDetails.Attributes["lorleza_licenseid"]);
                    }
                    if (_eLicenseDetails.Attributes.ContainsKey("lorleza_licensekey"))
                    {
                        // The encrypted key itself; validateLicenseKey never compares it because
                        // it is not in that method's key list.
                        licenseDetails["LicenseKey"] = Convert.ToString(_eLicenseDetails.Attributes["lorleza_licensekey"]);
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Prefixes the method name so the final message shows which step failed.
                throw new Exception(_errorMessage + ex.Message);
            }
            return licenseDetails;
        }

        /// <summary>
        /// Parses decrypted license text into a dictionary. Example:
        /// "Product||Drasavan$$UserLicenses||25" splits into two items, giving Product = Drasavan
        /// and UserLicenses = 25.
        /// </summary>
        private Dictionary<string, string> GetDecryptedData(string licenseKey)
        {
            string _errorMessage = "GetDecryptedData: ";
            string[] Keysplit = null;
            string seperator= string.Empty;
            string seperator2 = string.Empty;
            Dictionary<string, string> licenseDetails = null;
            try
            {
                licenseDetails = new Dictionary<string, string>();

                seperator = "$$";
                seperator2 = "||";
                // ToCharArray turns "$$" into two '$' characters, and Split breaks on every single
                // '$'. RemoveEmptyEntries drops the empty piece between them, so "$$" acts as one
                // separator, while a lone '$' inside a value would split it as well.
                char[] delimiter = seperator.ToCharArray();
                string[] seperat = { seperator2 };
                Keysplit = licenseKey.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
                foreach (string item in Keysplit)
                {
                    string[] keyValue = item.Split(seperat, StringSplitOptions.RemoveEmptyEntries);
                    // An item without exactly one "||" keeps only its first part as the key, with
                    // an empty value. For example, "SpecialCase||" gives SpecialCase = "" because
                    // the empty trailing piece is removed.
                    if (keyValue.Length != 2)
                    {
                        licenseDetails.Add(keyValue[0].ToString(), "");
                    }
                    if (keyValue.Length == 2)
                    {
                        // Dictionary.Add throws on a repeated key, so license text that names the
                        // same field twice fails with the GetDecryptedData prefix.
                        licenseDetails.Add(keyValue[0].ToString(), keyValue[1].ToString());
                    }
                }
                // Normalizes the decrypted dates exactly as ReadLicenseRecord does; a value that
                // is empty or is not a parseable date throws FormatException here.
                if (licenseDetails.ContainsKey("LicenseStartDate"))
                {
                    licenseDetails["LicenseStartDate"] = Convert.ToDateTime(licenseDetails["LicenseStartDate"].ToString()).ToUniversalTime().Date.ToShortDateString();
                }
                if (licenseDetails.ContainsKey("LicenseEndDate"))
                {
                    licenseDetails["LicenseEndDate"] = Convert.ToDateTime(licenseDetails["LicenseEndDate"].ToString()).ToUniversalTime().Date.ToShortDateString();
                }
                if (licenseDetails.ContainsKey("MaintenanceStartDate"))
                {
                    licenseDetails["MaintenanceStartDate"] = licenseDetails.ContainsKey("MaintenanceStartDate") ? Convert.ToDateTime(licenseDetails["MaintenanceStartDate"].ToString()).ToUniversalTime().Date.ToShortDateString() : "";
                }
                if (licenseDetails.ContainsKey("MaintenanceEndDate"))
                {
                    licenseDetails["MaintenanceEndDate"] = licenseDetails.ContainsKey("MaintenanceEndDate") ? Convert.ToDateTime(licenseDetails["MaintenanceEndDate"].ToString()).ToUniversalTime().Date.ToShortDateString() : "";
                }
            }
            catch (Exception ex)
            {
                throw new Exception(_errorMessage + " : " + ex.Message);
            }
            return licenseDetails;
        }

        /// <summary>
        /// (Private EE)This function is used to validate license details
        /// </summary>
        /// <param name="decryptedLicenseDetails"></param>
        /// <param name="licenseDetails"></param>
        /// <param name="service"></param>
        /// <returns></returns>
        private Dictionary<string, string> ValidateLicDetails(Dictionary<string, string> decryptedLicenseDetails, Dictionary<string, string> licenseDetails, IOrganizationService service)
        {
            Dictionary<string, string> licenseValidationDetails = new Dictionary<string, string>();
            try
            {
                // Only the tamper comparison runs unconditionally. Each later check runs only
                // while the result so far is empty, so the reported message always comes from the
                // earliest failing check.
                licenseValidationDetails = validateLicenseKey(decryptedLicenseDetails, licenseDetails);
                if (licenseValidationDetails.Count == 0)
                {
                    licenseValidationDetails = ValidateProductName(decryptedLicenseDetails, licenseDetails);
                }
                if (licenseValidationDetails.Count == 0)
                {
                    licenseValidationDetails = ValidateCRMVersion(decryptedLicenseDetails, service);
                }
                if (licenseValidationDetails.Count == 0)
                {
                    licenseValidationDetails = ValidateUserCount(decryptedLicenseDetails, service);
                }
                // Any non-empty dictionary stops the chain, including one from ValidateUserCount
                // whose IsValid is "true".
                if (licenseValidationDetails.Count == 0)
                {
                    licenseValidationDetails = ValidateLicensePeriod(decryptedLicenseDetails);
                }
                
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return licenseValidationDetails;
        }

        /// <summary>
        /// Detects edits to the stored record: each listed field present in both dictionaries must
        /// match after ToUpper. The first mismatch, in the order of keys, is reported with both
        /// values.
        /// </summary>
        private Dictionary<string, string> validateLicenseKey(Dictionary<string, string> decryptedLicenseDetails, Dictionary<string, string> licenseDetails)
        {
            string _errorMessage = "validateLicenseKey ";
            string[] keys = { "Server", "Organization", "CRMVersion", "LicenseStartDate", "LicenseEndDate", "MaintenanceStartDate", "MaintenanceEndDate", "UserLicenses", "SpecialCase", "Customer", "Product", "LicenseType", "LicenseId" };
            Dictionary<string, string> licenseValidationDetails = new Dictionary<string, string>();
            try
            {
                foreach (string key in keys)
                {
                    // A field missing from either side is skipped rather than treated as
                    // tampering.
                    if (licenseDetails.ContainsKey(key) && decryptedLicenseDetails.ContainsKey(key))
                        if (licenseDetails[key].ToString().ToUpper() != decryptedLicenseDetails[key].ToString().ToUpper())
                        {
                            licenseValidationDetails["IsValid"] = "false";
                            // Example: a stored UserLicenses of 50 against a decrypted 25 gives
                            // the tamper message for UserLicenses followed by "<50 != 25>".
                            licenseValidationDetails["Message"] = MSG_FILETAMPARED.Replace("FIELDNAME", key) + "<" + licenseDetails[key].ToString() + " != " + decryptedLicenseDetails[key].ToString() + ">";
                            return licenseValidationDetails;
                        }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(_errorMessage + " : " + ex.Message);
            }
            return licenseValidationDetails;
        }


        /// <summary>
        /// (Private EE)This function is used to validate product name
        /// </summary>
        /// <param name="decryptedLicenseDetails"></param>
        /// <param name="licenseDetails"></param>
        /// <returns></returns>
        private Dictionary<string, string> ValidateProductName(Dictionary<string, string> decryptedLicenseDetails, Dictionary<string, string> licenseDetails)
        {
            Dictionary<string, string> licenseValidationDetails = new Dictionary<string, string>();

            try
            {
                // Both values are trimmed and lower-cased before comparing. A missing "Product"
                // key on either side throws KeyNotFoundException, which is rethrown with the
                // prefix below.
                if (licenseDetails["Product"].ToString().ToLowerInvariant().Trim() != decryptedLicenseDetails["Product"].ToString().ToLowerInvariant().Trim())
                {
                    licenseValidationDetails["IsValid"] = "false";
                    licenseValidationDetails["Message"] = MSG_PRODUCT + decryptedLicenseDetails["Product"];
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error while validating ProductName name : " + ex.Message);
            }
            return licenseValidationDetails;
        }

        /// <summary>
        /// (Private EE)Function to validate org name
        /// </summary>
        /// <param name="decryptedLicenseDetails"></param>
        /// <param name="licenseDetails"></param>
        /// <returns></returns>
        private Dictionary<string, string> ValidateOrganizationName(Dictionary<string, string> decryptedLicenseDetails, Dictionary<string, string> licenseDetails)
        {
            Dictionary<string, string> licenseValidationDetails = new Dictionary<string, string>();

            try
            {
                // Same trimmed, lower-cased comparison as ValidateProductName, applied to the
                // organization name; errors surface as InvalidPluginExecutionException.
                if (licenseDetails["Organization"].ToString().ToLowerInvariant().Trim() != decryptedLicenseDetails["Organization"].ToString().ToLowerInvariant().Trim())
                {
                    licenseValidationDetails["IsValid"] = "false";
                    licenseValidationDetails["Message"] = MSG_ORGANIZATION + decryptedLicenseDetails["Organization"];
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Error while validating ProductName name : " + ex.Message);
            }
            return licenseValidationDetails;
        }

        /// <summary>
        /// (Private EE)This function is used to validate server name
        /// </summary>
        /// <param name="decryptedLicenseDetails"></param>
        /// <returns></returns>
        private Dictionary<string, string> ValidateServerName(Dictionary<string, string> decryptedLicenseDetails, string serverURL)
        {
            Dictionary<string, string> licenseValidationDetails = new Dictionary<string, string>();

            try
            {
                Uri serverURI = new Uri(serverURL);
                if (decryptedLicenseDetails["Server"].ToString().ToLowerInvariant().Trim() != serverURI.Host.ToLowerInvariant())
                {
                    licenseValidationDetails["IsValid"] = "false";
                    licenseValidationDetails["Message"] = MSG_SERVER + decryptedLicenseDetails["Server"];
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Error while validating server name : " + ex.Message);
            }
            return licenseValidationDetails;
        }

        /// <summary>
        /// (Private EE)This function is used to validate CRM version
        /// </summary>
        /// <param name="decryptedLicenseDetails"></param>
        /// <param name="service"></param>
        /// <returns></returns>
        private Dictionary<string, string> ValidateCRMVersion(Dictionary<string, string> decryptedLicenseDetails, IOrganizationService service)
        {
            Dictionary<string, string> licenseValidationDetails = new Dictionary<string, string>();
            string versionNumber = string.Empty;

            try
            {
                RetrieveVersionRequest request = new RetrieveVersionRequest();
                // Asks the connected server for its version string.
                RetrieveVersionResponse response = (RetrieveVersionResponse)service.Execute(request);
                // Keeps only the first character of the server version, e.g. "9.2.1" yields "9".
                versionNumber = response.Version.Substring(0, 1);
                // The license side keeps everything before the first '.', so a licensed "9.0"
                // matches any server version starting with 9.
                if (decryptedLicenseDetails["CRMVersion"].ToString().ToLowerInvariant().Trim().Split('.')[0] != versionNumber)
                {
                    licenseValidationDetails["IsValid"] = "false";
                    licenseValidationDetails["Message"] = MSG_CRMVERSION + decryptedLicenseDetails["CRMVersion"];
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Error while validating server name : " + ex.Message);
            }
            return licenseValidationDetails;
        }

        /// <summary>
        /// (PrivateEE)This function is used to check if user limit of the licence
        /// </summary>
        /// <param name="decryptedLicenseDetails"></param>
        /// <param name="service"></param>
        /// <returns></returns>
        private Dictionary<string, string> ValidateUserCount(Dictionary<string, string> decryptedLicenseDetails, IOrganizationService service)
        {
            int count = 0;
            Dictionary<string, string> licenseValidationDetails = new Dictionary<string, string>();
            EntityCollection systemUserEC = null;

            try
            {
                // A licensed count of 0 puts IsValid "true" into the result. A non-numeric value
                // throws FormatException here.
                if (Convert.ToInt32(decryptedLicenseDetails["UserLicenses"]) == 0)
                {
                    licenseValidationDetails["IsValid"] = "true";
                }

                // The number of licensed users is the count of distinct users in the team named
                // after the product.
                systemUserEC = ReadDrasavanUserCount(service);
                if (systemUserEC != null)
                {
                    count = systemUserEC.Entities.Count;
                }

                // With no team members the limit check is skipped. Example: UserLicenses 25 with
                // 30 members fails because 25 < 30, while exactly 25 members passes.
                if (decryptedLicenseDetails["UserLicenses"] != null && count != 0)
                {
                    if (Convert.ToInt32(decryptedLicenseDetails["UserLicenses"]) < Convert.ToInt32(count))
                    {
                        licenseValidationDetails["IsValid"] = "false";
                        licenseValidationDetails["Message"] = MSG_USERLICENSES + decryptedLicenseDetails["UserLicenses"];
                    }
                }

            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Error while validating user count : " + ex.Message);
            }
            return licenseValidationDetails;
        }

        /// <summary>
        /// (private)This function is used to read drasavan user count
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        private EntityCollection ReadDrasavanUserCount(IOrganizationService service)
        {
            string _fSUser = string.Empty;
            // The team name is matched against the lower-cased product name.
            string prodName = _product.ToLowerInvariant();
            FetchExpression _fEUser = null;
            EntityCollection _eCUser = null;
            try
            {
                // The intersect link through teammembership limits users to members of that team.
                // distinct='true' makes each user appear once.
                _fSUser = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>\r\n              <entity name='systemuser'>\r\n              <attribute name='fullname' />\r\n              <attribute name='businessunitid' />\r\n              <attribute name='systemuserid' />\r\n              <link-entity name='teammembership' from='systemuserid' to='systemuserid' visible='false' intersect='true'>\r\n              <link-entity name='team' from='teamid' to='teamid' alias='team'>\r\n              <filter type='and'>\r\n              <condition attribute='name' operator='eq' value='" + prodName + "' />\r\n              </filter>\r\n              </link-entity>\r\n              </link-entity>\r\n              </entity>\r\n              </fetch>";
                _fEUser = new FetchExpression(_fSUser);
                _eCUser = service.RetrieveMultiple(_fEUser);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return _eCUser;
        }

        /// <summary>
        /// (Private EE)This function is used to validate license period.
        /// </summary>
        /// <param name="decryptedLicenseDetails"></param>
        /// <returns></returns>
        private Dictionary<string, string> ValidateLicensePeriod(Dictionary<string, string> decryptedLicenseDetails)
        {
            Dictionary<string, string> licenseValidationDetails = new Dictionary<string, string>();
            // MaxValue stays in place for a date whose value is null.
            DateTime licStartDate = DateTime.MaxValue;
            DateTime licEndDate = DateTime.MaxValue;
            DateTime currentDate;
            try
            {
                // Local current time is compared against dates that parse to midnight, so on the
                // end date itself any moment after midnight is already past licEndDate.
                currentDate = DateTime.Now;
                if (decryptedLicenseDetails["LicenseStartDate"] != null)
                {
                    licStartDate = Convert.ToDateTime(decryptedLicenseDetails["LicenseStartDate"]);
                }
                if (decryptedLicenseDetails["LicenseEndDate"] != null)
                {
                    licEndDate = Convert.ToDateTime(decryptedLicenseDetails["LicenseEndDate"]);
                }

                // The checks run in order: inverted range, not yet started, then outside the
                // range. Example: start 1/1, end 12/31 and a current date in June passes all
                // three, leaving the dictionary empty.
                if (licStartDate > licEndDate)
                {
                    licenseValidationDetails["IsValid"] = "false";
                    licenseValidationDetails["Message"] = "Start date can not be greater than end date.";
                    return licenseValidationDetails;
                }
                else if (currentDate <= licStartDate)
                {
                    // Reached when the current time is at or before midnight of the start date.
                    licenseValidationDetails["IsValid"] = "false";
                    licenseValidationDetails["Message"] = "Your subscription will be start on :" + Convert.ToDateTime(decryptedLicenseDetails["LicenseStartDate"]).Date;
                    return licenseValidationDetails;
                }

                else if (!(currentDate >= licStartDate && currentDate <= licEndDate))
                {
                    // Only the case of the current time being after the end date can reach this
                    // branch.
                    licenseValidationDetails["Message"] = MSG_LICENSEPERIOD + Convert.ToDateTime(decryptedLicenseDetails["LicenseEndDate"]).Date;
                    licenseValidationDetails["IsValid"] = "false";
                }

            }
            catch (Exception ex)
            {
                // Conversion and lookup errors, such as a missing LicenseEndDate key, surface as
                // InvalidPluginExecutionException.
                throw new InvalidPluginExecutionException("Error while validating ValidateLicensePeriod : " + ex.Message);
            }
            return licenseValidationDetails;
        }


    }
}
