/*
 * Checks that an installed product's license is in force. It reads the active license record for
 * the product from Dataverse, decodes its key into name/value pairs, and compares those pairs with
 * the record and with the live organization. LicenseValidation sets the shared _product field
 * first, and the record fetch, the team lookup and the email text all read it, so it must run
 * before them. The checks run in a fixed chain that stops at the first one returning a non-empty
 * dictionary of "IsValid" and "Message" strings. When that dictionary has entries,
 * createAndSendEmail may stamp the record's last-notification time and send a templated email,
 * spaced by an interval taken from the key. Nearly every method catches all exceptions and turns
 * them into a tampered-field message or an empty or null result.
 */
using System;
using System.Collections.Generic;
using System.Activities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;
using System.Linq;
using System.Security;
using Solralia.Drasavan.AssignTerritoryWorkflow;

namespace Solralia
{
    /// <summary>
    /// Holds per-run state in instance fields (_product, _notification, lastNotificationSentDate),
    /// so two runs on the same instance would overwrite each other's product and notification
    /// settings.
    /// </summary>
    public class LicenseValidations
    {
        /// <summary>
        /// Validation messages
        /// </summary>
        public const string MSG_PRODUCT = "Invalid product name: Licensed product name: ";
        /// <summary>
        /// The validation messages are prefixes: each check appends the value taken from the
        /// decrypted key, so the message shows what the license allows rather than what was found.
        /// </summary>
        public const string MSG_ORGANIZATION = "Invalid organization name: Licensed organization name: ";
        public const string MSG_SERVER = "Invalid server name. Licensed server name: ";
        public const string MSG_CRMVERSION = "Invalid CRM Version. Licensed CRM Version: ";
        public const string MSG_LICENSEPERIOD = "License period expired. License expired on: ";
        public const string MSG_MAINTENACEPERIOD = "Maintenance period expired. Maintenance expired on: ";
        public const string MSG_USERLICENSES = "Active user count exceeds the user license limit. Licensed user count: ";
        /// <summary>
        /// FIELDNAME is replaced by string.Replace with the name of the field whose check threw or
        /// mismatched; validateLicenseKey also appends both compared values in angle brackets.
        /// </summary>
        public const string MSG_FILETAMPARED = "License file has been tampered with [Tampered field: FIELDNAME]";
        /// <summary>
        /// PRODUCTNAME and ORGNAME are filled in by LicenseValidation when no usable license record
        /// is found.
        /// </summary>
        public const string MSG_LICENSEMISSING = "License missing for product [PRODUCTNAME] and org [ORGNAME]";
        public const string MSG_DUPLICENSE = "More than 1 license found for product[PRODUCTNAME]";

        /// <summary>
        /// Validates the license key from the database table "Inogiclicensedetails" with actual license key
        /// </summary>
        /// <param Name="organizationService">IOrganizationService</param>
        /// <param Name="orgName">Organization Name</param>
        /// <param Name="tracingService">ITracingService</param>
        /// <param Name="productName">Product Name</param>
        /// <param Name="licenseDetails">License Details</param>
        /// <returns>Dictionary<String,String></returns>
        public Dictionary<String, String> LicenseValidation(IOrganizationService service, String orgName, ITracingService tracingService, string productName, ref Dictionary<String, String> licenseDetails)
        {
            Dictionary<String, String> licenseValidation = new Dictionary<string, string>();
            // Declared outside the try so the email step after the checks can receive the decoded
            // pairs.
            Dictionary<String, String> decryptLicenseDetails = new Dictionary<string, string>();
            // Any exception that escapes the helpers, including one thrown by decryption, ends in
            // the catch below and is reported as a tampered LicenseKey.
            try
            {
                // A null or empty product name returns an empty dictionary with no IsValid entry,
                // and nothing is read or sent.
                if (String.IsNullOrEmpty(productName))
                {
                    return licenseValidation;
                }
                // Must be set before ReadLicenseRecord, because that fetch, ReadUserCount's team
                // name and the email placeholders all read this field.
                _product = productName;

                //read license record
                licenseDetails = ReadLicenseRecord(service);

                // licenseDetails now holds the record just read, which also replaces the caller's
                // dictionary through ref. No active record, a record without lorleza_licensekey,
                // or a failed query all give a dictionary without LicenseKey and take the
                // missing-license branch.
                if (licenseDetails.Count > 0 && licenseDetails.ContainsKey("LicenseKey"))
                {
                    Decryption decryption = new Decryption();
                    // The text returned by decryptKey is what GetDecryptedData splits into
                    // key/value pairs.
                    string licenseKey = decryption.decryptKey(licenseDetails["LicenseKey"]);//Decryption of the key

                    //Get all the values of the key in key value pair
                    decryptLicenseDetails = GetDecryptedData(licenseKey, tracingService);

                    //Perform validations
                    licenseValidation = ValidateLicDetails(decryptLicenseDetails, licenseDetails, service, tracingService);
                }
                else
                {
                    // On this path no check runs and no email is sent; the message names the
                    // product and the orgName passed in.
                    licenseValidation["IsValid"] = "false";
                    licenseValidation["Message"] = MSG_LICENSEMISSING.Replace("PRODUCTNAME", _product).Replace("ORGNAME", orgName);
                    return licenseValidation;
                }

                //send notification email
                createAndSendEmail(service, licenseValidation, decryptLicenseDetails, licenseDetails, tracingService);
            }
            catch (Exception)
            {
                licenseValidation["IsValid"] = "false";
                licenseValidation["Message"] = MSG_FILETAMPARED.Replace("FIELDNAME", "LicenseKey");
            }
            // When every check passes, the result is an empty dictionary, not one with IsValid
            // "true". Because createAndSendEmail acts only on a non-empty result, a passing
            // license sends no email.
            return licenseValidation;
        }

