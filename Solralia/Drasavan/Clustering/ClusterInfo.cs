/*
 * Holds one geographic record exchanged as JSON with the clustering code, covering position,
 * cluster and entity fields.
 */
using Microsoft.Xrm.Sdk.Messages;

namespace Solralia.Drasavan.Clustering
{
    public class ClusterInfo
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary>
        /// Stored as a double; ClusteringHandler writes the 0-based cluster index here.
        /// </summary>
        public double ClusterNumber { get; set; }
        public string EntityId { get; set; }
        public string EntityType { get; set; }

        public string Name { get; set; }

        public string Region { get; set; }

        public string TempTerritoryId { get; set; }

        public string Color { get; set; }
    }
}
