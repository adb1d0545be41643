/*
 * Serves as a Dynamics CRM plugin entry point that answers map requests: driving directions, a
 * location's time zone, auto-scheduled routes, or proximity searches over CRM records. Execute
 * first checks the organization's license and API quota. It then copies the request's input
 * parameters into one dictionary and reads the Bing Maps key from a configuration record. Exactly
 * one operation is chosen by which keys are present, with directions first, then time zone, then
 * scheduling, and proximity search otherwise. The chosen helper writes any failure text into a
 * shared message string, and a non-empty message at the end becomes an
 * InvalidPluginExecutionException.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using Microsoft.Xrm.Sdk.Client;
using Solralia.Drasavan.API.BingmapAPI;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;
using Solralia.Drasavan.API.MapLogicSale;
using Solralia.Drasavan.API.AutoSchedulerNamespace;


using Solralia.Drasavan.API;

/// <summary>
/// Name Space which contains classes to Perform CRM Operations
/// </summary>
namespace Solralia.Drasavan.API
{
    public partial class APIhandler : IPlugin
    {
        /// <summary>
        /// Runs once per plugin call and returns results only through the context's output
        /// parameters. Every outcome sets a "ResponseMessage" output, either "Success" or an
        /// explanation. Any failure, including a non-empty warning from a helper, ends in an
        /// InvalidPluginExecutionException.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracer = null;
            IPluginExecutionContext context = null;
            IOrganizationServiceFactory organizationFactory = null;
            IOrganizationService organizationService = null;
            // Stays null until PerformValidation fills it by reference, and ProcessSearch then
            // reads it, so the proximity search depends on validation running first.
            RetrieveLocation recordsCount = null;
            // Holds all request data under the helpers' key names, mostly camel-case such as
            // "proximity", with the scheduling keys such as "Records" and "StartDate" kept in
            // Pascal case.
            Dictionary<string, object> inputParams = new Dictionary<string, object>();
            // Starts as an empty collection so the "RecordsCollection" output still receives a
            // collection when proximity validation fails.
            EntityCollection entityCollection = new EntityCollection();
            BingmapHandler _bingMapHandler = null;
            string bingMapKey = string.Empty;
            IExecutionContext ExecutionContext = null;
            // Acts as the single error channel: the helpers append to it by reference, and any
            // non-empty value at the end is thrown.
            string message = string.Empty;
            LicenseValidations objLV = null;
            Dictionary<string, string> LicenseValidationInfo = new Dictionary<string, string>();
            // Goes both to the "ResponseMessage" output and to the exception when
            // IsAllowAPIRequest reports the quota as used up.
            string _itExhausted = "You have exhausted API limit. please conatct your CRM administrator for further extension.";

            try
            {
                tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                ExecutionContext = (IExecutionContext)serviceProvider.GetService(typeof(IExecutionContext));
                organizationFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Uses context.UserId, so every CRM query and update made below runs with the
                // calling user's privileges.
                organizationService = organizationFactory.CreateOrganizationService(context.UserId);

                // Assigns the class member rather than a local variable, so other methods of this
                // partial class can use the same handler.
                _crmHandler = new CRMHandler();
                _bingMapHandler = new BingmapHandler();
                objLV = new LicenseValidations();
                Dictionary<string, string> licenseDic = new Dictionary<string, string>();
                // Returns an empty dictionary when the license is valid. Any entry means the
                // license check failed, and licenseDic is filled by reference with details that
                // the quota check reads next.
                LicenseValidationInfo = objLV.LicenseValidation(organizationService, context.OrganizationName, tracer, "Drasavan", ref licenseDic);

                if (LicenseValidationInfo.Count > 0)
                {
                    // Expects the failure dictionary to carry a "Message" entry. The text is kept
                    // in message so the check after the if/else throws it.
                    message = LicenseValidationInfo["Message"];
                    ExecutionContext.OutputParameters["ResponseMessage"] = message;
                }
                else
                {
                    // Checks the quota only after the license passes. Throwing here skips all the
                    // work below, and the catch block rethrows it with _itExhausted as the
                    // message, because message is still empty at this point.
                    if (!IsAllowAPIRequest(licenseDic, organizationService))
                    {
                        ExecutionContext.OutputParameters["ResponseMessage"] = _itExhausted;
                        throw new InvalidPluginExecutionException(_itExhausted);
                    }
                    if (context.InputParameters.Contains("Template"))
                    {
                        // Stores the template name before calling RetrieveTemplate, because that
                        // call receives inputParams and its return value replaces the whole
                        // dictionary.
                        inputParams["templateName"] = (string)context.InputParameters["Template"];

                        // Values set from the template can still be overwritten by the explicit
                        // input parameters copied below, since those assignments run afterwards.
                        inputParams = RetrieveTemplate(organizationService, (string)context.InputParameters["Template"], inputParams);

                        if (context.InputParameters.Contains("Latitude") && context.InputParameters.Contains("Longitude") &&
                            !string.IsNullOrEmpty((string)context.InputParameters["Latitude"]) &&
                            !string.IsNullOrEmpty((string)context.InputParameters["Longitude"]))
                        {
                            // Joins the coordinates into a "latitude,longitude" string; for
                            // example, Latitude "47.6" and Longitude "-122.3" give "47.6,-122.3".
                            // Both values must be non-empty, or the key is not set.
                            inputParams["currentLocationlatlong"] =
                            (string)context.InputParameters["Latitude"] +
                            "," + (string)context.InputParameters["Longitude"];
                        }
                    }

                    // Every optional parameter below follows one pattern: copy it only if it is
                    // present and Convert.ToString gives a non-empty value. A missing key and a
                    // blank value are treated alike, so the helpers can test for optional input
                    // with ContainsKey.
                    if (context.InputParameters.Contains("CurrentLocation") &&
                        !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["CurrentLocation"])))
                    {
                        inputParams["currentLocation"] = (string)context.InputParameters["CurrentLocation"];
                    }

                    if (context.InputParameters.Contains("Proximity") &&
                        !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["Proximity"])))
                    {
                        inputParams["proximity"] = (string)context.InputParameters["Proximity"];
                    }

                    if (context.InputParameters.Contains("DistanceUnit") &&
                        !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["DistanceUnit"])))
                    {
                        inputParams["distanceUnit"] = (string)context.InputParameters["DistanceUnit"];
                    }

                    if (context.InputParameters.Contains("ProximityBy") &&
                        !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["ProximityBy"])))
                    {
                        inputParams["proximityBy"] = (string)context.InputParameters["ProximityBy"];
                    }



                    if (context.InputParameters.Contains("Entity") &&
                        !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["Entity"])))
                    {
                        // Lower-cases the entity logical name with invariant culture, so requests
                        // in any letter case resolve to the same CRM entity name.
                        inputParams["entity"] = context.InputParameters["Entity"].ToString().ToLowerInvariant();
                    }



                    if (context.InputParameters.Contains("ViewName") &&
                        !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["ViewName"])))
                    {
                        inputParams["viewName"] = (string)context.InputParameters["ViewName"];
                    }

                    if (context.InputParameters.Contains("RegionType") &&
                       !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["RegionType"])))
                    {
                        inputParams["regionType"] = (string)context.InputParameters["RegionType"];
                    }
                    if (context.InputParameters.Contains("Region") &&
                        !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["Region"])))
                    {
                        inputParams["region"] = (string)context.InputParameters["Region"];
                    }
                    if (context.InputParameters.Contains("Territories") &&
                        !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["Territories"])))
                    {
                        inputParams["territories"] = (string)context.InputParameters["Territories"];
                    }

                    // Reads the Bing Maps key from the CRM configuration record. An empty result
                    // stops all four operations below and produces the "missing key" message
                    // instead.
                    bingMapKey = _crmHandler.RetrieveConfigurationDetails(organizationService);



                    //Direction

                    if (context.InputParameters.Contains("Addresses") &&
                        !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["Addresses"])))
                    {
                        // Stores the EntityCollection itself, not a string. The presence of
                        // "addresses" alone later selects the directions branch over every other
                        // operation.
                        inputParams["addresses"] = (EntityCollection)context.InputParameters["Addresses"];
                    }
                    if (context.InputParameters.Contains("DistanceUnit") &&
                        !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["DistanceUnit"])))
                    {
                        inputParams["distanceUnit"] = (string)context.InputParameters["DistanceUnit"];
                    }
                    if (context.InputParameters.Contains("TravelMode") &&
                        !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["TravelMode"])))
                    {
                        inputParams["travelMode"] = (string)context.InputParameters["TravelMode"];
                    }
                    if (context.InputParameters.Contains("OptimizationMethod") &&
                        !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["OptimizationMethod"])))
                    {
                        inputParams["optimizationMethod"] = (string)context.InputParameters["OptimizationMethod"];
                    }

                    if (context.InputParameters.Contains("OptimizeDirection") &&
                        !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["OptimizeDirection"])))
                    {
                        inputParams["optimizeDirection"] = (string)context.InputParameters["OptimizeDirection"];
                    }

                    //Timezone

                    if (context.InputParameters.Contains("TimezoneLocation") &&
                        !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["TimezoneLocation"])))
                    {
                        inputParams["timezoneLocation"] = (string)context.InputParameters["TimezoneLocation"];
                    }


                    //Highly Optimized Routing
                    if (context.InputParameters.Contains("Records") &&
                        !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["Records"])))
                    {
                        // Like "addresses", stores the EntityCollection as is. Its presence
                        // selects auto-scheduling, unless addresses or a timezone location were
                        // also supplied.
                        inputParams["Records"] = (EntityCollection)context.InputParameters["Records"];
                    }

                    if (context.InputParameters.Contains("StartDate") &&
                       !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["StartDate"])))
                    {
                        inputParams["StartDate"] = (string)context.InputParameters["StartDate"];
                    }

                    if (context.InputParameters.Contains("StartLocation") &&
                       !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["StartLocation"])))
                    {
                        inputParams["StartLocation"] = (string)context.InputParameters["StartLocation"];
                    }

                    if (context.InputParameters.Contains("EndLocation") &&
                       !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["EndLocation"])))
                    {
                        inputParams["EndLocation"] = (string)context.InputParameters["EndLocation"];
                    }

                    if (context.InputParameters.Contains("Period") &&
                       !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["Period"])))
                    {
                        inputParams["Period"] = (string)context.InputParameters["Period"];
                    }

                    if (context.InputParameters.Contains("Duration") &&
                       !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["Duration"])))
                    {
                        inputParams["Duration"] = (string)context.InputParameters["Duration"];
                    }

                    if (context.InputParameters.Contains("StartTime") &&
                       !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["StartTime"])))
                    {
                        inputParams["StartTime"] = (string)context.InputParameters["StartTime"];
                    }

                    if (context.InputParameters.Contains("EndTime") &&
                       !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["EndTime"])))
                    {
                        inputParams["EndTime"] = (string)context.InputParameters["EndTime"];
                    }

                    if (context.InputParameters.Contains("Break") &&
                       !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["Break"])))
                    {
                        inputParams["Break"] = (string)context.InputParameters["Break"];
                    }

                    if (context.InputParameters.Contains("BreakDuration") &&
                       !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["BreakDuration"])))
                    {
                        inputParams["BreakDuration"] = (string)context.InputParameters["BreakDuration"];
                    }

                    if (context.InputParameters.Contains("BufferTime") &&
                       !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["BufferTime"])))
                    {
                        inputParams["BufferTime"] = (string)context.InputParameters["BufferTime"];
                    }

                    if (context.InputParameters.Contains("WorkingDays") &&
                       !string.IsNullOrEmpty(Convert.ToString(context.InputParameters["WorkingDays"])))
                    {
                        inputParams["WorkingDays"] = (string)context.InputParameters["WorkingDays"];
                    }

                    // The branches below are tried in a fixed order: addresses, then
                    // timezoneLocation, then Records, then proximity search. A request that
                    // carries keys for several operations runs only the first match.
                    if (!string.IsNullOrEmpty(bingMapKey))
                    {
                        #region Direction
                        if (inputParams.ContainsKey("addresses"))
                        {
                            string result = string.Empty;
                            // Returns the plain-text and HTML instructions joined by '|', or an
                            // empty string on failure with the reason added to message.
                            result = GetDirectionInstruction(inputParams, bingMapKey, ref message, organizationService, tracer, _bingMapHandler);
                            if (!string.IsNullOrEmpty(result))
                            {
                                // Splits the result at '|': for example, "Turn left|<b>Turn
                                // left</b>" gives the plain text "Turn left" and the HTML "<b>Turn
                                // left</b>".
                                ExecutionContext.OutputParameters["DrivingInstructionPlainText"] = result.Split('|')[0];
                                ExecutionContext.OutputParameters["DrivingInstructionHTML"] = result.Split('|')[1];
                                ExecutionContext.OutputParameters["ResponseMessage"] = "Success";
                            }
                            else
                            {
                                ExecutionContext.OutputParameters["ResponseMessage"] = message;
                            }
                        }
                        #endregion
                        #region Timezone
                        else if (inputParams.ContainsKey("timezoneLocation"))
                        {
                            // GetTimezone is not given message, so when it returns null,
                            // "ResponseMessage" receives whatever message already holds, which may
                            // be empty.
                            TimeZoneInfo timeZone = GetTimezone(bingMapKey, inputParams["timezoneLocation"].ToString(), _bingMapHandler);

                            if (timeZone != null)
                            {
                                ExecutionContext.OutputParameters["TimeZone"] = timeZone.GenericName;
                                ExecutionContext.OutputParameters["TimeZoneAbbreviation"] = timeZone.Abbreviation;
                                ExecutionContext.OutputParameters["ResponseMessage"] = "Success";
                            }
                            else
                            {
                                ExecutionContext.OutputParameters["ResponseMessage"] = message;
                            }
                        }
                        #endregion

                        #region HighlyOptimizedRouting
                        else if (inputParams.ContainsKey("Records"))
                        {
                            string autoSchedule = string.Empty;
                            // Checks the scheduling inputs before any map call. When it fails, the
                            // reason is left in message, which gets reported and then thrown at
                            // the end.
                            if (PerformASValidation(inputParams, ref message))
                            {
                                // Produces the schedule as a single string. An empty result means
                                // failure, and message explains why.
                                autoSchedule = ProcessAutoSchedule(inputParams, bingMapKey, organizationService, tracer, ref message, _bingMapHandler);
                                if (!string.IsNullOrEmpty(autoSchedule))
                                {
                                    ExecutionContext.OutputParameters["Schedule"] = autoSchedule;
                                    ExecutionContext.OutputParameters["ResponseMessage"] = "Success";
                                }
                                else
                                {
                                    ExecutionContext.OutputParameters["ResponseMessage"] = message;
                                }
                            }
                            else
                            {
                                ExecutionContext.OutputParameters["ResponseMessage"] = message;
                            }
                        }
                        #endregion

                        #region Proximity
                        else if (PerformValidation(inputParams, bingMapKey, ref message, ref recordsCount, _bingMapHandler))
                        {
                            entityCollection = ProcessSearch(inputParams, organizationService, recordsCount, tracer, bingMapKey, _bingMapHandler, ref message);

                            ExecutionContext.OutputParameters["RecordsCollection"] = entityCollection;
                            // A non-empty message here is reported even though records were found.
                            // The check after the if/else then throws it, so a partial result
                            // still ends in an exception.
                            if (!string.IsNullOrEmpty(message))
                            {
                                ExecutionContext.OutputParameters["ResponseMessage"] = message;
                            }
                            else
                            {
                                ExecutionContext.OutputParameters["ResponseMessage"] = "Success";
                            }
                        }
                        else
                        {
                            // Validation failed, so the empty collection created at the start is
                            // returned. If validation left no message, "Success" is reported with
                            // no records.
                            ExecutionContext.OutputParameters["RecordsCollection"] = entityCollection;
                            if (!string.IsNullOrEmpty(message))
                            {
                                ExecutionContext.OutputParameters["ResponseMessage"] = message;
                            }
                            else
                            {
                                ExecutionContext.OutputParameters["ResponseMessage"] = "Success";
                            }
                        }
                        #endregion
                    }
                    else
                    {
                        // No output parameter is set on this path. The message is only surfaced by
                        // the throw just below.
                        message = "Bing Maps Key is missing in Configuration record.";
                    }
                }
                // Turns every collected message into a failure of the plugin call, whichever
                // branch set it, after the output parameters have already been written.
                if (!string.IsNullOrEmpty(message))
                {
                    throw new InvalidPluginExecutionException(message);
                }
            }
            catch (Exception ex)
            {
                // Also catches the exceptions thrown above. The collected message wins over the
                // exception's own text, so the license, missing-key and helper messages reach the
                // caller as they were.
                if (!string.IsNullOrEmpty(message))
                {
                    throw new InvalidPluginExecutionException(message);
                }
                else
                {
                    // Reached when message is empty, as after the quota failure or an unexpected
                    // error such as a missing '|' in the directions result. The exception's own
                    // text is passed on.
                    throw new InvalidPluginExecutionException(ex.Message);
                }
            }
        }

    }
}
