/*
 * Enforces license seat limits and keeps per-user map configuration records in step with
 * membership of the main "Drasavan" team and of the app teams whose names contain "Drasavan-".
 * Execute branches on the message: AddMembersTeam and pre-validation (stage 10) Associate check
 * the seat counts and may throw to block the change; Associate at any other stage creates missing
 * configuration records; Disassociate deletes them. The helpers run FetchXML queries against the
 * organization service. Execute and ReadUsersFromLicenseEntity share two instance fields: Execute
 * must set _appName before the license read, and the license read sets _appcount before Execute
 * compares it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;

namespace Solralia.Drasavan.CreateUserConfigurationRecord
{
    /// <summary>
    /// Plugin that checks license limits and maintains user map configuration records
    /// when users are added to or removed from the Drasavan teams.
    /// </summary>	
    public class CreateConfigRecord : IPlugin
    {
        /// <summary>
        /// Name of the team in the current request, written by Execute and read by
        /// ReadUsersFromLicenseEntity to decide whether to look up an app seat count and which app
        /// entry to match. Being an instance field, it keeps its value between calls on the same
        /// instance.
        /// </summary>
        string _appName = "";
        /// <summary>
        /// App seat limit that ReadUsersFromLicenseEntity copies from the matching app entry in the
        /// license details. If no entry matches, it keeps its previous value, which starts at 0.
        /// </summary>
        int _appcount = 0;
        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <remarks>
        /// For improved performance, Microsoft Dynamics CRM caches plug-in instances.
        /// The plug-in's Execute method should be written to be stateless as the constructor
        /// is not called for every invocation of the plug-in. Also, multiple system threads
        /// could execute the plug-in at the same time. All per invocation state information
        /// is stored in the context. This means that you should not use global variables in plug-ins.
        /// </remarks>
        public void Execute(IServiceProvider serviceProvider)
        {
            //Creating Required References
            string key = string.Empty;
            // Second credential value copied from the default configuration record; it is written
            // to new user records only when non-empty.
            string miokey = string.Empty;
            // The main team must match this name exactly, ignoring case.
            string teamName1 = "Drasavan";
            // App teams are matched by substring, so "Drasavan-Sales" in any case qualifies; the
            // part after the first '-' is later matched against the app names in the license.
            string teamName2 = "Drasavan-";
            Entity licensekeydetail = null;

            // Count of main-team members; some paths add 1 to it for the incoming user.
            int uCount = 0;
            int licenseUsers = 0;
            EntityCollection users=new EntityCollection();
            EntityCollection apps = new EntityCollection();
            // Count of app-team members; the Associate path adds 1 to it for the incoming user.
            int appUsers = 0;
            try
            {

                ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Calls run under the identity of the user who triggered the message.
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                tracingService.Trace("Start");
                tracingService.Trace("MessageName: " + context.MessageName);

                // AddMembersTeam carries the team and a Guid array of members; every other message
                // is handled below through Target and RelatedEntities.
                if (context.MessageName.ToLowerInvariant() == "addmembersteam")
                {
                    if (context.InputParameters.Contains("TeamId") && context.InputParameters.Contains("MemberIds"))
                    {
                        tracingService.Trace("TeamId " + context.InputParameters["TeamId"]);

                        ColumnSet cols = new ColumnSet("name");
                        Entity team = service.Retrieve("team", new Guid(Convert.ToString(context.InputParameters["TeamId"])), cols);

                        // Requests for teams other than the main team or an app team fall through
                        // and do nothing.
                        if ((team != null && team.LogicalName == "team") && (Convert.ToString(team["name"]).ToLowerInvariant() == teamName1.ToLowerInvariant() || Convert.ToString(team["name"]).ToLowerInvariant().Contains(teamName2.ToLowerInvariant())))
                        {
                            _appName = Convert.ToString(team["name"]);
                            tracingService.Trace("" + Convert.ToString(team["name"]) + " Team so proceed.");

                            // The whole batch of new members is read here; on this path the team
                            // counts below do not add them, so uCount is the membership already
                            // stored.
                            Guid[] memberIds = ((Guid[])context.InputParameters["MemberIds"]).ToArray();


                            // Only the main team needs the credentials from the default
                            // configuration record (the one with no user), because only that
                            // branch creates user records.
                            if (Convert.ToString(team["name"]).ToLowerInvariant() == teamName1.ToLowerInvariant())
                            {
                                licensekeydetail = RetrieveConfigRecord(null, service);

                                if (licensekeydetail != null && licensekeydetail.Attributes.Contains("lorleza_mapcredentials"))
                                {
                                    key = Convert.ToString(licensekeydetail["lorleza_mapcredentials"]);
                                }
                                if (licensekeydetail != null && licensekeydetail.Attributes.Contains("lorleza_miomapcredentials"))
                                {
                                    miokey = Convert.ToString(licensekeydetail["lorleza_miomapcredentials"]);
                                }
                            }
                            else { apps = ReadUsersOfDrasavanTeam(_appName, service); appUsers = apps.Entities.Count; }
                            // Main-team members are needed on both branches: for the seat check on
                            // the main team, and as the allowed set for app teams.
                            users = ReadUsersOfDrasavanTeam(teamName1, service);
                            uCount = users.Entities.Count; //no of existing users including supervisor
                            tracingService.Trace("No Of Users in Drasavan Team: " + uCount);

                            // Must run after _appName is set above, because this call also sets
                            // _appcount for app teams.
                            licenseUsers = ReadUsersFromLicenseEntity(teamName1, service, tracingService);
                            tracingService.Trace("No Of Users in license : " + licenseUsers);

                            if (Convert.ToString(team["name"]).ToLowerInvariant() == teamName1.ToLowerInvariant())
                            {
                                // Example: 5 licensed seats and 6 stored members gives 5 < 6, so
                                // the request is rejected.
                                if (licenseUsers < uCount)
                                {
                                    throw new InvalidPluginExecutionException("You cannot add an additional user in Team than the subscribed users in Drasavan license. Email at CRM@VENDOR.EXAMPLE to increase user count.");
                                }
                                else
                                {
                                    // A user who already has a configuration record is skipped, so
                                    // re-adding a member creates no duplicate.
                                    foreach (Guid memId in memberIds)
                                    {
                                        Entity configRec = RetrieveConfigRecord(Convert.ToString(memId), service);
                                        if (configRec == null)
                                            CreateUserConfigRecord(new EntityReference("systemuser", new Guid(Convert.ToString(memId))), teamName1, key, miokey, service);
                                    }
                                }
                            }
                            else
                            {
                                // Compares the app seat limit from the license with the app team's
                                // stored member count; a limit of 0 blocks any team that already
                                // has members.
                                if (_appcount < appUsers)
                                {
                                    throw new InvalidPluginExecutionException("You cannot add an additional user in Team than the subscribed App users in Drasavan license. Email at CRM@VENDOR.EXAMPLE to increase App user count.");
                                }

                                // Each new app-team member must already belong to the main team,
                                // or the whole request is rejected.
                                foreach (Guid memId in memberIds)
                                {
                                    if (users.Entities.Any(a => a.Id == memId) != true)
                                    {
                                        throw new InvalidPluginExecutionException("You cannot add users in Team. Please add users in the Drasavan Team");
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Associate and Disassociate pass the primary record as an EntityReference in
                    // Target; requests without one are ignored.
                    if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is EntityReference)
                    {
                        var entityRef = (EntityReference)context.InputParameters["Target"];
                        tracingService.Trace("Entity Name: " + entityRef.LogicalName);

                        // Only team-side relationships are handled; a Target of any other entity
                        // type returns without work.
                        if (entityRef.LogicalName == "team")
                        {
                            ColumnSet cols = new ColumnSet("name");
                            Entity team = service.Retrieve(entityRef.LogicalName, entityRef.Id, cols);

                            if (team != null && team.Attributes.Contains("name"))
                            {
                                _appName = Convert.ToString(team["name"]);
                                tracingService.Trace("Team Name: " + team["name"]);

                                if ((Convert.ToString(team["name"]).ToLowerInvariant() == teamName1.ToLowerInvariant()) || (Convert.ToString(team["name"]).ToLowerInvariant().Contains(teamName2.ToLowerInvariant())))
                                {
                                    tracingService.Trace("Drasavan Team so proceed.");
                                    // The users being linked or unlinked; the code uses this
                                    // collection without a null check.
                                    EntityReferenceCollection users1 = context.InputParameters["RelatedEntities"] as EntityReferenceCollection;

                                    if (context.MessageName.ToLowerInvariant() == "associate")
                                    {
                                        tracingService.Trace("Stage: " + context.Stage);
                                        // Stage 10 is pre-validation, so a throw here cancels the
                                        // association before any data is written; all other stages
                                        // fall to the record-creation branch.
                                        if (context.Stage == 10)
                                        {

                                            #region Check Licenses
                                            // Only the first related record is checked, so the
                                            // seat check counts one incoming user whatever the
                                            // collection size.
                                            if (users1.Count > 0)
                                            {
                                                EntityReference user = users1[0];
                                                tracingService.Trace("related ent name: " + user.LogicalName);

                                                if (user.LogicalName == "systemuser")
                                                {
                                                    if (Convert.ToString(team["name"]).ToLowerInvariant().Contains(teamName2.ToLowerInvariant()))
                                                    {
                                                        apps = ReadUsersOfDrasavanTeam(_appName, service); //this will get inactive user also so adding 1
                                                        appUsers = apps.Entities.Count + 1;
                                                        tracingService.Trace("No Of Users in Apps: " + appUsers);
                                                    }
                                                    // The main team is read on both branches, for its
                                                    // seat check or as the allowed set for the app team.
                                                    users = ReadUsersOfDrasavanTeam(teamName1, service);
                                                    uCount = users.Entities.Count; //no of existing users for main license
                                                    tracingService.Trace("No Of Users in Drasavan Team: " + uCount);

                                                    uCount = uCount + 1; //no of users after association of new user

                                                    licenseUsers = ReadUsersFromLicenseEntity(teamName1, service, tracingService); //users available in drasavan license
                                                    tracingService.Trace("No Of Users in license : " + licenseUsers);

                                                    // Example: 10 licensed seats and 10 existing members
                                                    // gives uCount 11, and 10 < 11 blocks the
                                                    // association.
                                                    if (Convert.ToString(team["name"]).ToLowerInvariant() == teamName1.ToLowerInvariant())
                                                    {
                                                        if (licenseUsers < uCount)
                                                        {
                                                            throw new InvalidPluginExecutionException("You cannot add an additional user in Team than the subscribed users in Drasavan license. Email at CRM@VENDOR.EXAMPLE to increase user count.");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // _appcount was set by the license read just above,
                                                        // because _appName holds an app team name here.
                                                        tracingService.Trace("No Of App Users in license : " + _appcount);
                                                        if (_appcount < appUsers)
                                                        {
                                                            throw new InvalidPluginExecutionException("You cannot add an additional user in Team than the subscribed App users in Drasavan license. Email at CRM@VENDOR.EXAMPLE to increase App user count.");
                                                        }

                                                        // The incoming user must already belong to the main
                                                        // team before joining an app team.
                                                        if (users.Entities.Any(a => a.Id == user.Id) != true)
                                                        {
                                                            throw new InvalidPluginExecutionException("You cannot add users in Team. Please add users in the Drasavan Team");
                                                        }

                                                    }

                                                }
                                            }
                                            #endregion Check Licenses
                                        }
                                        else
                                        {
                                            // Outside pre-validation, the default configuration
                                            // record must exist and be active, since its
                                            // credentials are copied into every new user record.
                                            licensekeydetail = RetrieveConfigRecord(null, service);
                                            if (licensekeydetail != null)
                                            {
                                                tracingService.Trace("statecode : " + ((OptionSetValue)licensekeydetail.Attributes["statecode"]).Value);

                                                // A statecode of 1 is treated as deactivated and
                                                // stops the association.
                                                if (licensekeydetail.Attributes.Contains("statecode") && ((OptionSetValue)licensekeydetail.Attributes["statecode"]).Value == 1)
                                                {
                                                    throw new Exception("Default Configuration Record is deactivated. Activate record to continue.");
                                                }
                                                if (licensekeydetail.Attributes.Contains("lorleza_mapcredentials"))
                                                {
                                                    key = Convert.ToString(licensekeydetail["lorleza_mapcredentials"]);
                                                }
                                                if (licensekeydetail != null && licensekeydetail.Attributes.Contains("lorleza_miomapcredentials"))
                                                {
                                                    miokey = Convert.ToString(licensekeydetail["lorleza_miomapcredentials"]);
                                                }
                                            }
                                            else
                                            {
                                                throw new Exception("Default Drasavan Configuration record has been deleted.Please register using License File.");
                                            }

                                            tracingService.Trace("users coll count: " + users1.Count);
                                            // User records are created only for the main team; for
                                            // app teams this branch validates the default record
                                            // and then does nothing more.
                                            if (users1.Count > 0)
                                            {
                                                if (Convert.ToString(team["name"]).ToLowerInvariant() == teamName1.ToLowerInvariant())
                                                {
                                                    foreach (EntityReference user in users1)
                                                    {
                                                        tracingService.Trace("Related Entity name: " + user.LogicalName);
                                                        if (user.LogicalName == "systemuser")
                                                        {
                                                            // A configuration record is created only when the
                                                            // user has none, so repeated associations stay
                                                            // idempotent.
                                                            Entity configRec = RetrieveConfigRecord(Convert.ToString(user.Id), service);
                                                            if (configRec == null)
                                                                CreateUserConfigRecord(user, teamName1, key, miokey, service);
                                                        }
                                                    }
                                                }
                                            }


                                        }
                                    }
                                    else if (context.MessageName.ToLowerInvariant() == "disassociate" && Convert.ToString(team["name"]).ToLowerInvariant() == teamName1.ToLowerInvariant())
                                    {
                                        // Only main-team removals reach this loop; removing a user
                                        // from an app team leaves that user's configuration
                                        // untouched.
                                        foreach (EntityReference user in users1)
                                        {
                                            tracingService.Trace("Related Entity name: " + user.LogicalName);
                                            if (user.LogicalName == "systemuser")
                                            {
                                                Entity configRec = RetrieveConfigRecord(Convert.ToString(user.Id), service);

                                                if (configRec != null)
                                                {
                                                    // Records linked to the configuration record are
                                                    // deleted first, then the configuration record
                                                    // itself.
                                                    RetrieveandDeletePesoRecord(Convert.ToString(configRec.Id), service);
                                                    service.Delete(configRec.LogicalName, configRec.Id);
                                                }
                                            }

                                        }//foreach
                                    }
                                }//team check
                                else
                                    return;
                            }
                        }
                        else
                            return;
                    }
                }//context
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Platform faults are rethrown with the fault detail text, so the user sees the
                // service message in the error dialog.
                throw new InvalidPluginExecutionException(ex.Detail.Message);
            }
            catch (Exception e)
            {
                // Every other failure, including the InvalidPluginExecutionException thrown above,
                // is rewrapped with its own message, so it still reaches the user.
                throw new InvalidPluginExecutionException(e.Message);
            }
        }

        /// <summary>
        /// This will retrieve the drasavan configuration Record from the CRM.
        /// </summary>
        /// <param name="userId">The user id, or null for the default record.</param>
        /// <param name="service">The service.</param>
        /// <returns></returns>
        private Entity RetrieveConfigRecord(string userId, IOrganizationService service)
        {
            // Returns the first matching configuration record, or null when none matches or the
            // query fails, because the catch below discards every error.
            Entity retrieveMapconfig = null;
            FetchExpression fetchQuery = null;
            EntityCollection fetchedconfigdetails = null;
            string fetchMapconfig = string.Empty;

            try
            {
                string query;
                // A null userId selects the default record, whose user lookup is empty; any other
                // value selects that user's record.
                if (userId == null)
                    query = "<condition attribute='lorleza_user' operator='null'/>";
                else
                    query = "<condition attribute='lorleza_user' operator='eq' value='" + userId + "' />";

                // Credentials and statecode are fetched so callers can copy the keys and check
                // activation without a second query.
                fetchMapconfig =
                    @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                <entity name='lorleza_mapconfigurationdetails'>
                <attribute name='lorleza_mapconfigurationdetailsid' />
                <attribute name='lorleza_productname' />
                <attribute name='lorleza_mapcredentials' />
                <attribute name='lorleza_miomapcredentials' />    
                <attribute name='statecode' />             
                <filter type='and'>" + query + @"</filter>
                </entity>
                </fetch>";

                fetchQuery = new FetchExpression(fetchMapconfig);
                fetchedconfigdetails = service.RetrieveMultiple(fetchQuery);

                // If several records match, the first one returned is used.
                if (fetchedconfigdetails.Entities.Count > 0)
                {
                    retrieveMapconfig = fetchedconfigdetails.Entities[0];
                }
            }
            catch (Exception)
            {
            }

            return retrieveMapconfig;
        }

        /// <summary>
        /// This will retrieve the And Delete the Record from the CRM.
        /// </summary>
        /// <param name="mapconfigId">The map configuration record id.</param>
        /// <param name="service">The service.</param>
        private void RetrieveandDeletePesoRecord(string mapconfigId, IOrganizationService service)
        {
            FetchExpression fetchQuery = null;
            EntityCollection fetchedPeso = null;
            string fetchPeso = string.Empty;
            string query = string.Empty;

            try
            {
                // Selects every category colour record whose configuration lookup equals the given
                // id.
                query = "<condition attribute='lorleza_mapconfigurationdetails' operator='eq' value='" + mapconfigId + "' />";

                fetchPeso =
                    @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                <entity name='lorleza_entitycategorycolor'>
                <attribute name='lorleza_entitycategorycolorid' />
                <filter type='and'>" + query + @"</filter>
                </entity>
                </fetch>";

                fetchQuery = new FetchExpression(fetchPeso);
                fetchedPeso = service.RetrieveMultiple(fetchQuery);

                // Each match is deleted one call at a time; an error stops the loop and is
                // discarded by the catch below, leaving the rest in place.
                if (fetchedPeso.Entities.Count > 0)
                {
                    foreach (var item in fetchedPeso.Entities)
                    {
                        service.Delete("lorleza_entitycategorycolor", item.Id);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// This will create the Record of  drasavan configuration into the CRM against users.
        /// </summary>
        private void CreateUserConfigRecord(EntityReference user, string productName, string key, string miokey, IOrganizationService service)
        {
            Entity mapconfig = null;

            try
            {
                // Builds a user's configuration record with fixed option values, copies the
                // credentials from the default record, and sets the owning user lookup.
                mapconfig = new Entity("lorleza_mapconfigurationdetails");
                mapconfig["lorleza_distanceunit"] = new OptionSetValue(0);
                mapconfig["lorleza_productname"] = productName;
                mapconfig["lorleza_summarygrouping"] = new OptionSetValue(1);
                mapconfig["lorleza_mapmode"] = new OptionSetValue(1);
                mapconfig["lorleza_plotdata"] = new OptionSetValue(2);
                mapconfig["lorleza_recordsperpageongrid"] = new OptionSetValue(1);
                // The main key is always written, even when it is empty because the default record
                // had none.
                mapconfig["lorleza_mapcredentials"] = key;
                if (!string.IsNullOrEmpty(miokey))
                {
                    mapconfig["lorleza_miomapcredentials"] = miokey;
                }
                mapconfig["lorleza_user"] = user;

                // Creation errors are discarded, so a failed create leaves the user without a
                // record and the plugin call still succeeds.
                service.Create(mapconfig);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This will retrieve the users of the given team.
        /// </summary>
        /// <param name="team"></param>
        /// <param name="service"></param>
        /// <returns></returns>
        private EntityCollection ReadUsersOfDrasavanTeam(string team, IOrganizationService service)
        {
            int usersCount = 0;
            string fetchMyView = "";
            FetchExpression fetchQuery = null;
            EntityCollection ecUsers = null;
            try
            {
                // Joins users through the team membership intersect table to the team with this
                // exact name; distinct='true' returns each user once, whatever their state.
                fetchMyView = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
               <entity name='systemuser'>            
               <attribute name='systemuserid' />
               <link-entity name='teammembership' from='systemuserid' to='systemuserid' visible='false' intersect='true'>
               <link-entity name='team' from='teamid' to='teamid' alias='team'>
               <filter type='and'>
               <condition attribute='name' operator='eq' value='" + SecurityElement.Escape(team) + @"' />
               </filter>
               </link-entity>
               </link-entity>
               </entity>
               </fetch>";
                fetchQuery = new FetchExpression(fetchMyView);

                ecUsers = service.RetrieveMultiple(fetchQuery);
                usersCount = ecUsers.Entities.Count;
            }
            catch (Exception)
            {
            }
            // Null when the query threw; callers read .Entities directly, so that surfaces as an
            // exception in Execute.
            return ecUsers;
        }

        /// <summary>
        /// This will retrieve the lorleza_userlicenses value from the CRM.
        /// </summary>
        /// <param name="proName"></param>
        /// <param name="service"></param>
        /// <param name="tracing"></param>
        /// <returns></returns>
        private int ReadUsersFromLicenseEntity(string proName, IOrganizationService service, ITracingService tracing)
        {
            int users = 0;
            string fetchLicenseEntity = "";
            FetchExpression fetch = null;
            EntityCollection fetchedLicenses = null;
            Decryption obj = new Decryption();
            string licenseKey = string.Empty;

            try
            {
                // Reads the license details record for the product name, which holds the seat
                // count and the encoded app details.
                fetchLicenseEntity = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                <entity name='lorleza_inogiclicensedetails'>
                <attribute name='lorleza_inogiclicensedetailsid' />              
                <attribute name='lorleza_userlicenses' /> 
                <attribute name='lorleza_additionaldetails' />             
                <filter type='and'>
                <condition attribute='lorleza_productname' operator='eq' value='" + SecurityElement.Escape(proName) + @"' />
                </filter>
                </entity>
                </fetch>";

                fetch = new FetchExpression(fetchLicenseEntity);
                fetchedLicenses = service.RetrieveMultiple(fetch);

                if (fetchedLicenses.Entities.Count > 0)
                {
                    // Only the first license record is used; with no record, or no seat attribute,
                    // the result is 0, which makes any seat check fail.
                    users = (fetchedLicenses.Entities[0].Attributes.Contains("lorleza_userlicenses")) ? Convert.ToInt32(fetchedLicenses.Entities[0].Attributes["lorleza_userlicenses"]) : 0;

                    #region No of Users for teams

                    // App counts are read only for app teams, that is, when _appName differs from
                    // the product name passed in; for the main team _appcount is left unchanged.
                    if ((fetchedLicenses.Entities[0].Attributes.Contains("lorleza_additionaldetails")) && _appName.ToLowerInvariant() != proName.ToLowerInvariant())
                    {
                        tracing.Trace("lorleza_additionaldetails Count");
                        // The stored details are passed through Decryption.decryptKey, and the
                        // resulting text goes to GetDecryptedData to be split into keyed entries.
                        licenseKey = obj.decryptKey(Convert.ToString(fetchedLicenses.Entities[0].Attributes["lorleza_additionaldetails"]));
                        tracing.Trace("App: " + licenseKey);

                        var dictData = GetDecryptedData(licenseKey);
                        // The "Data" entry holds a JSON object whose lorleza_appscount property is
                        // a JSON array of objects with App and Count members.
                        var data = Newtonsoft.Json.Linq.JObject.Parse(dictData["Data"].ToString());
                        var appDetails = Newtonsoft.Json.Linq.JArray.Parse(data["lorleza_appscount"].ToString());

                        foreach (var item in appDetails)
                        {
                            tracing.Trace("App Name: " + _appName);
                            // Example: team "Drasavan-Sales" gives "sales", which matches an entry
                            // whose App is "Sales" in any case.
                            if (item["App"].ToString().ToLowerInvariant() == _appName.ToLowerInvariant().Split('-')[1])
                            {
                                tracing.Trace("App Count: " + item["Count"].ToString());
                                // If several entries match, the last one wins.
                                _appcount = Convert.ToInt32(item["Count"].ToString());
                            }

                        }
                    }

                    #endregion
                }

            }
            catch (Exception ex)
            { throw ex; }

            return users;
        }

        /// <summary>
        /// This will Seperate the License Key on the basis of Json
        /// </summary>
        /// <param name="licenseKey"></param>
        private Dictionary<string, string> GetDecryptedData(string licenseKey)
        {
            string exceptionFunctionMarker = "GetDecryptedData: ";

            String[] strArr;
            string StrSplitMarker = string.Empty;
            string strOperatorMarker = string.Empty;
            Dictionary<string, string> dictData = null;
            try
            {
                // Splits the decoded text into entries and each entry into a key and value, then
                // normalises known date entries.
                dictData = new Dictionary<string, string>();

                StrSplitMarker = "$$";
                strOperatorMarker = "||";
                #region Extract Data
                // Split(char[]) splits on each '$', and RemoveEmptyEntries removes the empty piece
                // between the two characters, so "$$" works as one separator.
                char[] splitChar = StrSplitMarker.ToCharArray();
                string[] strOperator = new string[] { strOperatorMarker };

                // Example: "Data||{...}$$LicenseEndDate||..." yields two entries, and each is then
                // split on "||".
                strArr = licenseKey.Split(splitChar, StringSplitOptions.RemoveEmptyEntries);
                foreach (var data in strArr)
                {
                    string[] strsOperatorData = data.Split(strOperator, StringSplitOptions.RemoveEmptyEntries);
                    // An entry that does not split into exactly two parts is stored with an empty
                    // value under its first part. Dictionary.Add throws on a repeated key, and
                    // that error is wrapped below.
                    if (strsOperatorData.Length != 2)
                        dictData.Add(strsOperatorData[0].ToString(), "");
                    if (strsOperatorData.Length == 2)
                        dictData.Add(strsOperatorData[0].ToString(), strsOperatorData[1].ToString());
                }
                // Date entries are parsed, converted to UTC, cut to the date, and written back as
                // a short date string in the current culture's format.
                if (dictData.ContainsKey("LicenseStartDate"))
                    dictData["LicenseStartDate"] = Convert.ToDateTime(dictData["LicenseStartDate"].ToString()).ToUniversalTime().Date.ToShortDateString();

                if (dictData.ContainsKey("LicenseEndDate"))
                    dictData["LicenseEndDate"] = Convert.ToDateTime(dictData["LicenseEndDate"].ToString()).ToUniversalTime().Date.ToShortDateString();

                if (dictData.ContainsKey("MaintenanceStartDate"))
                    dictData["MaintenanceStartDate"] = !dictData.ContainsKey("MaintenanceStartDate") ? "" : Convert.ToDateTime(dictData["MaintenanceStartDate"].ToString()).ToUniversalTime().Date.ToShortDateString();

                if (dictData.ContainsKey("MaintenanceEndDate"))
                    dictData["MaintenanceEndDate"] = !dictData.ContainsKey("MaintenanceEndDate") ? "" : Convert.ToDateTime(dictData["MaintenanceEndDate"].ToString()).ToUniversalTime().Date.ToShortDateString();
                #endregion
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception prefixed with the method name;
                // ReadUsersFromLicenseEntity passes it on, and Execute turns it into the message
                // shown to the user.
                throw new Exception(exceptionFunctionMarker + " : " + ex.Message);
            }

            return dictData;
        }
    }
}
