/*
 * Builds one timed appointment slot for a route stop and adds it to a caller-supplied list, and
 * separately runs a fixed account query. insertdatainList reads its settings from a string-keyed
 * dictionary and turns minute offsets from the day's start into clock times with CalculateHours.
 * It uses breakTimeCheck to decide whether a lunch break pushes the slot later, and
 * extendSchedulingDate to move the calendar date past weekly holidays before building the start
 * and end DateTimes. Clock times pass between these methods as doubles or strings in an
 * "hours.minutes" form, where the digits after the point are minutes rather than fractions of an
 * hour. RetrieveRec is independent and returns the result of a FetchXML query.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;




namespace Solralia.Drasavan.API
{
    public partial class APIhandler : IPlugin
    {
       




        #region LocationOptimizationHelper



        /// <summary>
        /// Appends a ScheduleInfo for the leg from sIndex to eIndex and returns its end time as an
        /// hours.minutes double (10.05 means 10:05). The dictionary must contain every key read
        /// here, or a missing key throws. mintime is the travel time in minutes, and bufferTime,
        /// appointmentTime and breakDuration are also minutes. startTime, lunchTime and
        /// lunchEndTime are hours.minutes values.
        /// </summary>
        private double insertdatainList(Dictionary<string, object> scheduleParam, double distance, double mintime, string entityId, string name, ref List<ScheduleInfo> scheduleInfoList)
        {
            double time = 0;
            try
            {
                ScheduleInfo schedule = new ScheduleInfo();
                schedule.From = Convert.ToString(scheduleParam["sIndex"]);
                schedule.To = Convert.ToString(scheduleParam["eIndex"]);
                schedule.Distance = distance;
                schedule.Time = mintime;
                // totalScheduleDays counts from zero, so Day is one-based: an offset of 0 gives
                // day 1.
                schedule.Day = (Convert.ToDouble(scheduleParam["totalScheduleDays"])) + 1;
                schedule.EntityId = entityId;
                schedule.Name = name;
                double totalTimeToArrive = 0, estimatedEndTime = 0;
                // Arrival is the travel time plus the buffer, and the end adds the appointment
                // length on top. For example, mintime 25, buffer 10 and appointment 30 give
                // offsets of 35 and 65 minutes.
                totalTimeToArrive = mintime + Convert.ToDouble(scheduleParam["bufferTime"]);
                estimatedEndTime = mintime + Convert.ToDouble(scheduleParam["appointmentTime"]) + Convert.ToDouble(scheduleParam["bufferTime"]);
                // For the first stop (sIndex 0), when the flag is set, the appointment starts
                // exactly at the day's start time with no travel or buffer, and it lasts
                // appointmentTime minutes.
                bool isStartTimeFirst = Convert.ToBoolean(scheduleParam["isStarttimeFirstAppointment"]) && Convert.ToInt16(scheduleParam["sIndex"]) == 0;
                if (isStartTimeFirst)
                {

                    totalTimeToArrive = 0;
                    estimatedEndTime = Convert.ToDouble(scheduleParam["appointmentTime"]);
                }
                // With startTime 9.0, the offsets 35 and 65 become "9.35" and "10.05".
                // CalculateHours also rounds minutes up to a multiple of five.
                string time1 = CalculateHours(Convert.ToDouble(scheduleParam["startTime"]), totalTimeToArrive);
                string time2 = CalculateHours(Convert.ToDouble(scheduleParam["startTime"]), estimatedEndTime);
                // The slot strings are compared as doubles against the lunch window. The result is
                // "s" when lunch affects the start, "e" when it affects only the end, and empty
                // when there is no overlap.
                string breakTimeSlot = breakTimeCheck(Convert.ToDouble(scheduleParam["lunchTime"]), Convert.ToDouble(scheduleParam["lunchEndTime"]), Convert.ToDouble(time1), Convert.ToDouble(time2), Convert.ToDouble(scheduleParam["startTime"]));
                bool isStartLunchTime = breakTimeSlot == "s";
                if (isStartLunchTime)
                {
                    // Shifts the start by breakDuration minutes and carries any overflow into
                    // hours. For example, "13.20" with a 60-minute break gives minute 80, which
                    // becomes hour 14, minute 20, written as "14.20".
                    string[] arr = time1.Split('.');
                    Int16 _hours = Convert.ToInt16(arr[0]);
                    double _minute = Convert.ToInt16(scheduleParam["breakDuration"]);
                    bool hasMinutes = arr.Length > 1;
                    if (hasMinutes)
                        _minute += Convert.ToInt16(arr[1]);
                    bool _updateApptTime = _minute >= 60;
                    if (_updateApptTime)
                    {
                        _hours = Convert.ToInt16(_hours + Math.Floor(_minute / 60));
                        _minute = _minute % 60;
                    }
                    // Minutes from 1 to 9 get a leading zero, so 5 minutes is written ".05" rather
                    // than ".5". A ".5" would read back as 50 minutes later on. Zero minutes is
                    // written as ".0".
                    bool _isSystemFormat1 = _minute <= 9 && _minute > 0;
                    if (_isSystemFormat1)
                        time1 = _hours + ".0" + _minute;
                    else
                        time1 = _hours + "." + _minute;

                    // When lunch overlaps the start, the end moves by the same break so the
                    // appointment keeps its length.
                    arr = time2.Split('.');
                    _hours = Convert.ToInt16(arr[0]);
                    _minute = Convert.ToInt16(scheduleParam["breakDuration"]);
                    hasMinutes = arr.Length > 1;
                    if (hasMinutes)
                        _minute += Convert.ToDouble(arr[1]);
                    _updateApptTime = _minute >= 60;
                    if (_updateApptTime)
                    {
                        _hours = Convert.ToInt16(_hours + Math.Floor(_minute / 60));
                        _minute = _minute % 60;
                    }
                    _isSystemFormat1 = _minute <= 9 && _minute > 0;
                    if (_isSystemFormat1)
                        time2 = _hours + ".0" + _minute;
                    else
                        time2 = _hours + "." + _minute;
                }
                else
                {
                    // When lunch falls only at the end, just the end is pushed back, so the
                    // appointment stretches across the break.
                    bool breakTimeTimeSlotEnd = breakTimeSlot == "e";
                    if (breakTimeTimeSlotEnd)
                    {
                        string[] arr = time2.Split('.');
                        Int16 _hours = Convert.ToInt16(arr[0]);
                        double _minute = Convert.ToInt16(scheduleParam["breakDuration"]);
                        bool hasMinutes = arr.Length > 1;
                        if (hasMinutes)
                            _minute += Convert.ToDouble(arr[1]);
                        bool _updateApptTime = _minute >= 60;
                        if (_updateApptTime)
                        {
                            _hours = Convert.ToInt16(_hours + Math.Floor(_minute / 60));
                            _minute = _minute % 60;
                        }

                        bool _isSystemFormat1 = _minute <= 9 && _minute > 0;
                        if (_isSystemFormat1)
                            time2 = _hours + ".0" + _minute;
                        else
                            time2 = _hours + "." + _minute;
                    }
                    else
                        schedule.ApptTime = Convert.ToDouble(time2);
                }

                // The returned value is the end time after any lunch shift, in hours.minutes form.
                time = Convert.ToDouble(time2);
                // The start date is fromDate plus the day offset, then moved forward past any
                // holiday weekday. Next, the hour part and the minute part of time1 are added
                // separately, because the fractional digits are minutes.
                DateTime fromDate = Convert.ToDateTime(scheduleParam["fromDate"]);
                fromDate = fromDate.AddDays(Convert.ToDouble(scheduleParam["totalScheduleDays"]));
                List<string> holidays = (List<string>)scheduleParam["holidays"];
                fromDate = extendSchedulingDate(fromDate, true, holidays, Convert.ToInt16(scheduleParam["totalScheduleDays"]), Convert.ToDouble(scheduleParam["period"]));
                string[] _arr = time1.Split('.');
                fromDate = fromDate.AddHours(Convert.ToDouble(_arr[0]));
                fromDate = fromDate.AddSeconds(0);
                bool doAddMinutes = _arr.Length > 1;
                if (doAddMinutes)
                    fromDate = fromDate.AddMinutes(Convert.ToDouble(_arr[1]));

                schedule.AppointmentStartDate = fromDate;
                schedule.Date = fromDate.ToString("yyyy-MM-dd");

                // The end DateTime is rebuilt from fromDate in the same way, using time2, so start
                // and end fall on the same holiday-adjusted date.
                fromDate = Convert.ToDateTime(scheduleParam["fromDate"]);
                fromDate = fromDate.AddDays(Convert.ToDouble(scheduleParam["totalScheduleDays"]));
                fromDate = extendSchedulingDate(fromDate, true, holidays, Convert.ToInt16(scheduleParam["totalScheduleDays"]), Convert.ToDouble(scheduleParam["period"]));
                _arr = time2.Split('.');
                fromDate = fromDate.AddHours(Convert.ToDouble(_arr[0]));
                fromDate = fromDate.AddSeconds(0);
                doAddMinutes = _arr.Length > 1;
                if (doAddMinutes)
                    fromDate = fromDate.AddMinutes(Convert.ToDouble(_arr[1]));

                schedule.AppointmentEndDate = fromDate;
                scheduleInfoList.Add(schedule);
            }
            catch (Exception exc)
            {
                // Any failure surfaces as a plain Exception that carries only the original message
                // text.
                throw new Exception(exc.Message);
            }
            return time;
        }


        /// <summary>
        /// Adds a minute offset to an hours.minutes start time and returns the resulting clock time
        /// as an "H.MM" string, rounded up to the next five minutes. If an exception occurs, the
        /// result is an empty string.
        /// </summary>
        private string CalculateHours(double statime, double time)
        {
            string _Result = string.Empty;
            try
            {
                // Fractional minutes round up first, so an offset of 47.2 minutes counts as 48.
                time = Math.Ceiling(time);
                // Uses the invariant culture so the split is always on '.'. A whole start time
                // such as 9.0 prints as "9" and yields no minute part.
                string[] _starTime = statime.ToString(System.Globalization.CultureInfo.InvariantCulture).Split('.');
                double _totalTime = Convert.ToInt16((Convert.ToDouble(_starTime[0]) * 60) + time);
                // A single fraction digit is read as tens of minutes: 9.3 gives 30 minutes, while
                // 9.05 gives 5 minutes. For example, start 9.3 with offset 48 gives 540 + 48 + 30
                // = 618 total minutes.
                bool hasMinutes = _starTime.Length > 1;
                if (hasMinutes)
                    _totalTime += Convert.ToDouble(_starTime[1].Length == 1 ? (Convert.ToDouble(_starTime[1]) * 10) : Convert.ToDouble(_starTime[1]));

                // The hours are the integer part of total/60. Continuing the example, 618/60 =
                // 10.3 gives 10 hours and 18 minutes left over.
                decimal _k = Convert.ToDecimal((_totalTime) / 60);
                Int32 _hours = Convert.ToInt16(_k.ToString(System.Globalization.CultureInfo.InvariantCulture).Split('.')[0]);
                double _minute = (_totalTime - (_hours * 60));

                // Remaining minutes round up to the next multiple of five, so 18 becomes 20 and
                // the example returns "10.20". Zero minutes stays zero.
                bool _updateMinute5 = _minute > 0;
                if (_updateMinute5)
                {
                    bool _lessThanEqual5 = _minute <= 5;
                    if (_lessThanEqual5)
                        _minute = 5;
                    else
                    {
                        bool _lessThanEqual10 = _minute <= 10;
                        if (_lessThanEqual10)
                            _minute = 10;
                        else
                        {
                            bool _lessThanEqual15 = _minute <= 15;
                            if (_lessThanEqual15)
                                _minute = 15;
                            else
                            {
                                bool _lessThanEqual20 = _minute <= 20;
                                if (_lessThanEqual20)
                                    _minute = 20;
                                else
                                {
                                    bool _lessThanEqual25 = _minute <= 25;
                                    if (_lessThanEqual25)
                                        _minute = 25;
                                    else
                                    {
                                        bool _lessThanEqual30 = _minute <= 30;
                                        if (_lessThanEqual30)
                                            _minute = 30;
                                        else
                                        {
                                            bool _lessThanEqual35 = _minute <= 35;
                                            if (_lessThanEqual35)
                                                _minute = 35;
                                            else
                                            {
                                                bool _lessThanEqual40 = _minute <= 40;
                                                if (_lessThanEqual40)
                                                    _minute = 40;
                                                else
                                                {
                                                    bool _lessThanEqual45 = _minute <= 45;
                                                    if (_lessThanEqual45)
                                                        _minute = 45;
                                                    else
                                                    {
                                                        bool _lessThanEqual50 = _minute <= 50;
                                                        if (_lessThanEqual50)
                                                            _minute = 50;
                                                        else
                                                        {
                                                            bool _lessThanEqual55 = _minute <= 55;
                                                            if (_lessThanEqual55)
                                                                _minute = 55;
                                                            else
                                                            {
                                                                // Minutes above 55 roll over to the next whole hour.
                                                                _minute = 0;
                                                                _hours++;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }


                }
                _Result = _hours + (_minute > 0 && _minute <= 9 ? ".0" : ".") + _minute;
            }
            catch (Exception)
            {

            }
            return _Result;
        }

        /// <summary>
        /// Compares hours.minutes doubles for lunch start and end, appointment start and end, and
        /// day start. It returns "s" or "e" from the first rule that matches, otherwise an empty
        /// string.
        /// </summary>
        private string breakTimeCheck(double slunchtime, double elunchtime, double sappointment, double eappointment, double stime)
        {
            // Lunch has begun by the appointment start, or by the day's start, and lasts past the
            // appointment start. For example, lunch 13.0–14.0 with an appointment starting at
            // 13.30 gives "s".
            if ((slunchtime <= sappointment || slunchtime <= stime) && elunchtime > sappointment)
                return "s";
            // Lunch starts before the appointment ends and runs to or past its end. For example,
            // an appointment from 12.30 to 13.20 against lunch 13.0–14.0 gives "e".
            if (slunchtime < eappointment && elunchtime >= eappointment)
                return "e";
            // Lunch starts inside the appointment.
            if (sappointment <= slunchtime && eappointment > slunchtime)
                return "e";
            // The appointment starts at or after lunch start on a day that began before lunch.
            // This includes an appointment wholly after lunch, such as 14.30 with lunch 13.0–14.0
            // and day start 9.0, which is still shifted by the break.
            if (sappointment >= slunchtime && stime <= slunchtime)
                return "s";
            return "";
        }

        /// <summary>
        /// Recursively advances one day at a time while the date's weekday number is in the holiday
        /// list. Sunday is "0", so a list of "0" and "6" moves a Saturday to the following Monday.
        /// A non-holiday date comes back unchanged.
        /// </summary>
        private DateTime extendSchedulingDate(DateTime nextdate, bool fromstartorend, List<string> lstHolidays, int totalscheduledays, double period)
        {
            if (lstHolidays.IndexOf(((int)nextdate.DayOfWeek).ToString()) > -1)
            {
                nextdate = nextdate.AddDays(1);

                if (fromstartorend)
                {
                    totalscheduledays++;
                    period++;
                }

                return extendSchedulingDate(nextdate, fromstartorend, lstHolidays, totalscheduledays, period);
            }
            else
                return nextdate;
        }

        #endregion


        /// <summary>
        /// Runs a FetchXML query against the organization service and returns whatever
        /// RetrieveMultiple returns. Any exception is rethrown with its stack intact.
        /// </summary>
        public EntityCollection RetrieveRec(IOrganizationService service)
        {

            EntityCollection _retVal = null;
            string strFetchXml = string.Empty;


            try
            {
                // Selects accounts whose address1_country equals "india" and whose
                // numberofemployees equals 1990, sorted by name ascending. The query returns name,
                // contact, phone, address and latitude/longitude columns.
                strFetchXml = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>\r\n" +
                  "                  <entity name='account'>\r\n" +
                  "                    <attribute name='name' />\r\n" +
                  "                     <attribute name='address1_city' />\r\n" +
                  "                    <attribute name='primarycontactid' />\r\n" +
                  "                    <attribute name='telephone1' />\r\n" +
                  "                    <attribute name='accountid' />\r\n" +
                  "                    <attribute name='address1_longitude' />\r\n" +
                  "                    <attribute name='address1_latitude' />\r\n" +
                  "                    <attribute name='address1_line1' />\r\n" +
                  "                    <attribute name='address1_stateorprovince' />\r\n" +
                  "                    <attribute name='address1_country' />\r\n" +
                  "                    <order attribute='name' descending='false' />\r\n" +
                  "                    <filter type='and'>\r\n" +
                  "                      <condition attribute='address1_country' operator='eq' value='india' />\r\n" +
                  "                      <condition attribute='numberofemployees' operator='eq' value='1990' />\r\n" +
                  "                    </filter>\r\n                  " +
                  "</entity>\r\n" +
                  "                </fetch>";
                FetchExpression fetch = new FetchExpression(strFetchXml);

                _retVal = service.RetrieveMultiple(fetch);


            }
            catch (Exception)
            {

                throw;

            }
            return _retVal;
        }



    }
}
