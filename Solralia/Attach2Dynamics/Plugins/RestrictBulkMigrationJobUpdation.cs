/*
 * Acts on the lorleza_bulkmigrationjob record named by the context's PrimaryEntityId. When that
 * record has statuscode 966620001, it cancels one waiting system job named Bulk Move Attachments
 * that regards the record; otherwise it blocks the operation with the localized
 * restrictbmjcreation message. Execute builds a PluginConfig, traces the context and calls
 * Initiate. Initiate asks HasInProgressBMJ for the status check and HasOnGoingSystemJobs for the
 * system job, then updates that job through config.Service. Each method traces its exit and
 * rewraps any exception as InvalidPluginExecutionException carrying the inner or own message, so
 * only the text reaches the caller.
 */
#region Namespaces

using Solralia.Attach2Dynamics.Plugins.Helper;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.ServiceModel;

#endregion

namespace Solralia.Attach2Dynamics.Plugins
{
    /// <summary>
    /// Holds no fields; state travels in the PluginConfig passed between methods, so nothing is
    /// kept between executions.
    /// </summary>
    public class RestrictBulkMigrationJobUpdation : IPlugin
    {
        /// <summary>
        /// Platform entry point; everything before the call to Initiate is trace output only.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            string methodName = "Execute";
            // Kept outside the try so each catch can still write its exit trace.
            PluginConfig config = null;
            try
            {
                config = new PluginConfig(serviceProvider);
                config.Tracing.Trace("Execution Started.");
                config.Tracing.Trace(string.Format("Depth: {0}", config.PluginContext.Depth));
                config.Tracing.Trace(string.Format("Initiating User Id: {0}", config.PluginContext.InitiatingUserId));
                config.Tracing.Trace(string.Format("Used Id: {0}", config.PluginContext.UserId));
                config.Tracing.Trace(string.Format("Message Name: {0}", config.PluginContext.MessageName));
                config.Tracing.Trace(string.Format("Primary Entity: {0}", config.PluginContext.PrimaryEntityName));
                config.Tracing.Trace(string.Format("Primary Id: {0}", config.PluginContext.PrimaryEntityId));

                // Initiate returns normally to let the operation continue, or throws to stop it.
                Initiate(config);
            }
            catch (InvalidPluginExecutionException ipee)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                // The rebuilt exception has no inner exception, so at the next layer the ?? picks
                // its Message again. The text survives every rethrow, while the type and the stack
                // trace are dropped.
                throw new InvalidPluginExecutionException(ipee.InnerException?.Message ?? ipee.Message);
            }

            catch (FaultException<OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                // Service faults are converted so the platform reports them as plugin errors with
                // their message.
                throw new InvalidPluginExecutionException(ex.InnerException?.Message ?? ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                // Anything else, such as a missing label key, is reported by its message the same
                // way.
                throw new InvalidPluginExecutionException(ex.InnerException?.Message ?? ex.Message);
            }
        }

