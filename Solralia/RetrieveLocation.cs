/*
 * Plain data holder pairing a latitude and longitude with a rating string.
 */
namespace Solralia
{
    public class RetrieveLocation
    {
        public decimal latitude { get; set; }
        public decimal longitude { get; set; }
        public string rating { get; set; }
    }
}
