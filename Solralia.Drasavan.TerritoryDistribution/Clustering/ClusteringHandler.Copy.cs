/*
 * Splits geographic records into a requested number of clusters of roughly equal size, using a
 * balanced k-means. ClusterSameSize turns the JSON records into seven-slot object arrays and
 * records their bounding box. It then places every centroid at the box centre and runs Clustering,
 * which repeats distance calculation, assignment with size rebalancing, refilling of empty
 * clusters and centroid averaging. The working arrays are instance state shared by all these steps
 * and rebuilt by ClusterSameSize, so calls on one instance must not overlap. GetClusterData writes
 * the points back as JSON, and the FetchXML helpers read account records page by page.
 */
namespace Solralia.Drasavan.Clustering
{
    public class ClusteringHandler
    {
        // various data
        private int MIN = 0;
        /// <summary>
        /// MAX and LEN, with MIN above, are row indexes into minmaxlens: row MIN holds the smallest
        /// coordinates seen, MAX the largest, LEN their difference.
        /// </summary>
        private int MAX = 1;
        private int LEN = 2;
        /// <summary>
        /// X and Y index the columns of minmaxlens and centroids and also the first two slots of a
        /// point, which hold latitude and longitude respectively.
        /// </summary>
        private int X = 0;
        private int Y = 1;

        private int RESOLUTION = 300;
        private System.Random RANDOM = new System.Random();

        /// <summary>
        /// Each centroid is a two-element array in the same latitude, longitude order as the
        /// points; k comes from clusterSize.
        /// </summary>
        private double[][] centroids = null; // centroids of k clusters
        /// <summary>
        /// Slots 3 to 6 carry entity id, entity type, name and region through unchanged, so
        /// GetClusterData can write them back.
        /// </summary>
        private object[][] points = null; // dataset: [0] - x, [1] - y, [2] - cluster assignment

        /// <summary>
        /// Bounding box indexed [MIN|MAX|LEN][X|Y]; ClusterSameSize rebuilds it with infinities so
        /// that the first point sets both bounds.
        /// </summary>
        private double[][] minmaxlens = null;
        /// <summary>
        /// When true, makeAssignments calls remakeAssignments whenever a cluster's running count
        /// passes idealCount.
        /// </summary>
        private bool equalClusterSize = true; // try to distribute points among clusters equally
        /// <summary>
        /// Target points per cluster, computed as points.Length / centroids.Length with integer
        /// division, so 10 points in 3 clusters gives 3 and one cluster must end up above it.
        /// </summary>
        protected int idealCount;

        // working data for k-means calculation
        // distances[centroid][point] - distance between centroid # and point #
        protected double[][] distances;

        // assignments[point] - centroid index
        protected int[] assignments;

        // to avoid re-calculation of distances and centroid moving steps
        protected bool[] changed;

        // how many points assigned to each centroid
        protected int[] counts;

        // if centroid i stopped moving
        protected bool[] done;

        // how many points has changed cluster assignment
        protected int move = 0;
        // number of max iterations, stop even if we did not yet reach convergence
        protected int iteration = 128;

        private string tracingString = "";

        private string finalClusterJSONString = string.Empty;

        /// <summary>
        /// Counts how often makeAssignments triggered rebalancing; it accumulates across runs on
        /// the same instance because nothing resets it.
        /// </summary>
        protected int makeAssignmentCounter;

        /// <summary>
        /// k, the number of clusters; ClusterSameSize overwrites this default with
        /// numberOfTerritory before centroids are generated.
        /// </summary>
        private int clusterSize = 5;

