/*
 * Uploads a base64-encoded exported document into SharePoint folders tied to a Dataverse record,
 * and creates the libraries, folders and sharepointdocumentlocation rows it needs along the way.
 * retrieveConfiguration builds the SPService client from stored credentials and reads the
 * overwrite flag. uploadToSharepoint then walks the record's existing document locations, rebuilds
 * each folder path through generatePath, and uploads through SPService, using copyFoldersToSP to
 * create missing levels. Only when no location yields a path does it fall back to the default
 * site: getLibLocation ensures a library named after the record's entity, and retrieveLocation
 * ensures a per-record folder named by formatFolderName before uploading there. Failures are
 * rethrown as InvalidPluginExecutionException carrying the inner message text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Text.RegularExpressions;
using Microsoft.Xrm.Sdk.Messages;

namespace Solralia.Click2Export.ExportWord
{
    /// <summary>
    /// Methods take the organization service, tracing service and SharePoint client as parameters
    /// on each call, so one instance can serve any record.
    /// </summary>
    public class Upload2SharePoint
    {
        SPService sp = null;

        /// <summary>
        /// Reads the newest active configuration row that has both a SharePoint user name and a
        /// password, decrypts the password and returns a new SPService built from them.
        /// overwriteFile is changed only when the row holds a non-null overwrite value; otherwise
        /// the caller's value stands.
        /// </summary>
        public SPService retrieveConfiguration(IOrganizationService service, SPService sp, ref bool overwriteFile)
        {
            String _method = "retrieveConfiguration >>";
            try
            {
                // The fetch sorts by createdon descending, so FirstOrDefault below takes the most
                // recently created matching row when several are active.
                string fetchActivation = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                          <entity name='lorleza_exportreportconfig'>
                                            <attribute name='createdon' />
                                            <attribute name='lorleza_exportreportconfigid' />
                                            <attribute name='lorleza_spusername' />
                                            <attribute name='lorleza_sppassword' />
                                              <attribute name='lorleza_overwritefile' />
                                            <order attribute='createdon' descending='true' />
                                             <filter type='and'>                                                  
                                              <condition attribute='statecode' operator='eq' value='0' />
		                                      <condition attribute='lorleza_spusername' operator='not-null' />
                                              <condition attribute='lorleza_sppassword' operator='not-null' />
                                            </filter>
                                          </entity>
                                        </fetch>";
                Entity Entconfig = service.RetrieveMultiple(new FetchExpression(fetchActivation)).Entities.FirstOrDefault();
                if (Entconfig == null)
                    throw new InvalidPluginExecutionException("No active Click2Export configuration found for sharepoint credentials.");

                EncryptDecryptHandler encryptDecryptHandler = new EncryptDecryptHandler();

                // GetAttributeValue<bool> yields false for a missing attribute, so guarding the
                // read keeps an absent value from clearing the caller's default.
                if (Entconfig.Contains("lorleza_overwritefile") && Entconfig["lorleza_overwritefile"]!=null)
                {
                    overwriteFile = Entconfig.GetAttributeValue<bool>("lorleza_overwritefile");
                }
                // The stored password is encrypted; it is decrypted before being handed to
                // SPService, while the user name is passed as stored.
                return new SPService(Entconfig.GetAttributeValue<string>("lorleza_spusername"), encryptDecryptHandler.Decrypt(Entconfig.GetAttributeValue<string>("lorleza_sppassword")));

            }
            catch (Exception ex)
            {
                // Every exception in this method is replaced with this fixed text, including a
                // decryption failure, and the inner message is not carried along.
                throw new InvalidPluginExecutionException("No active Click2Export configuration found for sharepoint credentials.");
            }
        }

        /// <summary>
        /// Uploads the file into every document location of the record whose folder path resolves
        /// to a valid site, and falls back to a default-site library and per-record folder only
        /// when none resolves. overWriteFile is passed by reference to retrieveLocation but only
        /// read here.
        /// </summary>
        public void uploadToSharepoint(Entity selectedRecord, IOrganizationService service, SPService sp, ITracingService Trace, string strBase64, string fileName,ref bool overWriteFile, string fileFormat)
        {
            String _method = "uploadToSharepoint >>";
            string strSiteUrl = string.Empty;
            bool isValidName = false;
            Entity entDefaultSite = null;
            Entity entLibLocation = null;
            Entity entLocation = null;
            EntityCollection entlocations = null;

            try
            {
                Trace.Trace("Formatting Input");
                // Strips the marker text that wraps the payload so that only the base64 body
                // reaches Convert.FromBase64String below.
                strBase64 = strBase64.Replace("c2eStart", "").Replace("c2eend", "");

                entlocations = retrieveRecordLocations(service, selectedRecord.ToEntityReference());

                if (entlocations != null && entlocations.Entities.Count > 0)
                {
                    Trace.Trace("Location Found" + entlocations.Entities.Count);
                    // Locations are handled one by one and none ends the loop early, so a record
                    // with two valid locations gets the file uploaded into both.
                    foreach (Entity location in entlocations.Entities)
                    {
                        string path = string.Empty;
                        Trace.Trace("Generating Path");
                        // path starts empty for each location, while strSiteUrl is shared across
                        // iterations and is overwritten whenever the chain reaches a site.
                        generatePath(location, service, ref path, ref strSiteUrl);
                        Trace.Trace("Site : " + strSiteUrl + ", Path : " + path);
                        // An empty path means the chain's site failed a state, service type or
                        // validation check in generatePath; that location is skipped and does not
                        // count as an upload.
                        if (string.IsNullOrEmpty(path))
                            continue;

                        Trace.Trace("Validating Folder");
                        // An existing folder gets a direct upload; otherwise copyFoldersToSP
                        // creates each missing library and folder level first and then uploads.
                        if (sp.ValidateFolder(strSiteUrl, path, Trace))
                        {
                            Trace.Trace("Uploading File to SP" + fileName);
                            sp.UploadFileToSharePoint(Convert.FromBase64String(strBase64), strSiteUrl, path, fileName, 0, overWriteFile, Trace, fileFormat);
                            Trace.Trace("File Uploaded");
                            isValidName = true;
                        }
                        else
                        {
                            copyFoldersToSP(path, strSiteUrl, strBase64, fileName, overWriteFile, sp, Trace, fileFormat);
                            Trace.Trace("File Uploaded" + fileName);
                            isValidName = true;
                        }
                    }
                }

                Trace.Trace("Check is File Uploaded.");
                // isValidName is set for any location with a non-empty path, so the default-site
                // fallback below runs only when there were no locations or every one produced an
                // empty path.
                if (isValidName)
                    return;

                Trace.Trace("Retrieving default Active valid site.");
                // The fallback site must be active, default and validated; without one the export
                // stops here with an error.
                entDefaultSite = RetrieveActiveDefaultSite(service, Trace);

                if (entDefaultSite == null)
                    throw new InvalidPluginExecutionException("No active sharepoint site found for CRM");


                strSiteUrl = entDefaultSite.GetAttributeValue<string>("absoluteurl");
                Trace.Trace("Retrieved Site : " + strSiteUrl);

                Trace.Trace("Retrieving List in Sharepoint.");
                // Ensures a location row and a SharePoint library named after the record's entity
                // logical name under the default site.
                entLibLocation = getLibLocation(service, Trace, selectedRecord.ToEntityReference(), entDefaultSite.ToEntityReference(), sp, strSiteUrl);

                if (entLibLocation == null)
                    throw new InvalidPluginExecutionException("No location found foractive sharepoint site in CRM");

                Trace.Trace("Retrieving Location");
                // Creates or reuses the record's own folder under that library and uploads the
                // file into it.
                entLocation = retrieveLocation(service, Trace, selectedRecord, entLibLocation, sp, strSiteUrl, strBase64, fileName, ref overWriteFile, fileFormat);

                if (entLocation == null)
                    throw new InvalidPluginExecutionException("No location found foractive parent location in CRM");
            }
            catch (Exception e)
            {
                // Every failure, including the ones thrown above, is rewrapped keeping only its
                // message text.
                throw new InvalidPluginExecutionException(e.Message);
            }
        }

        /// <summary>
        /// Treats the first path segment as a document library and every later segment as a folder,
        /// creating each that is missing, then uploads. For "account/Acme_ABC": library "account"
        /// is checked, then folder "account/Acme_ABC/", and the upload goes to "account/Acme_ABC".
        /// </summary>
        public void copyFoldersToSP(string spPath,string spSiteUrl, string strBase64, string fileName,bool overWriteFile,SPService sp, ITracingService Trace, string fileFormat)
        {
            string[] folders = spPath.Split('/');
            string path = "";

            try
            {
                for (int i = 0; i < folders.Count(); i++)
                {
                    string folderName = folders[i];
                    // path grows with a trailing slash after each segment, so each ValidateFolder
                    // call sees the full path from the library down to the current level.
                    path = path + folderName + "/";

                    // Only the first segment is checked as a library, through CheckLibraryExist
                    // and CreateList, because libraries and folders are created by different
                    // SPService calls.
                    if (i == 0)
                    {
                        Trace.Trace("Validating List.");
                        if (!sp.CheckLibraryExist(spSiteUrl, folderName))
                        {
                            Trace.Trace("Creating List in SP.");
                            sp.CreateList(spSiteUrl, folderName);
                        }
                    }
                    else
                    {
                        Trace.Trace("Validate Folder.");
                        if (!sp.ValidateFolder(spSiteUrl, path, Trace))
                        {
                            Trace.Trace("Create Folder.");
                            sp.CreateFolder(spSiteUrl, path);
                        }
                    }
                }

                // Drops the trailing slash left by the loop so the upload path matches the form
                // generatePath produces.
                path = path.Substring(0, (path.Length) - 1);

                Trace.Trace("Relative Path : " + path);
                Trace.Trace("Upload File To SharePoint.");
                sp.UploadFileToSharePoint(Convert.FromBase64String(strBase64), spSiteUrl, path, fileName, 0, overWriteFile, Trace, fileFormat);
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException(e.Message);
            }
        }

        /// <summary>
        /// Returns every document location regarding the record with locationtype 0 and servicetype
        /// 0, in any state, sorted by name; the record id is written in braces inside the fetch
        /// condition.
        /// </summary>
        public EntityCollection retrieveRecordLocations(IOrganizationService service, EntityReference selectedRecord)
        {
            string _method = "retrieveRecordLocations";

            try
            {
                #region Fetch
                string fetchActivation = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                          <entity name='sharepointdocumentlocation'>
                                            <attribute name='name' />
                                            <attribute name='regardingobjectid' />
                                            <attribute name='parentsiteorlocation' />
                                            <attribute name='relativeurl' />
                                            <attribute name='absoluteurl' />
                                            <order attribute='name' descending='false' />
                                            <filter type='and'>
                                              <condition attribute='locationtype' operator='eq' value='0' />
                                              <condition attribute='servicetype' operator='eq' value='0' />
                                              <condition attribute='regardingobjectid' operator='eq' uitype='" + selectedRecord.LogicalName + "' value='{" + selectedRecord.Id.ToString() +"}' />" +
                                            @"</filter>
                                          </entity>
                                        </fetch>";
                #endregion Fetch

                return service.RetrieveMultiple(new FetchExpression(fetchActivation));
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException(e.Message);
            }
        }

        /// <summary>
        /// Returns active document locations that regard the record and sit directly under
        /// parentLocation, newest first, so callers taking the first entity get the most recently
        /// created match.
        /// </summary>
        public EntityCollection retrieveChildLocation(IOrganizationService service, EntityReference selectedRecord, EntityReference parentLocation)
        {
            string _method = "retrieveChildLocation";

            try
            {

                #region Fetch
                string fetchActivation = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                          <entity name='sharepointdocumentlocation'>
                                            <attribute name='name' />
                                            <attribute name='regardingobjectid' />
                                            <attribute name='parentsiteorlocation' />
                                            <attribute name='relativeurl' />
                                            <attribute name='absoluteurl' />
                                            <attribute name='statuscode' />
                                            <attribute name='statecode' />
                                            <attribute name='overriddencreatedon' />
                                            <attribute name='ownerid' />
                                            <attribute name='modifiedon' />
                                            <attribute name='modifiedonbehalfby' />
                                            <attribute name='modifiedby' />
                                            <attribute name='locationtype' />
                                            <attribute name='exchangerate' />
                                            <attribute name='description' />
                                            <attribute name='transactioncurrencyid' />
                                            <attribute name='createdon' />
                                            <attribute name='createdonbehalfby' />
                                            <attribute name='createdby' />
                                            <order attribute='createdon' descending='true' />
                                            <filter type='and'>
                                              <condition attribute='locationtype' operator='eq' value='0' />
                                              <condition attribute='servicetype' operator='eq' value='0' />
                                              <condition attribute='statecode' operator='eq' value='0' />
                                              <condition attribute='regardingobjectid' operator='eq' uitype='" + selectedRecord.LogicalName + "' value='{" + selectedRecord.Id.ToString() + "}' />" +
                                            @"<condition attribute='parentsiteorlocation' operator='eq'  uitype='" + parentLocation.LogicalName + "' value='{" + parentLocation.Id.ToString() +"}' />"+
                                            @"</filter>
                                          </entity>
                                        </fetch>";
                #endregion Fetch

                return service.RetrieveMultiple(new FetchExpression(fetchActivation));
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException(e.Message);
            }
        }

        /// <summary>
        /// Ensures a per-record folder exists under the library location, both as a CRM location
        /// row and as a SharePoint folder, then uploads the file into it. It returns the found or
        /// newly built location entity, which may be unsaved.
        /// </summary>
        public Entity retrieveLocation(IOrganizationService service, ITracingService Trace, Entity selectedRecord, Entity parentLocation, SPService sp, string siteUrl, string strBase64, string fileName, ref bool overWriteFile, string fileFormat)
        {
            String _method = "retrieveLibLocation >>";
            EntityCollection entLocations = null;
            string relativeUrl = string.Empty;
            string folderName = string.Empty;
            Entity entLocation = null;

            try
            {
                Trace.Trace("Formattting Input.");
                // Repeats the marker stripping done by uploadToSharepoint; on an already stripped
                // string the Replace calls change nothing.
                strBase64 = strBase64.Replace("c2eStart", "").Replace("c2eend", "");

                folderName = formatFolderName(selectedRecord, Trace);
                Trace.Trace("Formatted Folder Name :" + folderName);

                Trace.Trace("Retrieveing child record.");
                entLocations = retrieveChildLocation(service, selectedRecord.ToEntityReference(), parentLocation.ToEntityReference());

                // Reuses the newest active child location for the record if there is one, so a
                // repeat export does not create a second row.
                entLocation = (entLocations != null && entLocations.Entities.Count > 0) ? entLocations[0] : null;

                if (entLocation == null)
                {
                    Trace.Trace("Creating Location");
                    Guid guid = Guid.Empty;
                    Trace.Trace("Folder Name :" + folderName);

                    entLocation = new Entity("sharepointdocumentlocation");
                    entLocation["name"] = folderName;
                    entLocation["parentsiteorlocation"] = new EntityReference() { LogicalName = parentLocation.LogicalName, Id = parentLocation.Id };
                    entLocation["relativeurl"] = folderName;
                    entLocation["regardingobjectid"] = new EntityReference() { LogicalName = selectedRecord.LogicalName, Id = selectedRecord.Id };
                    // locationtype and servicetype 0 match the filters of retrieveRecordLocations
                    // and retrieveChildLocation, so a later export finds this row through either
                    // query.
                    entLocation["locationtype"] = new OptionSetValue(0);
                    entLocation["servicetype"] = new OptionSetValue(0);
                    try
                    {
                        Trace.Trace("Check Is document Enabled");
                        // The row is saved only when document management is enabled for the
                        // record's entity; otherwise entLocation stays unsaved with an empty Id,
                        // and the folder creation and upload below still go ahead.
                        if (isSharePointEnable(service, selectedRecord.ToEntityReference(), Trace))
                        {
                            guid = service.Create(entLocation);
                            entLocation.Id = guid;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A create error containing this invalid-parent text is ignored and the
                        // upload continues; any other error aborts. Both sides are lowered, so the
                        // match ignores case.
                        if (!ex.Message.ToLower().Contains("Creating Entity with an invalid parent. Entity: SharePointDocumentLocation, ReferencingAttribute:regardingobjectid".ToLower()))
                        {
                            Trace.Trace("Entity is not valid for SP integration.");
                            throw new InvalidPluginExecutionException(ex.Message);
                        }
                    }
                }

                // The folder path is the library's relativeurl plus the folder name, for example
                // "account/Acme_3F2504E04F8911D39A0C0305E82C3301"; it does not depend on whether
                // the CRM row was saved.
                relativeUrl = parentLocation.GetAttributeValue<string>("relativeurl") + "/" + folderName;
                Trace.Trace("Relative Path : " + relativeUrl);

                Trace.Trace("Validate Folder.");
                // The SharePoint folder is created when missing, so the upload always targets an
                // existing folder.
                if (!sp.ValidateFolder(siteUrl, relativeUrl, Trace))
                {
                    Trace.Trace("Create Folder.");
                    sp.CreateFolder(siteUrl, relativeUrl);
                }

                Trace.Trace("Upload File To SharePoint.");
                sp.UploadFileToSharePoint(Convert.FromBase64String(strBase64), siteUrl, relativeUrl, fileName, 0, overWriteFile, Trace, fileFormat);
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }

            return entLocation;
        }

        /// <summary>
        /// Builds a per-record folder name from a display attribute plus the record id. A logical
        /// name containing an underscore reads "&lt;prefix&gt;_name", so "new_project" reads
        /// "new_name". Other entities use subject, else fullname, and name overrides either when
        /// present.
        /// </summary>
        public string formatFolderName(Entity selectedRecord, ITracingService Trace)
        {
            string formattedFolderName = string.Empty;
            string logicalName = selectedRecord.LogicalName;
            if (logicalName.Contains("_"))
            {
                string name = logicalName.Substring(0, logicalName.IndexOf("_", StringComparison.Ordinal));
                string nameAttribute = name + "_name";

                if (selectedRecord.Attributes.Contains(nameAttribute) && selectedRecord[nameAttribute] != null)
                {
                    formattedFolderName = selectedRecord.GetAttributeValue<string>(nameAttribute);
                }
            }
            else
            {
                if (selectedRecord.Attributes.Contains("subject") && selectedRecord["subject"] != null)
                {
                    formattedFolderName = selectedRecord.GetAttributeValue<string>("subject");
                }
                else if (selectedRecord.Attributes.Contains("fullname") && selectedRecord["fullname"] != null)
                {
                    formattedFolderName = selectedRecord.GetAttributeValue<string>("fullname");
                }

                if (selectedRecord.Attributes.Contains("name") && selectedRecord["name"] != null)
                {
                    formattedFolderName = selectedRecord.GetAttributeValue<string>("name");
                }
            }

            // The id is uppercased with hyphens removed: "Acme" with id
            // 3f2504e0-4f89-11d3-9a0c-0305e82c3301 gives "Acme_3F2504E04F8911D39A0C0305E82C3301".
            // With no display value found the name starts with "_".
            formattedFolderName = formattedFolderName + "_" + selectedRecord.Id.ToString().ToUpper().Replace("-", "");

            Trace.Trace("Removing Special Charectors.");
            formattedFolderName = RemoveSpecialCharectors(formattedFolderName, Trace);

            Trace.Trace("Truncate folder name.");
            // The suffix takes 33 characters ("_" plus 32 hex digits), so a display value longer
            // than 92 characters pushes the end of the id past the 125-character cut.
            formattedFolderName = (formattedFolderName.Length > 125 ? formattedFolderName.Substring(0, 125) : formattedFolderName);

            return formattedFolderName;
        }

        /// <summary>
        /// Replaces each of the 16 listed strings with a hyphen, one after another, so "A/B:C#1"
        /// becomes "A-B-C-1". formatFolderName always passes a concatenated, non-null string.
        /// </summary>
        public string RemoveSpecialCharectors(string fileName,ITracingService Trace)
        {
            string[] specialCharectors = new string[] { "\\", "/", ":", "'", "*", "?", "\"", "<", ">", "|", "#", "{", "}", "%", "~", "&" };

            try
            {
                Trace.Trace("Loop through Collection.");
                for (int i = 0; i < specialCharectors.Length; i++)
                {
                    fileName = fileName.Replace(specialCharectors[i], "-");
                }
                Trace.Trace("Charector Replaced.");
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException(e.Message);
            }

            return fileName;
        }

        /// <summary>
        /// Applies a different rule from RemoveSpecialCharectors: the listed characters are deleted
        /// rather than replaced, and a slash becomes a hyphen, so "a/b:c" becomes "a-bc". Null or
        /// whitespace input is returned unchanged.
        /// </summary>
        public string GetFormattedFileName(string name)
        {
            string _method = "GetFormattedFileName: ";
            try
            {
                if (!String.IsNullOrWhiteSpace(name))
                {
                    name = Regex.Replace(name, @"[&\\~#%*:<>?{}|\""]", string.Empty);
                    name = Regex.Replace(name, @"/", "-");
                }
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException(e.Message);
            }

            return name;
        }

        /// <summary>
        /// Finds active locations directly under the default site whose relativeurl equals the
        /// entity logical name. getLibLocation sets relativeurl to that name when it creates such a
        /// row, so this query recognises it on later runs.
        /// </summary>
        public EntityCollection getListByRelativeUrl(IOrganizationService service, EntityReference selectedRecord, EntityReference defaultSite)
        {
            #region Fetch
            string fetchActivation = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                          <entity name='sharepointdocumentlocation'>
                                            <attribute name='name' />
                                            <attribute name='regardingobjectid' />
                                            <attribute name='parentsiteorlocation' />
                                            <attribute name='relativeurl' />
                                            <attribute name='absoluteurl' />
                                            <attribute name='statuscode' />
                                            <attribute name='statecode' />
                                            <attribute name='overriddencreatedon' />
                                            <attribute name='ownerid' />
                                            <attribute name='modifiedon' />
                                            <attribute name='modifiedonbehalfby' />
                                            <attribute name='modifiedby' />
                                            <attribute name='locationtype' />
                                            <attribute name='exchangerate' />
                                            <attribute name='description' />
                                            <attribute name='transactioncurrencyid' />
                                            <attribute name='createdon' />
                                            <attribute name='createdonbehalfby' />
                                            <attribute name='createdby' />
                                            <order attribute='createdon' descending='true' />
                                            <filter type='and'>
                                              <condition attribute='locationtype' operator='eq' value='0' />
                                              <condition attribute='servicetype' operator='eq' value='0' />
                                              <condition attribute='statecode' operator='eq' value='0' />
                                              <condition attribute='relativeurl' operator='eq' value='" + selectedRecord.LogicalName + "' />" +
                                              @"<condition attribute='parentsiteorlocation' operator='eq'  uitype='" + defaultSite.LogicalName + "' value='{" + defaultSite.Id.ToString() + "}' />" +
                                              @"</filter>
                                          </entity>
                                        </fetch>";
            #endregion Fetch

            return service.RetrieveMultiple(new FetchExpression(fetchActivation));

        }

        /// <summary>
        /// Ensures both a CRM location row and a SharePoint library named after the entity logical
        /// name. The library check runs even when the row already existed. A newly created row has
        /// no regarding record, so it is shared by every record of that entity.
        /// </summary>
        public Entity getLibLocation(IOrganizationService service, ITracingService Trace, EntityReference selectedRecord, EntityReference defaultSite, SPService sp, string siteUrl)
        {
            String _method = "getLibLocation >>";
            EntityCollection entLocations = null;
            Entity entLocation = null;

            try
            {
                Trace.Trace("Retrieveing Location by relative URL.");
                entLocations = getListByRelativeUrl(service, selectedRecord, defaultSite);

                entLocation = (entLocations != null && entLocations.Entities.Count > 0) ? entLocations[0] : null;

                // Only the first match is used; with none, a new location is created under the
                // default site with name and relativeurl both set to the logical name.
                if (entLocation == null)
                {
                    Trace.Trace("Creating Location in CRM.");
                    Guid guid = Guid.Empty;

                    entLocation = new Entity("sharepointdocumentlocation");
                    entLocation["name"] = selectedRecord.LogicalName;
                    entLocation["parentsiteorlocation"] = new EntityReference() { LogicalName = defaultSite.LogicalName, Id = defaultSite.Id };
                    entLocation["relativeurl"] = selectedRecord.LogicalName;
                    entLocation["locationtype"] = new OptionSetValue(0);
                    entLocation["servicetype"] = new OptionSetValue(0);

                    guid = service.Create(entLocation);
                    entLocation.Id = guid;
                }

                Trace.Trace("Validating List.");
                if (!sp.CheckLibraryExist(siteUrl, selectedRecord.LogicalName))
                {
                    Trace.Trace("Creating List in SP.");
                    sp.CreateList(siteUrl, selectedRecord.LogicalName);
                }
            }
            catch (Exception e)
            {
                // An HTTP 411 response from SharePoint is reported as a connection failure; the
                // match is on the lowered message text.
                if (e.Message.ToLower().Contains("(411) Length Required".ToLower()))
                {
                    throw new InvalidPluginExecutionException("Unable to connect sharepoint");
                }
                throw new InvalidPluginExecutionException(e.Message);
            }

            return entLocation;
        }

        /// <summary>
        /// Returns the newest sharepointsite that is active, default, of servicetype 0 and has
        /// validationstatus 4, the same values generatePath requires of a site at the top of a
        /// chain; returns null when none matches.
        /// </summary>
        public Entity RetrieveActiveDefaultSite(IOrganizationService service, ITracingService Trace)
        {
            String _method = "RetrieveActiveSite >>";
            Entity entDefaultSite = null;
            EntityCollection entDefaultSites = null;

            try
            {
                #region Fetch
                string fetchActivation = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                        <entity name='sharepointsite'>
                        <attribute name='relativeurl' />
                        <attribute name='parentsite' />
                        <attribute name='absoluteurl' />
                        <attribute name='validationstatus' />
                        <attribute name='isdefault' />
                        <attribute name='name' />
                        <attribute name='sharepointsiteid' />
                        <attribute name='createdon' />
                        <order attribute='createdon' descending='true' />
                        <filter type='and'>
                        <condition attribute='statecode' operator='eq' value='0' />
                        <condition attribute='servicetype' operator='eq' value='0' />
                        <condition attribute='isdefault' operator='eq' value='1' />     
                        <condition attribute='validationstatus' operator='eq' value='4' />
                        </filter>
                        </entity>
                        </fetch>";
                #endregion Fetch

                entDefaultSites = service.RetrieveMultiple(new FetchExpression(fetchActivation));

                if (entDefaultSites != null && entDefaultSites.Entities.Count > 0)
                {
                    entDefaultSite = entDefaultSites[0];
                }
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException(e.Message);
            }

            return entDefaultSite;
        }

        /// <summary>
        /// Rebuilds a location's folder path by walking parent references up to the site,
        /// prepending each relativeurl and a slash. For a leaf "Acme_ABC" under location "account"
        /// under a site, the path goes "Acme_ABC/", then "account/Acme_ABC/", and ends as
        /// "account/Acme_ABC" with spSite set to the site's absoluteurl. Each level above the leaf
        /// costs one Retrieve call.
        /// </summary>
        public void generatePath(Entity location, IOrganizationService service, ref string returnString, ref string spSite)
        {
            if (location != null)
            {
                returnString = location.GetAttributeValue<string>("relativeurl") + "/" + returnString;

                if ((location.Contains("parentsiteorlocation")) && (location["parentsiteorlocation"] != null))
                {
                    EntityReference parentSiteOrLocation = location.GetAttributeValue<EntityReference>("parentsiteorlocation");

                    // Only a sharepointsite parent ends the recursion; any other parent is treated
                    // as another location and walked further up.
                    if (parentSiteOrLocation.LogicalName == "sharepointsite")
                    {
                        Entity ent = service.Retrieve(parentSiteOrLocation.LogicalName, parentSiteOrLocation.Id, new ColumnSet("validationstatus", "absoluteurl", "servicetype", "statecode"));

                        // Each failing site check empties the whole path, which makes
                        // uploadToSharepoint skip the location; spSite is still set to the site's
                        // url.
                        if (ent.GetAttributeValue<OptionSetValue>("statecode").Value != 0)
                            returnString = string.Empty;

                        if (ent.GetAttributeValue<OptionSetValue>("servicetype").Value != 0)
                            returnString = string.Empty;

                        if (ent.GetAttributeValue<OptionSetValue>("validationstatus").Value != 4)
                            returnString = string.Empty;

                        // Removes the trailing slash added at the leaf level; the length guard
                        // covers a path already emptied by the checks above.
                        if (returnString.Length > 0)
                            returnString = returnString.Substring(0, returnString.Length - 1);
                        spSite = ent.GetAttributeValue<string>("absoluteurl");
                    }
                    else
                    {
                        // The ancestor is fetched with just the two columns the recursion reads,
                        // and the path built so far is passed down by reference.
                        Entity ent = service.Retrieve(parentSiteOrLocation.LogicalName, parentSiteOrLocation.Id, new ColumnSet("relativeurl", "parentsiteorlocation"));
                        generatePath(ent, service, ref returnString, ref spSite);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the entity's metadata for the record's logical name and returns its
        /// IsDocumentManagementEnabled flag. retrieveLocation uses the result to decide whether the
        /// new location row may be created.
        /// </summary>
        public bool isSharePointEnable(IOrganizationService service, EntityReference selectedRecord, ITracingService Trace)
        {
            bool isSPEnable = false;
            RetrieveEntityRequest retrieveEntityRequest = new RetrieveEntityRequest
            {
                EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.All,
                LogicalName = selectedRecord.LogicalName,
                RetrieveAsIfPublished = false
            };

            //Execute the request.
            RetrieveEntityResponse retrieveEntityResponse = (RetrieveEntityResponse)service.Execute(retrieveEntityRequest);
            Trace.Trace("Retrieved the contact entity.");
            Microsoft.Xrm.Sdk.Metadata.EntityMetadata responseEntity = retrieveEntityResponse.EntityMetadata;

            // RetrieveAsIfPublished is false, so the flag comes from the published metadata, not
            // from unpublished customisations.
            isSPEnable = (bool)responseEntity.IsDocumentManagementEnabled;
            return isSPEnable;
        }
    }
}
