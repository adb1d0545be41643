/*
 * Builds a day-by-day visiting order for a set of CRM records. It geocodes a start address, asks
 * the map handler for a travel string between every ordered pair of locations, and then walks that
 * matrix greedily, each time moving to the unvisited location with the smallest second figure.
 * ProcessAutoSchedule builds the matrix and a string-keyed parameter dictionary. getlistofpaths
 * consumes both recursively, and the entries it collects through insertdatainList are serialized
 * into one string. The dictionary is the shared state: getlistofpaths reads and rewrites its
 * current index, elapsed minutes, day count and leg count on every call, so it must be fully
 * populated before the first call. Row and column 0 stand for the start location.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Organization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Channels;
using System.IO;
using System.Collections;
using System.Runtime.Serialization.Json;
using Microsoft.Xrm.Sdk.Query;

namespace Solralia.Drasavan.API
{
    public partial class APIhandler : IPlugin
    {
        #region  Process auto Schedule

        /// <summary>
        /// Get schedule List Using Auto Schedule.
        /// </summary>
        /// <param name="parameterColl">This paramerter represent the input parameter value for plugin.</param>
        /// <param name="bingMapKey">This paramerter represent the bing map API key.</param>
        /// <param name="service">Organization Service reference.</param>
        /// <param name="tracing">An Tracing Service reference.</param>
        /// <param name="responseMessage">This reference parameter represent the response error message.</param>
        /// <returns>string</returns>
        string ProcessAutoSchedule(Dictionary<string, object> parameterColl, string bingMapKey, IOrganizationService service, ITracingService tracing, ref string responseMessage, BingmapHandler bingMapHandler)
        {
            // Holds the field names (latitude, longitude, title) configured for the records'
            // entity; every coordinate and title lookup below goes through it rather than through
            // fixed attribute names.
            Microsoft.Xrm.Sdk.Entity entityMap = null;
            List<Entity> lstAccount = new List<Entity>();
            // One string[] row per location, in lstAccount order; cell [i][j] describes the trip
            // from location i to location j.
            ArrayList distancematrix = null;
            string responseDistanceMatrix = string.Empty;

            // Matrix indices already placed or given up on; getlistofpaths only ever appends to
            // it, across all its recursive calls.
            List<int> lstvisited = new List<int>();
            // Receives indices whose very first leg from the start location cannot fit in a
            // working day.
            List<int> listOfUnscheduledNode = new List<int>();

            List<ScheduleInfo> scheduleData = new List<ScheduleInfo>();
            // One serializer is reused for every entry; only the stream is recreated per entry.
            DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(FinalScheduleInfo));

            MemoryStream stream1 = new MemoryStream();
            StreamReader reader = null;
            RetrieveLocation fromAddresslatlang = null;

            string scheduleResult = string.Empty;
            EntityCollection recordColl = new EntityCollection();
            try
            {
                // Without a "Records" entry, or with an empty collection, nothing is scheduled and
                // the empty string is returned.
                if (parameterColl.ContainsKey("Records"))
                {
                    recordColl = (EntityCollection)parameterColl["Records"];
                    if (recordColl.Entities.Count > 0)
                    {
                        lstAccount.AddRange(recordColl.Entities);

                        // Synthetic record for the start address. It gets the same logical name so
                        // the same entity map applies, and since its coordinates are set under the
                        // plain field names it matches the last, unprefixed lookup branch in the
                        // matrix loop.
                        Entity itemEnity = new Entity(recordColl.Entities[0].LogicalName);
                        // A missing "StartLocation" key makes the dictionary indexer throw, which
                        // the catch below rewraps.
                        fromAddresslatlang = bingMapHandler.GetLocation(parameterColl["StartLocation"].ToString(), bingMapKey);
                        
                        // The map is looked up with the first record's logical name only, so all
                        // records are read with that one set of field names.
                        entityMap = _crmHandler.RetrieveEntityMap(recordColl.Entities[0].LogicalName, service);
                        if (entityMap != null)
                        {
                            itemEnity[entityMap["lorleza_latitude"].ToString()] = fromAddresslatlang.latitude;
                            itemEnity[entityMap["lorleza_longitude"].ToString()] = fromAddresslatlang.longitude;
                        }
                        else
                        {
                            // Without a map no coordinates can be read, so the method gives up
                            // with an empty result even though geocoding has already run.
                            return scheduleResult;
                        }

                        // Putting the start at index 0 is what lets getlistofpaths begin each day
                        // from row 0 and forbid any leg back into column 0.
                        lstAccount.Insert(0, itemEnity);

                        // n is the record count plus one; for 3 records this is a 4 by 4 matrix
                        // and 16 calls to GetDistanceMatrix, including the diagonal cells that
                        // getlistofpaths later skips.
                        distancematrix = Create2DArray(lstAccount.Count, lstAccount.Count);

                        for (int i = 0; lstAccount.Count > i; i++)
                        {
                            // The row array is filled in place, so the list already holds the
                            // finished values when the inner loop ends.
                            string[] stringArray = distancematrix[i] as string[];
                            for (int j = 0; lstAccount.Count > j; j++)
                            {
                                // Coordinates stay 0 when a record carries none of the four
                                // attribute forms checked below.
                                double Latitude1 = 0;
                                double Longitude1 = 0;

                                double Latitude2 = 0;
                                double Longitude2 = 0;
                                string msg = string.Empty;
                                string secondLocAltName = string.Empty;

                                // Origin coordinates are searched in a fixed order: aliased
                                // through "drasavanacc.", then "drasavancont.", then "map.", then
                                // the plain attribute. The first form where both latitude and
                                // longitude exist wins; aliased values are unwrapped through
                                // AliasedValue.Value.
                                if (lstAccount[i].Attributes.Contains("drasavanacc." + entityMap["lorleza_latitude"].ToString()) && lstAccount[i].Attributes.Contains("drasavanacc." + entityMap["lorleza_longitude"].ToString()))
                                {
                                    Latitude1 = Convert.ToDouble(((AliasedValue)lstAccount[i]["drasavanacc." + entityMap["lorleza_latitude"].ToString()]).Value);
                                    Longitude1 = Convert.ToDouble(((AliasedValue)lstAccount[i]["drasavanacc." + entityMap["lorleza_longitude"].ToString()]).Value);
                                }
                                else if (lstAccount[i].Attributes.Contains("drasavancont." + entityMap["lorleza_latitude"].ToString()) && lstAccount[i].Attributes.Contains("drasavancont." + entityMap["lorleza_longitude"].ToString()))
                                {
                                    Latitude1 = Convert.ToDouble(((AliasedValue)lstAccount[i]["drasavancont." + entityMap["lorleza_latitude"].ToString()]).Value);
                                    Longitude1 = Convert.ToDouble(((AliasedValue)lstAccount[i]["drasavancont." + entityMap["lorleza_longitude"].ToString()]).Value);
                                }
                                else if (lstAccount[i].Attributes.Contains("map." + entityMap["lorleza_latitude"].ToString()) && lstAccount[i].Attributes.Contains("map." + entityMap["lorleza_longitude"].ToString()))
                                {
                                    Latitude1 = Convert.ToDouble(((AliasedValue)lstAccount[i]["map." + entityMap["lorleza_latitude"].ToString()]).Value);
                                    Longitude1 = Convert.ToDouble(((AliasedValue)lstAccount[i]["map." + entityMap["lorleza_longitude"].ToString()]).Value);
                                }
                                else if (lstAccount[i].Attributes.Contains(entityMap["lorleza_latitude"].ToString()) && lstAccount[i].Attributes.Contains(entityMap["lorleza_longitude"].ToString()))
                                {
                                    Latitude1 = Convert.ToDouble(lstAccount[i][entityMap["lorleza_latitude"].ToString()]);
                                    Longitude1 = Convert.ToDouble(lstAccount[i][entityMap["lorleza_longitude"].ToString()]);
                                }
                                // Same four-step lookup for the destination record j.
                                if (lstAccount[j].Attributes.Contains("drasavanacc." + entityMap["lorleza_latitude"].ToString()) && lstAccount[j].Attributes.Contains("drasavanacc." + entityMap["lorleza_longitude"].ToString()))
                                {
                                    Latitude2 = Convert.ToDouble(((AliasedValue)lstAccount[j]["drasavanacc." + entityMap["lorleza_latitude"].ToString()]).Value);
                                    Longitude2 = Convert.ToDouble(((AliasedValue)lstAccount[j]["drasavanacc." + entityMap["lorleza_longitude"].ToString()]).Value);
                                }
                                else if (lstAccount[j].Attributes.Contains("drasavancont." + entityMap["lorleza_latitude"].ToString()) && lstAccount[j].Attributes.Contains("drasavancont." + entityMap["lorleza_longitude"].ToString()))
                                {
                                    Latitude2 = Convert.ToDouble(((AliasedValue)lstAccount[j]["drasavancont." + entityMap["lorleza_latitude"].ToString()]).Value);
                                    Longitude2 = Convert.ToDouble(((AliasedValue)lstAccount[j]["drasavancont." + entityMap["lorleza_longitude"].ToString()]).Value);
                                }
                                else if (lstAccount[j].Attributes.Contains("map." + entityMap["lorleza_latitude"].ToString()) && lstAccount[j].Attributes.Contains("map." + entityMap["lorleza_longitude"].ToString()))
                                {
                                    Latitude2 = Convert.ToDouble(((AliasedValue)lstAccount[j]["map." + entityMap["lorleza_latitude"].ToString()]).Value);
                                    Longitude2 = Convert.ToDouble(((AliasedValue)lstAccount[j]["map." + entityMap["lorleza_longitude"].ToString()]).Value);
                                }
                                else if (lstAccount[j].Attributes.Contains(entityMap["lorleza_latitude"].ToString()) && lstAccount[j].Attributes.Contains(entityMap["lorleza_longitude"].ToString()))
                                {
                                    Latitude2 = Convert.ToDouble(lstAccount[j][entityMap["lorleza_latitude"].ToString()]);
                                    Longitude2 = Convert.ToDouble(lstAccount[j][entityMap["lorleza_longitude"].ToString()]);
                                }

                                // One call per ordered pair, so i to j and j to i are fetched
                                // separately. getlistofpaths reads part 0 of the cell as the
                                // distance and part 1 as the figure it minimizes and adds as
                                // minutes, so this string must itself contain one "||" separating
                                // two numbers.
                                msg = bingMapHandler.GetDistanceMatrix(bingMapKey, Latitude1, Longitude1, Latitude2, Longitude2, "mile",  ref responseDistanceMatrix);

                                // The destination's title, left empty when the record lacks that
                                // field.
                                if (lstAccount[j].Attributes.Contains(entityMap["lorleza_title"].ToString()))
                                {
                                    secondLocAltName = Convert.ToString(lstAccount[j].Attributes[entityMap["lorleza_title"].ToString()]);
                                }

                                // Cell layout is "<part0>||<part1>||<destination id>||<destination
                                // title>"; getlistofpaths passes parts 2 and 3 on to
                                // insertdatainList as firstLocAltName and secondLocAltName.
                                stringArray[j] = msg + "||" + lstAccount[j].Id.ToString() + "||" + secondLocAltName;
                            }

                            distancematrix.RemoveAt(i);
                            distancematrix.Insert(i, stringArray);
                        }
                        
                        #region declaration   

                        // Values are stored boxed and getlistofpaths reads every one through
                        // Convert, so a key may hold an int, short, double or string at different
                        // times.
                        Dictionary<string, object> scheduleParam = new Dictionary<string, object>();

                        scheduleParam["fromDate"] = Convert.ToString(parameterColl["StartDate"]);
                        scheduleParam["startTime"] = Convert.ToString(parameterColl["StartTime"]);
                        // Times arrive as "H.MM": the part before the dot counts as hours and the
                        // part after it as whole minutes. "9.30" gives 9*60+30 = 570, "9" gives
                        // 540, and "9.5" gives 545, not 570.
                        string[] startTimeCalc = parameterColl["StartTime"].ToString().Split('.');
                        double startTimeCalcResult = 0;
                        if (startTimeCalc != null)
                        {
                            startTimeCalcResult = (Convert.ToDouble(startTimeCalc[0]) * 60) + (startTimeCalc.Length > 1 ? Convert.ToDouble(startTimeCalc[1]) : 0);
                        }

                        scheduleParam["endTime"] = Convert.ToString(parameterColl["EndTime"]);
                        string[] endTimeCalc = parameterColl["EndTime"].ToString().Split('.');
                        double endTimeCalcResult = 0;
                        if (endTimeCalc != null)
                        {
                            endTimeCalcResult = (Convert.ToDouble(endTimeCalc[0]) * 60) + (endTimeCalc.Length > 1 ? Convert.ToDouble(endTimeCalc[1]) : 0);
                        }
                        // Despite its name, this is the minutes available for travel and
                        // appointments per day. For example, 9.30 to 17.30 with a 30-minute break
                        // gives 1050 - 570 - 30 = 450.
                        scheduleParam["workingHours"] = (endTimeCalcResult - startTimeCalcResult) - Convert.ToInt16(parameterColl["BreakDuration"]);
                        // Kept separately so each new day can restore the full allowance after
                        // workingHours has been used.
                        scheduleParam["dayWorkingHours"] = scheduleParam["workingHours"];
                        // The raw value as a number, for example "9.30" becomes 9.3, not 570;
                        // getlistofpaths restores startTime from it at the start of every new day.
                        scheduleParam["dayStartTime"] = Convert.ToDouble(parameterColl["StartTime"]);


                        scheduleParam["breakDuration"] = Convert.ToInt16(parameterColl["BreakDuration"]);
                        scheduleParam["appointmentTime"] = Convert.ToInt16(parameterColl["Duration"]);

                        // Accepts "5 days", "1 day" or a bare "5"; the words are stripped and the
                        // rest trimmed, so "5 days" becomes 5.
                        if (parameterColl["Period"].ToString().ToLowerInvariant().IndexOf("days") != -1 || parameterColl["Period"].ToString().ToLowerInvariant().IndexOf("day") != -1)
                        {
                            scheduleParam["maxScheduleDays"] = Convert.ToInt16(parameterColl["Period"].ToString().ToLowerInvariant().Replace("days", "").Replace("day", "").Trim());
                        }
                        else
                        {
                            scheduleParam["maxScheduleDays"] = Convert.ToInt16(parameterColl["Period"]);
                        }
                        scheduleParam["lunchTime"] = Convert.ToString(parameterColl["Break"]);


                        scheduleParam["breakDuration"] = Convert.ToInt16(parameterColl["BreakDuration"]);
                        // lunchEndTime is Break plus BreakDuration in the same H.MM form, with
                        // minutes past 60 carried into the hour. "12.30" plus 30 gives min 60,
                        // hour 13, minute 0, then "13.0", which is 13.0; "12.15" plus 30 gives
                        // "12.45".
                        string[] lunchTimeCalc = parameterColl["Break"].ToString().Split('.');
                        if (scheduleParam["breakDuration"] != null)
                        {
                            int duration = Convert.ToInt16(scheduleParam["breakDuration"]);
                            if (duration.ToString() == "5")
                            {
                                duration = 5;
                            }

                            int min = Convert.ToInt16((lunchTimeCalc.Length > 1 ? Convert.ToInt16(lunchTimeCalc[1]) : 0) + Convert.ToDouble(duration));
                            int temp1 = Convert.ToInt16(Convert.ToInt16(lunchTimeCalc[0]) + Convert.ToInt16(min / 60));
                            int temp1_1 = Convert.ToInt16(min % 60);

                            scheduleParam["lunchEndTime"] = Convert.ToDouble(Convert.ToString(temp1 + "." + temp1_1));
                        }

                        // Minutes added after every leg except, when isStarttimeFirstAppointment
                        // is set, a leg that leaves the start location.
                        scheduleParam["bufferTime"] = Convert.ToInt16(parameterColl["BufferTime"]);

                        scheduleParam["period"] = scheduleParam["maxScheduleDays"];
                        // The day counter begins at 0 and is compared against maxScheduleDays
                        // before every new leg.
                        scheduleParam["totalScheduleDays"] = 0;
                        scheduleParam["routeCount"] = 0;
                        // With this false, the first leg out of the start location is charged
                        // travel, appointment and buffer time like every other leg.
                        scheduleParam["isStarttimeFirstAppointment"] = false;
                        scheduleParam["listOfunSchedulednode"] = new List<int>();

                        scheduleParam["currentWorkTime"] = 0;
                        
                        // sIndex is the origin row of the next search and eIndex the origin of the
                        // previous leg; both at 0 makes the first search start from the start
                        // location.
                        scheduleParam["sIndex"] = 0;
                        scheduleParam["eIndex"] = 0;
                        
                        List<string> holidays = new List<string>();
                        // Stored in scheduleParam, which is passed on to insertdatainList with the
                        // rest of the schedule settings.
                        holidays = GetNonWorkingDays(parameterColl["WorkingDays"].ToString());
                        scheduleParam["holidays"] = holidays;

                        #endregion

                        // Fills scheduleData in the order the legs are chosen; afterwards this
                        // method uses only scheduleData, not the visited or unscheduled lists.
                        getlistofpaths(distancematrix, ref lstvisited, ref listOfUnscheduledNode, scheduleParam, ref scheduleData);

                        // Each entry is serialized on its own and the pieces are joined with
                        // commas and no enclosing brackets, so the result is a comma-separated run
                        // of JSON objects rather than a JSON array.
                        foreach (ScheduleInfo obj in scheduleData)
                        {
                            FinalScheduleInfo finalObj = new FinalScheduleInfo();
                            // A fresh stream per entry keeps each read limited to that entry's
                            // JSON.
                            stream1 = new MemoryStream();
                            reader = null;

                            finalObj.Name = obj.Name;
                            finalObj.AppointmentStartDate = obj.AppointmentStartDate.ToString();
                            finalObj.AppointmentEndDate = obj.AppointmentEndDate.ToString();
                            finalObj.ApptTime = obj.ApptTime;
                            finalObj.Distance = obj.Distance;
                            finalObj.EntityId = obj.EntityId;

                            js.WriteObject(stream1, finalObj);
                            // The stream must be rewound after writing, or ReadToEnd would return
                            // nothing.
                            stream1.Position = 0;

                            reader = new StreamReader(stream1);
                            string resultObj = reader.ReadToEnd();

                            if (scheduleResult == string.Empty)
                            {
                                scheduleResult = resultObj;
                            }
                            else
                            {
                                scheduleResult = scheduleResult + "," + resultObj;
                            }
                        }
                        // Every backslash is removed and double quotes become single quotes, so
                        // {"Name":"A"} turns into {'Name':'A'}.
                        scheduleResult = scheduleResult.Replace("\\", "").Replace("\"", "'");

                    }

                }
            }
            catch (Exception ex)
            {
                // Any failure reaches the caller as a plain Exception carrying only the original
                // message.
                throw new Exception(ex.Message);
            }
            return scheduleResult;
        }

        /// <summary>
        /// Create a two dimentional array.
        /// </summary>
        /// <param name="numRows">This paramerter represent the row value for two dimentional array.</param>
        /// <param name="numColumns">This paramerter represent the column value for two dimentional array .</param>
        /// <returns>ArrayList</returns>
        ArrayList Create2DArray(int numRows, int numColumns)
        {
            // The row count is taken from numColumns; the only caller passes equal sizes, so the
            // result is square. Every cell starts as null until the matrix loop fills it.
            ArrayList a = new ArrayList();
            for (int i = 0; i < numColumns; i++)
            {
                string[] cols = new string[numColumns];
                a.Add(cols);
            }
            return a;
        }

        /// <summary>
        /// Get Non Working Days.
        /// </summary>
        /// <param name="workingDays">This paramerter represent the working days value.</param>
        /// <returns>List<string></returns>
        List<string> GetNonWorkingDays(string workingDays)
        {
            List<string> holidays = new List<string>();
            try
            {
                // Each weekday that no comma-separated entry contains as a lowercase substring
                // becomes a holiday code, with Sunday=0 through Saturday=6 as in System.DayOfWeek.
                // "Mon,Tue,Wed,Thu,Fri" yields ["0","6"]. An empty string yields all seven codes,
                // and "th" matches both "thu" and "thursday".
                string[] workingDaysCollection = workingDays.ToString().ToLowerInvariant().Split(',');
                if (!workingDaysCollection.Any(day => day.Contains("su")))
                {
                    holidays.Add("0");
                }
                if (!workingDaysCollection.Any(day => day.Contains("mo")))
                {
                    holidays.Add("1");
                }
                if (!workingDaysCollection.Any(day => day.Contains("tue")))
                {
                    holidays.Add("2");
                }
                if (!workingDaysCollection.Any(day => day.Contains("wed")))
                {
                    holidays.Add("3");
                }
                if (!workingDaysCollection.Any(day => day.Contains("th")))
                {
                    holidays.Add("4");
                }
                if (!workingDaysCollection.Any(day => day.Contains("fri")))
                {
                    holidays.Add("5");
                }
                if (!workingDaysCollection.Any(day => day.Contains("sat")))
                {
                    holidays.Add("6");
                }
            }
            catch (Exception ex)
            {
                // A null argument or any other failure is rewrapped with only its message.
                throw new Exception(ex.Message);
            }
            return holidays;
        }

        /// <summary>
        /// Get List Of Path Values.
        /// </summary>
        /// <param name="distanceMatrix">This paramerter represent the ArrayList collection for distance metrics . </param>
        /// <param name="lstvisited">This reference paramerter represent the list of int values .</param>
        /// <param name="listOfUnscheduledNode">This reference paramerter represent the list of int values .</param>
        /// <param name="scheduleParam">This paramerter represent the dictionary object for schedule parameter .</param>
        /// <param name="scheduleInfoList">This reference paramerter represent the list object for schedule information . </param>
        void getlistofpaths(ArrayList distanceMatrix, ref List<int> lstvisited, ref List<int> listOfUnscheduledNode, Dictionary<string, object> scheduleParam, ref List<ScheduleInfo> scheduleInfoList)
        {
            try
            {
                string firstLocAltName = string.Empty;
                string secondLocAltName = string.Empty;
                double workingTime = 0;
                double distance = 0;
                double tempdis = 0;

                string[] stringArray = null;
                // The current origin row comes from the dictionary; on the first call and at every
                // new day it is 0, the start location.
                int i = Convert.ToInt16(scheduleParam["sIndex"]);

                // Marking the origin visited keeps every later search from returning to it.
                if (lstvisited.IndexOf(i) == -1)
                {
                    lstvisited.Add(i);
                }
                stringArray = distanceMatrix[i] as string[];
                // Scans the origin's row for the nearest acceptable destination.
                for (int j = 0; j < stringArray.Length; j++)
                {
                    bool addrecord = true;
                    if (lstvisited != null && lstvisited.Count > 0)
                    {
                        if (lstvisited.IndexOf(j) > -1)
                        {
                            addrecord = false;
                        }
                    }
                    // A destination is rejected if it is the origin itself, if it is still the
                    // previous origin while sIndex equals i, if it is column 0 reached from any
                    // other row, or if its cell is null. sIndex is rewritten inside this loop once
                    // a candidate is found, after which the previous-origin clause no longer
                    // matches.
                    if ((i != j && !(i == Convert.ToInt16(scheduleParam["sIndex"]) && j == Convert.ToInt16(scheduleParam["eIndex"])) && !(i > 0 && j == 0)) && (addrecord) && (stringArray[j] != null))
                    {
                        string[] distances;
                        distances = stringArray[j].Split(new string[] { "||" }, StringSplitOptions.None);
                        // Cells whose part 1 is negative are passed over; a non-numeric part makes
                        // Convert throw.
                        if (distances != null && Convert.ToDecimal(distances[1]) > -1)
                        {
                            // A workingTime of 0 means no candidate has been taken yet in this
                            // scan. Later cells replace the current choice only when strictly
                            // smaller, so ties keep the lowest j.
                            if (workingTime == 0)
                            {
                                tempdis = Convert.ToDouble(distances[0]);
                                workingTime = Convert.ToDouble(distances[1]);
                                distance = Convert.ToDouble(distances[1]);
                                firstLocAltName = distances[2];
                                secondLocAltName = distances[3];

                                // After the scan, sIndex holds the chosen destination, which
                                // becomes the next origin, and eIndex the current origin, so
                                // together they describe the chosen leg i to j.
                                scheduleParam["sIndex"] = j;
                                scheduleParam["eIndex"] = i;

                                // A zero travel figure becomes 0.001 so the test after the loop
                                // still sees that a candidate was found; rounding later turns it
                                // into 5.
                                if (workingTime == 0)
                                {
                                    workingTime = 0.001;
                                }

                            }
                            else if (workingTime > Convert.ToDouble(distances[1]))
                            {
                                tempdis = Convert.ToDouble(distances[0]);
                                workingTime = Convert.ToDouble(distances[1]);
                                distance = Convert.ToDouble(distances[1]);
                                firstLocAltName = distances[2];
                                secondLocAltName = distances[3];

                                if (workingTime == 0)
                                {
                                    workingTime = 0.001;
                                }

                                scheduleParam["sIndex"] = j;
                                scheduleParam["eIndex"] = i;
                            }
                        }
                    }
                }
                // Continues only when a candidate was found and fewer days than maxScheduleDays
                // have been used; totalScheduleDays may hold a double after increments, which
                // Convert.ToInt16 accepts.
                if ((workingTime != 0) && (Convert.ToInt16(scheduleParam["totalScheduleDays"]) < Convert.ToInt16(scheduleParam["maxScheduleDays"])))
                {
                    // Travel time is rounded up to a multiple of five before it is charged.
                    workingTime = calculateNextFivevalue(workingTime);

                    // Example charge for an ordinary leg: 15 travel + 30 appointment + 10 buffer
                    // adds 55 minutes. A leg leaving the start location is charged only the
                    // appointment when isStarttimeFirstAppointment is set.
                    if (Convert.ToBoolean(scheduleParam["isStarttimeFirstAppointment"]) && Convert.ToInt16(scheduleParam["eIndex"]) == 0)
                    {
                        scheduleParam["currentWorkTime"] = Convert.ToDouble(scheduleParam["currentWorkTime"]) + Convert.ToDouble(scheduleParam["appointmentTime"]);
                    }
                    else
                    {
                        scheduleParam["currentWorkTime"] = Convert.ToDouble(scheduleParam["currentWorkTime"]) + workingTime + Convert.ToDouble(scheduleParam["appointmentTime"]) + Convert.ToDouble(scheduleParam["bufferTime"]);
                    }

                    // The leg is booked only if the running total stays strictly below the day's
                    // minutes.
                    if (Convert.ToDouble(scheduleParam["currentWorkTime"]) < Convert.ToDouble(scheduleParam["workingHours"]))
                    {
                        if (lstvisited.Count() <= distanceMatrix.Count)
                        {
                            // Both ends of the leg are marked visited before it is recorded, so
                            // neither can be chosen again.
                            if (lstvisited.IndexOf(Convert.ToInt16(scheduleParam["sIndex"])) == -1)
                            {
                                lstvisited.Add(Convert.ToInt16(scheduleParam["sIndex"]));
                            }
                            if (lstvisited.IndexOf(Convert.ToInt16(scheduleParam["eIndex"])) == -1)
                            {
                                lstvisited.Add(Convert.ToInt16(scheduleParam["eIndex"]));
                            }

                            // insertdatainList records the leg, and its return value becomes the
                            // start time for the next leg.
                            scheduleParam["startTime"] = Convert.ToDouble(insertdatainList(scheduleParam, tempdis, workingTime, firstLocAltName, secondLocAltName, ref scheduleInfoList));

                            scheduleParam["routeCount"] = Convert.ToInt16(scheduleParam["routeCount"]) + 1;
                            // The next search runs from the newly visited destination; this
                            // recursion is how the route is extended leg by leg.
                            getlistofpaths(distanceMatrix, ref lstvisited, ref listOfUnscheduledNode, scheduleParam, ref scheduleInfoList);
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        // The leg does not fit today. When the origin is not the start location,
                        // the current day is closed and counted.
                        if (i != 0)
                        {
                            if (Convert.ToDouble(scheduleParam["currentWorkTime"]) < Convert.ToDouble(scheduleParam["workingHours"]))
                            {

                                scheduleParam["startTime"] = Convert.ToDouble(insertdatainList(scheduleParam, tempdis, workingTime, firstLocAltName, secondLocAltName, ref scheduleInfoList));

                                scheduleParam["routeCount"] = Convert.ToInt16(scheduleParam["routeCount"]) + 1;
                                if (lstvisited.IndexOf(Convert.ToInt16(scheduleParam["sIndex"])) == -1)
                                {
                                    lstvisited.Add(Convert.ToInt16(scheduleParam["sIndex"]));
                                }
                                scheduleParam["totalScheduleDays"] = Convert.ToDouble(scheduleParam["totalScheduleDays"]) + 1;
                            }
                            else
                            {

                                // The chosen destination stays unvisited here, so the next day's
                                // search from the start location can pick it again.
                                scheduleParam["totalScheduleDays"] = Convert.ToDouble(scheduleParam["totalScheduleDays"]) + 1;
                            }
                        }
                        else
                        {
                            // Even the first leg from the start location is too long, for example
                            // 430 travel + 30 + 10 = 470 against 450 available. That destination
                            // is given up on, marked visited and listed as unscheduled, without
                            // using up a day.
                            if (lstvisited.IndexOf(Convert.ToInt16(scheduleParam["sIndex"])) == -1)
                            {
                                lstvisited.Add(Convert.ToInt16(scheduleParam["sIndex"]));
                            }

                            listOfUnscheduledNode.Add(Convert.ToInt16(scheduleParam["sIndex"]));
                        }
                        if (lstvisited.IndexOf(Convert.ToInt16(scheduleParam["eIndex"])) == -1)
                        {
                            lstvisited.Add(Convert.ToInt16(scheduleParam["eIndex"]));
                        }
                        // The leg counter restarts at 0, plus 1 for each non-empty StartLocation
                        // or EndLocation entry in the dictionary.
                        scheduleParam["routeCount"] = 0;
                        if (scheduleParam.ContainsKey("StartLocation") && !string.IsNullOrEmpty(Convert.ToString(scheduleParam["StartLocation"])))
                        {
                            scheduleParam["routeCount"] = Convert.ToInt32(scheduleParam["routeCount"]) + 1;
                        }
                        if (scheduleParam.ContainsKey("EndLocation") && !string.IsNullOrEmpty(Convert.ToString(scheduleParam["EndLocation"])))
                        {
                            scheduleParam["routeCount"] = Convert.ToInt32(scheduleParam["routeCount"]) + 1;
                        }
                        // Resets the day: the origin goes back to the start location, the full
                        // minutes are restored, the elapsed minutes cleared and the clock reset to
                        // dayStartTime. This discards the minutes just added for the leg that did
                        // not fit.
                        scheduleParam["sIndex"] = 0;
                        scheduleParam["eIndex"] = 0;
                        scheduleParam["workingHours"] = scheduleParam["dayWorkingHours"];
                        scheduleParam["currentWorkTime"] = 0;
                        scheduleParam["startTime"] = scheduleParam["dayStartTime"];

                        
                        // Starts the next day's route, or retries from the start location after an
                        // unscheduled destination.
                        getlistofpaths(distanceMatrix, ref lstvisited, ref listOfUnscheduledNode, scheduleParam, ref scheduleInfoList);
                    }

                }
                else
                {
                    // Reached when no candidate remains or the day limit is used up; if 25 or more
                    // legs have been counted today, a new day is opened and the search runs again
                    // from the start location.
                    if (Convert.ToInt32(scheduleParam["routeCount"]) >= 25)
                    {
                        scheduleParam["routeCount"] = 0;
                        if (scheduleParam.ContainsKey("StartLocation") && !string.IsNullOrEmpty(Convert.ToString(scheduleParam["StartLocation"])))
                        {
                            scheduleParam["routeCount"] = Convert.ToInt32(scheduleParam["routeCount"]) + 1;
                        }
                        if (scheduleParam.ContainsKey("EndLocation") && !string.IsNullOrEmpty(Convert.ToString(scheduleParam["EndLocation"])))
                        {
                            scheduleParam["routeCount"] = Convert.ToInt32(scheduleParam["routeCount"]) + 1;
                        }

                        // The day counter is raised before recursing, so the nested call stops at
                        // once if this pushes it to maxScheduleDays.
                        scheduleParam["totalScheduleDays"] = Convert.ToDouble(scheduleParam["totalScheduleDays"]) + 1;
                        scheduleParam["sIndex"] = 0;
                        scheduleParam["eIndex"] = 0;
                        scheduleParam["workingHours"] = scheduleParam["dayWorkingHours"];
                        scheduleParam["currentWorkTime"] = 0;
                        scheduleParam["startTime"] = scheduleParam["dayStartTime"];

                        
                        getlistofpaths(distanceMatrix, ref lstvisited, ref listOfUnscheduledNode, scheduleParam, ref scheduleInfoList);
                    }
                    // The leg counter is reset on every return through this branch, whether or not
                    // a new day was opened.
                    scheduleParam["routeCount"] = 0;

                    if (scheduleParam.ContainsKey("StartLocation") && !string.IsNullOrEmpty(Convert.ToString(scheduleParam["StartLocation"])))
                    {
                        scheduleParam["routeCount"] = Convert.ToInt32(scheduleParam["routeCount"]) + 1;
                    }
                    if (scheduleParam.ContainsKey("EndLocation") && !string.IsNullOrEmpty(Convert.ToString(scheduleParam["EndLocation"])))
                    {
                        scheduleParam["routeCount"] = Convert.ToInt32(scheduleParam["routeCount"]) + 1;
                    }
                    // The recursion ends only through this return or the one in the fits branch.
                    // Every call that recurses either marks a new index visited or raises the day
                    // count, so the chain of calls is finite.
                    return;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Get Five Tick Value.
        /// </summary>
        /// <param name="min">This paramerter represent the double value.</param>
        /// <returns>double</returns>
        double calculateNextFivevalue(double min)
        {
            // Rounds up to the next multiple of 5, and an exact multiple still moves up a full
            // step: 12 gives 15, 15 gives 20, 0.001 gives 5, 7.5 gives 10.
            double roundValue = min % 5;
            double differencevalue = 5 - roundValue;
            double result = min + differencevalue;
            return result;
        }
        #endregion
    }

}