        /// <summary>
        /// Returns the input records as a JSON array with ClusterNumber set to each record's
        /// 0-based cluster index. Any failure surfaces as a plain Exception carrying only the
        /// original message.
        /// </summary>
        public string ClusterSameSize(Microsoft.Xrm.Sdk.IOrganizationService service, string recordsJSON, int numberOfTerritory)
        {
            try
            {
                minmaxlens = new double[][] { new double[] { double.PositiveInfinity, double.PositiveInfinity }, new double[] { double.NegativeInfinity, double.NegativeInfinity }, new double[2] };
                System.Collections.ArrayList _lstSameSize = new System.Collections.ArrayList();
                System.Collections.ArrayList _lstRecs = new System.Collections.ArrayList();
                ClusterInfo[] recs = GetRecordsJSON(recordsJSON);
                clusterSize = numberOfTerritory;
                foreach (var x in recs)
                {
                    object[] rec = new object[7];
                    try
                    {
                        rec[X] = x.Latitude;
                        rec[Y] = x.Longitude;
                        rec[2] = x.ClusterNumber;
                        rec[3] = x.EntityId;
                        rec[4] = x.EntityType;
                        rec[5] = x.Name;
                        rec[6] = x.Region;
                    }
                    catch (System.Exception ex)
                    {
                    }
                    _lstSameSize.Add(rec);
                    if (System.Convert.ToDouble(rec[X]) < minmaxlens[MIN][X])
                    {
                        minmaxlens[MIN][X] = System.Convert.ToDouble(rec[X]);
                    }
                    if (System.Convert.ToDouble(rec[Y]) < minmaxlens[MIN][Y])
                    {
                        minmaxlens[MIN][Y] = System.Convert.ToDouble(rec[Y]);
                    }
                    if (System.Convert.ToDouble(rec[X]) > minmaxlens[MAX][X])
                    {
                        minmaxlens[MAX][X] = System.Convert.ToDouble(rec[X]);
                    }
                    if (System.Convert.ToDouble(rec[Y]) > minmaxlens[MAX][Y])
                    {
                        minmaxlens[MAX][Y] = System.Convert.ToDouble(rec[Y]);
                    }
                }
                // Extent per axis; for example, latitudes from 40 to 42 give LEN[X] = 2 and a
                // starting centroid latitude of 41.
                minmaxlens[LEN][X] = ((minmaxlens[MAX][X]) - (minmaxlens[MIN][X]));
                minmaxlens[LEN][Y] = ((minmaxlens[MAX][Y]) - (minmaxlens[MIN][Y]));
                points = (object[][])_lstSameSize.ToArray(typeof(object[]));
                // GenerateCentroid needs minmaxlens and clusterSize already set, and Clustering
                // needs both points and centroids, hence this order.
                GenerateCentroid();
                this.Clustering();
                finalClusterJSONString = GetClusterData(service);
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
            return finalClusterJSONString;
        }

        /// <summary>
        /// Reads a JSON array of ClusterInfo objects from the string's UTF-8 bytes with
        /// DataContractJsonSerializer; errors are rethrown as a plain Exception holding the
        /// original message.
        /// </summary>
        public ClusterInfo[] GetRecordsJSON(string recordsJSON)
        {
            ClusterInfo[] retRecords = null;
            try
            {
                var objDataCtrSerializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(ClusterInfo[]));
                System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(recordsJSON));
                memoryStream.Position = 0;
                retRecords = (ClusterInfo[])objDataCtrSerializer.ReadObject(memoryStream);
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
            return retRecords;
        }

        /// <summary>
        /// Serializes the whole array with DataContractJsonSerializer and returns the text the
        /// serializer wrote.
        /// </summary>
        public string GetFinalClusterRecJSON(ClusterInfo[] recordsJSON)
        {
            string retRecords = string.Empty;
            try
            {
                var objDataCtrSerializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(ClusterInfo[]));
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                builder.Append("[");
                System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                System.IO.StreamReader sReader = null;
                objDataCtrSerializer.WriteObject(memoryStream, recordsJSON);
                memoryStream.Position = 0;
                sReader = new System.IO.StreamReader(memoryStream);
                retRecords = sReader.ReadToEnd();
                builder.Append(retRecords);
                builder.Append("]");
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
            return retRecords;
        }

        /// <summary>
        /// Same serialization as GetFinalClusterRecJSON, applied to a single TerritoryInformation
        /// object.
        /// </summary>
        public string GetTerrInfoJSON(TerritoryInformation territoryInformation)
        {
            string retRecords = string.Empty;
            try
            {
                var objDataCtrSerializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(TerritoryInformation));
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                builder.Append("[");
                System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                System.IO.StreamReader sReader = null;
                objDataCtrSerializer.WriteObject(memoryStream, territoryInformation);
                memoryStream.Position = 0;
                sReader = new System.IO.StreamReader(memoryStream);
                retRecords = sReader.ReadToEnd();
                builder.Append(retRecords);
                builder.Append("]");
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
            return retRecords;
        }

