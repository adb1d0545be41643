/*
 * Data contracts that JSON time zone results deserialize into. A RESTTimeZone resource holds
 * arrays of TimeZoneAtLocation, and each of those pairs a place name with its TimeZone entries.
 * Each TimeZone entry carries a generic name and an abbreviation.
 */
using System.Runtime.Serialization;
namespace BingMapsRESTService.Common.JSON
{
    #region Timezone Service
    /// <summary>
    /// Inherits from Resource, so time zone results travel in the same resource arrays as other
    /// REST results.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/search/local/ws/rest/v1")]
    public class RESTTimeZone : Resource
    {
        /// <summary>
        /// Name binds each property to its JSON key whatever the C# casing, and EmitDefaultValue =
        /// false leaves null members out when serializing.
        /// </summary>
        [DataMember(Name = "timeZoneAtLocation", EmitDefaultValue = false)]
        public TimeZoneAtLocation[] timeZoneAtLocation { get; set; }
        [DataMember(Name = "timeZone", EmitDefaultValue = false)]
        public TimeZone[] timeZone { get; set; }

    }
    [DataContract]
    public class TimeZoneAtLocation
    {
        [DataMember(Name = "placeName", EmitDefaultValue = false)]
        public string placeName { get; set; }
        [DataMember(Name = "timeZone", EmitDefaultValue = false)]
        public TimeZone[] timeZone { get; set; }
    }
    [DataContract]
    public class TimeZone
    {
        [DataMember(Name = "genericName", EmitDefaultValue = false)]
        public string GenericName { get; set; }
        [DataMember(Name = "abbreviation", EmitDefaultValue = false)]
        public string Abbreviation { get; set; }
    }
    #endregion
}
