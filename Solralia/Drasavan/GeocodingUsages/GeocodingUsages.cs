/*
 * Workflow activity that counts one geocoding use each time it runs. Execute builds an
 * organization service for the calling user. It first makes sure a lorleza_drasavangeocodeusage
 * record exists for the workflow's primary entity name and stamps that record with a new GUID
 * name. It then adds one to the counter of the first active lorleza_drasavanusage record, which is
 * stored both as a plain number and as EncryptDecryptHandler ciphertext. Lookups return null when
 * nothing matches, and each helper rethrows its errors as InvalidPluginExecutionException prefixed
 * with its own name.
 */
using System;
using System.Activities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Workflow;
using Microsoft.Xrm.Sdk.Query;

namespace Solralia.Drasavan.GeocodingUsages
{
    /// <summary>
    /// A CodeActivity with no declared inputs or outputs; it works only from the workflow context
    /// it is given.
    /// </summary>
    public class GeocodingUsages : CodeActivity
    {
        /// <summary>
        /// Writes the geocode-usage record before the usage counter. If either step throws, the
        /// activity fails with InvalidPluginExecutionException, and since Execute adds no text of
        /// its own, the message is the helper's prefixed message.
        /// </summary>
        protected override void Execute(CodeActivityContext executionContext)
        {
            string strErrorMsg = string.Empty;
            ITracingService tracingService = null;
            IWorkflowContext context = null;
            IOrganizationServiceFactory serviceFactory = null;
            IOrganizationService service = null;
            EncryptDecryptHandler encryptDecryptHandler = new EncryptDecryptHandler();
            Entity drasavanusage = null;
            Entity maplyticaudit = null;
            string type = "Geocode";
            int typeValue = 1;

            try
            {
                tracingService = executionContext.GetExtension<ITracingService>();
                context = executionContext.GetExtension<IWorkflowContext>();
                // Without a workflow context there is no user or primary entity to use, so the
                // activity ends without doing anything.
                if (context == null)
                    return;
 
                serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
                // Calls run as context.UserId, so that user's privileges decide which records the
                // queries see and whether Create and Update succeed.
                service = serviceFactory.CreateOrganizationService(context.UserId);

                UpdateCustomEntityRecord(service, tracingService,context.PrimaryEntityName);
                tracingService.Trace("** Start WF **");

                drasavanusage = RetrieveDrasavanUsage(service, ref tracingService);
                // When no active usage record exists, nothing is counted and the activity still
                // succeeds.
                if (drasavanusage != null)
                {
                    UpdateDrasavanUsage(drasavanusage, service, ref tracingService, encryptDecryptHandler);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(strErrorMsg + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first active (statecode 0) usage record, or null. The fetch has no order
        /// element, so when several active records exist, the server decides which one comes first.
        /// no-lock='true' asks for a read that does not wait on locks.
        /// </summary>
        private Entity RetrieveDrasavanUsage(IOrganizationService service, ref ITracingService tracingService)
        {
            string query = string.Empty;
            FetchExpression fetchQuery = null;
            EntityCollection entityCollection = null;
            Entity entity = null;
            string ErrorMessage = "RetrieveDrasavanUsage ";

            try
            {
                query = @"<fetch version='1.0' output-format='xml-platform' no-lock ='true' mapping='logical' distinct='false'>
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

                fetchQuery = new FetchExpression(query);
                entityCollection = service.RetrieveMultiple(fetchQuery);

                if (entityCollection.Entities.Count > 0)
                {
                    tracingService.Trace("drasavanusage rec found");
                    entity = entityCollection.Entities[0];
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ErrorMessage + ex.Message);
            }
            return entity;
        }

        /// <summary>
        /// Reads the encrypted counter, adds one and writes it back. For example, a stored
        /// ciphertext of "4" decrypts to 4 and becomes 5, and the update carries Encrypt("5") and a
        /// plain 5. A missing attribute or the literal "0" starts the count from 0, so the first
        /// run stores 1.
        /// </summary>
        private void UpdateDrasavanUsage(Entity drasavanusage, IOrganizationService service, ref ITracingService tracingService, EncryptDecryptHandler encryptDecryptHandler)
        {
            int currentcount = 0;
            Entity entity = null;
            string ErrorMessage = "UpdateDrasavanUsage ";

            try
            {
                // A fresh Entity holding only the id and logical name makes Update send just the
                // two counter columns set below, leaving the record's other columns untouched.
                entity = new Entity
                {
                    LogicalName = drasavanusage.LogicalName,
                    Id = drasavanusage.Id
                };
                tracingService.Trace("RowVersion: "+ drasavanusage.RowVersion);
                if (drasavanusage.Attributes.Contains("lorleza_currentcount"))
                {
                    if (Convert.ToString(drasavanusage["lorleza_currentcount"]) != "0")
                    {
                        // If the stored text fails to decrypt, Decrypt's result is not a number
                        // and Convert.ToInt32 throws FormatException. The activity then fails
                        // rather than resetting the count.
                        currentcount = Convert.ToInt32(encryptDecryptHandler.Decrypt(Convert.ToString(drasavanusage["lorleza_currentcount"])));
                    }
                   
                }
                currentcount++;
                entity["lorleza_currentcount"] = encryptDecryptHandler.Encrypt(currentcount.ToString());
                // This method gives the plain column the same number as the encrypted one on each
                // update, so the two match after it succeeds.
                entity["lorleza_currentcount_plain"] = currentcount;
                service.Update(entity);
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ErrorMessage + ex.Message);
            }
        }

        /// <summary>
        /// Finds the audit row for today with the given option value and usage id, or returns null.
        /// type and the Guid are spliced into the FetchXML as text, and Guid.ToString gives the
        /// hyphenated "D" format. The today operator matches lorleza_date against the current day.
        /// </summary>
        private Entity RetrieveDrasavanAudit(IOrganizationService service, ref ITracingService tracingService,int type,Guid drasavanusageId)
        {
            string query = string.Empty;
            FetchExpression fetchQuery = null;
            EntityCollection entityCollection = null;
            Entity entity = null;
            string ErrorMessage = "RetrieveDrasavanAudit ";

            try
            {
                query = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                <entity name='lorleza_drasavanaudit'>
                <attribute name='lorleza_drasavanauditid' />
                <attribute name='lorleza_name' />
                <attribute name='lorleza_type' />
                <attribute name='lorleza_date' />
                <attribute name='lorleza_count' />    
                <attribute name='lorleza_drasavanusage' />                           
                <filter type='and'>
                <condition attribute='lorleza_date' operator='today' />
                <condition attribute='lorleza_type' operator='eq' value='"+ type + @"' />
                <condition attribute='lorleza_drasavanusage' operator='eq' value='"+ drasavanusageId + @"' />
                </filter>
                </entity>
                </fetch>";

                fetchQuery = new FetchExpression(query);
                entityCollection = service.RetrieveMultiple(fetchQuery);

                if (entityCollection.Entities.Count > 0)
                {
                    entity = entityCollection.Entities[0];
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ErrorMessage + ex.Message);
            }
            return entity;
        }

        /// <summary>
        /// With no existing row, creates one with count 1, named from type and the local date and
        /// linked to the usage record. Otherwise it adds one to lorleza_count on the given row and
        /// updates it, so a row retrieved with count 3 is saved with 4.
        /// </summary>
        private void CreateUpdateDrasavanAudit(Entity maplyticaudit, Guid drasavanusageId, IOrganizationService service, ref ITracingService tracingService, string type, int typeValue)
        {
            //For Get Current Date
            DateTime entereddate = DateTime.Now;
            string ErrorMessage = "CreateUpdateDrasavanAudit ";
            try
            {
                //Assign New Entity
                if (maplyticaudit == null)
                {
                    maplyticaudit = new Entity("lorleza_drasavanaudit");
                    // ToShortDateString follows the current culture, so the date format in the
                    // name depends on the server's settings.
                    maplyticaudit["lorleza_name"] = "Geocode Audit for " + type + " on " + entereddate.Date.ToShortDateString();
                    maplyticaudit["lorleza_type"] = new OptionSetValue(typeValue);
                    maplyticaudit["lorleza_date"] = entereddate;
                    maplyticaudit["lorleza_count"] = 1;
                    maplyticaudit["lorleza_drasavanusage"] = new EntityReference("lorleza_drasavanusage", drasavanusageId);
                    service.Create(maplyticaudit);
                }
                else
                {
                    // If the row was fetched without lorleza_count, the count stays as it is.
                    // Update still sends every attribute the passed entity carries.
                    if (maplyticaudit.Attributes.Contains("lorleza_count"))
                    {
                        // The cast requires an int to be stored; any other type throws
                        // InvalidCastException, which the catch reports with this method's prefix.
                        int count = (int)maplyticaudit["lorleza_count"];
                        count++;
                        maplyticaudit["lorleza_count"] = count;
                    }
                    service.Update(maplyticaudit);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ErrorMessage + ex.Message);
            }
        }

        /// <summary>
        /// Makes sure an active lorleza_drasavangeocodeusage record exists for entityName, then
        /// writes to it. A matching record is reused; otherwise one is created with a random GUID
        /// as its name. Either way the record is then updated with another new GUID name, so each
        /// run ends with an Update on that record.
        /// </summary>
        public void UpdateCustomEntityRecord(IOrganizationService service, ITracingService tracingService, string entityName)
        {
            string ErrorMessage = "UpdateCustomEntityRecord: ";

            EntityCollection updateEntityCollection = new EntityCollection();
            Entity olddata = null;
            Guid targetid = System.Guid.Empty;
            Entity targetentity = null;

            try
            {
                tracingService.Trace("Inside UpdateCustomEntityRecord()");
                tracingService.Trace("Entity name:" + entityName);
                ColumnSet clmns = new ColumnSet(true);

                // Arguments follow GetEntityByName's order: entityName here is the value to match,
                // lorleza_gecodedentityname is the column and lorleza_drasavangeocodeusage is the
                // table. ColumnSet(true) returns all columns, though only Id is read from the
                // result.
                olddata = GetEntityByName(entityName, "lorleza_gecodedentityname", "lorleza_drasavangeocodeusage", clmns, service, tracingService);

                if (olddata == null)
                {
                    olddata = new Entity("lorleza_drasavangeocodeusage");
                    olddata.Attributes["lorleza_name"] = System.Guid.NewGuid().ToString();
                    olddata.Attributes["lorleza_gecodedentityname"] = entityName;
                    targetid = service.Create(olddata);
                }
                else
                {
                    targetid = olddata.Id;
                }

                // Both branches set targetid from a saved record, so the update below runs for
                // found and newly created records alike.
                if (targetid != System.Guid.Empty)
                {
                    targetentity = new Entity("lorleza_drasavangeocodeusage");
                    targetentity.Id = targetid;                  
                    // Only lorleza_name is sent, so each run replaces that record's name with a
                    // fresh GUID and leaves its other columns as they are.
                    targetentity.Attributes["lorleza_name"] = System.Guid.NewGuid().ToString();
                    service.Update(targetentity);
                }

            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ErrorMessage + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first active record of entityName whose attributeName equals the trimmed
        /// name, or null. A null name throws at Trim and is reported with this method's prefix.
        /// Because the query sets no order, several matches give whichever record the server
        /// returns first.
        /// </summary>
        public static Entity GetEntityByName(string name, string attributeName, string entityName, ColumnSet columns, IOrganizationService service, ITracingService tracing)
        {
            string ErrorMessage = "GetEntityByName ";
            Entity otklEntity = null;
            try
            {
                tracing.Trace("insde GetEntityByName()");
                tracing.Trace("Entity name: " + entityName);
                FilterExpression filter = new FilterExpression(LogicalOperator.And);

                filter.AddCondition(new ConditionExpression(attributeName, ConditionOperator.Equal, name.Trim()));
                filter.AddCondition(new ConditionExpression("statecode", ConditionOperator.Equal, 0));

                QueryExpression query = new QueryExpression(entityName);
                query.ColumnSet = columns;
                query.Criteria = filter;
                query.NoLock = true;

                RetrieveMultipleRequest multiRetrieveRequest = new RetrieveMultipleRequest();
                multiRetrieveRequest.Query = query;
                RetrieveMultipleResponse multiRetrieveResponse = (RetrieveMultipleResponse)service.Execute(multiRetrieveRequest);

                EntityCollection CollectionOfQueryResult = multiRetrieveResponse.EntityCollection;
                if (CollectionOfQueryResult != null && CollectionOfQueryResult.Entities.Count > 0)
                {
                    otklEntity = CollectionOfQueryResult.Entities[0];
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ErrorMessage + ex.Message);
            }
            return otklEntity;
        }
    }
}