        /// <summary>
        /// Places all k centroids on the centre of the bounding box. Every point therefore starts
        /// equally far from every centroid, and tie-breaking decides the first assignments.
        /// </summary>
        private void GenerateCentroid()
        {
            try
            {
                var k = clusterSize;
                centroids = new double[k][]; // centroids of k clusters
                for (int i = 0; i < k; i++)
                {

                    centroids[i] = new double[2];
                }
                for (int i = 0; i < k; i++)
                {
                    centroids[i][X] = minmaxlens[MIN][X] + ((minmaxlens[LEN][X]) / 2);
                    centroids[i][Y] = minmaxlens[MIN][Y] + ((minmaxlens[LEN][Y]) / 2);
                }
            }
            catch (System.Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Allocates the per-run arrays and makes a first assignment. It then repeats refill, move,
        /// measure and reassign while anything moved, for at most iteration rounds.
        /// </summary>
        private void Clustering()
        {
            move = 0;
            try
            {
                if (centroids.Length != 0)
                {
                    // Integer division; with zero centroids idealCount is 0 and no point gets
                    // assigned, because nearestCentroid returns -1 for each one.
                    idealCount = points.Length / centroids.Length;
                }
                else { idealCount = 0; }

                distances = new double[centroids.Length][];
                for (var i = 0; i < centroids.Length; i++)
                {
                    distances[i] = new double[points.Length];
                }

                this.assignments = new int[this.points.Length];
                // -1 marks a point with no cluster yet, so its first assignment counts as a move
                // and flags no old centroid.
                arrayIntFill(this.assignments, -1);
                this.changed = new bool[this.centroids.Length];
                // All flags start true so that the first calculateDistances fills every row.
                arrayFill(this.changed, true);
                this.counts = new int[this.centroids.Length];
                this.done = new bool[this.centroids.Length];

                // calculate distances between each point and each centroid
                this.calculateDistances(this.changed, this.distances, this.centroids, this.points);

                // assign each point to the closest centroid
                System.DateTime timeBeforeMakingAssignment = System.DateTime.Now;
                this.move = this.makeAssignments();
                System.DateTime timeAfterMakingAssignment = System.DateTime.Now;


                var timeTaken = timeBeforeMakingAssignment.Subtract(timeAfterMakingAssignment);
                var iterRet = 0;
                // Stops on the first round with no moves, or after iteration rounds; iterRet is
                // compared before it is incremented, so the body runs at most 128 times.
                while (this.move > 0 && iterRet++ < this.iteration)
                {
                    // Refilling happens only when there are at least as many points as clusters.
                    // Its result replaces move and the later assignment count is added to it, so a
                    // round that neither refills nor reassigns ends the loop.
                    if (points.Length >= centroids.Length)
                    {
                        this.move = fillEmptyCentroids();
                    }
                    // Centroids move first, and distances must be recomputed from the new
                    // positions before makeAssignments reads them.
                    this.moveCentroids(this.changed, this.assignments, this.centroids, this.points);
                    this.calculateDistances(this.changed, this.distances, this.centroids, this.points);
                    this.move += this.makeAssignments();
                }
            }
            catch (System.Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Fills distances[c][p] for every point, only in the rows of centroids whose changed flag
        /// is set; other rows keep their previous values.
        /// </summary>
        public void calculateDistances(bool[] changed, double[][] distances, double[][] centroids, object[][] points)
        {
            try
            {
                for (var c = 0; c < centroids.Length; c++)
                {
                    if (!changed[c]) continue;
                    var centroid = centroids[c];
                    for (var p = 0; p < points.Length; p++)
                    {
                        var point = points[p];
                        distances[c][p] = this.distance(centroid, point);
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        /// <summary>
        /// Euclidean distance over the slots both arrays share. A centroid has two slots, so only
        /// latitude and longitude count and slot 2 is ignored. Example: centroid (0, 0) and point
        /// (3, 4) give sqrt(9 + 16) = 5; coordinates are treated as plain planar numbers.
        /// </summary>
        public double distance(double[] p1, object[] p2)
        {
            var sum = 0.0;
            for (var i = 0; i < p1.Length && i < p2.Length; i++)
            {
                var delta = System.Math.Pow(System.Math.Abs(System.Convert.ToDouble(p1[i]) - System.Convert.ToDouble(p2[i])), 2);
                sum += delta;
            }
            return System.Math.Sqrt(sum);
        }

        /// <summary>
        /// Reassigns each point, in index order, to its nearest centroid and returns how many
        /// assignments changed, including moves made by remakeAssignments. counts is zeroed first
        /// and grows as points are visited, so the idealCount check compares against the points
        /// seen so far in this pass.
        /// </summary>
        protected int makeAssignments()
        {
            var moved = 0;
            try
            {
                arrayIntFill(this.counts, 0);
                for (var pointIndex = 0; pointIndex < this.points.Length; pointIndex++)
                {
                    var centroidIndex = this.nearestCentroid(pointIndex);
                    // -1 comes back only when no stored distance is below infinity, for example
                    // with no centroids or NaN distances; such a point keeps its old assignment
                    // and is not counted.
                    if (centroidIndex == -1) continue;
                    if (this.assignments[pointIndex] != centroidIndex)
                    {
                        // register changed centroid for distance recalculation - old and new
                        if (this.assignments[pointIndex] != -1)
                        {
                            this.changed[this.assignments[pointIndex]] = true;
                        }
                        this.changed[centroidIndex] = true;
                        this.assignments[pointIndex] = centroidIndex;
                        // Slot 2 of the point mirrors assignments so GetClusterData can output the
                        // cluster number.
                        this.points[pointIndex][2] = centroidIndex;
                        ++moved;
                    }
                    this.counts[centroidIndex]++;
                    // Example: 10 points and 5 clusters give idealCount 2. Because all centroids
                    // start in one spot, ties send points to centroid 0, and when its count
                    // reaches 3 one of its points is handed to another cluster.
                    if (equalClusterSize && this.counts[centroidIndex] > idealCount)
                    {
                        // try to remake assignments for given cluster
                        makeAssignmentCounter++;
                        moved += this.remakeAssignments(centroidIndex);
                    }
                }
            }
            catch (System.Exception)
            {
                throw;
            }
            return moved;
        }

        /// <summary>
        /// Shrinks cluster cc by one point. Over every point in cc and every other cluster not
        /// marked done, it finds the pair with the smallest distance and moves that point. If the
        /// receiver then exceeds idealCount, it is shrunk in turn with cc excluded; each level
        /// excludes one more cluster, so recursion depth is bounded by the cluster count. Returns
        /// the number of moves, 0 when no candidate exists.
        /// </summary>
        protected int remakeAssignments(int cc)
        {
            var moved = 0;
            var dd = double.PositiveInfinity;
            int newCentroidIndex = -1;
            int newPointIndex = -1;
            try
            {
                for (var pointIndex = 0; pointIndex < this.points.Length; pointIndex++)
                {
                    if (this.assignments[pointIndex] != cc) continue; // only points assigned to given cluster can be moved to another cluster
                    for (var centroidIndex = 0; centroidIndex < this.centroids.Length; centroidIndex++)
                    {
                        if (centroidIndex == cc || this.done[centroidIndex]) continue; // do not move to the cluster which is being shrinked or stopped clustering

                        var d = this.distances[centroidIndex][pointIndex];
                        // The strict comparison keeps the first pair on ties, lowest point index
                        // and then lowest cluster index. With identical centroids, the first point
                        // of cc goes to the lowest-numbered other cluster.
                        if (d < dd)
                        {
                            // find new cluster which has most closest point to the cluster being shrinked
                            dd = d;
                            newCentroidIndex = centroidIndex;
                            newPointIndex = pointIndex;
                        }
                    }
                }
                if (newCentroidIndex != -1 && newPointIndex != -1)
                {
                    // move point to new cluster
                    if (this.assignments[newPointIndex] != newCentroidIndex)
                    {
                        // register changed centroid for distance recalculation - old and new
                        if (this.assignments[newPointIndex] != -1)
                        {
                            this.changed[this.assignments[newPointIndex]] = true;
                        }
                        this.changed[newCentroidIndex] = true;
                        this.assignments[newPointIndex] = newCentroidIndex;
                        this.points[newPointIndex][2] = newCentroidIndex;
                        ++moved;
                    }
                    // Counts are adjusted here directly so the caller's running totals stay in
                    // step with the move.
                    this.counts[cc]--;
                    this.counts[newCentroidIndex]++;
                    if (this.counts[newCentroidIndex] > idealCount)
                    {
                        // prohibit new cluster to lose points - we are trying to get ideal clustering
                        this.done[cc] = true;
                        // The receiver is rebalanced while cc is excluded, so the point cannot be
                        // sent straight back. done[cc] is cleared afterwards so later rebalancing
                        // may use cc again.
                        moved += this.remakeAssignments(newCentroidIndex);
                        this.done[cc] = false;
                    }
                }
            }
            catch (System.Exception)
            {
                throw;
            }
            return moved;
        }

        /// <summary>
        /// Index of the centroid with the smallest stored distance to point p. Ties go to the
        /// lowest index, and -1 is returned when no distance is below infinity.
        /// </summary>
        protected int nearestCentroid(int p)
        {
            var minDistance = double.PositiveInfinity;
            var centroidIndex = -1;
            try
            {
                for (var c = 0; c < this.centroids.Length; c++)
                {
                    var d = this.distances[c][p];
                    if (d < minDistance)
                    {
                        minDistance = d;
                        centroidIndex = c;
                    }
                }
            }
            catch (System.Exception)
            {
                throw;
            }
            return centroidIndex;
        }

        /// <summary>
        /// Among the points currently in cluster inc, returns the one closest to centroid fromc, or
        /// -1 if inc has no points.
        /// </summary>
        protected int nearestPoint(int inc, int fromc)
        {
            var minDistance = double.PositiveInfinity;
            var pointIndex = -1;
            try
            {
                for (var i = 0; i < this.points.Length; i++)
                {
                    if (this.assignments[i] != inc) continue;
                    var d = this.distances[fromc][i];
                    if (d < minDistance)
                    {
                        minDistance = d;
                        pointIndex = i;
                    }
                }
            }
            catch (System.Exception)
            {
                throw;
            }
            return pointIndex;
        }

        /// <summary>
        /// Cluster with the most points other than except, with ties going to the lowest index.
        /// maxDistance holds a count and starts at 0, so -1 comes back when every other cluster is
        /// empty.
        /// </summary>
        protected int largestCentroid(int except)
        {
            var centroidIndex = -1;
            var maxDistance = 0;
            try
            {
                for (var c = 0; c < this.centroids.Length; c++)
                {
                    if (c == except) continue;
                    if (this.counts[c] > maxDistance)
                    {
                        maxDistance = this.counts[c];
                        centroidIndex = c;
                    }
                }
            }
            catch (System.Exception)
            {
                throw;
            }
            return centroidIndex;
        }

        /// <summary>
        /// Gives each empty cluster the point of the largest other cluster that lies nearest the
        /// empty centroid, and returns how many clusters were filled. counts is updated in place,
        /// so later empty clusters see earlier transfers: [6,0,0,2,2] becomes [5,1,0,2,2] and then
        /// [4,1,1,2,2].
        /// </summary>
        protected int fillEmptyCentroids()
        {
            int assignedCount = 0;
            try
            {
                for (var c = 0; c < this.centroids.Length; c++)
                {
                    if (this.counts[c] == 0)
                    {
                        var largestCentroidToShrink = largestCentroid(c);
                        var pointToUse = nearestPoint(largestCentroidToShrink, c);
                        this.assignments[pointToUse] = c;
                        this.points[pointToUse][2] = c;
                        this.counts[c]++;
                        this.counts[largestCentroidToShrink]--;
                        this.changed[c] = true;
                        this.changed[largestCentroidToShrink] = true;
                        assignedCount++;
                    }
                }
            }
            catch (System.Exception)
            {
                throw;
            }
            return assignedCount;
        }

        /// <summary>
        /// Moves each flagged centroid to the mean latitude and longitude of its assigned points.
        /// The first point found zeroes the centroid before summing, and a centroid with no points
        /// stays where it is. Example: points (10, 20) and (12, 24) move it to (11, 22).
        /// </summary>
        public void moveCentroids(bool[] changed, int[] assignments, double[][] centroids, object[][] points)
        {
            try
            {
                for (var c = 0; c < centroids.Length; c++)
                {
                    if (!changed[c]) continue;
                    var centroid = centroids[c];
                    var pcount = 0;
                    for (var p = 0; p < points.Length; p++)
                    {
                        if (assignments[p] != c) continue;
                        var point = points[p];
                        if (pcount++ == 0) arrayDoubleFill(centroid, 0);
                        for (var m = 0; m < centroid.Length && m < point.Length; m++)
                        {
                            centroid[m] += System.Convert.ToDouble(point[m]);
                        }
                    }
                    if (pcount > 0)
                    {
                        for (var m = 0; m < centroid.Length; m++)
                        {
                            centroid[m] /= pcount;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        /// <summary>
        /// Sets every element to value; moveCentroids uses it to zero a centroid before summing.
        /// </summary>
        public void arrayDoubleFill(double[] array, double value)
        {
            try
            {
                for (var i = 0; i < array.Length; i++)
                {
                    array[i] = value;
                }
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Boolean counterpart; Clustering uses it to flag every centroid as changed.
        /// </summary>
        public void arrayFill(bool[] array, bool value)
        {
            try
            {
                for (var i = 0; i < array.Length; i++)
                {
                    array[i] = value;
                }
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Integer counterpart, used to set assignments to -1 and to zero counts.
        /// </summary>
        public void arrayIntFill(int[] array, int value)
        {
            try
            {
                for (var i = 0; i < array.Length; i++)
                {
                    array[i] = value;
                }
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Rebuilds a ClusterInfo from each point's seven slots, with ClusterNumber now the
        /// assigned index, and serializes each one separately. Every object is preceded by a comma,
        /// and Remove(1, 1) drops the comma after the opening bracket: two points give "[,{a},{b}]"
        /// and then "[{a},{b}]".
        /// </summary>
        private string GetClusterData(Microsoft.Xrm.Sdk.IOrganizationService service)
        {
            var retRecords = string.Empty;
            try
            {
                var objDataCtrSerializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(ClusterInfo));
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                builder.Append("[");
                for (var i = 0; i <= points.Length - 1; i++)
                {
                    ClusterInfo retdata = new ClusterInfo();
                    System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                    System.IO.StreamReader sReader = null;
                    retdata.Latitude = System.Convert.ToDouble(points[i][0]);
                    retdata.Longitude = System.Convert.ToDouble(points[i][1]);
                    retdata.ClusterNumber = System.Convert.ToDouble(points[i][2]);
                    retdata.EntityId = System.Convert.ToString(points[i][3]);
                    retdata.EntityType = System.Convert.ToString(points[i][4]);
                    retdata.Name = System.Convert.ToString(points[i][5]);
                    retdata.Region = System.Convert.ToString(points[i][6]);

                    objDataCtrSerializer.WriteObject(memoryStream, retdata);
                    memoryStream.Position = 0;
                    sReader = new System.IO.StreamReader(memoryStream);
                    string ret = sReader.ReadToEnd();
                    builder.Append(",");
                    builder.Append(ret);
                }
                builder.Append("]");
                retRecords = builder.ToString();
                retRecords = retRecords.Remove(1, 1);
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
            return retRecords;
        }

        /// <summary>
        /// Reads account records whose name matches the query's LIKE pattern, one page at a time
        /// through RetrieveMultiple, until MoreRecords is false. Missing latitude or longitude
        /// becomes 0 and ClusterNumber starts at -1. Any exception ends the read and returns the
        /// records gathered so far.
        /// </summary>
        private System.Collections.Generic.List<ClusterInfo> GetRecords(Microsoft.Xrm.Sdk.IOrganizationService service)
        {
            System.Collections.Generic.List<ClusterInfo> data = new System.Collections.Generic.List<ClusterInfo>();
            Microsoft.Xrm.Sdk.EntityCollection getRecords = null;
            int page = 1;
            string cookie = null;
            string fetch = string.Empty;
            try
            {
                fetch = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                <entity name='account'>
                <attribute name='name' />
                <attribute name='address1_longitude' />
                <attribute name='address1_latitude' />
                <attribute name='accountid' />
                <order attribute='name' descending='false' />
                <filter type='and'>
                <condition attribute='name' operator='like' value='%10K[_]OtherState[_]Samesize[_]5[_]Cluster%' />
                </filter>
                </entity>
                </fetch>";

                while (true)
                {
                    // The page number is set as an attribute of the fetch element; cookie stays
                    // null, so no paging-cookie attribute is added.
                    fetch = CreateXml(fetch, cookie, page);

                    Microsoft.Xrm.Sdk.Query.FetchExpression Query = new Microsoft.Xrm.Sdk.Query.FetchExpression(fetch);
                    getRecords = service.RetrieveMultiple(Query);
                    foreach (Microsoft.Xrm.Sdk.Entity actRec in getRecords.Entities)
                    {
                        ClusterInfo rec = new ClusterInfo();
                        rec.Latitude = actRec.Attributes.Contains("address1_latitude") ? System.Convert.ToDouble(actRec["address1_latitude"]) : 0;
                        rec.Longitude = actRec.Attributes.Contains("address1_longitude") ? System.Convert.ToDouble(actRec["address1_longitude"]) : 0;
                        rec.EntityId = actRec.Id.ToString();
                        rec.EntityType = actRec.LogicalName;
                        rec.ClusterNumber = -1;
                        data.Add(rec);
                    }
                    if (getRecords.MoreRecords)
                    {
                        page++;
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch (System.Exception ex)
            {
            }
            return data;
        }

        /// <summary>
        /// Parses the FetchXML string with resolvers set to null, so external references in the XML
        /// are not resolved. It then adds the paging attributes through the XmlDocument overload.
        /// Errors are rethrown with the method name in front of the message.
        /// </summary>
        public string CreateXml(string xml, string cookie, int page)
        {
            string returnFetchXml = string.Empty;
            System.Xml.XmlDocument doc = null;
            System.IO.StringReader stringReader = null;
            System.Xml.XmlTextReader reader = null;
            string functionName = "CreateXml ";

            try
            {
                stringReader = new System.IO.StringReader(xml);
                reader = new System.Xml.XmlTextReader(stringReader);
                reader.XmlResolver = null;
                doc = new System.Xml.XmlDocument();
                doc.XmlResolver = null;
                doc.Load(reader);
                returnFetchXml = CreateXml(doc, cookie, page);
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(functionName + " " + ex.Message);
            }
            return returnFetchXml;
        }

        /// <summary>
        /// Adds a page attribute, plus paging-cookie when a cookie is given, to the root element,
        /// then writes the whole document back to a string.
        /// </summary>
        public string CreateXml(System.Xml.XmlDocument doc, string cookie, int page)
        {
            System.Xml.XmlAttribute pagingAttr = null;
            System.Xml.XmlAttribute pageAttr = null;
            System.Text.StringBuilder sb = null;
            System.IO.StringWriter sw = null;
            System.Xml.XmlTextWriter tx = null;
            string functionName = "CreateXml ";
            try
            {
                System.Xml.XmlAttributeCollection attrs = doc.DocumentElement.Attributes;

                if (cookie != null)
                {
                    pagingAttr = doc.CreateAttribute("paging-cookie");
                    pagingAttr.Value = cookie;
                    attrs.Append(pagingAttr);
                }

                pageAttr = doc.CreateAttribute("page");
                pageAttr.Value = System.Convert.ToString(page);
                attrs.Append(pageAttr);

                // for print fetchXML
                sb = new System.Text.StringBuilder(1024);
                sw = new System.IO.StringWriter(sb);
                tx = new System.Xml.XmlTextWriter(sw);
                doc.WriteTo(tx);
                tx.Close();
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(functionName + " " + ex.Message);
            }
            return sb.ToString();
        }

        public ClusteringHandler()
        {
        }
    }
}