        /// <summary>
        /// To read license record from entity "lorleza_inogiclicensedetails"
        /// </summary>
        /// <param Name="organizationService">IOrganizationService</param>
        /// <returns>Dictionary<String,String></returns>
        private Dictionary<String, String> ReadLicenseRecord(IOrganizationService service)
        {
            string FXL_txt = "";
            string method = "ReadLicenseRecord ";
            FetchExpression Fx = null;
            EntityCollection collEntity = null;
            Dictionary<String, String> licenseDetails = new Dictionary<string, string>();
            try
            {
                // Builds FetchXML for active (statecode 0) license records whose product name
                // equals the lower-cased _product. SecurityElement.Escape turns quotes, ampersands
                // and angle brackets into XML entities, so the value stays inside its attribute.
                FXL_txt = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>\r\n" +
                       "                   <entity name='lorleza_inogiclicensedetails'>\r\n" +
                       "                   <attribute name='lorleza_inogiclicensedetailsid' />\r\n" +
                       "                   <attribute name='lorleza_name' />\r\n" +
                       "                   <attribute name='lorleza_userlicenses' />\r\n" +
                       "                   <attribute name='statecode' />\r\n" +
                       "                   <attribute name='lorleza_specialcase' />\r\n" +
                       "                   <attribute name='lorleza_server' />\r\n" +
                       "                   <attribute name='lorleza_productname' />\r\n" +
                       "                   <attribute name='lorleza_organization' />\r\n" +
                       "                   <attribute name='lorleza_maintenancestartdate' />\r\n" +
                       "                   <attribute name='lorleza_maintenanceenddate' />\r\n" +
                       "                   <attribute name='lorleza_licensetype' />\r\n" +
                       "                   <attribute name='lorleza_licensestartdate' />\r\n" +
                       "                   <attribute name='lorleza_licensekey' />\r\n" +
                       "                   <attribute name='lorleza_licenseid' />\r\n" +
                       "                   <attribute name='lorleza_licenseenddate' />\r\n" +
                       "                   <attribute name='lorleza_customer' />\r\n" +
                       "                   <attribute name='lorleza_crmversion' />\r\n" +
                       "                   <attribute name='lorleza_lastnotificationsent' />\r\n" +
                       "                   <attribute name='lorleza_additionaldetails' />\r\n" +
                       "                   <filter type='and'>\r\n" +
                       "                   <condition attribute='lorleza_productname' operator='eq' value='" + SecurityElement.Escape(_product.ToLowerInvariant()) + "' />\r\n" +
                       "                    <condition attribute='statecode' operator='eq' value='0' />\r\n" +
                       "                   </filter>\r\n" +
                       "                   </entity>\r\n" +
                       "                   </fetch>";

                Fx = new FetchExpression(FXL_txt);
                collEntity = service.RetrieveMultiple(Fx);
                // When several active records match the product, only the first returned row is
                // used; when none match, the dictionary stays empty.
                if (collEntity.Entities.Count > 0)
                {
                    Entity entity = collEntity.Entities[0];
                    // EntityPrimaryName and RecordId let GetEmailTemplate instantiate a template
                    // against this record and let the update methods address it.
                    licenseDetails["EntityPrimaryName"] = entity.LogicalName;
                    licenseDetails["RecordId"] = entity.Id.ToString();

                    // Each column is copied only when present, since Dataverse leaves null columns
                    // out of Attributes; a key missing here makes validateLicenseKey skip that
                    // field.
                    if (entity.Attributes.ContainsKey("lorleza_customer"))
                    {
                        licenseDetails["Customer"] = Convert.ToString(entity.Attributes["lorleza_customer"]);
                    }

                    if (entity.Attributes.ContainsKey("lorleza_productname"))
                    {
                        licenseDetails["Product"] = Convert.ToString(entity.Attributes["lorleza_productname"]);
                    }
                    if (entity.Attributes.ContainsKey("lorleza_organization"))
                    {
                        licenseDetails["Organization"] = Convert.ToString(entity.Attributes["lorleza_organization"]);
                    }
                    if (entity.Attributes.ContainsKey("lorleza_server"))
                    {
                        licenseDetails["Server"] = Convert.ToString(entity.Attributes["lorleza_server"]);
                    }
                    if (entity.Attributes.ContainsKey("lorleza_crmversion"))
                    {
                        licenseDetails["CRMVersion"] = Convert.ToString(entity.Attributes["lorleza_crmversion"]);
                    }
                    if (entity.Attributes.ContainsKey("lorleza_licensetype"))
                    {
                        licenseDetails["LicenseType"] = Convert.ToString(entity.Attributes["lorleza_licensetype"]);
                    }
                    if (entity.Attributes.ContainsKey("lorleza_licensestartdate"))
                    {
                        // Dates go through the same chain as in GetDecryptedData: parse,
                        // ToUniversalTime, Date, then ToShortDateString in the current culture.
                        // Record and key therefore become matching short-date strings that
                        // validateLicenseKey can compare as text.
                        licenseDetails["LicenseStartDate"] = Convert.ToDateTime(entity.Attributes["lorleza_licensestartdate"].ToString()).ToUniversalTime().Date.ToShortDateString();
                    }
                    if (entity.Attributes.ContainsKey("lorleza_licenseenddate"))
                    {
                        licenseDetails["LicenseEndDate"] = Convert.ToDateTime(entity.Attributes["lorleza_licenseenddate"].ToString()).ToUniversalTime().Date.ToShortDateString();
                    }
                    if (entity.Attributes.ContainsKey("lorleza_maintenancestartdate"))
                    {
                        licenseDetails["MaintenanceStartDate"] = Convert.ToDateTime(entity.Attributes["lorleza_maintenancestartdate"].ToString()).ToUniversalTime().Date.ToShortDateString();
                    }
                    if (entity.Attributes.ContainsKey("lorleza_maintenanceenddate"))
                    {
                        licenseDetails["MaintenanceEndDate"] = Convert.ToDateTime(entity.Attributes["lorleza_maintenanceenddate"].ToString()).ToUniversalTime().Date.ToShortDateString();
                    }
                    if (entity.Attributes.ContainsKey("lorleza_userlicenses"))
                    {
                        // The user limit and the remaining columns are kept as text;
                        // validateLicenseKey compares them case-insensitively with the decoded
                        // key.
                        licenseDetails["UserLicenses"] = Convert.ToString(entity.Attributes["lorleza_userlicenses"]);
                    }
                    if (entity.Attributes.ContainsKey("lorleza_specialcase"))
                    {
                        licenseDetails["SpecialCase"] = Convert.ToString(entity.Attributes["lorleza_specialcase"]);
                    }
                    if (entity.Attributes.ContainsKey("lorleza_licenseid"))
                    {
                        licenseDetails["LicenseId"] = Convert.ToString(entity.Attributes["lorleza_licenseid"]);
                    }
                    if (entity.Attributes.ContainsKey("lorleza_licensekey"))
                    {
                        // The encrypted key is not in validateLicenseKey's field list;
                        // LicenseValidation only decrypts it.
                        licenseDetails["LicenseKey"] = Convert.ToString(entity.Attributes["lorleza_licensekey"]);
                    }
                    if (entity.Attributes.ContainsKey("lorleza_lastnotificationsent"))
                    {
                        // Stored through Convert.ToString, so IsEmailNotificationSent later parses
                        // it back with Convert.ToDateTime under the current culture.
                        licenseDetails["LastNotificationSent"] = Convert.ToString(entity.Attributes["lorleza_lastnotificationsent"]);
                    }
                    if (entity.Attributes.ContainsKey("lorleza_additionaldetails"))
                    {
                        licenseDetails["AddtionalDetails"] = Convert.ToString(entity.Attributes["lorleza_additionaldetails"]);
                    }
                }
            }
            catch (Exception)
            {
            }
            // A failed query is swallowed, and callers see it as an empty dictionary, which
            // LicenseValidation reports as a missing license.
            return licenseDetails;
        }


