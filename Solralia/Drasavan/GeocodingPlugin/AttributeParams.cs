namespace Solralia.Drasavan.GeocodingPlugin
{
    /// <summary>The address fields of an entity, by the names its lorleza_entitymap record gives them.</summary>
    public class InputAttributeParams
    {
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string AddressLine3 { get; set; }
        public string City { get; set; }
        public string County { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
        public string ZipCode { get; set; }
    }

    /// <summary>The address of a record: the values of its address fields.</summary>
    public class InputAddress : InputAttributeParams
    {
    }

    /// <summary>The latitude and longitude fields of an entity, by the names its lorleza_entitymap record gives them.</summary>
    public class OutputAttributeParams
    {
        public string Latitude { get; set; }
        public string Longitude { get; set; }
    }
}
