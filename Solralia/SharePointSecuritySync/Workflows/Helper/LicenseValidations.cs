/*
 * Checks a product license stored as a CRM record against its own encrypted key and against the
 * live organization, and emails a notification when a check fails. LicenseValidation reads the
 * active license record for the product, decrypts its key into name/value pairs, and runs a chain
 * of checks that stops at the first one that returns entries. Each check returns an empty
 * dictionary on success, or IsValid and Message entries on failure. When the result is not empty,
 * notification settings carried inside the decrypted key decide whether an email is built from a
 * template and sent, and when the record's last-notification time is updated; the interval in days
 * between emails limits how often this happens. The product name and notification settings live in
 * instance fields between these calls, so LicenseValidation must fill them before the private
 * helpers run.
 */
using Solralia.SharePointSecuritySync.Workflows.BusinessEntity;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Solralia.SharePointSecuritySync.Workflows.Helper
{
    /// <summary>
    /// Callers create an instance and call LicenseValidation. The remaining methods are private and
    /// read the _product and _notification fields that this call sets, so an instance carries state
    /// from one call to the next.
    /// </summary>
    public class LicenseValidations
    {
        #region private memebers
        /// <summary>
        /// Product name
        /// </summary>
        private string _product = "";
        /// <summary>
        /// get solralia notification data
        /// </summary>
        Notification _notification = new Notification();

        #endregion

        #region Constructor

        public LicenseValidations()
        {

        }
        #endregion

        #region Error string
        /// <summary>
        /// Messages ending in a colon get the licensed value from the decrypted key appended
        /// directly, for example MSG_CRMVERSION followed by "9.0".
        /// </summary>
        public const string MSG_PRODUCT = "Invalid product name: Licensed product name: ";
        public const string MSG_ORGANIZATION = "Invalid organization name: Licensed organization name: ";
        public const string MSG_SERVER = "Invalid server name. Licensed server name: ";
        public const string MSG_CRMVERSION = "Invalid CRM Version. Licensed CRM Version: ";
        public const string MSG_LICENSEPERIOD = "License period expired. License expired on: ";
        public const string MSG_MAINTENACEPERIOD = "Maintenance period expired. Maintenance expired on: ";
        public const string MSG_USERLICENSES = "Active user count exceeds the user license limit. Licensed user count: ";
        /// <summary>
        /// FIELDNAME is replaced with the key that differs, and validateLicenseKey then appends
        /// both differing values in angle brackets.
        /// </summary>
        public const string MSG_FILETAMPARED = "License file has been tampered with [Tampered field: FIELDNAME]";
        /// <summary>
        /// PRODUCTNAME and ORGNAME are replaced in LicenseValidation with the product being checked
        /// and the orgName argument.
        /// </summary>
        public const string MSG_LICENSEMISSING = "License missing for product [PRODUCTNAME] and org [ORGNAME]";
        public const string MSG_DUPLICENSE = "More than 1 license found for product[PRODUCTNAME]";
        #endregion

        /// <summary>
        /// Returns an empty dictionary when every check passes. Otherwise it returns IsValid set to
        /// "false" with a Message, and a VersionMismatch entry as well for a version failure.
        /// Notification emails are a side effect and happen only after the checks have produced a
        /// non-empty result.
        /// </summary>
        public Dictionary<string, string> LicenseValidation(IOrganizationService service, string orgName, ITracingService tracingService, string productName)
        {
            
            Dictionary<string, string> licenseValidation = new Dictionary<string, string>(); //returns license validation result
            Dictionary<string, string> licenseDetails = new Dictionary<string, string>();//returns license details
            Dictionary<string, string> decryptedLicenseDetails = new Dictionary<string, string>();//returns license details
            
            Decryption decryption = null;
            string licenseKey = string.Empty;
            try
            {
                // A missing product name returns the empty dictionary at once. Nothing is read,
                // checked or emailed.
                if (string.IsNullOrEmpty(productName)) { return licenseValidation; }

                // This must be set before ReadLicenseRecord, whose fetch filter uses _product, and
                // before CreateSendEmail, which writes it into the subject and body.
                this._product = productName;
                licenseDetails = ReadLicenseRecord(service);

                // ReadLicenseRecord returns an empty dictionary when no active record exists for
                // the product, and omits LicenseKey when that column is blank. Both cases lead to
                // the license-missing result.
                if (licenseDetails.Count > 0 && licenseDetails.ContainsKey("LicenseKey"))
                {
                    decryption = new Decryption();
                    // The decrypted key is a delimited name/value string, which GetDecryptedData
                    // splits into the dictionary that is compared with the record.
                    licenseKey = decryption.decryptKey(licenseDetails["LicenseKey"]);
                    decryptedLicenseDetails = GetDecryptedData(licenseKey, tracingService);
                    licenseValidation = ValidateLicDetails(decryptedLicenseDetails, licenseDetails, service, tracingService);
                }
                else
                {
                    // The missing-license case returns before the notification block, so it never
                    // sends an email.
                    licenseValidation["IsValid"] = "false";
                    licenseValidation["Message"] = MSG_LICENSEMISSING.Replace("PRODUCTNAME", this._product).Replace("ORGNAME", orgName);
                    return licenseValidation;
                }

                // Notification is considered only when validation produced entries, which in
                // practice means a failed check, and when the decrypted key held at least one
                // pair.
                if (licenseValidation.Count > 0 && decryptedLicenseDetails.Count > 0)
                {
                    //// Notify email address in license key
                    GetNotificationData(decryptedLicenseDetails);

                    // Sending needs a From value, plus either a To value or the NotifyToSolralia
                    // flag, which adds a CC recipient. These values come from the notification
                    // settings just deserialized from the key.
                    if (!string.IsNullOrEmpty(this._notification.From) && (!string.IsNullOrEmpty(this._notification.To) || this._notification.NotifyToSolralia == true))
                    {
                        // A stored last-notification time limits how often emails are sent: an
                        // email goes out only once NotifyInterval days have passed. A record with
                        // no stored time gets the email straight away.
                        if (licenseDetails.Keys.Contains("LastNotificationSent") && !string.IsNullOrEmpty(licenseDetails["LastNotificationSent"]))
                        {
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
                // Any failure is rethrown as a plain Exception that keeps only the message text,
                // so callers see this type even when a helper threw
                // InvalidPluginExecutionException.
                throw new Exception(ex.Message);
            }

            // An empty result means every check in ValidateLicDetails passed.
            return licenseValidation;
        }

        #region private methods

        /// <summary>
        /// Reads the first active license record whose product column equals the lowercased product
        /// name, and copies its columns into string entries under friendly keys. No match gives an
        /// empty dictionary.
        /// </summary>
        private Dictionary<string, string> ReadLicenseRecord(IOrganizationService service)
        {
            string fetchxml = ""; string method = "ReadLicenseRecord ";
            FetchExpression fetchExpr = null;
            EntityCollection entitycol = null;
            Dictionary<string, string> LicenseDetails = new Dictionary<string, string>();
            try
            {
                // The product name is XML-escaped so that quotes or ampersands in it cannot break
                // the condition attribute. statecode 0 limits the query to active records.
                fetchxml = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>" +
                                   "<entity name='lorleza_inogiclicensedetails'>" +
                                   "<attribute name='lorleza_inogiclicensedetailsid' />" +
                                   "<attribute name='lorleza_name' />" +
                                   "<attribute name='lorleza_userlicenses' />" +
                                   "<attribute name='statecode' />" +
                                   "<attribute name='lorleza_specialcase' />" +
                                   "<attribute name='lorleza_server' />" +
                                   "<attribute name='lorleza_productname' />" +
                                   "<attribute name='lorleza_organization' />" +
                                   "<attribute name='lorleza_maintenancestartdate' />" +
                                   "<attribute name='lorleza_maintenanceenddate' />" +
                                   "<attribute name='lorleza_licensetype' />" +
                                   "<attribute name='lorleza_licensestartdate' />" +
                                   "<attribute name='lorleza_licensekey' />" +
                                   "<attribute name='lorleza_licenseid' />" +
                                   "<attribute name='lorleza_licenseenddate' />" +
                                   "<attribute name='lorleza_customer' />" +
                                   "<attribute name='lorleza_crmversion' />" +
                                    "<attribute name='lorleza_lastnotificationsent' />" +
                                   "<filter type='and'>" +
                                   "<condition attribute='lorleza_productname' operator='eq' value='" + System.Security.SecurityElement.Escape(this._product.ToLowerInvariant()) + "' />" +
                                    "<condition attribute='statecode' operator='eq' value='0' />" +
                                   "</filter>" +
                                   "</entity>" +
                                   "</fetch>";

                fetchExpr = new FetchExpression(fetchxml);

                entitycol = service.RetrieveMultiple(fetchExpr);

                // When several active records match, only the first returned is used. With none,
                // the dictionary stays empty and the caller reports the license as missing.
                if (entitycol.Entities.Count > 0)
                {
                    Entity ent = entitycol.Entities[0];

                    // The logical name and record id are kept for GetEmailTemplate, which
                    // instantiates the template against this record, and for
                    // UpdateSolraliaLicenseDetails, which stamps the send time on it.
                    LicenseDetails.Add("EntityPrimaryName", ent.LogicalName);
                    LicenseDetails.Add("RecordId", ent.Id.ToString());

                    // Retrieved entities omit columns whose value is null, so a blank column
                    // leaves its key out of the dictionary. validateLicenseKey then skips that
                    // key.
                    if (ent.Attributes.ContainsKey("lorleza_customer"))
                    {
                        LicenseDetails.Add("Customer", Convert.ToString(ent.Attributes["lorleza_customer"]));
                    }
                    if (ent.Attributes.ContainsKey("lorleza_productname"))
                    {
                        LicenseDetails.Add("Product", Convert.ToString(ent.Attributes["lorleza_productname"]));
                    }
                    if (ent.Attributes.ContainsKey("lorleza_organization"))
                    {
                        LicenseDetails.Add("Organization", Convert.ToString(ent.Attributes["lorleza_organization"]));
                    }
                    if (ent.Attributes.ContainsKey("lorleza_server"))
                    {
                        LicenseDetails.Add("Server", Convert.ToString(ent.Attributes["lorleza_server"]));
                    }
                    if (ent.Attributes.ContainsKey("lorleza_crmversion"))
                    {
                        LicenseDetails.Add("CRMVersion", Convert.ToString(ent.Attributes["lorleza_crmversion"]));
                    }
                    if (ent.Attributes.ContainsKey("lorleza_licensetype"))
                    {
                        LicenseDetails.Add("LicenseType", Convert.ToString(ent.Attributes["lorleza_licensetype"]));
                    }

                    // Dates are reduced to the short date string of the UTC date, the same
                    // conversion GetDecryptedData applies, so the two dictionaries hold comparable
                    // strings for the tamper check.
                    if (ent.Attributes.ContainsKey("lorleza_licensestartdate"))
                    {
                        LicenseDetails.Add("LicenseStartDate", Convert.ToDateTime(ent.Attributes["lorleza_licensestartdate"].ToString()).ToUniversalTime().Date.ToShortDateString());
                    }
                    if (ent.Attributes.ContainsKey("lorleza_licenseenddate"))
                    {
                        LicenseDetails.Add("LicenseEndDate", Convert.ToDateTime(ent.Attributes["lorleza_licenseenddate"].ToString()).ToUniversalTime().Date.ToShortDateString());
                    }

                    if (ent.Attributes.ContainsKey("lorleza_maintenancestartdate"))
                    {
                        LicenseDetails.Add("MaintenanceStartDate", Convert.ToDateTime(ent.Attributes["lorleza_maintenancestartdate"].ToString()).ToUniversalTime().Date.ToShortDateString());
                    }
                    if (ent.Attributes.ContainsKey("lorleza_maintenanceenddate"))
                    {
                        LicenseDetails.Add("MaintenanceEndDate", Convert.ToDateTime(ent.Attributes["lorleza_maintenanceenddate"].ToString()).ToUniversalTime().Date.ToShortDateString());
                    }
                    if (ent.Attributes.ContainsKey("lorleza_userlicenses"))
                    {
                        LicenseDetails.Add("UserLicenses", Convert.ToString(ent.Attributes["lorleza_userlicenses"]));
                    }
                    if (ent.Attributes.ContainsKey("lorleza_specialcase"))
                    {
                        LicenseDetails.Add("SpecialCase", Convert.ToString(ent.Attributes["lorleza_specialcase"]));
                    }
                    if (ent.Attributes.ContainsKey("lorleza_licenseid"))
                    {
                        LicenseDetails.Add("LicenseId", Convert.ToString(ent.Attributes["lorleza_licenseid"]));
                    }

                    if (ent.Attributes.ContainsKey("lorleza_licensekey"))
                    {
                        LicenseDetails.Add("LicenseKey", Convert.ToString(ent.Attributes["lorleza_licensekey"]));
                    }
                    // The time is stored as culture-formatted text, and IsEmailNotificationSent
                    // parses it back with Convert.ToDateTime.
                    if (ent.Attributes.ContainsKey("lorleza_lastnotificationsent"))
                    {
                        LicenseDetails.Add("LastNotificationSent", Convert.ToString(ent.Attributes["lorleza_lastnotificationsent"]));
                    }
                }
            }
            catch (Exception ex)
            {
                // The method name is prefixed so that the rethrown message shows which step
                // failed.
                throw new Exception(method + ex.Message);
            }
            return LicenseDetails;
        }

        /// <summary>
        /// Turns the decrypted key text into a dictionary of named values and normalizes its four
        /// date entries. A key string that has no delimiters yields a single entry whose value is
        /// empty.
        /// </summary>
        private Dictionary<string, string> GetDecryptedData(string licenseKey, ITracingService tracing)
        {
            string method = "GetDecryptedData: ";
            string[] LicenseDetails = null;
            string delimiter1 = string.Empty;
            string delimiter2 = string.Empty;
            Dictionary<string, string> decryptedLicenseDetails = null;
            try
            {
                decryptedLicenseDetails = new Dictionary<string, string>();
                delimiter1 = "$$";
                delimiter2 = "||";

                // Because the delimiter is passed as a char array, the split happens at every
                // single '$', and RemoveEmptyEntries drops the empty piece between the two '$'
                // signs. For example, "Product||abc$$Server||host" becomes "Product||abc" and
                // "Server||host".
                LicenseDetails = licenseKey.Split(delimiter1.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                foreach (var LicenseItem in LicenseDetails)
                {
                    // This split uses "||" as a whole string. "Server||host" gives ["Server",
                    // "host"], and an item with no "||" gives a single element.
                    string[] LicItems = LicenseItem.Split(new string[] { delimiter2 }, StringSplitOptions.RemoveEmptyEntries);

                    // An item that does not split into exactly two parts is stored under its first
                    // part with an empty value. Add throws on a key that appears twice, and the
                    // catch below turns this into a prefixed exception.
                    if (LicItems.Length != 2)
                        decryptedLicenseDetails.Add(LicItems[0].ToString(), "");

                    if (LicItems.Length == 2)
                        decryptedLicenseDetails.Add(LicItems[0].ToString(), LicItems[1].ToString());
                }

                // The dates are reformatted exactly as in ReadLicenseRecord, so a value such as a
                // full timestamp compares equal to the record's short date string.
                if (decryptedLicenseDetails.ContainsKey("LicenseStartDate"))
                    decryptedLicenseDetails["LicenseStartDate"] = Convert.ToDateTime(decryptedLicenseDetails["LicenseStartDate"].ToString()).ToUniversalTime().Date.ToShortDateString();

                if (decryptedLicenseDetails.ContainsKey("LicenseEndDate"))
                    decryptedLicenseDetails["LicenseEndDate"] = Convert.ToDateTime(decryptedLicenseDetails["LicenseEndDate"].ToString()).ToUniversalTime().Date.ToShortDateString();

                if (decryptedLicenseDetails.ContainsKey("MaintenanceStartDate"))
                    decryptedLicenseDetails["MaintenanceStartDate"] = (decryptedLicenseDetails.ContainsKey("MaintenanceStartDate")) ? Convert.ToDateTime(decryptedLicenseDetails["MaintenanceStartDate"].ToString()).ToUniversalTime().Date.ToShortDateString() : "";

                if (decryptedLicenseDetails.ContainsKey("MaintenanceEndDate"))
                    decryptedLicenseDetails["MaintenanceEndDate"] = (decryptedLicenseDetails.ContainsKey("MaintenanceEndDate")) ? Convert.ToDateTime(decryptedLicenseDetails["MaintenanceEndDate"].ToString()).ToUniversalTime().Date.ToShortDateString() : "";

                if (decryptedLicenseDetails.ContainsKey("Data"))
                    decryptedLicenseDetails["Data"] = (decryptedLicenseDetails.ContainsKey("Data")) ? decryptedLicenseDetails["Data"].ToString() : "";
            }
            catch (Exception ex)
            {
                // The method name prefix identifies this step in the rethrown message.
                throw new Exception(method + " : " + ex.Message);
            }
            return decryptedLicenseDetails;
        }

        /// <summary>
        /// The checks run in a fixed order: tampering, product, organization, CRM version, user
        /// count, then license period. Each runs only while the result is still empty, so the first
        /// non-empty dictionary is the one returned.
        /// </summary>
        private Dictionary<string, string> ValidateLicDetails(Dictionary<string, string> decryptedLicenseDetails, Dictionary<string, string> licenseDetails, IOrganizationService service, ITracingService trace)
        {
            Dictionary<string, string> licenValidation = new Dictionary<string, string>();
            try
            {
                licenValidation = validateLicenseKey(decryptedLicenseDetails, licenseDetails);
                if (licenValidation.Count == 0)
                {
                    licenValidation = ValidateProductName(decryptedLicenseDetails, licenseDetails);
                }
                if (licenValidation.Count == 0)
                {
                    licenValidation = ValidateOrganizationName(decryptedLicenseDetails, licenseDetails);
                }
                if (licenValidation.Count == 0)
                {
                    // The version check runs against the live organization, and a failure here
                    // adds VersionMismatch, which later selects the email template.
                    licenValidation = ValidateCRMVersion(decryptedLicenseDetails, service);
                }
                if (licenValidation.Count == 0)
                {
                    licenValidation = ValidateUserCount(decryptedLicenseDetails, service);
                }
                if (licenValidation.Count == 0)
                {
                    licenValidation = ValidateLicensePeriod(decryptedLicenseDetails);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return licenValidation;
        }

        /// <summary>
        /// Flags tampering when a field present in both the record and the decrypted key differs.
        /// Keys missing from either side are skipped, and comparison stops at the first difference.
        /// </summary>
        private Dictionary<string, string> validateLicenseKey(Dictionary<string, string> decryptedLicenseDetails, Dictionary<string, string> licenseDetails)
        {
            string method = "validateLicenseKey ";
            string[] keys = new string[] { "Server", "Organization", "CRMVersion", "LicenseStartDate", "LicenseEndDate", "MaintenanceStartDate", "MaintenanceEndDate", "UserLicenses", "SpecialCase", "Customer", "Product", "LicenseType", "LicenseId" };
            Dictionary<string, string> licenValidation = new Dictionary<string, string>();
            try
            {
                foreach (var item in keys)
                {
                    if (licenseDetails.ContainsKey(item) && decryptedLicenseDetails.ContainsKey(item))
                    {
                        // The comparison ignores case, so "Host" and "host" are treated as equal,
                        // but spaces still count.
                        if (licenseDetails[item].ToString().ToUpper() != decryptedLicenseDetails[item].ToString().ToUpper())
                        {
                            licenValidation["IsValid"] = "false";
                            // The message lists the record value first and the decrypted value
                            // second, for example "<10 != 20>".
                            licenValidation["Message"] = MSG_FILETAMPARED.Replace("FIELDNAME", item) + "<" + licenseDetails[item].ToString() + " != " + decryptedLicenseDetails[item].ToString() + ">";
                            return licenValidation;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(method + " : " + ex.Message);
            }
            return licenValidation;
        }

        /// <summary>
        /// Both dictionaries must contain Product, or the indexer throws KeyNotFoundException. The
        /// comparison lowercases and trims both sides.
        /// </summary>
        private Dictionary<string, string> ValidateProductName(Dictionary<string, string> decryptedLicenseDetails, Dictionary<string, string> licenseDetails)
        {
            Dictionary<string, string> licenValidation = new Dictionary<string, string>();
            try
            {
                if (licenseDetails["Product"].ToString().ToLowerInvariant().Trim() != decryptedLicenseDetails["Product"].ToString().ToLowerInvariant().Trim())
                {
                    licenValidation["IsValid"] = "false";
                    licenValidation["Message"] = MSG_PRODUCT + decryptedLicenseDetails["Product"];
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error while validating ProductName name : " + ex.Message);
            }
            return licenValidation;
        }

        /// <summary>
        /// Both dictionaries must contain Organization, or the indexer throws. The comparison
        /// lowercases and trims both sides, and a failure is rethrown as
        /// InvalidPluginExecutionException.
        /// </summary>
        private Dictionary<string, string> ValidateOrganizationName(Dictionary<string, string> decryptedLicenseDetails, Dictionary<string, string> licenseDetails)
        {
            Dictionary<string, string> licenValidation = new Dictionary<string, string>();
            try
            {
                if (licenseDetails["Organization"].ToString().ToLowerInvariant().Trim() != decryptedLicenseDetails["Organization"].ToString().ToLowerInvariant().Trim())
                {
                    licenValidation["IsValid"] = "false";
                    licenValidation["Message"] = MSG_ORGANIZATION + decryptedLicenseDetails["Organization"];
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Error while validating ProductName name : " + ex.Message);
            }
            return licenValidation;
        }

        /// <summary>
        /// Compares the licensed Server value with only the host part of the URL. Uri.Host drops
        /// the scheme, port and path, and an invalid URL throws UriFormatException, which is
        /// wrapped below.
        /// </summary>
        private Dictionary<string, string> ValidateServerName(Dictionary<string, string> decryptedLicenseDetails, string serverURL)
        {
            Dictionary<string, string> licenValidation = new Dictionary<string, string>();
            try
            {
                Uri uri = new Uri(serverURL);
                if (decryptedLicenseDetails["Server"].ToString().ToLowerInvariant().Trim() != uri.Host.ToLowerInvariant())
                {
                    licenValidation["IsValid"] = "false";
                    licenValidation["Message"] = MSG_SERVER + decryptedLicenseDetails["Server"];
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Error while validating server name : " + ex.Message);
            }
            return licenValidation;
        }

        /// <summary>
        /// Only the major version is compared. A licensed "9.1" matches any organization version
        /// whose major part is 9.
        /// </summary>
        private Dictionary<string, string> ValidateCRMVersion(Dictionary<string, string> decryptedLicenseDetails, IOrganizationService service)
        {
            Dictionary<string, string> licenValidation = new Dictionary<string, string>();
            string version = string.Empty;
            try
            {
                RetrieveVersionRequest req = new RetrieveVersionRequest();
                RetrieveVersionResponse res = (RetrieveVersionResponse)service.Execute(req);
                // For a version string such as "9.2.24" the first three characters are "9.2", and
                // splitting on '.' gives "9" on each side. A version string shorter than three
                // characters makes Substring throw.
                version = res.Version.Substring(0, 3);
                if (decryptedLicenseDetails["CRMVersion"].ToString().ToLowerInvariant().Trim().Split('.')[0] != version.Split('.')[0])
                {
                    licenValidation["IsValid"] = "false";
                    licenValidation["Message"] = MSG_CRMVERSION + decryptedLicenseDetails["CRMVersion"];
                    // This extra key is read by RetrieveEmailTemplate to choose between the two
                    // template titles.
                    licenValidation["VersionMismatch"] = MSG_CRMVERSION + decryptedLicenseDetails["CRMVersion"];
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Error while validating server name : " + ex.Message);
            }
            return licenValidation;
        }

        /// <summary>
        /// Counts active users with ReadUserCount and fails when that count is above the licensed
        /// number. A non-numeric UserLicenses value makes Convert.ToInt32 throw, which is wrapped
        /// as InvalidPluginExecutionException.
        /// </summary>
        private Dictionary<string, string> ValidateUserCount(Dictionary<string, string> decryptedLicenseDetails, IOrganizationService service)
        {
            int usercount = 0;
            Dictionary<string, string> licenValidation = new Dictionary<string, string>();
            EntityCollection userdetails = null;
            try
            {
                // A limit of 0 records IsValid as "true" before the users are counted. Because
                // ValidateLicDetails stops at the first non-empty result, this entry also keeps
                // the period check from running.
                if (Convert.ToInt32(decryptedLicenseDetails["UserLicenses"]) == 0)
                {
                    licenValidation["IsValid"] = "true";
                }

                userdetails = ReadUserCount(service);
                if (userdetails != null)
                {
                    usercount = userdetails.Entities.Count;
                }


                // An organization where the query returns no users skips the comparison.
                if (decryptedLicenseDetails["UserLicenses"] != null && usercount != 0)
                {
                    // With a limit of 25 and 30 users returned, 25 < 30 gives the failure message
                    // "...Licensed user count: 25". A count of exactly 25 passes.
                    if (Convert.ToInt32(decryptedLicenseDetails["UserLicenses"]) < Convert.ToInt32(usercount))
                    {
                        licenValidation["IsValid"] = "false";
                        licenValidation["Message"] = MSG_USERLICENSES + decryptedLicenseDetails["UserLicenses"];
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Error while validating user count : " + ex.Message);
            }
            return licenValidation;
        }

        /// <summary>
        /// Returns users that are enabled, have access mode 0, 1 or 2, are not setup users, and do
        /// not have one fixed internal email address. ValidateUserCount uses only the number of
        /// entities returned.
        /// </summary>
        private EntityCollection ReadUserCount(IOrganizationService service)
        {
            string fetchxml = string.Empty;
            FetchExpression fetchExpr = null;
            EntityCollection enCollection = null;
            try
            {
                fetchxml = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'><entity name='systemuser'><attribute name='fullname' /><attribute name='businessunitid' /><attribute name='systemuserid' /><attribute name='address1_postalcode' /><attribute name='accessmode' /><filter type='and'><condition attribute='isdisabled' operator='eq' value='0' /><condition attribute='accessmode' operator='in'><value>1</value><value>2</value><value>0</value></condition><condition attribute='setupuser' operator='eq' value='0' /><condition attribute='internalemailaddress' operator='ne' value='crmoln2@microsoft.com' /></filter></entity></fetch>";

                fetchExpr = new FetchExpression(fetchxml);

                enCollection = service.RetrieveMultiple(fetchExpr);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return enCollection;
        }

        /// <summary>
        /// Fails when today's local date is before the licensed start date or after the end date. A
        /// date key missing from the dictionary makes the indexer throw, because the null checks
        /// guard only null values.
        /// </summary>
        private Dictionary<string, string> ValidateLicensePeriod(Dictionary<string, string> decryptedLicenseDetails)
        {
            Dictionary<string, string> licenValidation = new Dictionary<string, string>();
            DateTime licenseStartDate = DateTime.MaxValue;
            DateTime licenseEndDate = DateTime.MaxValue;
            string result = string.Empty;
            try
            {
                // The local date is compared with dates that were normalized from UTC in
                // GetDecryptedData.
                DateTime localTime = DateTime.Now;

                if (decryptedLicenseDetails["LicenseStartDate"] != null)
                {
                    licenseStartDate = Convert.ToDateTime(decryptedLicenseDetails["LicenseStartDate"]);
                }
                if (decryptedLicenseDetails["LicenseEndDate"] != null)
                {
                    licenseEndDate = Convert.ToDateTime(decryptedLicenseDetails["LicenseEndDate"]);
                }
                // An inverted range sets a message but does not return, so the checks below can
                // replace that message.
                if (licenseStartDate.Date > licenseEndDate.Date)
                {
                    licenValidation["IsValid"] = "false";
                    licenValidation["Message"] = "Start date can not be greater than end date.";
                }
                // A start date still in the future returns at once with the start date, and the
                // expiry check is skipped.
                if (localTime.Date < licenseStartDate.Date)
                {
                    licenValidation["IsValid"] = "false";
                    licenValidation["Message"] = "Your subscription will be start on :" + Convert.ToDateTime(decryptedLicenseDetails["LicenseStartDate"]).Date;
                    return licenValidation;
                }

                // With a range from 1 Jan to 31 Dec, any date from 1 Jan to 31 Dec inclusive
                // passes, and 1 Jan of the following year gets the expiry message with the end
                // date.
                if (!(localTime.Date >= licenseStartDate.Date && localTime.Date <= licenseEndDate.Date))
                {
                    licenValidation["Message"] = MSG_LICENSEPERIOD + Convert.ToDateTime(decryptedLicenseDetails["LicenseEndDate"]).Date;
                    licenValidation["IsValid"] = "false";
                };
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Error while validating ValidateLicensePeriod : " + ex.Message);
            }
            return licenValidation;
        }

        /// <summary>
        /// Builds an email from the selected template, resolves the recipients, creates the email,
        /// stamps the license record and sends it. With no template found, nothing is created.
        /// </summary>
        private void CreateSendEmail(IOrganizationService service, Dictionary<string, string> licenseDetails, Dictionary<string, string> licenseValidation)
        {
            EntityCollection fromEmailAddress = new EntityCollection();
            EntityCollection toEmailAddress = new EntityCollection();
            EntityCollection ccEmailAddress = new EntityCollection();
            Entity emailTemplate = null;
            string toName = "";

            try
            {
                // A null template means either no template with the wanted title exists in the
                // user's language, or instantiation returned no entity.
                emailTemplate = GetEmailTemplate(service, licenseDetails, licenseValidation);
                if (emailTemplate != null)
                {
                    if (GetEmailAddresses(service, ref fromEmailAddress, ref toEmailAddress, ref ccEmailAddress, ref toName))
                    {
                        Entity email = new Entity("email");

                        if (emailTemplate.Contains("subject") && !string.IsNullOrEmpty(emailTemplate.GetAttributeValue<string>("subject")))
                        {
                            string subject = emailTemplate.GetAttributeValue<string>("subject");
                            // Only #productname# is replaced in the subject. The body also
                            // replaces #name#, #solutionname# and #error#.
                            subject = subject.Replace("#productname#", _product);
                            email["subject"] = subject;
                        }
                        if (emailTemplate.Contains("description") && !string.IsNullOrEmpty(emailTemplate.GetAttributeValue<string>("description")))
                        {
                            string description = emailTemplate.GetAttributeValue<string>("description");
                            if (!string.IsNullOrEmpty(description))
                            {
                                // The body substitution reads licenseValidation["Message"], so the
                                // result passed in must contain a Message entry.
                                description = description.Replace("#name#", toName).Replace("#productname#", _product).Replace("#solutionname#", _product).Replace("#error#", licenseValidation["Message"]);
                                email["description"] = description;
                            }
                        }

                        email["from"] = fromEmailAddress;
                        email["to"] = toEmailAddress;
                        email["cc"] = ccEmailAddress;

                        Guid CreatedEmailId = service.Create(email);

                        // The record is stamped before SendEmailRequest runs, so the throttling in
                        // IsEmailNotificationSent counts from the moment the email was created.
                        if (CreatedEmailId != Guid.Empty)
                        {
                            UpdateSolraliaLicenseDetails(service, licenseDetails);

                            // IssueSend true asks the server to deliver the email, rather than
                            // only marking it as sent. An empty tracking token leaves the tracking
                            // token out.
                            SendEmailRequest req = new SendEmailRequest
                            {
                                EmailId = CreatedEmailId,
                                TrackingToken = "",
                                IssueSend = true


                            };

                            SendEmailResponse res = (SendEmailResponse)service.Execute(req);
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
        /// Writes the current UTC time to the last-notification column of the license record named
        /// by RecordId. A missing or malformed RecordId makes the indexer or Guid.Parse throw.
        /// </summary>
        private void UpdateSolraliaLicenseDetails(IOrganizationService service, Dictionary<string, string> licenseDetails)
        {
            try
            {
                DateTime date = DateTime.UtcNow;
                Entity license = new Entity("lorleza_inogiclicensedetails");
                license.Id = Guid.Parse(licenseDetails["RecordId"]);
                license["lorleza_lastnotificationsent"] = date;

                service.Update(license);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Fills the From, To and CC party lists from the notification settings by matching them
        /// against enabled users and one named active account. It returns true whenever no
        /// exception occurs, even when a list stays empty.
        /// </summary>
        private bool GetEmailAddresses(IOrganizationService service, ref EntityCollection fromEmailAddress, ref EntityCollection toEmailAddress, ref EntityCollection ccEmailAddress, ref string toName)
        {
            EntityCollection systemUserColletion = null;
            EntityCollection accountCollection = null;
            bool result = false;
            try
            {
                systemUserColletion = RetrieveSystemUser(service);
                accountCollection = RetrieveAccount(service);
                // From is resolved first. If To is resolved next, any match there overwrites
                // toName, so the greeting name comes from the last matched entry.
                ValidateEmailAddress(service, _notification.From, ref fromEmailAddress, systemUserColletion, false, ref toName);

                if (!string.IsNullOrEmpty(_notification.To))
                {
                    ValidateEmailAddress(service, _notification.To, ref toEmailAddress, systemUserColletion, false, ref toName);
                }
                else
                {
                    // With no To value, toName is cleared so the #name# placeholder becomes empty,
                    // rather than keeping a name found in From.
                    toName = "";
                }

                // The CC recipient is added only when the account query found a record and the
                // notification settings ask for it.
                if (accountCollection != null && accountCollection.Entities.Count > 0 && _notification.NotifyToSolralia == true)
                {
                    string emailAddress1 = (accountCollection[0].Contains("emailaddress1")) ? accountCollection[0].GetAttributeValue<string>("emailaddress1") : "";
                    if (!string.IsNullOrEmpty(emailAddress1))
                    {
                        // The address is wrapped in parentheses so that the '(' split in
                        // ValidateEmailAddress yields the two parts its check requires.
                        ValidateEmailAddress(service, string.Format("({0})", emailAddress1), ref ccEmailAddress, accountCollection, true, ref toName);
                    }
                }
                result = true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Parses entries in the form "Name (address)", separated by ';'. Each entry whose address
        /// matches a user, or every well-formed entry when isNotify is set, becomes an activity
        /// party appended to the referenced collection.
        /// </summary>
        private void ValidateEmailAddress(IOrganizationService service, string users, ref EntityCollection validEmailAddressColl, EntityCollection systemUserColl, bool isNotify, ref string toName)
        {
            Guid userId = Guid.Empty;
            try
            {
                string[] emailCollection = users.Split(new char[] { ';' });
                if (emailCollection.Count() > 0)
                {
                    foreach (var item in emailCollection)
                    {
                        string[] emailObj = item.Split(new char[] { '(' });

                        // An entry with no '(' or with more than one is skipped without error.
                        if (emailObj.Count() == 2)
                        {
                            string email = emailObj[1].Replace(")", "");
                            if (isNotify)
                            {
                                Entity party = new Entity("activityparty");
                                // In notify mode the party always points to the first entity of
                                // the collection passed in, as an account, whatever address was
                                // parsed.
                                party["partyid"] = new EntityReference("account", systemUserColl[0].Id);
                                validEmailAddressColl.Entities.Add(party);
                            }
                            else
                            {
                                if (systemUserColl != null && systemUserColl.Entities.Count > 0)
                                {
                                    // Matching uses exact, case-sensitive string equality with
                                    // internalemailaddress, and only the first matching user
                                    // becomes the party.
                                    List<Entity> systemUser = systemUserColl.Entities.Where(s => s.GetAttributeValue<string>("internalemailaddress") == email).ToList();
                                    if (systemUser != null && systemUser.Count() > 0)
                                    {
                                        //to get name
                                        toName = emailObj[0].Trim();
                                        Entity party = new Entity("activityparty");
                                        party["partyid"] = new EntityReference("systemuser", systemUser[0].Id);
                                        validEmailAddressColl.Entities.Add(party);
                                    }
                                }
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
        /// Returns enabled users that have an internal email address, ordered by full name.
        /// GetEmailAddresses matches From and To entries against this set.
        /// </summary>
        private EntityCollection RetrieveSystemUser(IOrganizationService service)
        {
            EntityCollection systemUserColletion = null;
            try
            {
                string query = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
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
                FetchExpression fetch = new FetchExpression(query);
                systemUserColletion = service.RetrieveMultiple(fetch);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return systemUserColletion;
        }

        /// <summary>
        /// Returns active accounts that have one fixed name, ordered by name. Only the first one is
        /// used, for its emailaddress1 and as the CC party.
        /// </summary>
        private EntityCollection RetrieveAccount(IOrganizationService service)
        {
            EntityCollection systemUserColletion = null;
            try
            {
                string query = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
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
                FetchExpression fetch = new FetchExpression(query);
                systemUserColletion = service.RetrieveMultiple(fetch);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return systemUserColletion;
        }

        /// <summary>
        /// Takes the first template from RetrieveEmailTemplate and instantiates it against the
        /// license record. It returns the resulting email entity, or null when no template or no
        /// entity comes back.
        /// </summary>
        private Entity GetEmailTemplate(IOrganizationService service, Dictionary<string, string> licenseDetails, Dictionary<string, string> licenseValidation)
        {
            EntityCollection emailTemplateColl = null;
            Entity emailEntity = null;
            try
            {
                emailTemplateColl = RetrieveEmailTemplate(service, licenseValidation);
                if (emailTemplateColl != null && emailTemplateColl.Entities.Count() > 0)
                {
                    // Instantiating against the license record lets the template resolve its
                    // dynamic fields from that record's columns.
                    InstantiateTemplateRequest attRequest = new InstantiateTemplateRequest
                    {
                        TemplateId = emailTemplateColl[0].Id,
                        ObjectId = Guid.Parse(licenseDetails["RecordId"]),
                        ObjectType = licenseDetails["EntityPrimaryName"]
                    };
                    InstantiateTemplateResponse attResponse =
                        (InstantiateTemplateResponse)service.Execute(attRequest);
                    // The instantiated email is read from the response's EntityCollection entry,
                    // and only its first entity is kept.
                    EntityCollection emailTemplateDetails = (EntityCollection)attResponse["EntityCollection"];
                    if (emailTemplateDetails != null && emailTemplateDetails.Entities.Count > 0)
                    {
                        emailEntity = emailTemplateDetails[0];
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return emailEntity;
        }

        /// <summary>
        /// Queries email templates whose title is one of two fixed values: one title for a version
        /// mismatch and the other for every other failure.
        /// </summary>
        private EntityCollection RetrieveEmailTemplate(IOrganizationService service, Dictionary<string, string> licenseValidation)
        {
            EntityCollection emailTemplateColl = null;
            string queryByAttribute = "";
            string additionalCondition = "";
            try
            {
                if (licenseValidation.ContainsKey("VersionMismatch"))
                {
                    additionalCondition = @"<condition attribute='title' operator='eq' value='Solralia License Notification' />";
                }
                else
                {
                    additionalCondition = @"<condition attribute='title' operator='eq' value='Miscellaneous License Notification' />";
                }
                // eq-userlanguage keeps only templates in the calling user's language. Results are
                // ordered by title, and GetEmailTemplate takes the first one.
                queryByAttribute = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                <entity name='template'>
                                <attribute name='title' />
                                <attribute name='templatetypecode' />
                                <attribute name='ispersonal' />
                                <attribute name='languagecode' />
                                <attribute name='templateid' />
                                <order attribute='title' descending='false' />
                                <filter type='and'>
                                    <condition attribute='languagecode' operator='eq-userlanguage' />
                                    {0}
                                </filter>
                                </entity>
                                </fetch>", additionalCondition);

                FetchExpression fetchBys = new FetchExpression(queryByAttribute);
                emailTemplateColl = service.RetrieveMultiple(fetchBys);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return emailTemplateColl;
        }

        /// <summary>
        /// Returns true when another email is not yet due and false when one should be sent. A
        /// missing or non-numeric NotifyInterval gives true or an exception.
        /// </summary>
        private bool IsEmailNotificationSent(IOrganizationService service, Dictionary<string, string> licenseDetails, Dictionary<string, string> licenseValidation, Dictionary<string, string> decryptedLicenseDetails)
        {
            bool sent = true; ;

            DateTime? dtCreatedOn = null;
            string strNotifyInterval = "";

            try
            {
                // The stored text is parsed with the current culture, the same one used to format
                // it in ReadLicenseRecord.
                dtCreatedOn = Convert.ToDateTime(licenseDetails["LastNotificationSent"]);

                if (dtCreatedOn != null)
                {
                    strNotifyInterval = this._notification.NotifyInterval;

                    // An empty interval leaves sent as true, so after the first email no further
                    // notification is sent.
                    if (!string.IsNullOrEmpty(strNotifyInterval))
                    {
                        DateTime dtToday = DateTime.Now.Date;
                        // A last send on 1 March with an interval of 7 gives 8 March. From 8 March
                        // onward, 8 March <= today, so another email goes out.
                        DateTime createdon = dtCreatedOn.Value.AddDays(Convert.ToInt32(strNotifyInterval));
                        if (createdon <= dtToday)
                            sent = false;
                    }
                }
                else
                {
                    sent = false;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return sent;
        }

        /// <summary>
        /// Loads the notification settings from the first decrypted entry whose key contains
        /// "notification" in any case. They are stored in _notification, which GetEmailAddresses
        /// and IsEmailNotificationSent read later.
        /// </summary>
        private void GetNotificationData(Dictionary<string, string> decryptedLicenseDetails)
        {
            try
            {
                // Key order in the dictionary decides which entry is used when several keys match.
                List<KeyValuePair<string, string>> notifyElements = decryptedLicenseDetails.Where(notification => notification.Key.ToLower().Contains("notification")).ToList();
                if (notifyElements != null && notifyElements.Count() > 0)
                {
                    // With no matching key, _notification keeps its earlier value, which is the
                    // default instance or the settings from a previous call on this object.
                    this._notification = WorkFlowExtensions.Deserialize<Notification>(notifyElements[0].Value);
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
