/*
 * Runs as a Dataverse plugin that, for the caller, checks roles and licence and then drives
 * step-registration logic when the triggering record is an entity configuration. Execute builds a
 * PluginConfig and asks Utility for the caller's role records; only a non-empty result leads to
 * licence validation and InitiateProcess. Every method appends to one StringBuilder passed by ref,
 * so the trace collected along the whole path is attached to the error log. The helpers rethrow
 * failures as InvalidPluginExecutionException carrying the inner message, and Execute logs them
 * without rethrowing, so the triggering operation is not failed by this plugin.
 */
using Solralia.SharePointSecuritySync.Plugins.Helper;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;
using System.Security;
using System.ServiceModel;
using System.Text;

namespace Solralia.SharePointSecuritySync.Plugins
{
    public class OnCreateOfEntityConfigurationAddStepsDynamically : IPlugin
    {
        /// <summary>
        /// Entry point called by the platform; the local services obtained here are only handed on
        /// to InitiateProcess, while Utility works through PluginConfig.
        /// </summary>
        public void Execute(IServiceProvider lorlezaServiceProvider)
        {
            string funcname = "Execute : ";
            StringBuilder traceLog = new StringBuilder();

            PluginConfig config = null;

            EntityCollection coll = null;
            
            IPluginExecutionContext lorleza_context = (IPluginExecutionContext)lorlezaServiceProvider.GetService(typeof(IPluginExecutionContext));
            ITracingService lorleza_tracing = (ITracingService)lorlezaServiceProvider.GetService(typeof(ITracingService));
            IOrganizationServiceFactory lorleza_serviceFactory = (IOrganizationServiceFactory)lorlezaServiceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The organization service acts as the user in context.UserId, so calls made through
            // it carry that user's privileges.
            IOrganizationService lorleza_service = lorleza_serviceFactory.CreateOrganizationService(lorleza_context.UserId);
            try
            {
                // Built inside the try so a construction failure is logged by the catches below;
                // in that case config is still null when they use it.
                config = new PluginConfig(lorlezaServiceProvider);
                Utility.SetTrace(string.Format("Inside  {0}", funcname), config, ref traceLog);

                // A null or empty collection means the caller did not pass the role check, and the
                // method ends with no log and no error.
                coll = Utility.checkedLoggedInUserRole(config, ref traceLog);

                if (coll != null && coll.Entities.Count > 0)
                {
                    // Runs before any work; an exception here skips InitiateProcess and falls into
                    // the catch blocks below.
                    Utility.ValidateLicense(config);

                    InitiateProcess(config, lorleza_context, lorleza_tracing, lorleza_serviceFactory, lorleza_service, ref traceLog);
                }


            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", funcname), config, ref traceLog);

                // The inner exception's message is preferred because it usually holds the
                // service's own reason rather than a wrapper text.
                string ErrorMessage = ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message;

                // The failure is recorded with the collected trace and not rethrown.
                Utility.CreateErrorLog(funcname, ErrorMessage, 2, traceLog.ToString(), config);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", funcname), config, ref traceLog);

                string ErrorMessage = ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message;

                Utility.CreateErrorLog(funcname, ErrorMessage, 2, traceLog.ToString(), config);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", funcname), config, ref traceLog);

                string ErrorMessage = ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message;

                Utility.CreateErrorLog(funcname, ErrorMessage, 2, traceLog.ToString(), config);
            }
        }



