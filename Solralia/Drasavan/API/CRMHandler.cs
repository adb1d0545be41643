/*
 * Reads configuration, map, view, territory geography and note records from the organization
 * service through FetchXML, and keeps a per-period API usage counter. Most queries are built as
 * FetchXML strings with caller text passed through SecurityElement.Escape, run with
 * RetrieveMultiple, and reduced to the first match or null. RetrieveRecords and
 * GetTerritoryGeographies read larger result sets page by page; the CreateXml pair rewrites the
 * query root with page, count and paging-cookie attributes before each page. For usage tracking,
 * RetrieveDrasavanUsage finds or creates the active usage record and RetrieveDrasavanAudit finds
 * the audit row for the current period. ValidateLimitAndUpdateDrasavanUsage takes both, checks the
 * decrypted counter against the limit, then advances the counter and creates or increments the
 * audit row. Most methods rethrow failures as a new exception that carries only the inner message,
 * with no inner exception attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Crm.Sdk.Messages;
using System.Xml;
using System.IO;
namespace Solralia.Drasavan.API
{
    /// <summary>
    /// Holds no fields, and every method takes the IOrganizationService it uses, so one instance
    /// can serve any number of calls.
    /// </summary>
    public class CRMHandler
    {
        /// <summary>
        /// This method would used to retrieve Configuration Details from CRM.
        /// </summary>
        /// <param name="service">IOrganizationService</param>
        /// <returns>String</returns>
        public string RetrieveConfigurationDetails(Microsoft.Xrm.Sdk.IOrganizationService service)
        {
            // This name is joined directly in front of the inner message when the catch below
            // rethrows, with no separator between them.
            string methodHierarchy = "RetrieveConfigurationDetails";
            string stepLocation = "";
            FetchExpression fetchexp = null;
            EntityCollection collection = null;
            string key = string.Empty;
            Decryption decr = null;
            try
            {
                decr = new Decryption();
                // Reads only map configuration records whose lorleza_user is empty, taking the
                // product name, record id and stored credential text from each.
                stepLocation = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>\r\n                <entity name='lorleza_mapconfigurationdetails'>\r\n                <attribute name='lorleza_productname' />\r\n                <attribute name='lorleza_mapconfigurationdetailsid' />\r\n                <attribute name='lorleza_mapcredentials' />                \r\n                <filter type='and'>\r\n                <condition attribute='lorleza_user' operator='null' />\r\n                </filter>\r\n                </entity>\r\n                </fetch>";

                fetchexp = new FetchExpression(stepLocation);
                collection = service.RetrieveMultiple(fetchexp);
                if (collection.Entities.Count > 0)
                {
                    // Every matching record is visited, and key is overwritten each time a record
                    // carries a non-null credential, so with several such records the last one
                    // returned wins; with no matches, or none holding a credential, the empty
                    // string is returned.
                    foreach (Microsoft.Xrm.Sdk.Entity mapconfigurationdetailsrec in collection.Entities)
                    {
                        if (mapconfigurationdetailsrec.Attributes.Contains("lorleza_mapcredentials") && mapconfigurationdetailsrec.Attributes["lorleza_mapcredentials"] != null)
                        {
                            key = mapconfigurationdetailsrec.Attributes["lorleza_mapcredentials"].ToString();

                            // The stored text goes through Decryption.decryptKey, and only the
                            // decrypted value is kept as the result.
                            decr = new Decryption();
                            key = decr.decryptKey(key);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(methodHierarchy + ex.Message);
            }
            return key;
        }
        /// <summary>
        /// Used to retrieve entity map
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="service"></param>
        /// <returns></returns>
        public Entity RetrieveEntityMap(string entityName,IOrganizationService service)
        {
            Dictionary<string, object> retDictObj = new Dictionary<string, object>();
            FetchExpression fetchexp = null;
            EntityCollection collection = null;
            Entity retEnt = null;
            try
            {
                // Selects the address, coordinate, territory, state, query and link-to attributes
                // of the entity map whose lorleza_entityname equals entityName; Escape replaces
                // XML special characters so the name stays inside the quoted value attribute.
                string stepLocation = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>\r\n                    <entity name='lorleza_entitymap'>\r\n                    <attribute name='lorleza_entitymapid' />\r\n                    <attribute name='lorleza_entityname' />\r\n                    <attribute name='lorleza_zipcode' />\r\n                    <attribute name='lorleza_title' />\r\n                    <attribute name='lorleza_longitude' />\r\n                    <attribute name='lorleza_latitude' />\r\n                    <attribute name='lorleza_county' />\r\n                    <attribute name='lorleza_country' />\r\n                    <attribute name='lorleza_city' />\r\n                    <attribute name='lorleza_address_line3' />\r\n                    <attribute name='lorleza_address_line2' />\r\n                    <attribute name='lorleza_address_line1' />\r\n                    <attribute name='lorleza_territory' />\r\n                  <attribute name='statecode' />\r\n                    <attribute name='lorleza_state' />\r\n                     <attribute name='lorleza_query' />\r\n                        <attribute name='lorleza_linkto' />                  \r\n                    <filter type='and'>\r\n                    <condition attribute='lorleza_entityname' operator='eq' value='" + System.Security.SecurityElement.Escape(entityName) + "' />                  \r\n                    </filter>\r\n                    </entity>\r\n                    </fetch>";
                fetchexp = new FetchExpression(stepLocation);
                collection = service.RetrieveMultiple(fetchexp);
                // When several maps share the name, the first one returned is used; when none
                // exists, null is returned.
                if (collection.Entities.Count > 0)
                {
                    retEnt = collection.Entities[0];
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return retEnt;
        }
        /// <summary>
        /// This method would be used to retrieve ViewInfo.
        /// </summary>
        /// <param name="service">IOrganizationService</param>
        /// <param name="entityName">String</param>
        /// <param name="viewName">String</param>
        /// <returns>Entity</returns>
        public Entity RetrieveViewInfo(Microsoft.Xrm.Sdk.IOrganizationService service, string entityName, string viewName)
        {
            string stepLocation = "";
            Entity view = null;
            FetchExpression fetchexp = null;
            EntityCollection collection = null;
            RetrieveEntityResponse response;
            try
            {
                response = null;
                // Entity metadata is fetched first only to obtain ObjectTypeCode, because views
                // are matched on returnedtypecode; an unknown entity name fails here, and its
                // message is rethrown by the catch below.
                response = RetrieveEntity(entityName, service);
                // System views (savedquery) are searched first, by exact view name and the
                // entity's type code.
                stepLocation = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>\r\n                <entity name = 'savedquery'> \r\n                <attribute name = 'name'/>  \r\n                <attribute name = 'fetchxml'/>   \r\n                <filter type='and'>\r\n                <condition attribute='name' operator='eq' value='" + System.Security.SecurityElement.Escape(viewName) + "' />\r\n                <condition attribute='returnedtypecode' operator='eq' value='" + response.EntityMetadata.ObjectTypeCode + "' />                \r\n                </filter>   \r\n                </entity>\r\n                </fetch>";
                fetchexp = new FetchExpression(stepLocation);
                collection = service.RetrieveMultiple(fetchexp);

                if (collection.Entities.Count > 0)
                {
                    view = collection.Entities[0];
                }
                else
                {
                    // Personal views (userquery) are searched with the same conditions only when
                    // no system view matched; the result is null when neither search finds one.
                    stepLocation = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>\r\n                    <entity name = 'userquery'> \r\n                    <attribute name = 'name'/>  \r\n                    <attribute name = 'fetchxml'/>   \r\n                    <filter type='and'>\r\n                    <condition attribute='name' operator='eq' value='" + System.Security.SecurityElement.Escape(viewName) + "' />\r\n                    <condition attribute='returnedtypecode' operator='eq' value='" + response.EntityMetadata.ObjectTypeCode + "' />    \r\n                    </filter>   \r\n                    </entity>\r\n                    </fetch>";
                    fetchexp = new FetchExpression(stepLocation);
                    collection = service.RetrieveMultiple(fetchexp);
                    if (collection.Entities.Count > 0)
                    {
                        view = collection.Entities[0];
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return view;
        }
        /// <summary>
        /// This method would be used to retrieve entity with definition
        /// </summary>
        /// <param name="entityName">String</param>
        /// <param name="service">IOrganisationservice</param>
        /// <returns>RetrieveEntityResponse</returns>
        private RetrieveEntityResponse RetrieveEntity(string entityName, Microsoft.Xrm.Sdk.IOrganizationService service)
        {
            RetrieveEntityRequest request = null;
            RetrieveEntityResponse response = null;
            try
            {
                request = new RetrieveEntityRequest();
                // EntityFilters.All also requests attributes, privileges and relationships,
                // although RetrieveViewInfo reads only ObjectTypeCode from the response.
                request.EntityFilters = EntityFilters.All;
                request.LogicalName = entityName;
                // The cast holds because Execute returns the response type that matches a
                // RetrieveEntityRequest.
                response = (RetrieveEntityResponse)service.Execute(request);
            }
            catch (Exception ex)
            {
                // Every failure of the request, whatever its cause, is reported as a missing
                // entity, and the original exception is not attached.
                throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException("Entity with " + entityName + " name doesn't exist in CRM.");
            }
            return response;
        }
        /// <summary>
        /// retrieve method for nontabulky entity
        /// </summary>
        /// <param name="service"></param>
        /// <param name="fetchXml"></param>
        /// <param name="records"> </param>
        /// <returns></returns>
        public List<Entity> RetrieveRecords(Microsoft.Xrm.Sdk.IOrganizationService service,string fetchXml, ref List<Entity> records)
        {
            EntityCollection collection = null;
            int page = 1;
            string cookie = null;
            FetchExpression fetchexp = null;
            string methodLevel = "RetrieveRecords: ";
            try {
                while (true)
                {
                    // fetchXml is replaced each pass by CreateXml's output, so later passes
                    // re-parse a query that already has page and count.
                    // XmlAttributeCollection.Append removes an existing attribute of the same name
                    // before adding the new one, so those values are replaced rather than
                    // duplicated. Example: pass one sends page 1, count 5000 and no cookie; if
                    // MoreRecords is true, pass two sends page 2 with the returned cookie.
                    fetchXml = CreateXml(fetchXml, cookie, page, 5000);
                    fetchexp = new FetchExpression(fetchXml);
                    collection = service.RetrieveMultiple(fetchexp);
                    if (collection.Entities.Count >= 0)
                    {
                        // Results are appended to the caller's list, and that same list is
                        // returned, so any records already in it are kept ahead of the new ones.
                        records.AddRange(collection.Entities);
                    }
                    // The loop ends on the first page for which the service reports no more
                    // records.
                    if (collection.MoreRecords)
                    {
                        page++;
                        cookie = collection.PagingCookie;
                    }
                    else
                        break;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(methodLevel + " " + ex.Message);
            }
            return records;
        }
        /// <summary>
        /// This method would used to generate Creat Xml. 
        /// </summary>
        /// <param name="xml">XML</param>
        /// <param name="cookie">Cookie</param>
        /// <param name="page">Page</param>
        /// <param name="count">Count</param>
        /// <returns>String</returns>
        public string CreateXml(string xml, string cookie, int page, int count)
        {
            string Xml = string.Empty;
            XmlDocument doc = null;
            StringReader stringReader = null;
            XmlTextReader reader = null;
            string methodLevel = "CreateXml ";
            try {
                 stringReader = new StringReader(xml);
                 reader = new XmlTextReader(stringReader);
                // With XmlResolver set to null, the reader resolves no external DTDs or entities
                // while it parses the query text.
                reader.XmlResolver = null;
                doc = new XmlDocument();
                doc.Load(reader);

                // The parsed document is handed to the XmlDocument overload, which adds the paging
                // attributes and serializes the result.
                Xml = CreateXml(doc, cookie, page, count);
            }
            catch(Exception ex)
            {
                // Parse failures, such as malformed XML in the query, are rethrown here with the
                // CreateXml prefix.
                throw new Exception(methodLevel+" "+ex.Message);
            }
            return Xml;
        }
        /// <summary>
        /// Changes doc in place by adding attributes to its root element and then serializes the
        /// whole document, so the caller's XmlDocument keeps the added attributes afterwards.
        /// </summary>
        public string CreateXml(XmlDocument doc, string cookie, int page, int count)
        {
            XmlAttribute pagingAttr = null;
            XmlAttribute pageAttr = null;
            XmlAttribute countAttr = null;
            StringBuilder sb = null;
            StringWriter stringWriter = null;
            XmlTextWriter writer = null;
            string methodLevel = "CreateXml ";
            try
            {
                XmlAttributeCollection attrs = doc.DocumentElement.Attributes;

                // A null cookie stands for the first page, so no paging-cookie attribute is
                // written for it.
                if (cookie != null)
                {
                    pagingAttr = doc.CreateAttribute("paging-cookie");
                    pagingAttr.Value = cookie;
                    // Appending replaces any paging-cookie already on the root, because the
                    // collection removes an attribute of the same name before adding.
                    attrs.Append(pagingAttr);
                }

                pageAttr = doc.CreateAttribute("page");
                pageAttr.Value = System.Convert.ToString(page);
                attrs.Append(pageAttr);

                countAttr = doc.CreateAttribute("count");
                countAttr.Value = System.Convert.ToString(count);
                attrs.Append(countAttr);

                // 1024 is only the starting capacity; the StringBuilder grows for longer queries.
                sb = new StringBuilder(1024);
                 stringWriter = new StringWriter(sb);

                 // XmlTextWriter escapes attribute values, so a paging cookie that itself contains
                 // XML markup is written as escaped text inside the attribute.
                 writer = new XmlTextWriter(stringWriter);
                doc.WriteTo(writer);
                // Closing the writer flushes its buffered output into sb before the string is read
                // from it.
                writer.Close();
            }
            catch (Exception ex)
            {
                throw new Exception(methodLevel+" "+ex.Message);
            }
            return sb.ToString();
        }

        /// <summary>
        /// retrieve the entity metadata with attributes
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="attributeName"></param>
        /// <param name="service"></param>
        /// <returns></returns>
        public RetrieveAttributeResponse RetrieveEntityMetaData(string entityName,string attributeName,IOrganizationService service)
        {
            string methodHierarchy = string.Empty;
            RetrieveAttributeRequest req = null;
            RetrieveAttributeResponse retValue = null;
            try
            {
                req = new RetrieveAttributeRequest();
                req.EntityLogicalName = entityName;
                req.LogicalName = attributeName;
                // Asks for the metadata of a single attribute of a single entity.
                retValue = (RetrieveAttributeResponse)service.Execute(req);             
            }
            catch (Exception ex)
            {
                
            }
            // If the request fails, retValue stays null and null is returned, so callers need to
            // check the result before using it.
            return retValue;
        }
        /// <summary>
        /// This method would be used to get territorycolletional_attribute_item.
        /// </summary>
        /// <param name="service">IOrganizationService</param>
        /// <param name="tracingService">TracingService</param>
        /// <param name="territories">Territories</param>
        /// <returns>EntityCollection</returns>
		public EntityCollection GetTerritoryGeographies(Microsoft.Xrm.Sdk.IOrganizationService service, ref Microsoft.Xrm.Sdk.ITracingService tracingService, string territories)
        {
            string stepLocation = string.Empty;
            string methodHierarchy = "GetTerritoryGeographies ";
            string geoTerritoryIDs = "";
            int fetchCount = 250;
            int page1 = 1;
            string pageInfo = null;
            EntityCollection territorycoll = null;
            Array territoryArr = null;
           
            try {
                territorycoll = new EntityCollection();
                // territories is a comma-separated list of territory names that are not trimmed,
                // so a space after a comma becomes part of the next name. An empty input yields
                // one empty name, and a repeated name adds its geographies twice. A null list
                // throws inside the try and is reported as InvalidPluginExecutionException.
                territoryArr = territories.Split(',');
                foreach (string territoryName in territoryArr)
                {
                    // For one territory name, selects the geographies linked to that territory,
                    // ordered by name, where the territory's lorleza_isshapefileterritory flag is
                    // either empty or 0.
                    stepLocation = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>\r\n                        <entity name='lorleza_geography'>\r\n                        <attribute name='lorleza_geographyid' />\r\n                        <attribute name='lorleza_coordinates' /> \r\n                        <attribute name='lorleza_name' />\r\n                        <attribute name='lorleza_territoryid' /> \r\n                        <order attribute='lorleza_name' descending='false' />\r\n                        <filter type='and'>\r\n                        <condition attribute='lorleza_territoryid' operator='not-null' />                            \r\n                        </filter>     \r\n                        <link-entity name='territory' from='territoryid' to='lorleza_territoryid' alias='ab'>\r\n                        <filter type='and'>\r\n                        <condition attribute='name' operator='eq' value='" + System.Security.SecurityElement.Escape(territoryName) + "' />\r\n                        <filter type='or'>\r\n                        <condition attribute='lorleza_isshapefileterritory' operator='null' />\r\n                        <condition attribute='lorleza_isshapefileterritory' operator='eq' value='0' />\r\n                        </filter>\r\n                        </filter>\r\n                        </link-entity>          \r\n                        </entity>\r\n                        </fetch>";
                    #region retrieves for each Geography
                    while (true)
                    {
                        // Pages hold 250 records; stepLocation is rewritten with page, count and
                        // cookie in the same way as in RetrieveRecords.
                        stepLocation = CreateXml(stepLocation, pageInfo, page1, fetchCount);
                        Microsoft.Xrm.Sdk.Query.FetchExpression fe = new Microsoft.Xrm.Sdk.Query.FetchExpression(stepLocation);
                        Microsoft.Xrm.Sdk.EntityCollection retentcol = service.RetrieveMultiple(fe);
                        // Geographies from every territory in the list are collected into one
                        // EntityCollection, in the order in which they were fetched.
                        territorycoll.Entities.AddRange(retentcol.Entities);
                        if (retentcol.MoreRecords)
                        {
                            page1++;
                            pageInfo = retentcol.PagingCookie;
                        }
                        else
                            break;
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(methodHierarchy + " " + geoTerritoryIDs+" Error "+ex.Message);
            }
            return territorycoll;
        }
        /// <summary>
        /// This method would be used to retrieve GeographyNotes.
        /// </summary>
        /// <param name="geographyId">Geography Id</param>
        /// <param name="service">IOrganizationService</param>
        /// <returns>String</returns>
        public string RetrieveGeographyNotes(System.Guid geographyId, Microsoft.Xrm.Sdk.IOrganizationService service)
        {
            string stepLocation = "";
            FetchExpression fetchexp = null;
            EntityCollection collection = null;
            string notes = string.Empty;
            try
            {
                // The link on objectid limits the notes to those attached to the given geography;
                // the Guid is written in its default hyphenated form.
                stepLocation = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>";
                stepLocation += "<entity name='annotation'>";
                stepLocation += "<attribute name='subject'/>";
                stepLocation += "<attribute name='annotationid'/>";
                stepLocation += "<attribute name='documentbody'/>";
                stepLocation += "<link-entity name='lorleza_geography' from='lorleza_geographyid' to='objectid' alias='ad'>";
                stepLocation += "<filter type='and'>";
                stepLocation += "<condition attribute='lorleza_geographyid' operator='eq' value='" + geographyId + "' />";
                stepLocation += "</filter></link-entity>";
                stepLocation += "</entity>";
                stepLocation += "</fetch>";
                fetchexp = new FetchExpression(stepLocation);
                collection = service.RetrieveMultiple(fetchexp);
                // Only the first note returned is read, and the query sets no sort order, so when
                // several notes exist the service decides which one is used.
                if (collection.Entities.Count > 0)
                {
                    // documentbody holds Base64 text, which is decoded to bytes and then read as
                    // UTF-8.
                    byte[] docbytes = Convert.FromBase64String(collection.Entities[0].Attributes["documentbody"].ToString());
                    notes = System.Text.Encoding.UTF8.GetString(docbytes);
                }
            }
            catch (Exception ex)
            {
            }
            // Any exception, such as a note without a documentbody or invalid Base64, leaves notes
            // as the empty string, which is also the result when the geography has no note.
            return notes;
        }

        internal Entity RetrieveDrasavanUsage(Microsoft.Xrm.Sdk.IOrganizationService service, Dictionary<string, string> licenseDetails, EncryptDecryptHandler encryptDecryptHandler)
        {
            string stepLocation = string.Empty;
            FetchExpression fetchexp = null;
            EntityCollection collection = null;
            Entity retEnt = null;
            try
            {
                // no-lock asks the service to read without taking locks; only active usage records
                // (statecode 0) are considered, and the first one returned is used.
                stepLocation = "<fetch version='1.0' output-format='xml-platform' no-lock ='true' mapping='logical' distinct='false'>\r\n            <entity name='lorleza_drasavanusage'>\r\n            <attribute name='lorleza_name' />           \r\n            <attribute name='lorleza_drasavanusageid' />\r\n            <attribute name='lorleza_apilimit' />\r\n            <attribute name='lorleza_apilimitencrypted' />           \r\n            <attribute name='lorleza_currentapilimit' />\r\n            <attribute name='lorleza_currentapilimitencrypted' />             \r\n            <attribute name='lorleza_apilimittype' />\r\n            <filter type='and'>\r\n            <condition attribute='statecode' operator='eq' value='0' />\r\n            </filter>\r\n            </entity>\r\n            </fetch>";

                fetchexp = new FetchExpression(stepLocation);
                collection = service.RetrieveMultiple(fetchexp);

                if (collection.Entities.Count > 0)
                {
                    retEnt = collection.Entities[0];
                }
                else
                {                  
                    // When no active usage record exists, one is created from licenseDetails and
                    // returned with its new Id, so the caller gets a record unless the creation
                    // itself throws.
                    retEnt = CreateUsageRec(service,licenseDetails,encryptDecryptHandler);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return retEnt;
        }

        private Entity CreateUsageRec(IOrganizationService service, Dictionary<string, string> licenseDetails,EncryptDecryptHandler encryptDecryptHandler)
        {
            Entity retUsagerec = null;
            int intDays = 0;
            // startLimit becomes the initial lorleza_apilimit, stored both encrypted and as a
            // plain integer.
            int startLimit = 2;
            // The yearly allowance is 50000 for licence spans of 180 days or more and 25000 for
            // shorter spans.
            int normalLimit_Year = 25000;
            int promotionLimit_Year = 50000;

            try
            {
                retUsagerec = new Entity("lorleza_drasavanusage");
                // licenseDetails must contain LicenseStartDate and LicenseEndDate; a missing key,
                // or a value that Convert.ToDateTime cannot parse under the current culture,
                // throws and is rethrown with its message only.
                retUsagerec["lorleza_name"] = "Geocoding usage from " + licenseDetails["LicenseStartDate"] + " to " + licenseDetails["LicenseEndDate"];

                // Only whole days between the date parts are counted. Example: a span of 200 days
                // selects the 50000 allowance, while a span of 90 days selects 25000.
                intDays = (Convert.ToDateTime(licenseDetails["LicenseEndDate"]).Date - Convert.ToDateTime(licenseDetails["LicenseStartDate"]).Date).Days;
                // Encrypt receives the decimal text of the number, the same form that
                // ValidateLimitAndUpdateDrasavanUsage parses back with int.TryParse after
                // decrypting.
                retUsagerec["lorleza_apilimitencrypted"] = encryptDecryptHandler.Encrypt(startLimit.ToString());
                retUsagerec["lorleza_apilimit"] = Convert.ToInt32(startLimit);
            
                if (intDays >= 180 || intDays >= 365)
                {
                    retUsagerec["lorleza_allowedlimit"] = encryptDecryptHandler.Encrypt(promotionLimit_Year.ToString());
                    retUsagerec["lorleza_allowedlimitplaintext"] = Convert.ToInt32(promotionLimit_Year);
                }
                else
                {
                    retUsagerec["lorleza_allowedlimit"] = encryptDecryptHandler.Encrypt(normalLimit_Year.ToString());
                    retUsagerec["lorleza_allowedlimitplaintext"] = Convert.ToInt32(normalLimit_Year);
                }

                retUsagerec["lorleza_startdate"] = Convert.ToDateTime(licenseDetails["LicenseStartDate"]);
                retUsagerec["lorleza_enddate"] = Convert.ToDateTime(licenseDetails["LicenseEndDate"]);
                //1 day
                retUsagerec["lorleza_apilimittype"] = new OptionSetValue(1);
                // Create returns the new record's Id, which is copied onto the in-memory entity so
                // callers can reference or update the record.
                Guid id = service.Create(retUsagerec);
                retUsagerec.Id = id;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return retUsagerec;
        }

        /// <summary>
        /// Retrieve drasavan audit for api
        /// </summary>
        /// <param name="service"></param>
        /// <param name="type"></param>
        /// <param name="drasavanusageId"></param>
        /// <param name="drasavanusage"></param>
        /// <returns></returns>
        public Entity RetrieveDrasavanAudit(IOrganizationService service, int type, Guid drasavanusageId, Entity drasavanusage)
        {
            string fetchXml = string.Empty;
            FetchExpression fetchExpression = null;
            EntityCollection collection = null;
            Entity drasavanauditRec = null;
            string methodLevel = "RetrieveDrasavanAudit ";
            string typeTimeFetch = string.Empty;
            int apiOptionVal = 1; // Defaults to daily
            try
            {
                // The period type comes from the usage record, and the cast requires an
                // OptionSetValue in that attribute.
                if (drasavanusage != null && drasavanusage.Attributes.Contains("lorleza_apilimittype"))
                {
                    apiOptionVal = ((OptionSetValue)drasavanusage.Attributes["lorleza_apilimittype"]).Value;
                }

                // Type 1 matches audits dated today. Type 2 matches audits dated today or later
                // whose lorleza_apienddate falls within one month from today, and type 3 does the
                // same with one year; these dates are UTC calendar days in yyyy-MM-dd. Any other
                // value adds no date condition, so every active audit of this type and usage
                // record matches.
                if (apiOptionVal == 1)
                {
                    typeTimeFetch = "<condition attribute = 'lorleza_date' operator= 'today' />";
                }
                else if (apiOptionVal == 2)
                {
                    typeTimeFetch = "<condition attribute='lorleza_date' operator='on-or-after' value='" + DateTime.UtcNow.Date.ToString("yyyy-MM-dd") + "' />";
                    typeTimeFetch += "<condition attribute='lorleza_apienddate' operator='on-or-before' value='" + DateTime.UtcNow.Date.AddMonths(1).ToString("yyyy-MM-dd") + "' />";
                }
                else if (apiOptionVal == 3)
                {
                    typeTimeFetch = "<condition attribute='lorleza_date' operator='on-or-after' value='" + DateTime.UtcNow.Date.ToString("yyyy-MM-dd") + "' />";
                    typeTimeFetch += "<condition attribute='lorleza_apienddate' operator='on-or-before' value='" + DateTime.UtcNow.Date.AddYears(1).ToString("yyyy-MM-dd") + "' />";
                }

                // Reads only active audits of the given type that belong to this usage record,
                // plus the period condition built above; type is written as an integer and the
                // Guid in its default form.
                fetchXml = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>\r\n                <entity name='lorleza_drasavanaudit'>\r\n                <attribute name='lorleza_drasavanauditid' />\r\n                <attribute name='lorleza_name' />\r\n                <attribute name='lorleza_type' />\r\n                <attribute name='lorleza_date' />\r\n                <attribute name='lorleza_count' />    \r\n                <attribute name='lorleza_drasavanusage' />                           \r\n                <filter type='and'>\r\n                <condition attribute='statecode' operator='eq' value='0' />                \r\n                <condition attribute='lorleza_type' operator='eq' value='" + type + "' />\r\n                <condition attribute='lorleza_drasavanusage' operator='eq' value='" + drasavanusageId + "' />\r\n                " + typeTimeFetch + "\r\n                </filter>\r\n                </entity>\r\n                </fetch>";

                fetchExpression = new FetchExpression(fetchXml);
                collection = service.RetrieveMultiple(fetchExpression);
                if (collection.Entities.Count > 0)
                {
                    // A null result means no audit exists yet for the current period, which
                    // ValidateLimitAndUpdateDrasavanUsage treats as a counter reset.
                    drasavanauditRec = collection.Entities[0];
                }
            }
            catch (Exception ex)
            {
                throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(methodLevel + ex.Message);
            }
            return drasavanauditRec;
        }

        /// <summary>
        /// Creates audit record for API
        /// </summary>
        /// <param name="maplyticaudit"></param>
        /// <param name="drasavanusage"></param>
        /// <param name="service"></param>
        private void CreateUpdateDrasavanAudit(Entity maplyticaudit, Entity drasavanusage, IOrganizationService service)
        {
            string apiType = "API";
            // Every audit created here gets type 4 and has API in its name.
            int lorleza_type = 4;
            var auditdate = DateTime.Now;
            int apiOptionVal = 1;
            try
            {
                // A null audit means none exists for the current period, so a new one is created
                // with its count set to 1.
                if (maplyticaudit == null)
                {
                    maplyticaudit = new Entity("lorleza_drasavanaudit");
                    
                    maplyticaudit["lorleza_name"] = "Drasavan Audit for " + apiType + " on " + auditdate;
                    maplyticaudit["lorleza_type"] = new OptionSetValue(lorleza_type);
                    maplyticaudit["lorleza_date"] = auditdate;
                    maplyticaudit["lorleza_count"] = 1;
                    maplyticaudit["lorleza_drasavanusage"] = new EntityReference("lorleza_drasavanusage", drasavanusage.Id);
                    if (drasavanusage != null && drasavanusage.Attributes.Contains("lorleza_apilimittype"))
                    {
                        apiOptionVal = ((OptionSetValue)drasavanusage.Attributes["lorleza_apilimittype"]).Value;
                    }
                    // lorleza_apienddate follows the usage record's period type: the audit time
                    // itself for 1, one month later for 2, one year later for 3, and left unset
                    // for any other value. auditdate is local time from DateTime.Now, whereas
                    // RetrieveDrasavanAudit compares against UTC dates.
                    if (apiOptionVal == 1)
                    {
                        maplyticaudit["lorleza_apienddate"] = auditdate;
                    }
                    else if (apiOptionVal == 2)
                    {
                        maplyticaudit["lorleza_apienddate"] = auditdate.AddMonths(1);
                    }
                    else if (apiOptionVal == 3)
                    {
                        maplyticaudit["lorleza_apienddate"] = auditdate.AddYears(1);
                    }
                    service.Create(maplyticaudit);
                }
                else
                {
                    // An existing audit is updated in place. Its count is only incremented when
                    // lorleza_count was loaded, which the RetrieveDrasavanAudit query does, and
                    // the value must be stored as an int for the cast.
                    if (maplyticaudit.Attributes.Contains("lorleza_count"))
                    {
                        int count = (int)maplyticaudit["lorleza_count"];
                        count++;
                        maplyticaudit["lorleza_count"] = count;
                    }
                    // The whole entity passed in is sent, including every attribute the query
                    // loaded, not only the count.
                    service.Update(maplyticaudit);
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Returns true when one more call fits under the limit, after recording that call on the
        /// usage record and the audit; returns false, writing nothing, once the limit has been
        /// reached.
        /// </summary>
        internal bool ValidateLimitAndUpdateDrasavanUsage(Entity drasavanusage, IOrganizationService service, Entity drasavanaudit,EncryptDecryptHandler encryptDecryptHandler)
        {
            int currentLimit = 0;
            int Limit = 0;
            Entity entity = null;
            bool doprocess = true;
            string methodLevel = "ValidateLimitAndUpdateDrasavanUsage ";
            try
            {
                // Updating a new entity that carries only LogicalName and Id means only the two
                // counter attributes set below are written, rather than every attribute loaded on
                // drasavanusage.
                entity = new Entity()
                {
                    LogicalName = drasavanusage.LogicalName
                    ,
                    Id = drasavanusage.Id
                };
				// With no audit for the current period, the counter restarts at 0 whatever value
				// is stored, so the first call of a new period is allowed whenever Limit is at
				// least 1.
				if (drasavanaudit == null)
                {
                    currentLimit = 0;
                }
                else
                {
                    // The counter is read only from the encrypted field. A missing field or the
                    // literal text 0 leaves it at 0, and decrypted text that is not an integer
                    // also leaves it at 0, because TryParse writes 0 on failure.
                    if (drasavanusage.Attributes.Contains("lorleza_currentapilimitencrypted") && Convert.ToString(drasavanusage["lorleza_currentapilimitencrypted"]) != "0")
                    {
                        string DecryptedStr = encryptDecryptHandler.Decrypt(Convert.ToString(drasavanusage["lorleza_currentapilimitencrypted"]));
                        if (int.TryParse(DecryptedStr, out currentLimit))
                            currentLimit = Convert.ToInt32(DecryptedStr);
                    }
                   
                }
                // Limit comes from the plain lorleza_apilimit value; if that attribute is missing,
                // Limit stays 0 and every call is refused.
                if (drasavanusage.Attributes.Contains("lorleza_apilimit"))
                {
                    Limit = Convert.ToInt32(drasavanusage["lorleza_apilimit"]);
                }
                // Example: with Limit 2 and a decrypted counter of 1, the counter becomes 2, is
                // stored both encrypted and as plain text, and true is returned. The next call in
                // the same period reads 2, finds 2 >= 2 and gets false.
                if (currentLimit >= Limit)
                {
                    doprocess = false;
                }
                else
                {
                    currentLimit++;
                    entity["lorleza_currentapilimitencrypted"] = encryptDecryptHandler.Encrypt(currentLimit.ToString());
                    entity["lorleza_currentapilimit"] = currentLimit;
                    // The usage counter is written before the audit is created or incremented, so
                    // the counter has already advanced by the time CreateUpdateDrasavanAudit runs.
                    service.Update(entity);
                    CreateUpdateDrasavanAudit(drasavanaudit, drasavanusage, service);
                }
            }
            catch (Exception ex)
            {
                throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(methodLevel+ex.Message);
            }
            return doprocess;
        }
    }
}
