/*
 * Splits a JSON list of geolocated records into a requested number of clusters of roughly equal
 * size, then moves whole regions between clusters and returns the records as JSON with their
 * cluster numbers. ClusterSameSize parses the input and copies each record into an object[] row in
 * the shared points field, tracking the latitude/longitude bounding box as it goes. It then seeds
 * the centroids and runs a k-means loop in which makeAssignments and remakeAssignments cap each
 * cluster at idealCount. Each point's cluster is kept both in assignments and in slot 2 of its
 * row, and the later stages read it from the row. RecordRedistributionInClusters groups the
 * records by cluster and region, moves shared regions so each region ends up in one cluster, and
 * serializes the result. The working arrays are instance fields that ClusterSameSize rebuilds on
 * every call, so the helpers work only after that call has set them up.
 */
using Solralia.Drasavan;
using Solralia.Drasavan.Clustering;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Solralia.Drasavan.Clustering
{
    /// <summary>
    /// Keeps all clustering state in instance fields. It is driven through ClusterSameSize, which
    /// sets up points, centroids and the bounds before any helper reads them.
    /// </summary>
    public class ClusteringHandler
    {
        /// <summary>
        /// MIN, MAX and LEN select the row of minmaxlens: smallest coordinates, largest coordinates
        /// and extent. X and Y select the column, and they are also slots 0 and 1 of every points
        /// row, which hold latitude and longitude.
        /// </summary>
        int MIN = 0;
        int MAX = 1;
        int LEN = 2;
        int X = 0;
        int Y = 1;
        int RESOLUTION = 300;
        Random RANDOM = new Random();
        /// <summary>
        /// Each centroid is a two-element latitude/longitude pair. Each points row has seven slots
        /// in this order: latitude, longitude, cluster number, entity id, entity type, name and
        /// region. That order matches the copy loops in ClusterSameSize and GetClusterData.
        /// </summary>
        double[][] centroids = null;
        object[][] points = null;
        /// <summary>
        /// Bounding box of all points, stored as [MIN], [MAX] and [LEN] rows of X/Y values.
        /// </summary>
        double[][] minmaxlens = null;

        /// <summary>
        /// Store record ideal count
        /// </summary>
        protected int idealCount;

        /// <summary>
        /// Store distance of each point from centroid
        /// </summary>
        protected double[][] distances;

        /// <summary>
        /// Last assignment data
        /// </summary>
        protected int[] assignments;

        /// <summary>
        /// Store deatils of changed assignment
        /// </summary>
        protected bool[] changed;

        /// <summary>
        /// Store count of point in each cluster
        /// </summary>
        protected int[] counts;

        /// <summary>
        /// Set true if cluster counts more then idealCount
        /// </summary>
        protected bool[] done;

        /// <summary>
        /// Flag set as true for same point size clustering
        /// </summary>
        bool equalClusterSize = true;

        /// <summary>
        /// move counts the assignment changes in the current pass and keeps the k-means loop
        /// running while it is above zero. iteration caps that loop at 128 passes.
        /// makeAssignmentCounter only counts how often a cluster overflowed idealCount.
        /// </summary>
        protected int move = 0;
        protected int iteration = 128;
        protected int makeAssignmentCounter = 0;
        private string tracingString = "";
        /// <summary>
        /// Result of the last run. GetClusterData sets it first, and then the redistribution output
        /// replaces it; the redistribution output is what gets returned.
        /// </summary>
        string finalClusterJSONString = string.Empty;

        /// <summary>
        /// To get count for each cluster
        /// </summary>
        int clusterSize = 5;

        /// <summary>
        /// Constructor
        /// </summary>
        public ClusteringHandler()
        {
        }

        /// <summary>
        /// Same size clustering method
        /// </summary>
        /// <param name="service">CRM organization service</param>
        /// <param name="recordsJSON">Records in JSON</param>
        /// <param name="numberOfTerritory">Number of clusters</param>
        /// <returns>Return cluster JSON in string</returns>
        public string ClusterSameSize(IOrganizationService service, string recordsJSON, int numberOfTerritory)
        {
            try
            {
                // Minimums start at positive infinity and maximums at negative infinity, so the
                // first record always replaces both. The third row is filled with extents after
                // the loop.
                minmaxlens = new double[][] { new double[] { double.PositiveInfinity, double.PositiveInfinity }, new double[] { double.NegativeInfinity, double.NegativeInfinity }, new double[2] };
                var arrRecords = new ArrayList();
                ArrayList records = new ArrayList();
                #region Get records
                ClusterInfo[] finalClusterResult = GetRecordsJSON(recordsJSON);
                // clusterSize is the number of centroids GenerateCentroid creates, so
                // numberOfTerritory directly sets k.
                clusterSize = numberOfTerritory;

                foreach (var record in finalClusterResult)
                {
                    // Each record becomes a seven-slot row. The slot order here must match the
                    // reads in GetClusterData and in the rebuild loop further down.
                    object[] obj = new object[7];
                    try
                    {
                        obj[X] = record.Latitude;
                        obj[Y] = record.Longitude;
                        obj[2] = record.ClusterNumber;
                        obj[3] = record.EntityId;
                        obj[4] = record.EntityType;
                        obj[5] = record.Name;
                        obj[6] = record.Region;
                    }
                    catch (Exception )
                    {
                    }
                    arrRecords.Add(obj);
                    // Example: latitudes 10, 14 and 12 leave MIN X at 10 and MAX X at 14, so LEN X
                    // is computed below as 4.
                    if (Convert.ToDouble(obj[X]) < minmaxlens[MIN][X])
                    {
                        minmaxlens[MIN][X] = Convert.ToDouble(obj[X]);
                    }
                    if (Convert.ToDouble(obj[Y]) < minmaxlens[MIN][Y])
                    {
                        minmaxlens[MIN][Y] = Convert.ToDouble(obj[Y]);
                    }
                    if (Convert.ToDouble(obj[X]) > minmaxlens[MAX][X])
                    {
                        minmaxlens[MAX][X] = Convert.ToDouble(obj[X]);
                    }
                    if (Convert.ToDouble(obj[Y]) > minmaxlens[MAX][Y])
                    {
                        minmaxlens[MAX][Y] = Convert.ToDouble(obj[Y]);
                    }
                   
                }
              
                // points is the array that every clustering helper indexes. Its order fixes the
                // indices used by assignments and by the columns of distances.
                points = (object[][])arrRecords.ToArray(typeof(object[]));

                minmaxlens[LEN][X] = minmaxlens[MAX][X] - minmaxlens[MIN][X];
                minmaxlens[LEN][Y] = minmaxlens[MAX][Y] - minmaxlens[MIN][Y];
                #endregion

                // The order of these steps matters. Centroids need the bounds, Clustering needs
                // the centroids, and GetClusterData reads the cluster numbers that Clustering
                // writes into slot 2.
                GenerateCentroid();

                this.Clustering();
                // GetClusterData's JSON is kept only until the region pass below replaces it.
                finalClusterJSONString = GetClusterData(service);

                List<ClusterInfo> finalResult = new List<ClusterInfo>();
                // Rows are turned back into ClusterInfo objects so the region pass can group them
                // by ClusterNumber and Region. Slot 2 holds the integer cluster index, which is
                // converted to double here.
                for (int i = 0; i < points.Length; i++)
                {

                    ClusterInfo obj = new ClusterInfo();
                    obj.Latitude = Convert.ToDouble(points[i][0]);
                    obj.Longitude = Convert.ToDouble(points[i][1]);
                    obj.ClusterNumber = Convert.ToDouble(points[i][2]);
                    obj.EntityId = Convert.ToString(points[i][3]);
                    obj.EntityType = Convert.ToString(points[i][4]);
                    obj.Name = Convert.ToString(points[i][5]);
                    obj.Region = Convert.ToString(points[i][6]);
                    finalResult.Add(obj);
                }

                // The returned string comes from the region pass, which may relabel the cluster
                // numbers set by the k-means stage.
                finalClusterJSONString = RecordRedistributionInClusters(finalResult.ToArray());
            }
            catch (Exception e)
            {
                // Any failure surfaces as a plain Exception carrying only the original message.
                throw new Exception(e.Message);
            }

            return finalClusterJSONString;
        }

        /// <summary>
        /// To read records from JSON
        /// </summary>
        /// <param name="recordsJSON">Records in JSON</param>
        /// <returns>Return records</returns>
        public ClusterInfo[] GetRecordsJSON(string recordsJSON)
        {
            ClusterInfo[] objLatLongJSON = null;
            try
            {
               
                // The input must be a JSON array whose objects map onto ClusterInfo's data
                // contract. The text is encoded as UTF-8 bytes and read from a memory stream.
                System.Runtime.Serialization.Json.DataContractJsonSerializer Jsonobj = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(ClusterInfo[]));
                MemoryStream memoryStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(recordsJSON));
                memoryStream.Position = 0;
                objLatLongJSON = (ClusterInfo[])Jsonobj.ReadObject(memoryStream);

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return objLatLongJSON;
        }

        /// <summary>
        /// Determine centroid
        /// </summary>
        private void GenerateCentroid()
        {
            try
            {
                // k comes from clusterSize, which ClusterSameSize has already set from
                // numberOfTerritory.
                int k = clusterSize;
                centroids = new double[k][];
                for (int i = 0; i < k; i++)
                {
                    centroids[i] = new double[2];
                }
                #region Generat Centroid
                for (int i = 0; i < k; i++)
                {
                    // Every centroid starts at the centre of the bounding box, so all k start at
                    // the same spot. With MIN X 10 and LEN X 4, each centroid gets X = 12. The
                    // equal-size capping in makeAssignments is what first spreads points across
                    // them.
                    centroids[i][X] = minmaxlens[MIN][X] + (minmaxlens[LEN][X] / 2);
                    centroids[i][Y] = minmaxlens[MIN][Y] + (minmaxlens[LEN][Y] / 2);
                }
                #endregion Generat Centroid
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Main clustering method
        /// </summary>
        private void Clustering()
        {
            move = 0;
            try
            {
                if (centroids.Length != 0)
                {//get ideal count
                    // This is integer division: 23 points and 5 centroids give idealCount 4, so a
                    // cluster counts as overfull once it holds more than 4. With no centroids,
                    // idealCount is 0 and the division is skipped.
                    idealCount = points.Length / centroids.Length;
                }
                else
                {
                    idealCount = 0;
                }
                //distance array
                distances = new double[centroids.Length][];
                // distances is indexed [centroid][point], one row per centroid.
                for (int i = 0; i < centroids.Length; i++)
                {
                    distances[i] = new double[points.Length];
                }
                //create assignment array
                assignments = new int[points.Length];
                // -1 marks a point with no cluster yet. The first makeAssignments then counts
                // every point as a change and does not flag any previous cluster.
                arrayIntFill(assignments, -1);
                //create change array
                changed = new bool[centroids.Length];
                // All clusters start flagged as changed, so the first calculateDistances fills
                // every row of distances.
                arrayFill(changed, true);
                //create number of object in each cluster
                counts = new int[centroids.Length];
                //done = true cluster count > ideal count
                done = new bool[centroids.Length];

                //find distance of each points from centroid
                calculateDistances(changed, distances, centroids, points);

                //assign nearest centroid to each point and measure time
                DateTime start = DateTime.Now;
                // The first pass assigns every point, and its change count decides whether the
                // refinement loop runs at all.
                move = makeAssignments();
                DateTime end = DateTime.Now;
                TimeSpan ts = start.Subtract(end);


                int totalCounter = 0;
                // The loop stops when a full pass moves nothing, or after iteration passes.
                // totalCounter is post-incremented, so the body runs at most 128 times. Each pass
                // fills empty clusters, moves centroids to their members' mean, recomputes
                // distances and reassigns points.
                while (move > 0 && totalCounter++ < iteration)
                {
                    //if count of points is not less than count of centroids
                    if (points.Length >= centroids.Length)
                    {
                        // fillEmptyCentroids needs points to take from, so it runs only when there
                        // are at least as many points as centroids. Its result replaces move, and
                        // makeAssignments later adds its own changes to that value.
                        move = fillEmptyCentroids();
                    }
                    //find center of each cluster and move centrod
                    moveCentroids(changed, assignments, centroids, points);
                    //again calculate distance
                    calculateDistances(changed, distances, centroids, points);
                    //reasine algo
                    move += makeAssignments();
                }
            }
            catch (Exception)
            {
                throw;
            }

        }
        /// <summary>
        /// Calculate distance from each centroid
        /// </summary>
        /// <param name="changed">Change cluster array</param>
        /// <param name="distances">All point's distance from each centroid</param>
        /// <param name="centroids"></param>
        /// <param name="points"></param>
        public void calculateDistances(bool[] changed, double[][] distances, double[][] centroids, object[][] points)
        {
            try
            {
                for (int i = 0; i < centroids.Length; i++)
                {
                    // Rows for clusters whose changed flag is false keep their previous distances.
                    if (!changed[i])
                    {
                        continue;
                    }
                    double[] q = centroids[i];
                    for (int j = 0; j < points.Length; j++)
                    {
                        object[] p = points[j];
                        distances[i][j] = distance(q, p);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

        }

        /// <summary>
        /// Calculate euclidiane distance
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <returns></returns>
        public double distance(double[] p1, object[] p2)
        {
            double total = 0.0;
            // Only the first two slots are compared, because centroids have length 2. The result
            // is the planar Euclidean distance in latitude/longitude degrees: (0,0) and (3,4) are
            // 5 apart.
            for (int i = 0; i < p1.Length && i < p2.Length; i++)
            {
                double distance = p1[i] - Convert.ToDouble(p2[i]);
                total += distance * distance;
            }
            return Math.Sqrt(total);
        }

        /// <summary>
        /// make combination of point to centroid
        /// </summary>
        /// <returns>Return count of made assignment</returns>
        protected int makeAssignments()
        {
            // counts are rebuilt from zero as points are visited in order. During the loop they
            // cover only the points already processed, while later points still carry the previous
            // pass's assignment.
            int change = 0;
            try
            {
                //set counter to 0 in count array
                arrayIntFill(counts, 0);
                //find nearest centroid
                for (int i = 0; i < points.Length; i++)
                {
                    //nearest centroid for curr point
                    int curr = nearestCentroid(i);
                    // -1 comes back only when no distance is below positive infinity, for example
                    // when there are no centroids. Such a point is skipped and keeps its old
                    // assignment.
                    if (curr == -1)
                    {
                        continue;
                    }
                    // Both the old and the new cluster are flagged, so moveCentroids and
                    // calculateDistances redo both of them.
                    if (assignments[i] != curr)
                    {
                        if (assignments[i] != -1)
                        {
                            changed[assignments[i]] = true;
                        }
                        changed[curr] = true;
                        assignments[i] = curr;
                        // Slot 2 mirrors the assignment, because the JSON output and the region
                        // pass read the cluster from the row.
                        points[i][2] = curr;
                        change++;
                    }
                    //updata the values in cluster array
                    counts[curr]++;

                    // if prefered same size clustering then remove extra points
                    if (equalClusterSize == true)
                    {
                        // Once this cluster has more than idealCount points, remakeAssignments
                        // pushes one point out, possibly starting a chain of moves. Those moves
                        // are added to the change count.
                        if (counts[curr] > idealCount && equalClusterSize == true)
                        {
                            makeAssignmentCounter++;
                            change += remakeAssignments(curr);
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return change;
        }

        /// <summary>
        /// Remake the assignment of final point
        /// </summary>
        /// <param name="cc">current culster to reasine</param>
        /// <returns>Return changed assignment count</returns>
        protected int remakeAssignments(int cc)
        {
            // Scans every point currently in cc against every other cluster not marked done, and
            // picks the single closest (point, cluster) pair. Ties keep the first pair found,
            // scanning points and then clusters in index order.
            int change = 0;

            double smallesDist = double.PositiveInfinity;
            int smallesCluster = -1;
            int smallestPoint = -1;

            try
            {
                for (int p = 0; p < points.Length; p++)
                {
                    if (assignments[p] != cc)
                    {
                        continue;
                    }
                    for (int c = 0; c < centroids.Length; c++)
                    {
                        if (c == cc || done[c])
                        {
                            continue;
                        }
                        double dist = distances[c][p];
                        if (dist < smallesDist)
                        {
                            smallesDist = dist;
                            smallesCluster = c;
                            smallestPoint = p;
                        }
                    }
                }
                // Nothing moves when cc has no points or when every other cluster is excluded.
                if (smallesCluster != -1 && smallestPoint != -1)
                {
                    if (assignments[smallestPoint] != smallesCluster)
                    {
                        if (assignments[smallestPoint] != -1)
                        {
                            changed[assignments[smallestPoint]] = true;
                        }
                        changed[smallesCluster] = true;
                        assignments[smallestPoint] = smallesCluster;
                        points[smallestPoint][2] = smallesCluster;
                        change++;
                    }
                    counts[cc]--;
                    counts[smallesCluster]++;
                    // If the receiving cluster now overflows, cc is marked done so the recursive
                    // call cannot push a point back into it. Each level excludes its own cluster
                    // and every cluster above it, so a chain visits each cluster at most once. For
                    // example, A overflows into B, then B into C, and C may not send back to A or
                    // B.
                    if (counts[smallesCluster] > idealCount)
                    {
                        // done[cc] is cleared after the recursion so that later calls can use cc
                        // as a target again.
                        done[cc] = true;
                        change += remakeAssignments(smallesCluster);
                        done[cc] = false;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return change;
        }

        /// <summary>
        /// To get nearest cluster for point
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        protected int nearestCentroid(int p)
        {
            double smallestDist = double.PositiveInfinity;
            int smallest = -1;
            try
            {
                // The strict comparison sends ties to the lowest index. Because all centroids
                // start at one spot, the first pass sends every point to cluster 0 until the
                // capping redirects points elsewhere.
                for (int i = 0; i < centroids.Length; i++)
                {
                    double dist = distances[i][p];
                    if (dist < smallestDist)
                    {
                        smallestDist = dist;
                        smallest = i;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return smallest;
        }

        /// <summary>
        /// To fetch nearest point
        /// </summary>
        /// <param name="inc"></param>
        /// <param name="fromc"></param>
        /// <returns></returns>
        protected int nearestPoint(int inc, int fromc)
        {
            double smallestDist = double.PositiveInfinity;
            int smallest = -1;
            try
            {
                // Among points assigned to cluster inc, finds the one closest to centroid fromc.
                // It returns -1 when inc has no points.
                for (int i = 0; i < points.Length; i++)
                {
                    if (assignments[i] != inc)
                    {
                        continue;
                    }
                    double dist = distances[fromc][i];
                    if (dist < smallestDist)
                    {
                        smallestDist = dist;
                        smallest = i;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return smallest;
        }

        /// <summary>
        /// To get cluster which has maxmimum records
        /// </summary>
        /// <param name="except"></param>
        /// <returns></returns>
        protected int largestCentroid(int except)
        {
            // largestCount starts at 0, so only a cluster with at least one point can win. Ties go
            // to the lowest index, and -1 comes back when every other cluster is empty.
            int largest = -1;
            int largestCount = 0;
            try
            {
                for (int i = 0; i < centroids.Length; i++)
                {
                    if (i == except)
                    {
                        continue;
                    }
                    if (counts[i] > largestCount)
                    {
                        largest = i;
                        largestCount = counts[i];
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return largest;
        }

        /// <summary>
        /// If some centroid has no point with them
        /// </summary>
        /// <returns></returns>
        protected int fillEmptyCentroids()
        {
            int change = 0;

            try
            {
                for (int i = 0; i < centroids.Length; i++)
                {
                    // Uses the counts from the last makeAssignments. An empty cluster takes, from
                    // the largest other cluster, the point lying closest to its own centroid.
                    if (counts[i] == 0)
                    {
                        //bigger cluster
                        int largecentroid = largestCentroid(i);

                        //get nearest from big cluster
                        int inc = nearestPoint(largecentroid, i);

                        //move
                        assignments[inc] = i;
                        // The row, the counts and both changed flags are updated so the next
                        // moveCentroids and calculateDistances recompute both clusters.
                        points[inc][2] = i;
                        counts[i]++;
                        counts[largecentroid]--;
                        changed[i] = true;
                        changed[largecentroid] = true;

                        change++;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return change;
        }

        /// <summary>
        /// Calcluate center of cluster and move centroid
        /// </summary>
        /// <param name="changed"></param>
        /// <param name="assignments"></param>
        /// <param name="centroids"></param>
        /// <param name="points"></param>
        public void moveCentroids(bool[] changed, int[] assignments, double[][] centroids, object[][] points)
        {
            try
            {
                for (int i = 0; i < centroids.Length; i++)
                {
                    if (!changed[i])
                    {
                        continue;
                    }
                    // original is the same array object as centroids[i], so the mean is written
                    // straight into the centroid.
                    double[] original = centroids[i];
                    int count = 0;
                    for (int j = 0; j < points.Length; j++)
                    {
                        if (assignments[j] != i)
                        {
                            continue;
                        }
                        object[] o = points[j];
                        // The centroid is zeroed only when its first member is found. A cluster
                        // with no members therefore keeps its previous position instead of
                        // collapsing to (0,0).
                        if (count++ == 0) arrayDoubleFill(original, 0);
                        for (int q = 0; q < original.Length && q < o.Length; q++)
                        {
                            original[q] += Convert.ToDouble(o[q]);
                        }
                    }
                    if (count > 0)
                    {
                        // Example: members at (10,20) and (12,24) sum to (22,44) and divide by 2
                        // to give (11,22).
                        for (int k = 0; k < original.Length; k++)
                        {
                            original[k] /= count;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Set value in arry double
        /// </summary>
        /// <param name="array"></param>
        /// <param name="value"></param>
        public void arrayDoubleFill(double[] array, double value)
        {
            try
            {
                for (int i = 0; i < array.Length; i++)
                {
                    array[i] = value;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Set value in arry boolean
        /// </summary>
        /// <param name="array"></param>
        /// <param name="value"></param>
        public void arrayFill(bool[] array, bool value)
        {
            try
            {
                for (int i = 0; i < array.Length; i++)
                {
                    array[i] = value;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Set value in arry int
        /// </summary>
        /// <param name="array"></param>
        /// <param name="value"></param>
        public void arrayIntFill(int[] array, int value)
        {
            try
            {
                // Used to reset counts to 0 and assignments to -1 before a pass.
                for (int i = 0; i < array.Length; i++)
                {
                    array[i] = value;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Get the final formatted clustered result
        /// </summary>
        /// <returns>clustered result as JSON string</returns>
        private string GetClusterData(IOrganizationService service)
        {
            string clusterData = string.Empty;
            try
            {
                // Serializes each row on its own and joins the pieces into one JSON array string.
                System.Runtime.Serialization.Json.DataContractJsonSerializer Jsonobj = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(ClusterInfo));
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("[");
                for (int i = 0; i < points.Length; i++)
                {
                    ClusterInfo objLatLongJSON = new ClusterInfo();
                    MemoryStream ms = new MemoryStream();
                    StreamReader sr = null;

                    objLatLongJSON.Latitude = Convert.ToDouble(points[i][0]);
                    objLatLongJSON.Longitude = Convert.ToDouble(points[i][1]);
                    objLatLongJSON.ClusterNumber = Convert.ToDouble(points[i][2]);
                    objLatLongJSON.EntityId = Convert.ToString(points[i][3]);
                    objLatLongJSON.EntityType = Convert.ToString(points[i][4]);
                    objLatLongJSON.Name = Convert.ToString(points[i][5]);
                    objLatLongJSON.Region = Convert.ToString(points[i][6]);
                    Jsonobj.WriteObject(ms, objLatLongJSON);
                    ms.Position = 0;
                    sr = new StreamReader(ms);
                    string serilizedJSON = sr.ReadToEnd();
                    // Every object is prefixed with a comma, and the Remove after the loop drops
                    // the comma after the opening bracket. For example, [ then ,{a} then ,{b} then
                    // ] gives [,{a},{b}], which becomes [{a},{b}].
                    sb.Append(",");
                    sb.Append(serilizedJSON);

                }
                sb.Append("]");
                clusterData = sb.ToString();
                clusterData = clusterData.Remove(1,1);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            return clusterData;
        }


        /// <summary>
        /// To get records from CRM 
        /// </summary>
        /// <param name="service">Get organization service</param>
        /// <returns>Return account records</returns>
        private List<ClusterInfo> GetRecords(IOrganizationService service)
        {

            List<ClusterInfo> clusterInfo = new List<ClusterInfo>();
            EntityCollection entCollection = null;
            int page = 1;
            string cookie = null;
            string fetchXml = string.Empty;
            try
            {
                // Queries account records with name, id and address latitude/longitude, filtered
                // by a name pattern and ordered by name.
                fetchXml = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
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
                // Requests pages while the response reports MoreRecords, raising the page number
                // each time.
                while (true)
                {
                    fetchXml = CreateXml(fetchXml, cookie, page);
                    FetchExpression fetchExpress = new FetchExpression(fetchXml);
                    entCollection = service.RetrieveMultiple(fetchExpress);
                    foreach (Entity ent in entCollection.Entities)
                    {
                        ClusterInfo info = new ClusterInfo();
                        // Missing coordinates default to 0, and ClusterNumber starts at -1 to mean
                        // unassigned.
                        info.Latitude = ent.Attributes.Contains("address1_latitude") ? Convert.ToDouble(ent["address1_latitude"]) : 0;
                        info.Longitude = ent.Attributes.Contains("address1_longitude") ? Convert.ToDouble(ent["address1_longitude"]) : 0;
                        info.EntityId = ent.Id.ToString();//EntityId
                        info.EntityType = ent.LogicalName;
                        info.ClusterNumber = -1; //Default Initialization
                        clusterInfo.Add(info);
                    }

                    if (entCollection.MoreRecords)
                    {
                        page++;
                    }
                    else
                    {
                        break;
                    }
                }
            }catch(Exception)
            {

            }
            return clusterInfo;
        }

        ///<summary>
        ///Create xml string for fetch xml with paging parameters
        ///</summary>
        ///Fetch Xml string
        ///paging-cookie value
        ///page number
        ///<returns>xml string</returns> 
        public string CreateXml(string xml, string cookie, int page)
        {
            string ret = string.Empty;
            XmlDocument doc = null;
            StringReader sr = null;
            XmlTextReader reader = null;
            string ErrorMessage = "CreateXml ";
            try
            {
                // The fetch text is parsed with DTD processing prohibited, and the overload below
                // then adds the paging attributes.
                sr = new StringReader(xml);
                reader = new XmlTextReader(sr);
                reader.DtdProcessing = DtdProcessing.Prohibit;
                doc = new XmlDocument();
                doc.Load(reader);
                ret = CreateXml(doc, cookie, page);
            }
            catch (Exception ex)
            {
                throw new Exception(ErrorMessage + " " + ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Adds paging attributes to the root element of the fetch document and writes the document
        /// back out as a string.
        /// </summary>
        public string CreateXml(XmlDocument doc, string cookie, int page)
        {
            XmlAttribute pagingAttr = null;
            XmlAttribute pageAttr = null;
            StringBuilder sb = null;
            StringWriter sw = null;
            XmlTextWriter xtw = null;
            string ErrorMessage = "CreateXml ";
            try
            {
                XmlAttributeCollection attrs = doc.DocumentElement.Attributes;
                // paging-cookie is added only when a cookie is given; page is always added.
                if (cookie != null)
                {
                    pagingAttr = doc.CreateAttribute("paging-cookie");
                    pagingAttr.Value = cookie;
                    attrs.Append(pagingAttr);
                }
                pageAttr = doc.CreateAttribute("page");
                pageAttr.Value = Convert.ToString(page);
                attrs.Append(pageAttr);
                sb = new StringBuilder(1024);
                sw = new StringWriter(sb);
                xtw = new XmlTextWriter(sw);
                // Closing the writer flushes everything into sb before it is returned.
                doc.WriteTo(xtw);
                xtw.Close();
            }
            catch (Exception ex)
            {
                throw new Exception(ErrorMessage + " " + ex.Message);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Final JSON string
        /// </summary>
        /// <param name="clusterInfo"></param>
        /// <returns></returns>
        private string RecordRedistributionInClusters(ClusterInfo[] clusterInfo)
        {
            int minClusterCounter = 0;
            int maxClusterCounter = 0;
            Dictionary<int, Dictionary<string, Array>> dicClusterData = new Dictionary<int, Dictionary<string, Array>>();

            //Rec Redistribution For each cluster with out disturbing regions in a cluster
            string records = string.Empty;
            try
            {
                // Groups records by cluster number in ascending order. The two counters are the
                // per-cluster share after removing 5% and 10% of the records, rounded to whole
                // numbers by Convert.ToInt16.
                var clusterGrp = clusterInfo.GroupBy(clu => clu.ClusterNumber).OrderBy(cluGrp => cluGrp.Key);
                // Example: 100 records in 5 clusters give (100 - 5) / 5 = 19 for minClusterCounter
                // and (100 - 10) / 5 = 18 for maxClusterCounter. IsBetween orders its bounds
                // itself, so the range used is 18 to 19.
                minClusterCounter = Convert.ToInt16(((clusterInfo.Count() - (clusterInfo.Count() * 0.05))) / clusterGrp.Count());
                maxClusterCounter = Convert.ToInt16((clusterInfo.Count() - (clusterInfo.Count() * 0.1)) / clusterGrp.Count());

                #region Counting the records in to same regions
                foreach (var cluGroup in clusterGrp)
                {
                    // Within each cluster, records are split by Region into
                    // dicClusterData[cluster][region], each value being a ClusterInfo[]. The
                    // cluster key goes through Convert.ToInt16, so cluster numbers must fit in a
                    // short.
                    var resultGroup = cluGroup.GroupBy(clu => clu.Region).OrderBy(cluGrp => cluGrp.Key);
                    ArrayList records1 = new ArrayList();
                    Dictionary<string, Array> dicClu = new Dictionary<string, Array>();
                    foreach (var obj in resultGroup)
                    {
                        dicClu[obj.Key] = obj.ToArray();
                    }
                    dicClusterData[Convert.ToInt16(cluGroup.Key)] = dicClu;
                }
                #endregion

                #region Region Transfer in to diffrent cluster
                List<int> clusterNumber = new List<int>();

                // Inner dictionaries are changed in place by AddRemoveRecFromCluster, so clusters
                // visited later see the moves made earlier.
                foreach (var cluGroup in dicClusterData)
                {
                    var currentCluster = cluGroup.Key;
                    var tempDicCluster = new Dictionary<string, Array>();
                    var dicCluster = cluGroup.Value;
                    // tempDicCluster keeps only the current cluster's regions that no other
                    // cluster also has, and dicPreCount is the number of records in those regions.
                    tempDicCluster = GetTempCount(currentCluster, dicCluster, dicClusterData);
                    double dicPreCount = tempDicCluster.Values.Sum(i => i.Length);

                    double maxCluster = 0;
                    foreach (var cluPairs in dicClusterData)
                    {
                        if (currentCluster == cluPairs.Key)
                            continue;

                        var dicNewCluster = new Dictionary<string, Array>();
                        var DicInnerRegion = cluPairs.Value;
                        // result lists the regions present in both the current cluster and
                        // cluPairs. It is a separate dictionary, so keys removed from dicCluster
                        // below do not disturb the loop over it.
                        var result = dicCluster.Where(kvp => DicInnerRegion.ContainsKey(kvp.Key)).ToDictionary(c => c.Key, c => c.Value);
                        // maxCluster counts the other cluster's records in its unique regions
                        // only.
                        dicNewCluster = GetTempCount(cluPairs.Key, DicInnerRegion, dicClusterData);
                        maxCluster = dicNewCluster.Values.Sum(i => i.Length);
                        if (result.Count > 0)
                        {
                            foreach (var finalCluster in result)
                            {
                                // Every branch makes the identical call, so each shared region is
                                // handed to AddRemoveRecFromCluster whatever dicPreCount is. The
                                // call updates dicPreCount and maxCluster by reference, ready for
                                // the next shared region.
                                if (!IsBetween(dicPreCount, maxClusterCounter, minClusterCounter))
                                {

                                    if (dicPreCount < maxClusterCounter
                                    || IsBetween(dicPreCount, maxClusterCounter, minClusterCounter))
                                    {
                                        AddRemoveRecFromCluster(ref dicCluster, ref DicInnerRegion, finalCluster, ref dicPreCount, ref maxCluster, currentCluster, cluPairs.Key, minClusterCounter, maxClusterCounter,
                                            ref tempDicCluster, ref dicNewCluster);
                                    }
                                    else
                                        AddRemoveRecFromCluster(ref dicCluster, ref DicInnerRegion, finalCluster, ref dicPreCount, ref maxCluster, currentCluster, cluPairs.Key, minClusterCounter, maxClusterCounter,
                                         ref tempDicCluster, ref dicNewCluster);
                                }
                                else
                                    AddRemoveRecFromCluster(ref dicCluster, ref DicInnerRegion, finalCluster, ref dicPreCount, ref maxCluster, currentCluster, cluPairs.Key, minClusterCounter, maxClusterCounter,
                                     ref tempDicCluster, ref dicNewCluster);

                            }
                        }

                    }
                }
                #endregion

                #region Combining all Dictionary result records
                ClusterInfo[] finalClusterResult = null;
                // Concatenates the record arrays of every region of every cluster, in dictionary
                // order, into one array for serialization.
                foreach (var cluGroup in dicClusterData)
                {
                    var dicfinalCluster = cluGroup.Value;
                    foreach (var finalCluster in dicfinalCluster)
                    {
                        ClusterInfo[] currentClusterInfo = (ClusterInfo[])finalCluster.Value;
                        if (finalClusterResult == null)
                            finalClusterResult = currentClusterInfo;
                        else
                            finalClusterResult = finalClusterResult.Concat(currentClusterInfo).ToArray();
                    }
                }
                #endregion

                var finalClu = from clu in finalClusterResult
                               group clu by clu.ClusterNumber into cluGrp
                               orderby cluGrp.Key
                               select cluGrp;

                // The records keep whatever ClusterNumber the region moves gave them.
                records = GetFinalClusterRecJSON(finalClusterResult);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            return records;
        }

        /// <summary>
        /// Remove and add account records to new cluster to maintain balance of same size
        /// </summary>
        /// <param name="DicOuterRegion"></param>
        /// <param name="DicInnerRegion"></param>
        /// <param name="finalCluster"></param>
        /// <param name="outerClusterRecCount"></param>
        /// <param name="innerClusterRecCount"></param>
        /// <param name="outerClusterNumber"></param>
        /// <param name="innerClusterNumber"></param>
        /// <param name="maxClusterCounter"></param>
        /// <param name="minClusterCounter"></param>
        private void AddRemoveRecFromCluster(ref Dictionary<string, Array> DicOuterRegion, ref Dictionary<string, Array> DicInnerRegion,
            KeyValuePair<string, Array> finalCluster, ref double outerClusterRecCount, ref double innerClusterRecCount, int outerClusterNumber,
            int innerClusterNumber, int maxClusterCounter, int minClusterCounter, ref Dictionary<string, Array> tempDicOuterRegion, ref Dictionary<string, Array> tempDicInnerRegion)
        {
            ClusterInfo[] finalClusterRecords = null;
            ClusterInfo[] finalClusterRecordsTemp = null;
            try
            {
                // The region's records from both clusters are merged into one array.
                // DicInnerRegion must contain finalCluster.Key, which holds because the caller
                // passes only regions found in both dictionaries.
                ClusterInfo[] innerClusterRecords = (ClusterInfo[])DicInnerRegion[finalCluster.Key];
                finalClusterRecords = (ClusterInfo[])finalCluster.Value;
                finalClusterRecordsTemp = finalClusterRecords.Concat(innerClusterRecords).ToArray();
                // Both projected totals assume the whole merged region is added to that cluster's
                // count of unique-region records.
                var outerCount = outerClusterRecCount + finalClusterRecordsTemp.Length;
                var innerCount = innerClusterRecCount + finalClusterRecordsTemp.Length;

                // outerCount and innerCount are doubles, so these are real divisions. With a
                // positive maxClusterCounter, the smaller projected total gives the larger ratio.
                // Example: max 18, outer 10, inner 15 and a merged length of 6 give totals 16 and
                // 21; 18/16 = 1.125 beats 18/21 ≈ 0.857.
                var finalOuterCount = maxClusterCounter / outerCount;
                var finalInnerCount = maxClusterCounter / innerCount;

                // The outer cluster keeps the region when it would end up smaller than the inner
                // one, below minClusterCounter, or within the counter range. In that case the
                // inner copy is removed and the inner records are relabelled with the outer
                // cluster number.
                if (finalOuterCount > finalInnerCount || outerCount < minClusterCounter
                    || IsBetween(outerCount, minClusterCounter, maxClusterCounter))
                {
                    DicInnerRegion.Remove(finalCluster.Key);
                    tempDicInnerRegion.Remove(finalCluster.Key);

                    foreach (var cluNum in innerClusterRecords)
                        cluNum.ClusterNumber = outerClusterNumber;

                    DicOuterRegion.Remove(finalCluster.Key);
                    DicOuterRegion.Add(finalCluster.Key, finalClusterRecordsTemp);

                    tempDicOuterRegion.Remove(finalCluster.Key);
                    tempDicOuterRegion.Add(finalCluster.Key, finalClusterRecordsTemp);

                    // Counts are recomputed from the temp dictionaries, which now include the
                    // merged region on the receiving side and lack it on the losing side.
                    outerClusterRecCount = tempDicOuterRegion.Values.Sum(i => i.Length);
                    innerClusterRecCount = tempDicInnerRegion.Values.Sum(i => i.Length);
                }
                else
                {

                    // An outer cluster with a single region keeps that region anyway, so it is
                    // never left with no regions.
                    if (DicOuterRegion.Count == 1)
                    {
                        DicInnerRegion.Remove(finalCluster.Key);
                        tempDicInnerRegion.Remove(finalCluster.Key);

                        foreach (var cluNum in innerClusterRecords)
                            cluNum.ClusterNumber = outerClusterNumber;

                        DicOuterRegion.Remove(finalCluster.Key);
                        DicOuterRegion.Add(finalCluster.Key, finalClusterRecordsTemp);

                        tempDicOuterRegion.Remove(finalCluster.Key);
                        tempDicOuterRegion.Add(finalCluster.Key, finalClusterRecordsTemp);

                        outerClusterRecCount = tempDicOuterRegion.Values.Sum(i => i.Length);
                        innerClusterRecCount = tempDicInnerRegion.Values.Sum(i => i.Length);
                    }
                    else
                    {
                        // Otherwise the region moves to the inner cluster: the outer records are
                        // relabelled with the inner cluster number and the merged array is stored
                        // there.
                        DicOuterRegion.Remove(finalCluster.Key);
                        tempDicOuterRegion.Remove(finalCluster.Key);

                        finalClusterRecords = (ClusterInfo[])finalCluster.Value;
                        foreach (var cluNum in finalClusterRecords)
                            cluNum.ClusterNumber = innerClusterNumber;

                        DicInnerRegion.Remove(finalCluster.Key);
                        DicInnerRegion.Add(finalCluster.Key, finalClusterRecordsTemp);

                        tempDicInnerRegion.Remove(finalCluster.Key);
                        tempDicInnerRegion.Add(finalCluster.Key, finalClusterRecordsTemp);

                        outerClusterRecCount = tempDicOuterRegion.Values.Sum(i => i.Length);
                        innerClusterRecCount = tempDicInnerRegion.Values.Sum(i => i.Length);
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Get current Dictionary without Duplicate region records
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, Array> GetTempCount(int currentCluster, Dictionary<string, Array> dicCluster, Dictionary<int, Dictionary<string, Array>> dicClusterData)
        {
            Dictionary<string, Array> tempDicCluster = null;
            try
            {
                // Copies dicCluster, then drops any region key that also appears in another
                // cluster. Example: cluster 0 with regions A and B and cluster 1 with regions B
                // and C give {A} for cluster 0. The arrays themselves are shared with dicCluster,
                // not copied.
                tempDicCluster = new Dictionary<string, Array>();
                foreach (var cluPairs in dicCluster)
                {
                    tempDicCluster.Add(cluPairs.Key, cluPairs.Value);
                }

                foreach (var cluPairs in dicClusterData)
                {
                    if (currentCluster == cluPairs.Key)
                        continue;

                    var DicInnerRegion = cluPairs.Value;

                    var result = tempDicCluster.Where(kvp => DicInnerRegion.ContainsKey(kvp.Key)).ToDictionary(c => c.Key, c => c.Value);
                    foreach (var finalCluster in result)
                    {

                        tempDicCluster.Remove(finalCluster.Key);

                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return tempDicCluster;
        }

        /// <summary>
        /// Check value is in between max value or less the or between minimum value
        /// </summary>
        /// <param name="testValue"></param>
        /// <param name="bound1"></param>
        /// <param name="bound2"></param>
        /// <returns></returns>
        public bool IsBetween(double testValue, double bound1, double bound2)
        {
            // Inclusive at both ends and independent of bound order: IsBetween(18, 19, 18) and
            // IsBetween(19, 18, 19) are both true.
            return (testValue >= Math.Min(bound1, bound2) && testValue <= Math.Max(bound1, bound2));
        }

        /// <summary>
        /// Final JSON string
        /// </summary>
        /// <param name="recordsJSON"></param>
        /// <returns></returns>
        public string GetFinalClusterRecJSON(ClusterInfo[] recordsJSON)
        {
            string finalResponse = string.Empty;
            try
            {
                // Serializes the whole array in one call. The serializer output is already a JSON
                // array and is returned as it is.
                System.Runtime.Serialization.Json.DataContractJsonSerializer Jsonobj = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(ClusterInfo[]));
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("[");
                MemoryStream ms = new MemoryStream();
                StreamReader sr = null;

                Jsonobj.WriteObject(ms, recordsJSON);
                ms.Position = 0;
                sr = new StreamReader(ms);
                finalResponse = sr.ReadToEnd();
                sb.Append(finalResponse);
                sb.Append("]");
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            return finalResponse;

        }

        /// <summary>
        /// Territory information JSON string (the TerritoryDistribution service's TerritoryInformation)
        /// </summary>
        /// <param name="territoryInformation"></param>
        /// <returns></returns>
        public string GetTerrInfoJSON<T>(T territoryInformation)
        {
            string finalResponse = string.Empty;
            try
            {
                // Serialize is not a member of an unconstrained T, so it resolves to an extension
                // method. Any failure is rethrown as a plain Exception with only the message.
                finalResponse = territoryInformation.Serialize();
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            return finalResponse;
        }
    }
}
