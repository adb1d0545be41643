using Solralia.Attach2Dynamics.WorkFlows.Helper;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using System;
using System.Activities;
using System.ServiceModel;

namespace Solralia.Attach2Dynamics.WorkFlows
{
    /// <summary>
    /// Get time zone bias
    /// </summary>
    public class GetTimeZoneBias : CodeActivity
    {
        /// <summary>
        /// Get time zone bias
        /// </summary>
        [Output("TimeZoneBias")]
        public OutArgument<decimal> TimeZoneBias { get; set; }

        protected override void Execute(CodeActivityContext executionContext)
        {
            var methodName = "Execute ";
            WorkflowConfig localContext = null;
            DateTime utctime = DateTime.UtcNow;
            try
            {
                localContext = new WorkflowConfig(executionContext);

                if (localContext == null || localContext.WorkflowContext == null || localContext.WorkflowContext.InitiatingUserId == Guid.Empty)
                    return;

                localContext.Tracing.Trace(string.Format("InitiatingUserId :: {0}", localContext.WorkflowContext.InitiatingUserId));

                var usersettings = RetrieveCurrentUsersSettings(localContext, Convert.ToString(localContext.WorkflowContext.InitiatingUserId));
                localContext.Tracing.Trace(string.Format("getTimeZoneCode :: {0}", usersettings));

                DateTime localDateTime = RetrieveLocalTimeFromUTCTime(localContext, utctime, usersettings);
                localContext.Tracing.Trace(string.Format("localDateTime :: {0}", localDateTime));
                localContext.Tracing.Trace(string.Format("utcDateTime :: {0}", utctime));

                TimeSpan timeDifference = utctime - localDateTime;
                localContext.Tracing.Trace(string.Format("timeDifference :: {0}", timeDifference));

                decimal timeZoneBias = System.Convert.ToDecimal(timeDifference.TotalMinutes);
                localContext.Tracing.Trace(string.Format("timeZoneBias :: {0}", timeZoneBias));

                TimeZoneBias.Set(executionContext, timeZoneBias);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                localContext.Tracing.Trace("Exited From : " + methodName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException oex)
            {
                localContext.Tracing.Trace(string.Format("error message- {0}", oex.Message));
                localContext.Tracing.Trace("Exited From : " + methodName);
                throw new InvalidPluginExecutionException(oex.InnerException != null && oex.InnerException.Message != null ? oex.InnerException.Message : oex.Message);
            }
            catch (Exception ex)
            {
                localContext.Tracing.Trace("Exited From : " + methodName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        #region ConfigHelper methods
        /// <summary>
        /// Retrieves current user's settings
        /// </summary>
        private int? RetrieveCurrentUsersSettings(WorkflowConfig config, string loggedinUserID)
        {
            string methodName = "RetrieveCurrentUsersSettings";
            try
            {
                config.Tracing.Trace(string.Format("Inside function :: {0}", methodName));

                IOrganizationService service = config.Service;

                Entity requiredInfo = service.RetrieveMultiple(new QueryExpression("usersettings")
                {
                    ColumnSet = new ColumnSet("timezonecode"),
                    Criteria = new FilterExpression
                    {
                        Conditions = 
                         {
                             new ConditionExpression("systemuserid", ConditionOperator.Equal, loggedinUserID)
                         }
                    }
                }).Entities[0].ToEntity<Entity>();

                return (int?)requiredInfo.Attributes["timezonecode"];

            }
            catch (InvalidPluginExecutionException ipex)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                throw new InvalidPluginExecutionException(ipex.InnerException != null && ipex.InnerException.Message != null ? ipex.InnerException.Message : ipex.Message);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Retrieves local time from given utc time and timezonecode
        /// </summary>
        private DateTime RetrieveLocalTimeFromUTCTime(WorkflowConfig config, DateTime utcTime, int? timeZoneCode)
        {
            string methodName = "RetrieveLocalTimeFromUTCTime";
            LocalTimeFromUtcTimeResponse response = null;

            try
            {
                config.Tracing.Trace(string.Format("Inside function :: {0}", methodName));

                if (!timeZoneCode.HasValue)
                    return DateTime.Now;

                LocalTimeFromUtcTimeRequest utcTimeRequest = new LocalTimeFromUtcTimeRequest
                {
                    TimeZoneCode = timeZoneCode.Value,
                    UtcTime = utcTime.ToUniversalTime()
                };

                response = (LocalTimeFromUtcTimeResponse)config.Service.Execute(utcTimeRequest);

            }
            catch (InvalidPluginExecutionException ipex)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                throw new InvalidPluginExecutionException(ipex.InnerException != null && ipex.InnerException.Message != null ? ipex.InnerException.Message : ipex.Message);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited From: {0}", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return response.LocalTime;
        }

        #endregion
    }
}