        /// <summary>
        /// Plugin Execution Method
        /// </summary>
        /// <param name="config"></param>
        private void Initiate(PluginConfig config)
        {
            // Takes the record id from the context rather than from Target, so HasInProgressBMJ
            // reads the record's status through a query instead of from the incoming data.
            string methodName = "Initiate";
            string logicalName = string.Empty;
            Dictionary<string, string> labels = null;
            List<string> messageNames = null;
            // Stays Guid.Empty until a matching system job is found; it is only used once isExists
            // becomes true.
            Guid bulkMigrationJobId = Guid.Empty;
            bool isExists = false;
            Guid systemJobId = Guid.Empty;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                #region Phase 1: PreValidation 

                #region Retrieve Plugin Context Parameters

                // The pre-image is only tested for presence here and its content is not read; when
                // it is missing or null, only the logical name is recorded.
                if (!config.PluginContext.PreEntityImages.Contains("PreImage") || config.PluginContext.PreEntityImages["PreImage"] == null)
                {
                    logicalName = config.PluginContext.PrimaryEntityName;
                }

                // The same id is used both to check the job's status and to match system jobs
                // through regardingobjectid.
                bulkMigrationJobId = config.PluginContext.PrimaryEntityId;
                labels = new Dictionary<string, string>();
                messageNames = new List<string> { "assemblyMessages" };
                #endregion

                #endregion
                #region Phase 2: PreOperation 

                // Only a job whose statuscode is 966620001 proceeds. Any other status, or an id
                // with no matching record, falls to the else branch and blocks the operation.
                if (HasInProgressBMJ(bulkMigrationJobId, config))
                {
                    #region Retrieve system jobs
                    // Returns the matching system jobs themselves rather than a flag, so the id
                    // can be taken from the first row.
                    EntityCollection collSystemJobs = HasOnGoingSystemJobs(bulkMigrationJobId, config);
                    if (collSystemJobs != null && collSystemJobs.Entities != null && collSystemJobs.Entities.Count > 0)
                    {
                        // The query uses count='1', so at most one job is returned and at most one
                        // is cancelled per execution.
                        systemJobId = collSystemJobs.Entities[0].Id;
                        isExists = true;
                    }
                    else
                    {
                        // No waiting job means there is nothing to cancel, and the operation still
                        // goes ahead.
                        isExists = false;
                    }

                    if (isExists)
                    {
                        // A bare entity with only the id and the two status fields, so the update
                        // touches nothing else on the system job.
                        Entity systemJob = new Entity("asyncoperation");
                        systemJob.Id = systemJobId;
                        // For asyncoperation, statecode 3 is Completed and statuscode 32 is
                        // Canceled; the two are set together because the status reason must belong
                        // to the state.
                        systemJob["statuscode"] = new OptionSetValue(32);
                        systemJob["statecode"] = new OptionSetValue(3);
                        config.Service.Update(systemJob);
                        config.Tracing.Trace("Status changed successfully");
                    }
                    #endregion
                }
                else
                {
                    #region Throw Exception
                    // Reached when the record does not have statuscode 966620001; it uses the same
                    // label key as the creation check.
                    labels = Utility.RetrieveLanguageLabelCollection(messageNames, config);
                    throw new InvalidPluginExecutionException(labels["restrictbmjcreation"]);
                    #endregion
                }
                #endregion
            }
            catch (InvalidPluginExecutionException ipee)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                throw new InvalidPluginExecutionException(ipee.InnerException?.Message ?? ipee.Message);
            }

            catch (FaultException<OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException?.Message ?? ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException?.Message ?? ex.Message);
            }
        }

        /// <summary>
        /// Check whether bulk migration job is in progress or not
        /// </summary>
        /// <param name="entityId"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private bool HasInProgressBMJ(Guid entityId, PluginConfig config)
        {
            // True when a record with this id exists with statuscode 966620001, and false
            // otherwise.
            string methodName = "HasInProgressBMJ";
            bool isExists = false;
            EntityCollection collBML = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                #region Retrieve bulk migration jobs

                // A null or empty result, as for a record with a different status, gives false.
                collBML = RetrieveBulkMigrationJobs(entityId, config);
                if (collBML != null && collBML.Entities != null && collBML.Entities.Count > 0)
                    isExists = true;
                else
                    isExists = false;

                #endregion
            }
            catch (InvalidPluginExecutionException ipee)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                throw new InvalidPluginExecutionException(ipee.InnerException?.Message ?? ipee.Message);
            }

            catch (FaultException<OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException?.Message ?? ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException?.Message ?? ex.Message);
            }

            return isExists;
        }

        /// <summary>
        /// Retrieves bulk migration jobs
        /// </summary>
        /// <param name="bulkMigrationJobId"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private EntityCollection RetrieveBulkMigrationJobs(Guid bulkMigrationJobId, PluginConfig config)
        {
            // Filters on both the primary key and the status value, so at most one row can match;
            // count='1' caps it as well.
            string methodName = "RetrieveBulkMigrationJobs";
            string fetchXml = string.Empty;
            EntityCollection collBML = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                collBML = new EntityCollection();

                // The Guid is formatted in its standard hyphenated form for the comparison on the
                // primary key.
                fetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' count='1'>
                              <entity name='lorleza_bulkmigrationjob'>
                                <attribute name='lorleza_bulkmigrationjobid' />
                                <filter type='and'>
                                  <condition attribute='statuscode' operator='eq' value='966620001' />
                                  <condition attribute='lorleza_bulkmigrationjobid' operator='eq' value='{0}' />
                                </filter>
                              </entity>
                            </fetch>", bulkMigrationJobId);

                config.Tracing.Trace(string.Format("{0}: Before Retrieve.", methodName));
                collBML = config.Service.RetrieveMultiple(new FetchExpression(fetchXml));
                config.Tracing.Trace(string.Format("{0}: After Retrieve.", methodName));
            }
            catch (InvalidPluginExecutionException ipee)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                throw new InvalidPluginExecutionException(ipee.InnerException?.Message ?? ipee.Message);
            }

            catch (FaultException<OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException?.Message ?? ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException?.Message ?? ex.Message);
            }

            return collBML;
        }

        /// <summary>
        /// Check whether a bulk migration job has on going system jobs or not
        /// </summary>
        /// <param name="entityId"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private EntityCollection HasOnGoingSystemJobs(Guid entityId, PluginConfig config)
        {
            // Fixed to the Bulk Move Attachments job name; only the regarding record varies.
            string methodName = "HasOnGoingSystemJobs";
            EntityCollection collSystemJobs = null;
            bool isExists = false;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                collSystemJobs = new EntityCollection();

                #region Check for Bulk Move Attachments (asyncoperation/system jobs)
                // Overwrites the placeholder collection with the query result.
                collSystemJobs = RetrieveSystemJobs("Bulk Move Attachments", entityId, config);
                #endregion
            }
            catch (InvalidPluginExecutionException ipee)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                throw new InvalidPluginExecutionException(ipee.InnerException?.Message ?? ipee.Message);
            }

            catch (FaultException<OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException?.Message ?? ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException?.Message ?? ex.Message);
            }

            return collSystemJobs;
        }

        /// <summary>
        /// Retrieves system jobs
        /// </summary>
        /// <param name="systemJobName"></param>
        /// <param name="bulkMigrationJobId"></param>
        /// <param name="config"></param>
        /// <returns>EntityCollection</returns>
        private EntityCollection RetrieveSystemJobs(string systemJobName, Guid bulkMigrationJobId, PluginConfig config)
        {
            // Finds system jobs of the given name that point at this record through
            // regardingobjectid.
            string methodName = "RetrieveSystemJobs";
            EntityCollection collSystemJobs = null;
            string fetchXml = string.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                collSystemJobs = new EntityCollection();

                // statuscode 0 (Waiting For Resources) and 10 (Waiting) select jobs that have not
                // started; an In Progress job (20) is not matched and so is not cancelled.
                // regardingobjectid is returned, but the caller reads only the id.
                fetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' count='1'>
                                  <entity name='asyncoperation'>
                                    <attribute name='asyncoperationid' />
                                    <attribute name='regardingobjectid' />
                                    <filter type='and'>
                                      <condition attribute='regardingobjectid' operator='eq' value='{0}' />
                                      <condition attribute='name' operator='eq' value='{1}' />
                                      <condition attribute='statuscode' operator='in'>
                                        <value>0</value>
                                        <value>10</value>
                                      </condition>
                                    </filter>
                                  </entity>
                                </fetch>", bulkMigrationJobId, systemJobName);

                config.Tracing.Trace(string.Format("{0}: Before Retrieve.", methodName));
                collSystemJobs = config.Service.RetrieveMultiple(new FetchExpression(fetchXml));
                config.Tracing.Trace(string.Format("{0}: After Retrieve.", methodName));
            }
            catch (InvalidPluginExecutionException ipee)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                throw new InvalidPluginExecutionException(ipee.InnerException?.Message ?? ipee.Message);
            }

            catch (FaultException<OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException?.Message ?? ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException?.Message ?? ex.Message);
            }

            // The caller inspects only Entities[0].Id of this result.
            return collSystemJobs;
        }
    }
}