        /// <summary>
        /// Get the spliited values of the license keys into Key value pair
        /// </summary>
        /// <param Name="licenseKey"></param>
        /// <param Name="tracing"></param>
        /// <returns></returns>
        public Dictionary<String, String> GetDecryptedData(String licenseKey, ITracingService tracing)
        {
            string method = "GetDecryptedData: ";
            String[] licDetail = null;
            String BlockSep = string.Empty;
            String ValueSep = string.Empty;
            Dictionary<String, String> lic = null;
            try
            {
                lic = new Dictionary<string, string>();
                // Split with ToCharArray treats each '$' as a separator on its own, and
                // RemoveEmptyEntries drops the empty piece between the two dollar signs. For
                // example, "A||1$$B||2" yields "A||1" and "B||2". A single '$' inside a value also
                // splits it.
                BlockSep = "$$";
                ValueSep = "||";
                licDetail = licenseKey.Split(BlockSep.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                foreach (var s in licDetail)
                {
                    // The value separator is the whole string "||". "A||1" gives two parts. "A"
                    // alone, or "A||1||2" with three parts, is stored under "A" with an empty
                    // value.
                    var data = s.Split(new String[] { ValueSep }, StringSplitOptions.RemoveEmptyEntries);
                    if (data.Length != 2)
                    {
                        lic.Add(data[0].ToString(), "");
                    }
                    if (data.Length == 2)
                    {
                        // Add throws on a repeated key; the catch then returns the pairs gathered
                        // so far, with the dates not yet normalized.
                        lic.Add(data[0].ToString(), data[1].ToString());
                    }
                }
                if (lic.ContainsKey("LicenseStartDate"))
                {
                    // Each date is parsed in the current culture, converted to UTC (an unspecified
                    // kind counts as local time), cut to the day and written back as a short-date
                    // string, the same form ReadLicenseRecord produces.
                    lic["LicenseStartDate"] = Convert.ToDateTime(lic["LicenseStartDate"].ToString()).ToUniversalTime().Date.ToShortDateString();
                }
                if (lic.ContainsKey("LicenseEndDate"))
                {
                    lic["LicenseEndDate"] = Convert.ToDateTime(lic["LicenseEndDate"].ToString()).ToUniversalTime().Date.ToShortDateString();
                }
                if (lic.ContainsKey("MaintenanceStartDate"))
                {
                    lic["MaintenanceStartDate"] = lic.ContainsKey("MaintenanceStartDate") ? Convert.ToDateTime(lic["MaintenanceStartDate"].ToString()).ToUniversalTime().Date.ToShortDateString() : "";
                }
                if (lic.ContainsKey("MaintenanceEndDate"))
                {
                    lic["MaintenanceEndDate"] = lic.ContainsKey("MaintenanceEndDate") ? Convert.ToDateTime(lic["MaintenanceEndDate"].ToString()).ToUniversalTime().Date.ToShortDateString() : "";
                }
                if (lic.ContainsKey("Data"))
                {
                    lic["Data"] = lic.ContainsKey("Data") ? lic["Data"].ToString() : "";
                }
            }
            catch (Exception)
            {
            }
            // lic is created before anything can throw, so callers always get a non-null
            // dictionary; a null licenseKey, for example, yields an empty one.
            return lic;
        }

        /// <summary>
        /// Perocess all the validations of the license
        /// </summary>
        /// <param Name="decryptedLicenseDetails"></param>
        /// <param Name="licenseDetails"></param>
        /// <param Name="service"></param>
        /// <param Name="trace"></param>
        /// <returns></returns>
        private Dictionary<string, string> ValidateLicDetails(Dictionary<string, string> decryptedLicenseDetails, Dictionary<String, String> licenseDetails, IOrganizationService service, ITracingService trace)
        {
            // Six checks follow in order, and each runs only while the result is still empty. An
            // empty result after all six means the license passed.
            Dictionary<string, string> licenseValidation = new Dictionary<string, string>();
            try
            {
                //Validate License key from database
                licenseValidation = validateLicenseKey(decryptedLicenseDetails, licenseDetails);

                //Perform Product Name Validation
                if (licenseValidation.Count == 0)
                {
                    // Product and organization are rechecked with trimming and lower-casing.
                    // Unlike validateLicenseKey, a key missing on either side throws here and is
                    // reported as tampering.
                    licenseValidation = ValidateProductName(decryptedLicenseDetails, licenseDetails);
                }

                //Perform Organization Validation
                if (licenseValidation.Count == 0)
                {
                    licenseValidation = ValidateOrganizationName(decryptedLicenseDetails, licenseDetails);
                }

                //Perform CRM Version Validation
                if (licenseValidation.Count == 0)
                {
                    // From here on the checks query the organization service; they run only once
                    // the record and the key agree.
                    licenseValidation = ValidateCRMVersion(decryptedLicenseDetails, service);
                }

                //Perform User count Validation
                if (licenseValidation.Count == 0)
                {
                    licenseValidation = ValidateUserCount(decryptedLicenseDetails, service);
                }

                //Perform with License period Validation
                if (licenseValidation.Count == 0)
                {
                    // The period check runs last, so a key that fails an earlier check never
                    // reports expiry.
                    licenseValidation = ValidateLicensePeriod(decryptedLicenseDetails);
                }
            }
            catch (Exception)
            {
            }
            // Each check catches its own exceptions, so this catch leaves whatever result was last
            // assigned.
            return licenseValidation;
        }


        /// <summary>
        /// Validate the license key with the license detail fetched from the db
        /// </summary>
        /// <param Name="decryptedLicenseDetails"></param>
        /// <param Name="licenseDetails"></param>
        /// <returns></returns>
        private Dictionary<string, string> validateLicenseKey(Dictionary<string, string> decryptedLicenseDetails, Dictionary<String, String> licenseDetails)
        {
            string method = "validateLicenseKey ";
            // These fields are compared between record and key. A field is skipped unless both
            // dictionaries hold it, so a column left empty on the record is not checked here.
            string[] validator = new[] { "Server", "Organization", "CRMVersion", "LicenseStartDate", "LicenseEndDate",
                                            "MaintenanceStartDate", "MaintenanceEndDate", "UserLicenses", "SpecialCase",
                                            "Customer", "Product", "LicenseType","LicenseId" };
            Dictionary<string, string> licenseValidation = new Dictionary<string, string>();
            try
            {
                foreach (string item in validator)
                {
                    if (licenseDetails.ContainsKey(item) && decryptedLicenseDetails.ContainsKey(item))
                    {
                        // ToUpper on both sides makes the comparison case-insensitive; dates
                        // compare as the short-date strings both readers produce.
                        if (licenseDetails[item].ToString().ToUpper() != decryptedLicenseDetails[item].ToString().ToUpper())
                        {
                            licenseValidation["IsValid"] = "false";
                            // The loop returns at the first mismatch in list order. The message
                            // gives the field name, then "<record value != key value>".
                            licenseValidation["Message"] = MSG_FILETAMPARED.Replace("FIELDNAME", item) + "<" + licenseDetails[item].ToString() + " != " + decryptedLicenseDetails[item].ToString() + ">";
                            return licenseValidation;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return licenseValidation;
        }

        /// <summary>
        /// To validate the product name in the license details and key
        /// </summary>
        /// <param Name="decryptedLicenseDetails"></param>
        /// <param Name="licenseDetails"></param>
        /// <returns></returns>
        private Dictionary<string, string> ValidateProductName(Dictionary<string, string> decryptedLicenseDetails, Dictionary<String, String> licenseDetails)
        {
            Dictionary<string, string> licenseValidation = new Dictionary<string, string>();
            try
            {
                // The indexer throws KeyNotFoundException when either side lacks "Product", and
                // the catch reports that as a tampered Product.
                if (licenseDetails["Product"].ToString().ToLowerInvariant().Trim() != decryptedLicenseDetails["Product"].ToString().ToLowerInvariant().Trim())
                {
                    licenseValidation["IsValid"] = "false";
                    // The message shows the product name from the key, not the one on the record.
                    licenseValidation["Message"] = MSG_PRODUCT + decryptedLicenseDetails["Product"];
                }
            }
            catch (Exception)
            {
                licenseValidation["IsValid"] = "false";
                licenseValidation["Message"] = MSG_FILETAMPARED.Replace("FIELDNAME", "Product");
            }
            return licenseValidation;
        }

        /// <summary>
        /// To valiate the organization name in the license details and key
        /// </summary>
        /// <param Name="decryptedLicenseDetails"></param>
        /// <param Name="licenseDetails"></param>
        /// <returns></returns>
        private Dictionary<string, string> ValidateOrganizationName(Dictionary<string, string> decryptedLicenseDetails, Dictionary<String, String> licenseDetails)
        {
            Dictionary<string, string> licenseValidation = new Dictionary<string, string>();
            try
            {
                // Same rule as for the product: trimmed, lower-cased record value against key
                // value, and a missing key counts as tampering.
                if (licenseDetails["Organization"].ToString().ToLowerInvariant().Trim() != decryptedLicenseDetails["Organization"].ToString().ToLowerInvariant().Trim())
                {
                    licenseValidation["IsValid"] = "false";
                    licenseValidation["Message"] = MSG_ORGANIZATION + decryptedLicenseDetails["Organization"];
                }
            }
            catch (Exception)
            {
                licenseValidation["IsValid"] = "false";
                licenseValidation["Message"] = MSG_FILETAMPARED.Replace("FIELDNAME", "Organization");
            }
            return licenseValidation;
        }

        /// <summary>
        /// To check if the license is valid and its not copied to another
        /// </summary>
        /// <param Name="decryptedLicenseDetails"></param>
        /// <param Name="serverURL"></param>
        /// <returns></returns>
        private Dictionary<string, string> ValidateServerName(Dictionary<string, string> decryptedLicenseDetails, string serverURL)
        {
            Dictionary<string, string> licenseValidation = new Dictionary<string, string>();
            try
            {
                // new Uri throws on a relative or malformed URL; that exception is swallowed, and
                // the empty result counts as a pass.
                Uri currentOrgURI = new Uri(serverURL);
                // Only the host is compared, so the scheme, port and path of serverURL do not
                // matter; the key's Server value is trimmed and lower-cased first.
                if (decryptedLicenseDetails["Server"].ToString().ToLowerInvariant().Trim() != currentOrgURI.Host.ToLowerInvariant())
                {
                    licenseValidation["IsValid"] = "false";
                    licenseValidation["Message"] = MSG_SERVER + decryptedLicenseDetails["Server"];
                }
            }
            catch (Exception)
            {
            }
            return licenseValidation;
        }

        /// <summary>
        /// To Check CRM Version either matches license key OR not
        /// </summary>
        /// <param Name="decryptedLicenseDetails"></param>
        /// <param Name="service"></param>
        /// <returns></returns>
        private Dictionary<string, string> ValidateCRMVersion(Dictionary<string, string> decryptedLicenseDetails, IOrganizationService service)
        {
            Dictionary<string, string> licenseValidation = new Dictionary<string, string>();
            string actualCRMVersion = string.Empty;
            try
            {
                RetrieveVersionRequest OrgRequest = new RetrieveVersionRequest();
                // RetrieveVersionRequest returns the organization's version string, and only its
                // first three characters are kept; a shorter string makes Substring throw into the
                // catch.
                RetrieveVersionResponse Response = (RetrieveVersionResponse)service.Execute(OrgRequest);
                actualCRMVersion = Response.Version.Substring(0, 3);

                // Only the text before the first dot is compared on each side, so key and server
                // must share the major number while minor parts may differ. A two-digit major
                // fills the three kept characters with its dot and still splits to just the major.
                if (decryptedLicenseDetails["CRMVersion"].ToString().ToLowerInvariant().Trim().Split(new char[] { '.' })[0] != actualCRMVersion.Split(new char[] { '.' })[0])
                {
                    licenseValidation["IsValid"] = "false";
                    licenseValidation["Message"] = MSG_CRMVERSION + decryptedLicenseDetails["CRMVersion"];
                    // RetrieveEmailTemplate reads VersionMismatch to choose the version
                    // notification template instead of the general one.
                    licenseValidation["VersionMismatch"] = MSG_CRMVERSION + decryptedLicenseDetails["CRMVersion"];
                }
            }
            catch (Exception)
            {
                // A failed version call, a too-short version string or a missing CRMVersion key
                // all end here as tampering.
                licenseValidation["IsValid"] = "false";
                licenseValidation["Message"] = MSG_FILETAMPARED.Replace("FIELDNAME", "CRMVersion");
            }
            return licenseValidation;
        }

        /// <summary>
        /// Check if Active user count is not greater than license key
        /// </summary>
        /// <param Name="decryptedLicenseDetails"></param>
        /// <param Name="service"></param>
        /// <returns></returns>
        private Dictionary<string, string> ValidateUserCount(Dictionary<string, string> decryptedLicenseDetails, IOrganizationService service)
        {
            int activeusers = 0;
            Dictionary<string, string> licenseValidation = new Dictionary<string, string>();
            EntityCollection collEntity = null;
            try
            {
                // Convert.ToInt32 throws on an empty or non-numeric limit, which the catch reports
                // as tampering. A limit of 0 puts IsValid "true" in the result. That entry stays
                // only when the team has no members, and since the result is then non-empty,
                // ValidateLicDetails runs no later check.
                if (Convert.ToInt32(decryptedLicenseDetails["UserLicenses"]) == 0)
                {
                    licenseValidation["IsValid"] = "true";
                }
                // Active users are the distinct members of the team named after the product; a
                // null collection from a failed query counts as zero.
                collEntity = ReadUserCount(service);
                if (collEntity != null)
                {
                    activeusers = collEntity.Entities.Count;
                }
                // With zero members nothing is compared. Otherwise the check fails only when the
                // limit is below the count: a limit of 10 fails with 12 members and passes with
                // exactly 10.
                if (decryptedLicenseDetails["UserLicenses"] != null && activeusers != 0)
                {
                    if (Convert.ToInt32(decryptedLicenseDetails["UserLicenses"]) < Convert.ToInt32(activeusers))
                    {
                        licenseValidation["IsValid"] = "false";
                        licenseValidation["Message"] = MSG_USERLICENSES + decryptedLicenseDetails["UserLicenses"];
                    }
                }
            }
            catch (Exception)
            {
                licenseValidation["IsValid"] = "false";
                licenseValidation["Message"] = MSG_FILETAMPARED.Replace("FIELDNAME", "UserLicenses");
            }
            return licenseValidation;
        }

        /// <summary>
        /// Read the user counts by fetching each member of the respective team
        /// </summary>
        /// <param Name="service"></param>
        /// <returns></returns>
        private EntityCollection ReadUserCount(IOrganizationService service)
        {
            string Fetch = string.Empty;
            // The team name is the lower-cased product name, escaped for XML like the license
            // fetch.
            string team = _product.ToLowerInvariant();
            FetchExpression fetchExpress = null;
            EntityCollection entityCollection = null;
            try
            {
                // The teammembership intersect links each user to teams, and the inner filter
                // keeps the one named team. distinct='true' returns each user once.
                Fetch =
            "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>\r\n" +
            "              <entity name='systemuser'>\r\n" +
            "              <attribute name='fullname' />\r\n" +
            "              <attribute name='businessunitid' />\r\n" +
            "              <attribute name='systemuserid' />\r\n" +
            "              <link-entity name='teammembership' from='systemuserid' to='systemuserid' visible='false' intersect='true'>\r\n" +
            "              <link-entity name='team' from='teamid' to='teamid' alias='team'>\r\n" +
            "              <filter type='and'>\r\n" +
            "              <condition attribute='name' operator='eq' value='" + SecurityElement.Escape(team) + "' />\r\n" +
            "              </filter>\r\n" +
            "              </link-entity>\r\n" +
            "              </link-entity>\r\n" +
            "              </entity>\r\n" +
            "              </fetch>";

                fetchExpress = new FetchExpression(Fetch);
                entityCollection = service.RetrieveMultiple(fetchExpress);
            }
            catch (Exception)
            {
            }
            // Null when the query throws; ValidateUserCount then counts zero users.
            return entityCollection;
        }
        /// <summary>
        /// To Validate License period
        /// Validate license start date and end date with the current date
        /// </summary>
        /// <param Name="decryptedLicenseDetails"></param>
        /// <returns></returns>
        private Dictionary<string, string> ValidateLicensePeriod(Dictionary<string, string> decryptedLicenseDetails)
        {
            Dictionary<string, string> licenseValidation = new Dictionary<string, string>();
            // A missing date key throws in the indexer, and an empty value fails
            // Convert.ToDateTime; both end in the catch as a tampered LicensePeriod.
            DateTime licStartDate = DateTime.MaxValue;
            DateTime licEndDate = DateTime.MaxValue;
            string message = string.Empty;
            try
            {
                // DateTime.Now is the server's local time, and only its Date part is compared, so
                // the period is checked in whole days with both ends inclusive.
                DateTime Today_Date = DateTime.Now;
                if (decryptedLicenseDetails["LicenseStartDate"] != null)
                {
                    licStartDate = Convert.ToDateTime(decryptedLicenseDetails["LicenseStartDate"]);
                }
                if (decryptedLicenseDetails["LicenseEndDate"] != null)
                {
                    licEndDate = Convert.ToDateTime(decryptedLicenseDetails["LicenseEndDate"]);
                }
                if (licStartDate.Date > licEndDate.Date)
                {
                    licenseValidation["IsValid"] = "false";
                    licenseValidation["Message"] = "Start date can not be greater than end date.";
                }
                // A start day after today returns at once, with the key's start date in the
                // message.
                if (Today_Date.Date < licStartDate.Date)
                {
                    licenseValidation["IsValid"] = "false";
                    licenseValidation["Message"] = "Your subscription will be start on :" + Convert.ToDateTime(decryptedLicenseDetails["LicenseStartDate"]).Date;
                    return licenseValidation;
                }
                // Any day outside start..end counts as expired. For example, with a start 10 days
                // ago and an end 5 days ago, today passes the start test but lies after the end,
                // so the message gives the key's end date.
                if (!(Today_Date.Date >= licStartDate.Date && Today_Date.Date <= licEndDate.Date))
                {
                    licenseValidation["Message"] = MSG_LICENSEPERIOD + Convert.ToDateTime(decryptedLicenseDetails["LicenseEndDate"]).Date;
                    licenseValidation["IsValid"] = "false";
                }
            }
            catch (Exception)
            {
                licenseValidation["IsValid"] = "false";
                licenseValidation["Message"] = MSG_FILETAMPARED.Replace("FIELDNAME", "LicensePeriod");
            }
            return licenseValidation;
        }

        /// <summary>
        /// To Send the Email
        /// </summary>
        /// <param Name="service"></param>
        /// <param Name="licenseDetails"></param>
        /// <param Name="licenseValidation"></param>
        private void CreateSendEmail(IOrganizationService service, Dictionary<String, String> licenseDetails, Dictionary<string, string> licenseValidation)
        {
            // Three empty party lists that GetEmailAddresses fills by ref; any of them may stay
            // empty, and the email is still created.
            EntityCollection FromCollection = new EntityCollection();
            EntityCollection ToCollection = new EntityCollection();
            EntityCollection CcCollection = new EntityCollection();
            Entity emailTemplate = null;
            string toName = "";
            try
            {
                //(A) Get Email template 
                emailTemplate = GetEmailTemplate(service, licenseDetails, licenseValidation);
                // Without a template no email is built. GetEmailTemplate returns null when no
                // title matches or instantiation fails.
                if (emailTemplate != null)
                {
                    //(B) Get Email Addresses
                    if (GetEmailAddresses(service, ref FromCollection, ref ToCollection, ref CcCollection, ref toName))
                    {
                        //(C) Email entity creation
                        Entity E = new Entity("email");

                        // Subject and body come from the instantiated template, and their #...#
                        // placeholders are replaced with plain string.Replace, so unknown tokens
                        // stay as written.
                        if (emailTemplate.Contains("subject") && !string.IsNullOrEmpty(emailTemplate.GetAttributeValue<string>("subject")))
                        {
                            string subject = emailTemplate.GetAttributeValue<string>("subject");
                            subject = subject.Replace("#productname#", _product);
                            E["subject"] = subject;
                        }
                        if (emailTemplate.Contains("description") && !string.IsNullOrEmpty(emailTemplate.GetAttributeValue<string>("description")))
                        {
                            string body = emailTemplate.GetAttributeValue<string>("description");
                            if (!string.IsNullOrEmpty(body))
                            {
                                // #error# takes licenseValidation["Message"]. A result without
                                // Message throws KeyNotFoundException here, and the catch ends the
                                // method before any email is created.
                                body = body.Replace("#name#", toName).Replace("#productname#", _product)
                                    .Replace("#solutionname#", _product).Replace("#error#", licenseValidation["Message"]);
                                E["description"] = body;
                            }
                        }
                        // from, to and cc take the activityparty collections built by
                        // ValidateEmailAddress.
                        E["from"] = FromCollection;
                        E["to"] = ToCollection;
                        E["cc"] = CcCollection;

                        //(D) Create Email
                        Guid guidEmail = service.Create(E);

                        // Create only stores the email record. SendEmailRequest with IssueSend
                        // true then has the server send it, with an empty TrackingToken.
                        if (guidEmail != Guid.Empty)
                        {
                            SendEmailRequest sendEmailreq = new SendEmailRequest
                            {
                                EmailId = guidEmail,
                                TrackingToken = "",
                                IssueSend = true
                            };
                            SendEmailResponse sendEmailresp = (SendEmailResponse)service.Execute(sendEmailreq);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// To Updated Solralia License Details
        /// </summary>
        /// <param Name="service"></param>
        /// <param Name="licenseDetails"></param>
        private void UpdateSolraliaLicenseDetails(IOrganizationService service, Dictionary<String, String> licenseDetails)
        {
            try
            {
                // The Id-only update described in FakeUpdateSolraliaLicenseDetails runs before and
                // after the timestamp update.
                FakeUpdateSolraliaLicenseDetails(service, licenseDetails);
                DateTime LastNotifySent = DateTime.UtcNow;

                Entity entity = new Entity("lorleza_inogiclicensedetails");
                // Guid.Parse throws when RecordId is absent: the first touch fails inside its own
                // catch, this line throws, and the rest is skipped.
                entity.Id = Guid.Parse(licenseDetails["RecordId"]);
                // IsEmailNotificationSent measures the next interval from this UTC time.
                // createAndSendEmail calls this method before CreateSendEmail, so the time moves
                // even when the email step later fails.
                entity["lorleza_lastnotificationsent"] = LastNotifySent;
                service.Update(entity);

                FakeUpdateSolraliaLicenseDetails(service, licenseDetails);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Perform an Update to track changes in the Modified On field
        /// </summary>
        /// <param Name="service"></param>
        /// <param Name="licenseDetails"></param>
        private void FakeUpdateSolraliaLicenseDetails(IOrganizationService service, Dictionary<String, String> licenseDetails)
        {
            try
            {
                // The entity carries only its Id, so the update writes no column values while
                // still updating the record itself.
                Entity entity = new Entity("lorleza_inogiclicensedetails");
                entity.Id = Guid.Parse(licenseDetails["RecordId"]);
                service.Update(entity);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///To Get Email Address
        /// </summary>
        /// <param Name="service"></param>
        /// <param Name="fromEmailAddress"></param>
        /// <param Name="toEmailAddress"></param>
        /// <param Name="ccEmailAddress"></param>
        /// <returns></returns>
        private bool GetEmailAddresses(IOrganizationService service, ref EntityCollection fromEmailAddress,
        ref EntityCollection toEmailAddress, ref EntityCollection ccEmailAddress, ref string toName)
        {
            EntityCollection SystemUserCollection = null;
            EntityCollection AccountCollection = null;
            bool isSuccess = false;

            try
            {
                // Active users and the account are fetched once and reused for every address
                // lookup below.
                SystemUserCollection = RetrieveSystemUser(service);
                AccountCollection = RetrieveAccount(service);
                // Each From address is matched against active users' internal email addresses; an
                // address with no matching user adds no party.
                ValidateEmailAddress(service, _notification.From, ref fromEmailAddress, SystemUserCollection, false, ref toName);
                if (!String.IsNullOrEmpty(_notification.To))
                {
                    ValidateEmailAddress(service, _notification.To, ref toEmailAddress, SystemUserCollection, false, ref toName);
                }
                else
                    toName = "";
                // The cc party is added only when NotifyToSolralia is set and the first account
                // returned by RetrieveAccount has emailaddress1.
                if (AccountCollection != null && AccountCollection.Entities.Count > 0 && _notification.NotifyToSolralia)
                {
                    string email = AccountCollection[0].Contains("emailaddress1") ? AccountCollection[0].GetAttributeValue<string>("emailaddress1") : "";
                    if (!String.IsNullOrEmpty(email))
                    {
                        ValidateEmailAddress(service, email, ref ccEmailAddress, AccountCollection, true, ref toName);
                    }
                }
                // True unless an exception reaches this catch. The helpers above catch their own,
                // so true does not mean any party was found.
                isSuccess = true;
            }
            catch (Exception)
            {
            }
            return isSuccess;
        }

        /// <summary>
        ///To Validate Email Address
        /// </summary>
        /// <param Name="service"></param>
        /// <param Name="users"></param>
        /// <param Name="validEmailAddressColl"></param>
        /// <param Name="systemUserColl"></param>
        /// <param Name="isNotify"></param>
        private void ValidateEmailAddress(IOrganizationService service, String users, ref EntityCollection validEmailAddressColl, EntityCollection systemUserColl, bool isNotify, ref string toName)
        {
            Guid gUserId = Guid.Empty;
            try
            {
                // The list is ';'-separated, and each entry is expected as display text followed
                // by the address in parentheses.
                string[] Users = users.Split(new char[] { ';' });
                if (Users.Count() > 0)
                {
                    //For Loop it to Search For email address
                    foreach (string item in Users)
                    {
                        // Splitting on '(' must give exactly two parts, and the second, with ')'
                        // removed, is the address. An entry without '(' or with two of them adds
                        // nothing unless isNotify is set.
                        string[] emailArr = item.Split(new char[] { '(' });
                        if (emailArr.Count() == 2)
                        {
                            string email = emailArr[1].Replace(")", "");
                            // In notify mode the address is not looked up: each entry adds the
                            // first entity of systemUserColl, here the account, as an account
                            // party.
                            if (isNotify)
                            {
                                Entity entity = new Entity("activityparty");
                                entity["partyid"] = new EntityReference("account", systemUserColl[0].Id);
                                validEmailAddressColl.Entities.Add(entity);
                            }
                            else
                            {
                                if (systemUserColl != null && systemUserColl.Entities.Count > 0)
                                {
                                    // Exact, case-sensitive match on internalemailaddress; only
                                    // the first matching user becomes a party.
                                    List<Entity> lstEntity = systemUserColl.Entities.Where(s => s.GetAttributeValue<string>("internalemailaddress") == email).ToList();
                                    if (lstEntity != null && lstEntity.Count() > 0)
                                    {
                                        Entity entity = new Entity("activityparty");
                                        entity["partyid"] = new EntityReference("systemuser", lstEntity[0].Id);
                                        validEmailAddressColl.Entities.Add(entity);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Notify mode adds the account even for an entry that does not parse,
                            // once per ';'-separated entry.
                            if (isNotify)
                            {
                                Entity entity = new Entity("activityparty");
                                entity["partyid"] = new EntityReference("account", systemUserColl[0].Id);
                                validEmailAddressColl.Entities.Add(entity);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///To Retrieve all active system user
        /// </summary>
        /// <param Name="service"></param>
        /// <returns></returns>
        private EntityCollection RetrieveSystemUser(IOrganizationService service)
        {
            EntityCollection SystemUserColl = null;
            try
            {
                // Enabled users (isdisabled 0) with a non-null internal email, sorted by full
                // name.
                string FXL_txt = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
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
                SystemUserColl = service.RetrieveMultiple(new FetchExpression(FXL_txt));
            }
            catch (Exception)
            {
            }

            // Null when the query throws; GetEmailAddresses passes it on, and ValidateEmailAddress
            // checks for null before matching.
            return SystemUserColl;
        }

        /// <summary>
        ///To Retrieve Account
        /// </summary>
        /// <param Name="service"></param>
        /// <returns></returns>
        private EntityCollection RetrieveAccount(IOrganizationService service)
        {
            EntityCollection AccountColl = null;
            try
            {
                // Active accounts whose name equals the literal below, sorted by name;
                // GetEmailAddresses uses only the first.
                string FXL_txt = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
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
                AccountColl = service.RetrieveMultiple(new FetchExpression(FXL_txt));
            }
            catch (Exception)
            {
            }
            return AccountColl;
        }

        /// <summary>
        ///To get an email template
        /// </summary>
        /// <param Name="service"></param>
        /// <param Name="licenseDetails"></param>
        /// <param Name="licenseValidation"></param>
        /// <returns></returns>
        private Entity GetEmailTemplate(IOrganizationService service, Dictionary<String, String> licenseDetails, Dictionary<string, string> licenseValidation)
        {
            EntityCollection emailTemplates = null;
            Entity retentity = null;
            try
            {
                emailTemplates = RetrieveEmailTemplate(service, licenseValidation);
                if (emailTemplates != null && emailTemplates.Entities.Count() > 0)
                {
                    // InstantiateTemplateRequest fills the template against the license record,
                    // using the RecordId and logical name saved by ReadLicenseRecord. Only the
                    // first template found is used.
                    InstantiateTemplateRequest temreq = new InstantiateTemplateRequest
                    {
                        TemplateId = emailTemplates[0].Id,
                        ObjectId = Guid.Parse(licenseDetails["RecordId"]),
                        ObjectType = licenseDetails["EntityPrimaryName"]
                    };
                    InstantiateTemplateResponse tempResponse = (InstantiateTemplateResponse)service.Execute(temreq);
                    // The response's EntityCollection holds the email entities built from the
                    // template; only the first is returned.
                    EntityCollection entityCollection = (EntityCollection)tempResponse["EntityCollection"];
                    if (entityCollection != null && entityCollection.Entities.Count > 0)
                    {
                        retentity = entityCollection[0];
                    }
                }
            }
            catch (Exception)
            {
            }
            return retentity;
        }

        /// <summary>
        ///To Retrieve Email template
        /// </summary>
        /// <param Name="service"></param>
        /// <param Name="licenseValidation"></param>
        /// <returns></returns>
        private EntityCollection RetrieveEmailTemplate(IOrganizationService service, Dictionary<String, String> licenseValidation)
        {
            EntityCollection emailTemplateList = null;
            string Fetch = "";
            string filtercondition = "";
            try
            {
                // A version mismatch selects one title and every other failure the other, so the
                // template title decides which text goes out.
                if (licenseValidation.ContainsKey("VersionMismatch"))
                {
                    filtercondition = "<condition attribute='title' operator='eq' value='Solralia License Notification' />";
                }
                else
                {
                    filtercondition = "<condition attribute='title' operator='eq' value='Miscellaneous License Notification' />";
                }
                // eq-userlanguage limits templates to the calling user's language, so a template
                // stored only in another language is not found and no email is sent.
                Fetch = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                <entity name='template'>
                                <attribute name='title' />
                                <attribute name='templatetypecode' />
                                <attribute name='ispersonal' />
                                <attribute name='languagecode' />
                                <attribute name='templateid' />
                                <order attribute='title' descending='false' />
                                <filter type='and'>
                                    <condition attribute='languagecode' operator='eq-userlanguage' />" + filtercondition +
                       "</filter>\r\n" +
                       "                                </entity>\r\n" +
                       "                                </fetch>";

                emailTemplateList = service.RetrieveMultiple(new FetchExpression(Fetch));
            }
            catch (Exception)
            {
            }
            return emailTemplateList;
        }

        /// <summary>
        /// Created this method for checking for the notification intervals by checking the last notification sent to whether acting on that requeirement or not
        /// </summary>
        /// <param Name="service"></param>
        /// <param Name="licenseDetails"></param>
        /// <param Name="licenseValidation"></param>
        /// <param Name="decryptedLicenseDetails"></param>
        /// <returns></returns>
        private bool IsEmailNotificationSent(IOrganizationService service, Dictionary<String, String> licenseDetails, Dictionary<string, string> licenseValidation, Dictionary<string, string> decryptedLicenseDetails)
        {
            // true means an email already went out within the current interval, so
            // createAndSendEmail sends nothing. It also stays true when parsing throws or no
            // interval is set.
            bool isSent = true;
            string notificationInterval = "";
            try
            {
                // The stored text is parsed in the current culture. lastNotificationSentDate is a
                // field, so the value remains on the instance after the call.
                lastNotificationSentDate = Convert.ToDateTime(licenseDetails["LastNotificationSent"]);
                if (lastNotificationSentDate != null)
                {
                    notificationInterval = _notification.NotifyInterval;                    
                    if (!String.IsNullOrEmpty(notificationInterval))
                    {
                        DateTime date = DateTime.Now.Date;
                        // Example with interval "7": a last send at 09:00 seven days ago gives
                        // 09:00 today, which is later than today's midnight, so nothing is sent.
                        // Eight days ago gives yesterday 09:00, which is at or before midnight, so
                        // isSent turns false.
                        DateTime nextNotificationSent = lastNotificationSentDate.Value.AddDays(Convert.ToInt32(notificationInterval)); ;
                        if (nextNotificationSent <= date)
                        {
                            isSent = false;
                        }
                    }
                }
                else
                {
                    isSent = false;
                }
            }
            catch (Exception)
            {

            }
            return isSent;
        }

        /// <summary>
        /// Get the notification interval, from address and to address from the decrypted license key 
        /// </summary>
        /// <param Name="decryptedLicenseDetails"></param>
        private void GetNotificationData(Dictionary<string, string> decryptedLicenseDetails)
        {
            try
            {
                // Takes the first decoded entry whose key contains "notification" in any case and
                // deserializes its value. When none matches or deserializing throws, the previous
                // _notification stays.
                var lstValue = decryptedLicenseDetails.Where(notification => notification.Key.ToLower().Contains("notification")).ToList();
                if (lstValue != null && lstValue.Count() > 0)
                {
                    _notification = PluginExtensions.Deserialize<Notification>(lstValue[0].Value);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// To create and send email for notification from license key
        /// </summary>
        /// <param Name="service"></param>
        /// <param Name="licenseValidation"></param>
        /// <param Name="decryptedLicenseDetails"></param>
        /// <param Name="licenseDetails"></param>
        /// <param Name="tracingService"></param>
        public void createAndSendEmail(IOrganizationService service, Dictionary<string, string> licenseValidation, Dictionary<string, string> decryptedLicenseDetails,
        Dictionary<string, string> licenseDetails, ITracingService tracingService)
        {
            try
            {
                // Acts only when a check produced an entry and the key decoded into pairs; a
                // passing license leaves the result empty, and nothing is sent.
                if (licenseValidation.Count > 0 && decryptedLicenseDetails.Count > 0)
                {
                    GetNotificationData(decryptedLicenseDetails);

                    tracingService.Trace("Get the last NotificationSent");
                    // A From list is required, plus either a To list or the NotifyToSolralia flag.
                    if (!String.IsNullOrEmpty(_notification.From) && (!String.IsNullOrEmpty(_notification.To) || _notification.NotifyToSolralia))
                    {
                        // When the passed record has a last-sent time, the interval decides.
                        // Otherwise the record is read again, and if it still has none, the email
                        // goes out without an interval check.
                        if (licenseDetails.Keys.Contains("LastNotificationSent") && !String.IsNullOrEmpty(licenseDetails["LastNotificationSent"]))
                        {
                            tracingService.Trace("LastNotificationSent");
                            if (!IsEmailNotificationSent(service, licenseDetails, licenseValidation, decryptedLicenseDetails))
                            {
                                // The timestamp is written before the email is built.
                                UpdateSolraliaLicenseDetails(service, licenseDetails);
                                CreateSendEmail(service, licenseDetails, licenseValidation);
                            }
                        }
                        else
                        {
                            // Reassigning the parameter does not change the caller's dictionary;
                            // the fresh copy only feeds the calls below.
                            licenseDetails = ReadLicenseRecord(service);
                            if (licenseDetails.Keys.Contains("LastNotificationSent") && !String.IsNullOrEmpty(licenseDetails["LastNotificationSent"]))
                            {
                                tracingService.Trace("LastNotificationSent");
                                if (!IsEmailNotificationSent(service, licenseDetails, licenseValidation, decryptedLicenseDetails))
                                {
                                    UpdateSolraliaLicenseDetails(service, licenseDetails);
                                    CreateSendEmail(service, licenseDetails, licenseValidation);
                                }
                            }
                            else
                            {
                                tracingService.Trace("LastNotificationSent Not FOund");
                                UpdateSolraliaLicenseDetails(service, licenseDetails);
                                CreateSendEmail(service, licenseDetails, licenseValidation);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Set by LicenseValidation and read by ReadLicenseRecord, ReadUserCount and the email
        /// text.
        /// </summary>
        string _product = "";
        /// <summary>
        /// Starts as a new Notification and is replaced only when GetNotificationData deserializes
        /// a matching entry.
        /// </summary>
        Notification _notification = new Notification();
        /// <summary>
        /// Written by IsEmailNotificationSent and kept on the instance between calls.
        /// </summary>
        DateTime? lastNotificationSentDate = null;
    }
}
