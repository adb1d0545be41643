/*
 * Wraps the Bing Maps REST and spatial data services for geocoding, routing, distance, time zone
 * lookups and geography-based filtering of CRM records. Every network call is synchronous: JSON
 * endpoints are read either through GetResponse, which deserializes the body and hands it to a
 * callback that fills variables captured by the caller, or by buffering the body into a
 * MemoryStream; boundary requests return XML. Region boundaries flow from GetCoordinates through
 * GetXmlResponse, ProcessEntityElements and TryParseEncodedValue into lists of Locations, while
 * stored territory strings flow through ProcessGeographies; both end as polygons tested by
 * FindPointInShape. Most methods catch every exception and rethrow a new Exception carrying only
 * the inner message, often prefixed with the method name, so original exception types and stack
 * traces do not reach callers.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using BingMapsRESTService.Common.JSON;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using System.Xml;
using System.IO;
using System.Threading;
using System.Text;
using System.Data;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using System.Globalization;
using Solralia.Drasavan.API;
#endregion Namespaces

namespace Solralia.Drasavan
{
    /// <summary>
    /// Class provides methods and procedure to work with bing maps.
    /// </summary>
    public class BingmapHandler
    {
        #region Web Methods

        /// <summary>
        /// Geocodes a free-text address to one latitude/longitude pair taken from the first
        /// resource of the first resource set, where Point.Coordinates holds latitude at index 0
        /// and longitude at index 1. When the service finds nothing, the object created here is
        /// returned with nothing assigned, so a missing match does not raise an exception.
        /// </summary>
        public RetrieveLocation GetLocation(string formattedAddress, string bingMapKey)
        {
            Uri requestUri = null;
            string strException = "Geocode: ";
            RetrieveLocation retrieveLocationColl = new RetrieveLocation();
            string URL = string.Empty;

            try
            {
                URL = Hosts.Bing + "/REST/v1/Locations";
                // EscapeDataString keeps commas, spaces and '#' inside the q parameter value; the
                // key is appended as given.
                requestUri = new Uri(string.Format(URL + "?q={0}&key={1}", Uri.EscapeDataString(formattedAddress), bingMapKey));

                // The lambda runs synchronously inside GetResponse before it returns, so
                // retrieveLocationColl is already filled when the method reaches its return.
                GetResponse(requestUri, (x) =>
                {
                    if (x.ResourceSets[0].Resources.Length > 0)
                    {
                        // The cast assumes the first resource is a Location; any other subtype
                        // throws InvalidCastException, which surfaces as 'Geocode: GetResponse
                        // ...' because GetResponse wraps callback failures and this method's catch
                        // wraps them again.
                        retrieveLocationColl.latitude = (decimal)((BingMapsRESTService.Common.JSON.Location)x.ResourceSets[0].Resources[0]).Point.Coordinates[0];
                        retrieveLocationColl.longitude = (decimal)((BingMapsRESTService.Common.JSON.Location)x.ResourceSets[0].Resources[0]).Point.Coordinates[1];                       
                    }
                });
            }
            catch (Exception ex)
            {
                // [Flow control pattern to identify integration exception locations and to send custom tracing messages.]
                // [The purpose of this pattern is to assist with debugging efforts when an exception is thrown outside the plug-in. 
                //  If an exception is thrown within the plug-in, this pattern will insert the location and custom trace into the message.] 
                throw new Exception(strException + ex.Message);
            }
            return retrieveLocationColl;
        }

        /// <summary>
        /// Downloads the URI, deserializes the JSON body into a Response with
        /// DataContractJsonSerializer and invokes the callback while still inside the try and the
        /// using block, so a failure inside the callback is also reported with the 'GetResponse '
        /// prefix.
        /// </summary>
        private void GetResponse(Uri uri, Action<BingMapsRESTService.Common.JSON.Response> callback)
        {
            string strException = "GetResponse ";
            WebClient wc = null;
            try
            {
                if (callback != null)
                {

                    // LORLEZAWebClient disables keep-alive, so each call opens and closes its own
                    // connection instead of reusing a pooled one.
                    wc = new LORLEZAWebClient();

                    using (Stream stream = wc.OpenRead(uri))
                    {
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(BingMapsRESTService.Common.JSON.Response));
                        callback(ser.ReadObject(stream) as BingMapsRESTService.Common.JSON.Response);
                    }
                }
            }
            catch (Exception ex)
            {
                // [Flow control pattern to identify integration exception locations and to send custom tracing messages.]
                // [The purpose of this pattern is to assist with debugging efforts when an exception is thrown outside the plug-in. 
                //  If an exception is thrown within the plug-in, this pattern will insert the location and custom trace into the message.] 
                throw new Exception(strException + ex.Message);
            }
            finally
            {
                wc.Dispose();
            }
        }

        #endregion Web Methods

        #region Calculations

        /// <summary>
        /// Method calculates the distatnce between two set of coordinates.
        /// </summary>
        /// <param name="lat1">Latitude of first coordinate.</param>
        /// <param name="long1">Longitude of first coordinate.</param>
        /// <param name="lat2">Latitude of second coordinate.</param>
        /// <param name="long2">Longitude of second coordinate.</param>
        /// <param name="distanceUnit">Distance unit in which distance should be calculated.</param>
        /// <param name="proximities">Proximity Zones that should be checked.</param>
        /// <returns>Distance between coordinates.</returns>
        public bool CheckProximity(double lat1, double long1, double lat2, double long2, string distanceUnit, string proximities, ref Entity ent)
        {
            // Walks the comma-separated zone sizes in list order and stops at the first one that
            // contains the distance; a zone of -1 accepts any distance. Example: a 7 mile distance
            // with unit 'Miles' and proximities '5,10,-1' fails 5, passes 10, writes distanceZone
            // 10 and distanceInfoLabel 7, and returns true. Because the first match wins, listing
            // zones smallest first makes the reported zone the tightest one; '10,5' would report
            // 10 for a 3 mile distance.
            double distance = 0;
            bool isMilesInUnit = false;
            string strException = "checkProximity ";
            bool success = true;

            string[] proximitiesInfo = null;
            try
            {
                proximitiesInfo = Convert.ToString(proximities).Split(new string[] { "," }, StringSplitOptions.None);

                for (int cnt = 0; cnt < proximitiesInfo.Length; cnt++)
                {
                    double proxValue = Convert.ToDouble(proximitiesInfo[cnt]);

                    success = true;
                    // Any unit other than 'mile' or 'miles', in any letter case, is treated as
                    // kilometres; neither the unit test nor the distance depends on the loop, so
                    // every pass recomputes the same value.
                    isMilesInUnit = distanceUnit.ToUpperInvariant() == "MILE" || distanceUnit.ToUpperInvariant() == "MILES" ? true : false;
                    distance = CalculateDistance(lat1, long1, lat2, long2);
                    if (!isMilesInUnit)
                    {
                        // CalculateDistance returns miles; multiplying by 1.609344 converts to
                        // kilometres, so 69.09 miles becomes about 111.2 km.
                        distance = distance * 1.609344;
                    }
                    // success is reset to true on each pass, so after the loop it is false only
                    // because the last zone rejected the distance.
                    if (distance > proxValue && proxValue != -1)
                    {
                        success = false;
                    }
                    if (success)
                    {
                        // AttributeCollection.Add throws on an existing key, so the entity passed
                        // in must not already carry distanceZone or distanceInfoLabel; the label
                        // stores the unrounded distance in the chosen unit.
                        ent.Attributes.Add("distanceZone", proxValue);
                        ent.Attributes.Add("distanceInfoLabel", distance);
                        return success;
                    }
                }
            }
            catch (Exception ex)
            {
                // [Flow control pattern to identify integration exception locations and to send custom tracing messages.]
                // [The purpose of this pattern is to assist with debugging efforts when an exception is thrown outside the plug-in. 
                //  If an exception is thrown within the plug-in, this pattern will insert the location and custom trace into the message.] 
                throw new Exception(strException + " " + ex.Message);
            }
            // Split always yields at least one piece and every pass either returns true or sets
            // success to false, so this line returns false.
            return success;
        }
        /// <summary>
        /// Method calculates the distatnce between two set of coordinates.
        /// </summary>
        /// <param name="lat1">Latitude of first coordinate.</param>
        /// <param name="long1">Longitude of first coordinate.</param>
        /// <param name="lat2">Latitude of second coordinate.</param>
        /// <param name="long2">Longitude of second coordinate.</param>
        /// <returns>Distance between coordinates.</returns>
        public double CalculateDistance(double lat1, double long1, double lat2, double long2)
        {
            // Haversine great-circle distance on a sphere of radius 3958.8 miles, so the result is
            // always in miles and callers convert units themselves.
            double dist = 0;
            try
            {
                double R = 3958.8; // Radius of the earth in miles
                // dLat holds lat1 in radians and dLon holds lat2 in radians; dLat1InRad is then
                // their difference and dLong1InRad the longitude difference in radians.
                double dLat = (lat1) * (Math.PI / 180.0);
                double dLon = (lat2) * (Math.PI / 180.0);
                double dLat1InRad = dLon - dLat;
                double dLong1InRad = (long2 - long1) * (Math.PI / 180.0);

                // Example: two points on the equator one degree of longitude apart give
                // dLong1InRad ≈ 0.017453, a half-angle sine of about 0.0087265, an asin of about
                // 0.0087266, and 2 × 3958.8 × 0.0087266 ≈ 69.09 miles; identical points give 0.
                dist = 2 * R * (Math.Asin((Math.Sqrt((Math.Sin(dLat1InRad / 2) * Math.Sin(dLat1InRad / 2)) + (Math.Cos(dLat) * Math.Cos(dLon) * Math.Sin(dLong1InRad / 2) * Math.Sin(dLong1InRad / 2))))));
                return dist;
            }
            catch (Exception inntException)
            {
                // Math.Sin, Sqrt and Asin return NaN rather than throwing for out-of-range input,
                // so NaN coordinates yield a NaN distance instead of reaching this catch.
                throw new Exception(inntException.Message);
            }
        }

        #endregion Calculations

        #region Geographies
        /// <summary>
        /// Method retrieves the boundary coordinates of the given regions.
        /// </summary>
        /// <param name="regionValue">Comma separated regions to get their boundaries.</param>
        /// <param name="tracingService">Reference of tracing service object.</param>
        /// <returns>List containing the boundary points of each region.</returns>  
        public List<List<Locations>> GetCoordinates(ITracingService tracingService, string regionValue, string regionType, string bingMapKey, ref string responseMessage)
        {
            // Requests one boundary per comma-separated region and returns one polygon list per
            // region that answered, so the result can be shorter than the region list and does not
            // record which region each polygon came from. A failing region does not stop the
            // others; its name is reported through responseMessage, which is assigned only when at
            // least one region failed and otherwise keeps the caller's value.
            string strException = "GetCoordinates: ";
            string getBoundaryQuery = null;
            // The split runs before the try, so a null regionValue throws NullReferenceException
            // without the 'GetCoordinates: ' prefix; names are not trimmed, so 'A, B' asks for '
            // B' with a leading space.
            Array array = regionValue.Split(',');//getting array of all regions
            List<Locations> pointArray = new List<Locations>();
            List<List<Locations>> pointsListAll = new List<List<Locations>>();

            XmlDocument xmlResponse = null;
            string regionNotFound = string.Empty;
            string regionFailed = string.Empty;
            try
            {
                string BaseUrl = Hosts.BingSpatial + "/geo/spatial/v1/public/geodata?SpatialFilter=GetBoundary("; //Default Base URL for every request

                foreach (var item in array)//getting boundaries for each region one by one.
        {
                    try
                    {
                        // The region name and regionType are placed between single quotes without
                        // escaping; the remaining GetBoundary arguments are fixed, with 'en' and
                        // 'US' as culture and region.
                        getBoundaryQuery = BaseUrl + "'" + item + "',0,'" + regionType + "',0,0,'en','US')&key=" + bingMapKey;

                        if (getBoundaryQuery != string.Empty)
                        {
                            xmlResponse = GetXmlResponse(getBoundaryQuery, tracingService);//Get XML response for complete polygon using Bing rest services.
                            if (xmlResponse != null)
                            {
                                pointArray = new List<Locations>();
                                // pointArray is recreated before each call because
                                // ProcessEntityElements appends to the list it receives; reusing
                                // one list would merge every region into a single polygon.
                                ProcessEntityElements(xmlResponse, tracingService, ref pointArray);//Process the XML response to get lat-long for complete polygon
                                pointsListAll.Add(pointArray);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Sorting relies on message text: HttpWebRequest reports an HTTP 404 with
                        // a message containing '(404) Not Found', which GetXmlResponse keeps after
                        // its prefix, so such regions count as not found and every other failure
                        // is listed with its message.
                        if (ex.Message.Contains("Not Found") || ex.Message.Contains("404"))
                        {
                            regionNotFound = regionNotFound + item + ",";
                        }
                        else
                        {
                            regionFailed = regionFailed + item + " (" + ex.Message + "),";
                        }
                    }
                }
            }
            catch (Exception inntException)
            {
                throw new Exception(strException + inntException.Message);
            }
            if (!string.IsNullOrEmpty(regionNotFound))
            {
                // Drops the trailing comma. Example: 'A' returning 404 and 'B' timing out produce
                // "Bing maps is unable to find boundary for 'A' regions. Bing maps failed to get
                // boundary for B (GetXmlResponse:>>...)." with the two sentences joined by one
                // space.
                regionNotFound = regionNotFound.Substring(0, regionNotFound.Length - 1);
                responseMessage = "Bing maps is unable to find boundary for '" + regionNotFound + "' regions.";
            }
            if (!string.IsNullOrEmpty(regionFailed))
            {
                regionFailed = regionFailed.Substring(0, regionFailed.Length - 1);
                responseMessage = (string.IsNullOrEmpty(regionNotFound) ? string.Empty : responseMessage + " ") + "Bing maps failed to get boundary for " + regionFailed + ".";
            }

            return pointsListAll;
        }

        /// <summary>
        /// This function is used to get the HTTP rest respond XML.
        /// </summary>
        /// <param name="requestUri"></param>
        /// <param name="tracingService"></param>
        /// <returns></returns>
        private static XmlDocument GetXmlResponse(string requestUri, ITracingService tracingService)
        {
            // Sends a GET and loads the body into an XmlDocument; HttpWebRequest.GetResponse
            // throws WebException for 4xx and 5xx statuses, so a returned document came from a
            // successful response, and every failure is rethrown with the 'GetXmlResponse:>>'
            // prefix.
            HttpWebRequest webrequest = null;
            HttpWebResponse webresponse = null;
            XmlDocument xmlDocument = null;

            try
            {
                webrequest = (HttpWebRequest)WebRequest.Create(requestUri);
                webresponse = (HttpWebResponse)webrequest.GetResponse();
                xmlDocument = new XmlDocument();
                xmlDocument.Load(webresponse.GetResponseStream());

            }
            catch (Exception ex)
            {
                // [Flow control pattern to identify integration exception locations and to send custom tracing messages.]
                // [The purpose of this pattern is to assist with debugging efforts when an exception is thrown outside the plug-in. 
                //  If an exception is thrown within the plug-in, this pattern will insert the location and custom trace into the message.] 
                throw new Exception("GetXmlResponse:>>" + ex.Message);
            }
            return xmlDocument;

        }

        /// <summary>
        /// This function is used to processes the entity nodes.
        /// </summary>
        /// <param name="response"></param>
        /// <param name="tracingService"></param>
        /// <param name="polygonArray"></param>
        /// <returns></returns>
        private List<Locations> ProcessEntityElements(XmlDocument response, ITracingService tracingService, ref List<Locations> polygonArray)
        {
            // Reads only the first Shape element; its text is split on commas and each piece is
            // decoded separately, with every decoded point appended in order to polygonArray, so
            // several pieces end up joined in one list. Without a Shape element the list is
            // returned untouched; callers use the ref list and ignore the return value.
            XmlNamespaceManager nsmanage = null;
            XmlNode nodes = null;
            string[] shapeNode = null;
            Locations points = null;

            try
            {
                nsmanage = new XmlNamespaceManager(response.NameTable);
                // Binding the prefix 'd' to the dataservices namespace lets the XPath match the
                // namespaced Shape element; an unprefixed path would match nothing.
                nsmanage.AddNamespace("d", "http://schemas.microsoft.com/ado/2007/08/dataservices");

                //Get coordinate information
                nodes = response.SelectSingleNode("//d:Shape", nsmanage);
                if (nodes != null)
                {
                    shapeNode = nodes.InnerText.Split(',');
                    for (int j = 0; j < shapeNode.Length; j++)
                    {

                        List<Coordinate> parsedCoordinates;
                        // The boolean result is ignored; on malformed input parsedCoordinates
                        // stays null and the whole piece is skipped, including points decoded
                        // before the bad character.
                        TryParseEncodedValue(shapeNode[j], out parsedCoordinates, tracingService);

                        if (parsedCoordinates != null)
                        {
                            for (int i = 0; i < parsedCoordinates.Count; i++)
                            {
                                points = new Locations();
                                // Locations.Latitude takes Coordinate.Latitude, which holds
                                // whatever TryParseEncodedValue passed as the constructor's first
                                // argument, the running sum kept in parsedLon.
                                points.Latitude = Convert.ToDouble(parsedCoordinates[i].Latitude);
                                points.Longitude = Convert.ToDouble(parsedCoordinates[i].Longitude);
                                polygonArray.Add(points);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // [Flow control pattern to identify integration exception locations and to send custom tracing messages.]
                // [The purpose of this pattern is to assist with debugging efforts when an exception is thrown outside the plug-in. 
                //  If an exception is thrown within the plug-in, this pattern will insert the location and custom trace into the message.] 
                throw new Exception("ProcessEntityElements:>>" + ex.Message);
            }
            return polygonArray;
        }

        /// <summary>
        /// This function is used to Decode the string value
        /// </summary>
        /// <param name="value"></param>
        /// <param name="parsedValue"></param>
        /// <param name="tracingService"></param>
        /// <returns></returns>
        private static bool TryParseEncodedValue(string value, out List<Coordinate> parsedValue, ITracingService tracingService)
        {
            // Decodes one compressed point string into coordinates scaled by 0.00001. Each
            // character maps to its index in ALPHABET (0 to 63); the low five bits are gathered
            // least significant group first, and an index of 32 or more means another character
            // follows. Returns false with parsedValue null when the text ends mid-number or holds
            // a character outside ALPHABET, discarding points already decoded.
            parsedValue = null;
            var parsedCoordinates = new List<Coordinate>();

            // Each decoded pair is a difference from the previous point, so parsedLat and
            // parsedLon are running totals that start at zero on every call; each comma-separated
            // piece handled by ProcessEntityElements therefore starts from zero.
            int currentIndex = 0;
            int parsedLat = 0;
            int parsedLon = 0;

            const string ALPHABET = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789_-";

            try
            {
                while (currentIndex < value.Length)
                {
                    long accumulator = 0L;
                    int shiftCount = 0;

                    while (true)
                    {
                        if (currentIndex >= value.Length)
                        {
                            return false;
                        }

                        var encodedVal = ALPHABET.IndexOf(value[currentIndex++]);
                        if (encodedVal == -1)
                        {
                            return false;
                        }

                        accumulator |= (encodedVal & 0x1FL) << shiftCount;
                        shiftCount += 5;

                        if (encodedVal < 32)
                        {
                            break;
                        }
                    }

                    // Compute our zigzag-encoded value.
                    int remainder = (int)((Math.Sqrt(8 * accumulator + 5) - 1) / 2);

                    // The accumulator packs two non-negative numbers by diagonals: remainder is
                    // the largest r with r(r+1)/2 ≤ n, subtracting r(r+1)/2 leaves distanceY, and
                    // distanceX is r minus that. Example: the single character 'B' gives n = 1, r
                    // = floor((√13 − 1) / 2) = 1, so distanceY = 0 and distanceX = 1.
                    accumulator -= remainder * (remainder + 1L) / 2;

                    int distanceY = (int)accumulator;
                    int distanceX = remainder - distanceY;

                    // Undo zig-zag encoding and delta encoding.
                    distanceX = (distanceX >> 1) ^ -(distanceX & 1);
                    // Zig-zag decoding maps 0, 1, 2, 3 to 0, −1, 1, −2; continuing the 'B'
                    // example, distanceX = 1 becomes −1 and distanceY stays 0.
                    distanceY = (distanceY >> 1) ^ -(distanceY & 1);

                    // Add the distance to get an absolute value.
                    parsedLat += distanceX;
                    // The sums count units of 0.00001, so 'B' alone leaves parsedLat at −1 and
                    // parsedLon at 0.
                    parsedLon += distanceY;

                    // parsedLon goes in as the constructor's first argument (lat) and parsedLat as
                    // the second (lon); for 'B' the Coordinate gets Latitude 0 and Longitude
                    // −0.00001.
                    parsedCoordinates.Add(new Coordinate(parsedLon * 0.00001, parsedLat * 0.00001));
                }
                parsedValue = parsedCoordinates;
            }
            catch (Exception ex)
            {
                // [Flow control pattern to identify integration exception locations and to send custom tracing messages.]
                // [The purpose of this pattern is to assist with debugging efforts when an exception is thrown outside the plug-in. 
                //  If an exception is thrown within the plug-in, this pattern will insert the location and custom trace into the message.] 
                throw new Exception("TryParseEncodedValue:>>" + ex.Message);
            }
            // Reached only after the whole string decoded; an empty string returns true with an
            // empty list.
            return true;
        }
        /// <summary>
        /// Find if the given point is inside the points in pointsList or not
        /// </summary>
        /// <param name="pointsList"></param>
        /// <param name="lat"></param>
        /// <param name="lon"></param>
        /// <returns></returns>
        public bool FindPointInShapeList(List<List<Locations>> pointsList, double lat, double lon, ref ITracingService tracingService)
        {
            // Returns true at the first polygon that contains the point and false for an empty
            // outer list.
            bool result = false;
            try
            {

                for (int i = 0; i < pointsList.Count; i++)
                {
                    result = FindPointInShape(pointsList[i], lat, lon, ref tracingService);
                    if (result)
                        break;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return result;
        }
        /// <summary>
        /// Find whether the given point is inside the shape list or not
        /// </summary>
        /// <param name="points"></param>
        /// <param name="lat"></param>
        /// <param name="lon"></param>
        /// <returns>boolean indicating whether the given lat-lon is inside shape list.</returns>
        public bool FindPointInShape(List<Locations> points, double lat, double lon, ref ITracingService tracingService)
        {
            // Even-odd ray test with longitude as the vertical axis: for each edge spanning lon it
            // computes the edge's latitude at lon and flips c when that latitude is below lat, so
            // an odd number of crossings means inside. j starts at the last vertex so the closing
            // edge from last to first is tested and the ring need not repeat its first point;
            // lists with zero or one vertex return false.
            int i, j = 0;
            int nvert = points.Count;
            bool c = false;

            try
            {
                j = nvert - 1;
                for (i = 0; i < nvert; j = i++)
                {
                    // The half-open comparison (< at one end, >= at the other) counts a vertex
                    // lying exactly at lon for only one of its two edges, and guarantees the two
                    // longitudes differ so the division below never divides by zero.
                    if (((points[i].Longitude < lon && points[j].Longitude >= lon) || (points[j].Longitude < lon && points[i].Longitude >= lon)))
                    {
                        // Example: square vertices (lat, lon) (0,0), (0,2), (2,2), (2,0) with
                        // point (1,1): the edge (0,0)-(0,2) spans lon 1 at latitude 0, below 1, so
                        // c flips to true; the edge (2,2)-(2,0) spans it at latitude 2, not below,
                        // so c stays true and the point is inside.
                        if (points[i].Latitude + ((lon - points[i].Longitude) / (points[j].Longitude - points[i].Longitude) * (points[j].Latitude - points[i].Latitude)) < lat)
                        {
                            c = !c;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return c;
        }

        public EntityCollection ProcessTerritories(EntityCollection geographiesCollection, List<Entity> records,
            Entity entityMap, IOrganizationService service, ref ITracingService tracing)
        {
            // For each geography, collects its polygons and keeps the records whose mapped point
            // falls inside any of them; entityMap's lorleza_latitude and lorleza_longitude values
            // name the record attributes holding that point. A record inside several geographies
            // is added once per geography, and a null or empty geography collection yields an
            // empty collection.
            EntityCollection filteredRecords = null;
            CRMHandler _crmHandler = new CRMHandler();

            try
            {

                filteredRecords = new EntityCollection();

                if (geographiesCollection != null && geographiesCollection.Entities.Count > 0)
                {
                    foreach (var geography in geographiesCollection.Entities)
                    {
                        List<List<Locations>> allTerritoryCoordinates = new List<List<Locations>>();
                        string[] territoryCoordinates = null;

                        string territoryName = string.Empty;
                        string[] areasep = new string[] { "|||" };
                        if (geography.Attributes.Contains("lorleza_name"))
                            territoryName = (geography["lorleza_name"]).ToString();
                        if (geography.Attributes.Contains("lorleza_coordinates"))
                        {
                            // Stored coordinates separate areas with '|||'; each area string goes
                            // to ProcessGeographies, which splits it further on '||' and '|'.
                            territoryCoordinates = Convert.ToString(geography["lorleza_coordinates"]).Split(areasep, StringSplitOptions.None);//Geography
                        }
                        else
                        {
                            string strNote = string.Empty;
                            // Without a coordinates attribute the text comes from the geography's
                            // notes through CRMHandler; a null note leaves territoryCoordinates
                            // null, so the geography has no polygons and matches no record.
                            strNote = _crmHandler.RetrieveGeographyNotes(geography.Id, service);
                            if (strNote != null)
                                territoryCoordinates = Convert.ToString(strNote).Split(areasep, StringSplitOptions.None);//Notes Geography
                        }

                        for (int i = 0; territoryCoordinates != null && i < territoryCoordinates.Length; i++)
                        {
                            if (!string.IsNullOrEmpty(territoryCoordinates[i]))
                            {
                                allTerritoryCoordinates.AddRange(ProcessGeographies(Convert.ToString(territoryCoordinates[i])));
                            }
                        }
                        foreach (Entity record in records)
                        {
                            bool isInsideBoundary = false;
                            // Records lacking either mapped attribute, or a map lacking either
                            // name, are never added.
                            if (entityMap.Attributes.ContainsKey("lorleza_latitude") && entityMap.Attributes.ContainsKey("lorleza_longitude") &&
                                record.Attributes.ContainsKey((entityMap["lorleza_latitude"]).ToString()) &&
                                record.Attributes.ContainsKey((entityMap["lorleza_longitude"]).ToString()))
                            {
                                foreach (List<Locations> Boundary in allTerritoryCoordinates)
                                {
                                    try
                                    {
                                        // The unboxing casts need each attribute to hold a boxed
                                        // double; any other stored type, such as decimal, throws
                                        // InvalidCastException, which is rethrown with only its
                                        // message.
                                        isInsideBoundary = FindPointInShape(Boundary,
                                                        (double)(record[(entityMap["lorleza_latitude"]).ToString()]),
                                                        (double)(record[(entityMap["lorleza_longitude"]).ToString()]), ref tracing);
                                    }
                                    catch (Exception exe)
                                    {
                                        throw new Exception(exe.Message);
                                    }
                                    if (isInsideBoundary)
                                    {
                                        break;
                                    }
                                }
                            }
                            if (isInsideBoundary)
                            {
                                filteredRecords.Entities.Add(record);
                            }

                        }
                    }
                }

            }
            catch (Exception ex)
            {

                throw new Exception(ex.Message);
            }

            return filteredRecords;
        }

        public List<List<Locations>> ProcessGeographies(string coordinates)
        {

            // Parses one area string into polygons. If the first '||' piece contains no '|', every
            // '||' piece is one 'lat,lon' point and all of them form a single polygon; otherwise
            // every '||' piece is a polygon whose points are separated by '|'. Example:
            // '47.6,-122.3||47.7,-122.2' gives one polygon of two points, while
            // '1,1|1,2|2,2||5,5|5,6|6,6' gives two polygons of three points.
            List<Locations> territoryCoordinates = new List<Locations>();
            List<List<Locations>> territoryCoordinateslist = new List<List<Locations>>();
            CultureInfo culture = null;
            string[] b = null;
            string[] sep = null;
            try
            {
                sep = new string[] { "||" };
                b = coordinates.Split(sep, StringSplitOptions.None);
                if (b.Length > 0)
                {
                    culture = System.Threading.Thread.CurrentThread.CurrentCulture;
                    if (b[0].IndexOf('|') == -1)
                    {
                        for (int i = 0; i < b.Length; i++)
                        {
                            string[] array = b[i].Split(',');
                            // An empty piece, such as one left by a trailing '||', is skipped
                            // because its first field is empty.
                            if (array.Length > 0 && array[0] != "")
                            {
                                Locations point = new Locations();
                                array[0] = array[0].Replace(".", culture.NumberFormat.NumberDecimalSeparator);
                                array[1] = array[1].Replace(".", culture.NumberFormat.NumberDecimalSeparator);
                                point.Latitude = Convert.ToDouble(array[0]);
                                point.Longitude = Convert.ToDouble(array[1]);
                                // Points with a zero latitude or zero longitude are dropped,
                                // including points lying exactly on the equator or the prime
                                // meridian.
                                if (point.Latitude != 0 && point.Longitude != 0)
                                {
                                    territoryCoordinates.Add(point);
                                }
                            }
                        }
                        // The polygon is added even if every point was dropped, so in either
                        // format the result holds at least one list, possibly empty.
                        territoryCoordinateslist.Add(territoryCoordinates);
                    }
                    else
                    {
                        for (int i = 0; i < b.Length; i++)
                        {
                            territoryCoordinates = new List<Locations>();
                            string[] arr = b[i].Split('|');
                            for (int j = 0; j < arr.Length; j++)
                            {
                                string[] array = arr[j].Split(',');
                                if (array.Length > 0 && array[0] != "")
                                {
                                    Locations point = new Locations();
                                    array[0] = array[0].Replace(".", culture.NumberFormat.NumberDecimalSeparator);
                                    array[1] = array[1].Replace(".", culture.NumberFormat.NumberDecimalSeparator);
                                    point.Latitude = Convert.ToDouble(array[0]);
                                    point.Longitude = Convert.ToDouble(array[1]);
                                    if (point.Latitude != 0 && point.Longitude != 0)
                                    {
                                        territoryCoordinates.Add(point);
                                    }
                                }
                            }
                            territoryCoordinateslist.Add(territoryCoordinates);
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                Console.WriteLine("Geocode " + b.ToString());
                throw new Exception(ex.Message);
            }
            return territoryCoordinateslist;

        }
        #endregion Geographies

        #region Driving Instructions
        public string GetDrivingInstructions(List<string> addressList, string distUnit, string travelMode, string optimizationMethod, string bingMapKey, ref ITracingService tracingService)
        {
            // Requests one route through the addresses in list order as wp.0, wp.1 and so on, and
            // returns its plain-text and HTML renderings joined by a single '|', text first. When
            // the service returns no resources both parts stay empty and the result is just '|'.
            // Empty distUnit, travelMode and optimizationMethod fall back to 'mile', 'Driving' and
            // 'distance'.
            Uri requestUri = null;
            string drivingInstructionString = string.Empty;
            string drivingInstructionHTML = string.Empty;
            string URL = string.Empty;
            string waypoints = string.Empty;
            string finalresult = string.Empty;

            BingMapsRESTService.Common.JSON.Resource resource = null;
            BingMapsRESTService.Common.JSON.RouteLeg[] routeLegs = null;
            BingMapsRESTService.Common.JSON.ItineraryItem[] itineraryItems = null;
            string[] hours = null;
            decimal minutes = 0;
           

            URL = Hosts.Bing + "/REST/V1/Routes/";

            try
            {
                //foreach address in string array
                for (int i = 0; i < addressList.Count; i++)
                {
                    //bind address to the waypoints
                    waypoints = waypoints + "wp." + i + "=" + Uri.EscapeDataString(addressList[i]) + "&";
                }
                
                //set if distanceUnit is null
                if (string.IsNullOrEmpty(distUnit))
                    distUnit = "mile";
                //set if travelMode is null
                if (string.IsNullOrEmpty(travelMode))
                    travelMode = "Driving";
                //set if optimizationMethod is null
                if (string.IsNullOrEmpty(optimizationMethod))
                    optimizationMethod = "distance";

                // travelMode becomes the path segment after Routes/, while distUnit,
                // optimizationMethod and the key are appended as query values without escaping.
                URL = URL + travelMode.ToString().Trim() + "?";
                URL = URL + waypoints + "&distanceUnit=" + distUnit + "&optmz=" + optimizationMethod + "&key=" + bingMapKey;

                requestUri = new Uri(URL);
                //Make a request to get the response based on URL
                GetResponse(requestUri, (x) =>
                {
                    if (x.ResourceSets[0].Resources.Length > 0)
                    {
                        // Only the first resource is rendered and it is cast to Route; the start
                        // of the first leg and the end of the last leg give the From and To lines.
                        resource = x.ResourceSets[0].Resources[0];
                        if (resource != null)
                        {
                            drivingInstructionHTML = drivingInstructionHTML + "<table cellpadding='5' cellspacing='5'>";

                            routeLegs = ((BingMapsRESTService.Common.JSON.Route)resource).RouteLegs;
                            if (routeLegs.Count() > 0)
                            {
                                // Hours are the integer part of TravelDuration / 3600, taken by
                                // splitting its invariant text at '.', and minutes are
                                // TravelDuration / 60 modulo 60. Example: 5400 seconds gives
                                // hours[0] = '1' and minutes = 30, shown as '1 hrs 30 min'; 1200
                                // seconds gives hours '0', so only '20 min' is shown.
                                hours = (((BingMapsRESTService.Common.JSON.Route)resource).TravelDuration / 3600).ToString(CultureInfo.InvariantCulture).Split('.');
                                minutes = Convert.ToDecimal(((BingMapsRESTService.Common.JSON.Route)resource).TravelDuration / 60) % 60;

                                drivingInstructionHTML = drivingInstructionHTML + "<tr>";
                                //List instructions for each RouteLeg
                                drivingInstructionHTML = drivingInstructionHTML + "<td colspan = '2' style = 'background-color: #ececec;'><b> From Address: </b> " + WebUtility.HtmlEncode(routeLegs[0].StartLocation.Address.FormattedAddress) + " </ td >";
                                drivingInstructionHTML = drivingInstructionHTML + "</tr>";
                                drivingInstructionHTML = drivingInstructionHTML + "<tr>";
                                drivingInstructionHTML = drivingInstructionHTML + "<td colspan = '2' style = 'background-color: #ececec;'><b> To Address: </b> " + WebUtility.HtmlEncode(routeLegs[routeLegs.Length - 1].EndLocation.Address.FormattedAddress) + " </ td >";
                                drivingInstructionHTML = drivingInstructionHTML + "</tr>";

                                // The text part carries the same facts as the HTML rows, but only
                                // the HTML part passes addresses and instructions through
                                // WebUtility.HtmlEncode.
                                drivingInstructionString = drivingInstructionString + "From Address: " + routeLegs[0].StartLocation.Address.FormattedAddress + Environment.NewLine;
                                drivingInstructionString = drivingInstructionString + "To Address: " + routeLegs[routeLegs.Length - 1].EndLocation.Address.FormattedAddress + Environment.NewLine;

                                drivingInstructionHTML = drivingInstructionHTML + "<tr>";
                                // TravelDistance is rounded to one decimal and labelled with
                                // distUnit, the unit the request asked for.
                                drivingInstructionHTML = drivingInstructionHTML + "<td colspan = '2' style = 'background-color: #ececec;'><b> Total Travel Distance: </b> " + Math.Round(((BingMapsRESTService.Common.JSON.Route)resource).TravelDistance, 1) + " " + WebUtility.HtmlEncode(distUnit) + " </ td >";
                                drivingInstructionHTML = drivingInstructionHTML + "</tr>";

                                drivingInstructionString = drivingInstructionString + "Total Travel Distance: " + Math.Round(((BingMapsRESTService.Common.JSON.Route)resource).TravelDistance, 1) + " " + distUnit + Environment.NewLine;

                                if (Convert.ToInt32(hours[0]) > 0)
                                {
                                    drivingInstructionHTML = drivingInstructionHTML + "<tr>";
                                    drivingInstructionHTML = drivingInstructionHTML + "<td colspan ='2' style = 'background-color: #ececec;'><b> Total Travel Duration: </b> " + hours[0] + " hrs " + Math.Round(minutes, 1) + " min </ td >";
                                    drivingInstructionHTML = drivingInstructionHTML + "</tr>";
                                    drivingInstructionString = drivingInstructionString + "Total Travel Duration: " + hours[0] + " hrs " + Math.Round(minutes, 1) + " min" + Environment.NewLine;
                                }
                                else
                                {
                                    drivingInstructionHTML = drivingInstructionHTML + "<tr>";
                                    drivingInstructionHTML = drivingInstructionHTML + "<td colspan ='2' style = 'background-color: #ececec;'><b> Total Travel Duration: </b> " + Math.Round(minutes, 1) + " min </ td >";
                                    drivingInstructionHTML = drivingInstructionHTML + "</tr>";
                                    drivingInstructionString = drivingInstructionString + "Total Travel Duration: " + Math.Round(minutes, 1) + " min" + Environment.NewLine;
                                }
                                // Every itinerary step of every leg becomes a two-cell row with
                                // its instruction and rounded distance; in the text part each leg
                                // begins with a blank line and each step takes one line.
                                foreach (BingMapsRESTService.Common.JSON.RouteLeg routeLeg in routeLegs)
                                {
                                    //Get itinerary items for each route
                                    itineraryItems = routeLeg.ItineraryItems;
                                    drivingInstructionString = drivingInstructionString + Environment.NewLine;
                                    //List the item details.
                                    foreach (BingMapsRESTService.Common.JSON.ItineraryItem item in itineraryItems)
                                    {
                                        drivingInstructionHTML = drivingInstructionHTML + "<tr>";
                                        drivingInstructionHTML = drivingInstructionHTML + "<td style='border: 1px solid black; '>" + WebUtility.HtmlEncode(item.Instruction.Text) + "</td>";
                                        drivingInstructionHTML = drivingInstructionHTML + "<td style='border: 1px solid black; '>" + Math.Round(item.TravelDistance, 1) + "</td>";
                                        drivingInstructionHTML = drivingInstructionHTML + "</tr>";

                                        drivingInstructionString = drivingInstructionString + item.Instruction.Text + Environment.NewLine;
                                    }
                                }

                                drivingInstructionHTML = drivingInstructionHTML + "</table>";
                            }
                        }
                    }

                });
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finalresult = drivingInstructionString + "|" + drivingInstructionHTML;

            return finalresult;
        }
        #endregion Driving Instructions

        /// <summary>
        /// Method gets the time zone of specific location address using Bing maps.
        /// </summary>
        /// <param name="address">Address to get the timezone.</param>
        /// <returns>TimeZoneInfo object.</returns>
        public TimeZoneInfo GetTimezone(string bingmapKey, string address)
        {
            // Looks up the time zone of an address and returns the TimeZoneInfo declared in this
            // namespace, which this simple name binds to ahead of the System type, filled from the
            // first zone of the first result. The body is read whole into a string and re-encoded
            // as UTF-8 into a MemoryStream positioned at zero before deserializing. A missing or
            // empty result array throws, and the error is rethrown with its message only.
            string URL = string.Empty;
            string addressQuery = string.Empty;
            string strBottomLeft = string.Empty;
            TimeZoneInfo t = new TimeZoneInfo();
            try
            {                
                URL = Hosts.Bing + "/REST/v1/timezone/?query=" + Uri.EscapeDataString(address) + "&key=" + bingmapKey ?? "";
                var request = WebRequest.Create(URL);
                var response = (HttpWebResponse)request.GetResponse();
                var stream = response.GetResponseStream();
                var reader = new StreamReader(stream);
                var jsonObj = reader.ReadToEnd();
                var ser = new DataContractJsonSerializer(typeof(BingMapsRESTService.Common.JSON.Response));
                MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonObj));
                ms.Position = 0;
                BingMapsRESTService.Common.JSON.Response restResponse = (BingMapsRESTService.Common.JSON.Response)ser.ReadObject(ms);

                // The first resource must be a RESTTimeZone; any other subtype throws
                // InvalidCastException.
                BingMapsRESTService.Common.JSON.TimeZoneAtLocation[] timeZoneAtLocation = ((BingMapsRESTService.Common.JSON.RESTTimeZone)restResponse.ResourceSets[0].Resources[0]).timeZoneAtLocation;
                BingMapsRESTService.Common.JSON.TimeZone[] timezone = timeZoneAtLocation[0].timeZone;
                t.GenericName = timezone[0].GenericName;
                t.Abbreviation = timezone[0].Abbreviation;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }            
            return t;
        }
        #region DistanceMatrix
        public string GetDistanceMatrix(string bingmapKey, double latTo, double longTo, double latFROM, double longFROM, string distanceUnit, ref string errorInfo)
        {
            // Requests a driving route between two coordinates and returns 'distance||minutes',
            // with the distance in distanceUnit and the duration converted from seconds to
            // minutes. Example: TravelDistance 12.5 and TravelDuration 930 give '12.5||15.5'.
            // Errors are not thrown: the message and a newline are appended to errorInfo, and the
            // result holds whatever was computed, '0||0' when the request itself failed.
            string strException = "GetDistanceMatrix: ";
            RetrieveLocation coll = new RetrieveLocation();
            string URL = string.Empty;
            string resultValue = string.Empty;
            decimal minutes = 0;
            decimal miles = 0;
            try
            {
                URL = Hosts.Bing + "/REST/V1/Routes/Driving?";

                // wp.0 is the 'To' pair and wp.1 the 'From' pair, so the route runs from the first
                // pair of arguments to the second; the doubles are concatenated with
                // current-culture formatting, the route is optimized for time with traffic, and
                // the itinerary is excluded because only the totals are read.
                var requestUri = URL + "wp.0=" + latTo + "," + longTo + "&wp.1=" + latFROM + "," + longFROM + "&travelMode=Driving&distanceUnit=" + distanceUnit + "&optmz=timeWithTraffic&routeAttributes=excludeItinerary&timeType=Departure&" + new DateTime() + "&key=" + bingmapKey;
                var request = WebRequest.Create(requestUri);
                var response = (HttpWebResponse)request.GetResponse();
                var stream = response.GetResponseStream();
                var reader = new StreamReader(stream);
                var jsonObj = reader.ReadToEnd();
                var ser = new DataContractJsonSerializer(typeof(BingMapsRESTService.Common.JSON.Response));
                MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonObj));
                ms.Position = 0;
                BingMapsRESTService.Common.JSON.Response restResponse = (BingMapsRESTService.Common.JSON.Response)ser.ReadObject(ms);

                miles = (decimal)(((BingMapsRESTService.Common.JSON.Route)restResponse.ResourceSets[0].Resources[0]).TravelDistance);
                // TravelDuration is treated as seconds; dividing as a decimal keeps fractional
                // minutes, so 931 seconds gives about 15.52.
                minutes = (decimal)(((BingMapsRESTService.Common.JSON.Route)restResponse.ResourceSets[0].Resources[0]).TravelDuration) / 60;
                resultValue = miles + "||" + minutes;
            }
            catch (Exception ex)
            {
                // errorInfo is passed by ref and only appended to, so messages accumulate across
                // calls that share the same string.
                errorInfo = errorInfo + ex.Message + Environment.NewLine;
                resultValue = miles + "||" + minutes;
            }
            return resultValue;
        }
        #endregion DistanceMatrix
    }

    /// <summary>
    /// WebClient whose requests disable KeepAlive, so every download through GetResponse uses a
    /// fresh connection; the cast to HttpWebRequest requires an HTTP or HTTPS address.
    /// </summary>
    internal class LORLEZAWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = (HttpWebRequest)base.GetWebRequest(address);
            request.KeepAlive = false;
            return request;
        }
    }

    #region Get Coordinates Classes
    /// <summary>
    /// Mutable polygon vertex built by ProcessGeographies and ProcessEntityElements and read by
    /// FindPointInShape, which uses Longitude as the axis its test ray crosses.
    /// </summary>
    public class Locations
    {
        public double Latitude;
        public double Longitude;
    }
    /// <summary>
    /// Holds the generic name and abbreviation that GetTimezone copies from the first time zone in
    /// the response.
    /// </summary>
    public class TimeZoneInfo
    {
        public string GenericName { get; set; }
        public string Abbreviation { get; set; }
    }
    #endregion Get Coordinates Classes
}
