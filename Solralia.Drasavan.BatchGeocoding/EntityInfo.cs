namespace Solralia.Drasavan.BatchGeocoding
{
    /// <summary>
    /// One record's geocoding result, as read from the Bing Geocode Dataflow output
    /// </summary>
    public class EntityInfo
    {
        public string EntityName;
        public string Id;
        public string Status;
        public string Latitude;
        public string Longitude;
        public string Description;
    }
}
