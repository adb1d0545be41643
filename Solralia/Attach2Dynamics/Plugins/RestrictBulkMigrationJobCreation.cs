/*
 * Decides whether the incoming Target record may go ahead, and blocks it by throwing a localized
 * InvalidPluginExecutionException. Execute builds a PluginConfig from the service provider, traces
 * the context and hands it to Initiate. Initiate reads the lorleza_for option value and asks
 * HasCompletedBMJ whether no active lorleza_bulkmigrationjob has that value, then asks
 * HasOnGoingSystemJobs whether a system job of the matching name is queued or running. Both checks
 * run a single-row FetchXML query through config.Service. Every method traces its exit and rewraps
 * any exception as InvalidPluginExecutionException carrying the inner or own message, so the label
 * text reaches the caller unchanged.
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
    /// Holds no fields; all state flows through the PluginConfig passed between the private
    /// methods, so nothing carries over between executions.
    /// </summary>
    public class RestrictBulkMigrationJobCreation : IPlugin
    {
        /// <summary>
        /// Entry point called by the platform; it traces the execution context for diagnostics and
        /// leaves every decision to Initiate.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            string methodName = "Execute";
            // Declared before the try so the catch blocks can still trace through it.
            PluginConfig config = null;
            try
            {
                config = new PluginConfig(serviceProvider);
                config.Tracing.Trace("Execution Started.");
                // Depth, both user ids, the message and the primary entity go to the trace log
                // only; none of them affects the outcome.
                config.Tracing.Trace(string.Format("Depth: {0}", config.PluginContext.Depth));
                config.Tracing.Trace(string.Format("Initiating User Id: {0}", config.PluginContext.InitiatingUserId));
                config.Tracing.Trace(string.Format("Used Id: {0}", config.PluginContext.UserId));
                config.Tracing.Trace(string.Format("Message Name: {0}", config.PluginContext.MessageName));
                config.Tracing.Trace(string.Format("Primary Entity: {0}", config.PluginContext.PrimaryEntityName));
                config.Tracing.Trace(string.Format("Primary Id: {0}", config.PluginContext.PrimaryEntityId));

                // Initiate either returns normally, which lets the operation proceed, or throws to
                // block it.
                Initiate(config);
            }
            catch (InvalidPluginExecutionException ipee)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                // The exception is rebuilt from its message text alone. An
                // InvalidPluginExecutionException built from a string has no inner exception, so
                // at the next layer the ?? falls back to its own Message, and the label text
                // thrown deep in Initiate surfaces unchanged through each rethrow. The stack trace
                // and the original exception type are not kept.
                throw new InvalidPluginExecutionException(ipee.InnerException?.Message ?? ipee.Message);
            }

            catch (FaultException<OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                // A service fault becomes a plugin exception, so the platform reports it as a
                // plugin error with its message.
                throw new InvalidPluginExecutionException(ex.InnerException?.Message ?? ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                // Any other error, such as a KeyNotFoundException from a missing label key, is
                // also turned into a plugin exception carrying its message.
                throw new InvalidPluginExecutionException(ex.InnerException?.Message ?? ex.Message);
            }
        }

        /// <summary>
        /// Plugin Execution Method
        /// </summary>
        /// <param name="config"></param>
        private void Initiate(PluginConfig config)
        {
            // Runs the two checks in order and throws the localized restrictbmjcreation message to
            // block the operation; returning normally lets it continue.
            string methodName = "Initiate";
            string logicalName = string.Empty;
            Dictionary<string, string> labels = null;
            List<string> messageNames = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                #region Phase 1: PreValidation 

                #region Retrieve Plugin Context Parameters

                // Without an Entity in Target there is nothing to check, so the method returns and
                // the operation is allowed.
                if (!config.PluginContext.InputParameters.Contains("Target") || !(config.PluginContext.InputParameters["Target"] is Entity))
                {
                    config.Tracing.Trace(string.Format("{0} No Target exists", methodName));
                    return;
                }

                Entity entity = (Entity)config.PluginContext.InputParameters["Target"];

                // A missing attribute and a null option value both become -1. No switch case below
                // matches -1, so both checks find nothing and the operation is allowed. With
                // lorleza_for = 2, both queries run for value 2.
                int lorlezaFor = entity.Attributes.Contains("lorleza_for") ? (entity.GetAttributeValue<OptionSetValue>("lorleza_for")?.Value ?? -1) : -1;

                logicalName = config.PluginContext.PrimaryEntityName;
                labels = new Dictionary<string, string>();
                // The single message group name handed to Utility.RetrieveLanguageLabelCollection;
                // the returned dictionary must contain the restrictbmjcreation key.
                messageNames = new List<string> { "assemblyMessages" };
                #endregion

                #endregion
                #region Phase 2: PreOperation 
                // Blocking happens in two cases. Either an active job with the same lorleza_for
                // exists, so HasCompletedBMJ returns false, or none exists but a matching system
                // job is still waiting or in progress.
                if (HasCompletedBMJ(lorlezaFor, config))
                {
                    if (HasOnGoingSystemJobs(lorlezaFor, config))
                    {
                        // Labels are loaded only on the blocking path, so an allowed operation
                        // makes no label lookup.
                        labels = Utility.RetrieveLanguageLabelCollection(messageNames, config);
                        throw new InvalidPluginExecutionException(labels["restrictbmjcreation"]);
                    }
                }
                else
                {
                    #region Throw Exception
                    // Reached when an active job with this lorleza_for already exists; the system
                    // job check is skipped.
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
        /// Check whether bulk migration job is completed or not
        /// </summary>
        /// <param name="lorleza_for"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private bool HasCompletedBMJ(int lorleza_for, PluginConfig config)
        {
            // Returns true when no active lorleza_bulkmigrationjob has the given lorleza_for, and
            // false when at least one does.
            string methodName = "HasCompletedBMJ";
            bool isCompleted = false;
            EntityCollection collBML = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                #region Retrieve bulk migration jobs
                collBML = new EntityCollection();
                // Only 1, 2 and 3 are queried. Any other value, including -1, keeps the empty
                // collection from the line above and yields true. Each case passes its own value
                // on unchanged, so the switch acts only as a filter on allowed values.
                switch (lorleza_for)
                {
                    case 1:
                        collBML = RetrieveBulkMigrationJobs(1, config);
                        break;
                    case 2:
                        collBML = RetrieveBulkMigrationJobs(2, config);
                        break;
                    case 3:
                        collBML = RetrieveBulkMigrationJobs(3, config);
                        break;
                }

                // The result is inverted, so a found row means false. For example, value 3 with
                // one active job returns one entity, isCompleted becomes false and Initiate
                // blocks.
                if (collBML != null && collBML.Entities != null && collBML.Entities.Count > 0)
                    isCompleted = false;
                else
                    isCompleted = true;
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

            return isCompleted;
        }

        /// <summary>
        /// Retrieves bulk migration jobs
        /// </summary>
        /// <param name="optionSetValue"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private EntityCollection RetrieveBulkMigrationJobs(int optionSetValue, PluginConfig config)
        {
            // Looks up active jobs for one lorleza_for value; the caller only tests whether the
            // result is empty.
            string methodName = "RetrieveBulkMigrationJobs";
            string fetchXml = string.Empty;
            EntityCollection collBML = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                collBML = new EntityCollection();

                // statecode 0 is the active state, and count='1' caps the result at one row, which
                // is enough for an existence test. The value is an int, so formatting places only
                // digits into the query.
                fetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' count='1'>
                              <entity name='lorleza_bulkmigrationjob'>
                                <attribute name='lorleza_bulkmigrationjobid' />
                                <filter type='and'>
                                  <condition attribute='statecode' operator='eq' value='0' />
                                  <condition attribute='lorleza_for' operator='eq' value='{0}' />
                                </filter>
                              </entity>
                            </fetch>", optionSetValue);

                config.Tracing.Trace(string.Format("{0}: Before Retrieve.", methodName));
                // Runs through the service held by config; any fault is rewrapped by the catches
                // below.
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
        /// <param name="lorleza_for"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private bool HasOnGoingSystemJobs(int lorleza_for, PluginConfig config)
        {
            // Returns true when a system job whose name matches the given lorleza_for is queued or
            // running.
            string methodName = "HasOnGoingSystemJobs";
            EntityCollection collSystemJobs = null;
            bool isOngoingSysJobs = false;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                collSystemJobs = new EntityCollection();
                // Maps lorleza_for to an exact system job name: 1 to notes, 2 to email
                // attachments, 3 to sales literature attachments. Other values skip the query and
                // give false.
                switch (lorleza_for)
                {
                    case 1:
                        collSystemJobs = RetrieveSystemJobs("Bulk Migration - Move Notes", config);
                        break;
                    case 2:
                        collSystemJobs = RetrieveSystemJobs("Bulk Migration - Move Email Attachments", config);
                        break;
                    case 3:
                        collSystemJobs = RetrieveSystemJobs("Bulk Migration - Move Sales Literature Attachments", config);
                        break;
                }

                // A single returned row is enough to count as ongoing.
                if (collSystemJobs != null && collSystemJobs.Entities != null && collSystemJobs.Entities.Count > 0)
                    isOngoingSysJobs = true;
                else
                    isOngoingSysJobs = false;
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

            return isOngoingSysJobs;
        }

        /// <summary>
        /// Retrieves system jobs
        /// </summary>
        /// <param name="systemJobName"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private EntityCollection RetrieveSystemJobs(string systemJobName, PluginConfig config)
        {
            // An existence lookup on asyncoperation by exact name across the whole organization;
            // it is not limited to jobs regarding the Target record.
            string methodName = "RetrieveSystemJobs";
            EntityCollection collSystemJobs = null;
            string fetchXml = string.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                collSystemJobs = new EntityCollection();

                // statuscode 0 (Waiting For Resources) and 20 (In Progress) are matched, and jobs
                // in any other status are not counted. count='1' returns at most one row.
                fetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' count='1'>
                                  <entity name='asyncoperation'>
                                    <attribute name='asyncoperationid' />
                                    <filter type='and'>
                                      <condition attribute='name' operator='eq' value='{0}' />
                                      <condition attribute='statuscode' operator='in'>
                                        <value>20</value>
                                        <value>0</value>
                                      </condition>
                                    </filter>
                                  </entity>
                                </fetch>", systemJobName);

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

            // Returned as is; HasOnGoingSystemJobs checks it for null and for emptiness.
            return collSystemJobs;
        }
    }
}