        /// <summary>
        /// Only acts when the primary entity is lorleza_entityconfiguration; any other entity
        /// returns after the trace lines.
        /// </summary>
        private void InitiateProcess(PluginConfig config, IPluginExecutionContext lorleza_context, ITracingService lorleza_tracing, IOrganizationServiceFactory lorleza_serviceFactory, IOrganizationService lorleza_service, ref StringBuilder traceLog)
        {
            string funcname = "InitiateProcess : ";
            string sEntityname = string.Empty;

            try
            {

                Utility.SetTrace(string.Format("Inside {0}", funcname), config, ref traceLog);

                // The message name is traced in lower case, so trace text may differ in case from
                // the registered message.
                Utility.SetTrace(string.Format("{0} Message Name : ", funcname) + config.PluginContext.MessageName.ToLower(), config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Primary Entity Name : ", funcname) + config.PluginContext.PrimaryEntityName, config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Depth : ", funcname) + config.PluginContext.Depth, config, ref traceLog);

                sEntityname = config.PluginContext.PrimaryEntityName;

                Utility.SetTrace("Target Entityname: " + sEntityname, config, ref traceLog);

                string sOrg = "";

                if (config.PluginContext.OrganizationName != null)
                {
                    sOrg = config.PluginContext.OrganizationName;
                }

                ValidationHandler objval = new ValidationHandler();
                // Exact, case-sensitive comparison with the logical name the platform reports.
                if (sEntityname == "lorleza_entityconfiguration")
                {
                    // Calls the handler twice, with index 0 then 1, in that order, passing the
                    // context and the user-scoped service created in Execute.
                    for (int i = 0; i < 2; i++)
                    {
                        objval.ExecutePluginStepLogic(i, lorleza_context, lorleza_service, lorleza_tracing);
                    }
                }

            }
            catch (FaultException<OrganizationServiceFault> objEx)
            {

                Utility.SetTrace(string.Format("Exited from: {0}.", funcname), config, ref traceLog);

                // Rewrapping keeps only the message text, so the original stack trace and fault
                // detail are lost; Execute's matching catch then logs it.
                throw new InvalidPluginExecutionException(objEx.InnerException != null && objEx.InnerException.Message != null ? objEx.InnerException.Message : objEx.Message);

            }

            catch (InvalidPluginExecutionException objEx)
            {

                Utility.SetTrace(string.Format("Exited from: {0}.", funcname), config, ref traceLog);

                throw new InvalidPluginExecutionException(objEx.InnerException != null && objEx.InnerException.Message != null ? objEx.InnerException.Message : objEx.Message);

            }
            catch (Exception ex)
            {

                Utility.SetTrace(string.Format("Exited from: {0}.", funcname), config, ref traceLog);

                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }


        /// <summary>
        /// Returns the entity configuration records whose lorleza_entityname equals the given name,
        /// newest first by createdon.
        /// </summary>
        private EntityCollection RetrieveEntityConfigurationRecord(string entityname, ref StringBuilder traceLog, PluginConfig config)
        {
            string funcname = "RetrieveEntityConfigurationRecord : ";
            EntityCollection oFetchSetting = null;
            string fetch = "";
            Guid oNSdownloadsettingid = Guid.Empty;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", funcname), config, ref traceLog);
                // SecurityElement.Escape turns XML special characters into entities, so a name
                // such as O'Neil becomes O&apos;Neil and cannot break the single-quoted value
                // attribute.
                fetch = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='lorleza_entityconfiguration'>
                                <attribute name='createdon' />
                                <attribute name='lorleza_folderpathschema' />
                                <attribute name='lorleza_folderpath' />
                                <attribute name='lorleza_entityname' />
                                <attribute name='lorleza_connector' />
                                <attribute name='lorleza_automoveattachments' />
                                <attribute name='lorleza_entityconfigurationid' />
                                <order attribute='createdon' descending='true' />
                                <filter type='and'>
                                  <condition attribute='lorleza_entityname' operator='eq' value='{0}' />
                                </filter>
                              </entity>
                            </fetch>", SecurityElement.Escape(entityname));
                Utility.SetTrace(string.Format("Retrieve EntityConfiguration records  Fetch XML {0}", fetch), config, ref traceLog);
                // Queries through config.Service rather than the user-scoped service created in
                // Execute.
                oFetchSetting = config.Service.RetrieveMultiple(new FetchExpression(fetch));
            }
            catch (FaultException<OrganizationServiceFault> fex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", funcname), config, ref traceLog);

                throw new InvalidPluginExecutionException(fex.InnerException != null && fex.InnerException.Message != null ? fex.InnerException.Message : fex.Message);
            }
            catch (InvalidPluginExecutionException invalDex)
            {

                Utility.SetTrace(string.Format("Exited from: {0}.", funcname), config, ref traceLog);

                throw new InvalidPluginExecutionException(invalDex.InnerException != null && invalDex.InnerException.Message != null ? invalDex.InnerException.Message : invalDex.Message);

            }
            catch (Exception genEx)
            {

                Utility.SetTrace(string.Format("Exited from: {0}.", funcname), config, ref traceLog);

                throw new InvalidPluginExecutionException(genEx.InnerException != null && genEx.InnerException.Message != null ? genEx.InnerException.Message : genEx.Message);
            }
            // Reached only when the query succeeded; no match gives an empty collection, since
            // every failure has already been rethrown.
            return oFetchSetting;
        }
    }
}
