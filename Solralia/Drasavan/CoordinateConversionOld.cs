namespace Solralia.Drasavan
{
    /// <summary>
    /// Represents a latitude/longitude coordinate
    /// </summary>
    public class Coordinate
    {
        /// <summary>
        /// Constructs an instance of the Coordinate class
        /// </summary>
        /// <param name="lat">The latitude</param>
        /// <param name="lon">The longitude</param>
        public Coordinate(double lat, double lon)
        {
            // Values are stored exactly as passed, with no range check or wrapping, so NaN or
            // out-of-range values pass through unchanged.
            this.Latitude = lat;
            this.Longitude = lon;
        }

        /// <summary>
        /// Gets or sets the latitude
        /// </summary>
        public double Latitude { get; set; }

        /// <summary>
        /// Gets or sets the longitude
        /// </summary>
        public double Longitude { get; set; }
    }
}
