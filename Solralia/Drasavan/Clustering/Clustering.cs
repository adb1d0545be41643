/*
 * A platform plugin that checks a license, then reads a JSON string of records and a territory
 * count from the execution context's input parameters. It passes them to
 * ClusteringHandler.ClusterSameSize and writes the resulting JSON to the "ClusterData" output
 * parameter. Every step runs inside one try block, so any failure, including a license failure,
 * reaches the caller as an InvalidPluginExecutionException.
 */
namespace Solralia.Drasavan.Clustering
{
    #region using
    using Microsoft.Xrm.Sdk;
    using System;
    using System.Collections.Generic; 
    #endregion

    public class Clustering : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            ITracingService traceService = null;
            IPluginExecutionContext pluginExecutionContext = null;
            IOrganizationServiceFactory serviceFactory = null;
            IOrganizationService organizationService = null;
           
            #region Development
            IExecutionContext context = null;
            string ClusterDataJSON = string.Empty;
            string recordsJSON = string.Empty;
            int numberOfTerritory = 0;
            #endregion

            ClusteringHandler objClusteringHandler = null;
            LicenseValidations objLicenseValidation = null;
            try
            {
                #region Initializing 
                traceService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

                pluginExecutionContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                {
                    context=(IExecutionContext)serviceProvider.GetService(typeof(IExecutionContext));
                }
                serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Service calls made with this service run as the user who triggered the
                // execution, not as a system account.
                organizationService = serviceFactory.CreateOrganizationService(pluginExecutionContext.UserId);
                objLicenseValidation = new LicenseValidations();
                #endregion
                traceService.Trace("** Start **");
                #region License Validations
                traceService.Trace("Before License validated");
                // The dictionary is both passed by ref and replaced by the return value; a
                // non-empty result is treated as a license failure.
                dict = objLicenseValidation.LicenseValidation(organizationService, pluginExecutionContext.OrganizationName, traceService, "Drasavan", ref dict);
                traceService.Trace("License validated");
                // Any entry counts as failure, and a "Message" key is then expected; if it is
                // absent, the lookup throws KeyNotFoundException instead, which the catch still
                // wraps.
                if (dict.Count > 0)
                {
                    var errormessage = dict["Message"];
                    throw new Exception(errormessage);
                }
                #endregion
                #region Execution of methods
                objClusteringHandler = new ClusteringHandler();
                traceService.Trace("processed");
                {
                  
                    // A null parameter value becomes an empty string here and a null count becomes
                    // 0, while a non-numeric count throws FormatException.
                    recordsJSON = Convert.ToString(context.InputParameters["EntityRecords"]);
                    numberOfTerritory = Convert.ToInt32(context.InputParameters["NumberOfTerritory"]);
                    traceService.Trace("recordsJSON " + recordsJSON);
                    traceService.Trace("numberOfTerritory " + numberOfTerritory);
                    // With no records, clustering is skipped and ClusterData is still set, to an
                    // empty string.
                    if (!string.IsNullOrEmpty(recordsJSON))
                    {
                        ClusterDataJSON =
                            objClusteringHandler.ClusterSameSize(organizationService, recordsJSON,
                                numberOfTerritory);
                    }
                   
                    context.OutputParameters["ClusterData"] = ClusterDataJSON;
                }
                #endregion
            }
            #region catch
            catch (Exception ex)
            {
                // Only the message is kept; the original exception type and stack trace are not
                // passed on.
                throw new InvalidPluginExecutionException(ex.Message);
            }
            #endregion
        }
    }
}
