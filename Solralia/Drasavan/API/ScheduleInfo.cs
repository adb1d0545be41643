using System;

namespace Solralia.Drasavan.API
{
    /// <summary>One appointment of an auto-schedule, as getlistofpaths and insertdatainList build it.</summary>
    public class ScheduleInfo
    {
        public string From { get; set; }
        public string To { get; set; }
        public string EntityId { get; set; }
        public string Name { get; set; }
        public string Date { get; set; }
        public double Distance { get; set; }
        public double Time { get; set; }
        public double Day { get; set; }
        public double ApptTime { get; set; }
        public DateTime AppointmentStartDate { get; set; }
        public DateTime AppointmentEndDate { get; set; }
    }

    /// <summary>One appointment of the Schedule output, written with DataContractJsonSerializer.</summary>
    public class FinalScheduleInfo
    {
        public string Name { get; set; }
        public string AppointmentStartDate { get; set; }
        public string AppointmentEndDate { get; set; }
        public string EntityId { get; set; }
        public double ApptTime { get; set; }
        public double Distance { get; set; }
    }
}
