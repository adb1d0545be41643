// Stand-in for Bing Maps REST (Locations, Routes, TimeZone) and Spatial Data Services (GeoData GetBoundary), with
// the requests and answers BingmapHandler (006) uses. Every answer is computed from places.json beside it: places
// (addresses, cities, postcodes) with their coordinates and time zones, and regions with their boundary polygons.
// Dataflow.cs adds the Geocode Dataflow jobs of the batch geocoding tool (001).
// Usage: BingMaps PORT KEY [PLACES.json]. It listens on 127.0.0.1 only and answers 401 to any other key.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace Solralia.Stubs.BingMaps
{
    public static class Program
    {
        private const string RestNamespace = "http://schemas.microsoft.com/search/local/ws/rest/v1";
        private static string key;
        private static Places places;

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: BingMaps PORT KEY [PLACES.json]");
                return 2;
            }
            key = args[1];
            places = Places.Load(args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "places.json"));
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("Bing Maps stand-in listening on http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private static void Serve(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            string path = context.Request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
            string body, type = "application/json";
            int status = 200;
            try
            {
                if (query["key"] != key)
                    throw new Refusal(401, "Access was denied. You may have entered your credentials incorrectly, or you might not have access to the requested resource or operation.");
                if (path == "/rest/v1/locations")
                    body = Answer(Locations(query["q"]));
                else if (path.StartsWith("/rest/v1/routes/"))
                    body = Answer(Routes(path.Substring("/rest/v1/routes/".Length), query));
                else if (path == "/rest/v1/timezone")
                    body = Answer(TimeZone(query["query"]));
                else if (path.StartsWith("/rest/v1/dataflows/geocode"))
                {
                    body = Dataflow.Answer(context, path, places, ref status);
                    type = "application/xml";
                }
                else if (path == "/geo/spatial/v1/public/geodata")
                {
                    body = Boundary(query["SpatialFilter"]);
                    type = "application/atom+xml";
                }
                else
                    throw new Refusal(404, "The requested resource was not found.");
            }
            catch (Refusal refusal)
            {
                status = refusal.Status;
                body = new JsonObject
                {
                    ["authenticationResultCode"] = status == 401 ? "InvalidCredentials" : "ValidCredentials",
                    ["errorDetails"] = new JsonArray(refusal.Message),
                    ["resourceSets"] = new JsonArray(),
                    ["statusCode"] = status,
                    ["statusDescription"] = ((HttpStatusCode)status).ToString()
                }.ToJsonString();
            }
            Console.WriteLine(status + " " + context.Request.Url.PathAndQuery);
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = type + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static string Answer(IEnumerable<JsonNode> resources)
        {
            var list = new JsonArray(resources.ToArray());
            return new JsonObject
            {
                ["authenticationResultCode"] = "ValidCredentials",
                ["resourceSets"] = new JsonArray(new JsonObject { ["estimatedTotal"] = list.Count, ["resources"] = list }),
                ["statusCode"] = 200,
                ["statusDescription"] = "OK"
            }.ToJsonString();
        }

        /// <summary>REST/v1/Locations?q=: the best matching place, or no resources for an address it does not know.</summary>
        private static IEnumerable<JsonNode> Locations(string q)
        {
            if (string.IsNullOrWhiteSpace(q))
                throw new Refusal(400, "One or more parameters are not valid. query: This parameter is missing or invalid.");
            var place = places.Find(q);
            if (place != null)
            {
                var location = LocationOf(place, "Location:" + RestNamespace);
                location["confidence"] = place.Matches(q) ? "High" : "Medium";
                location["entityType"] = place.Type;
                yield return location;
            }
        }

        private static JsonObject LocationOf(Place place, string typeHint = null)
        {
            var location = new JsonObject();
            if (typeHint != null)
                location["__type"] = typeHint;
            location["name"] = place.Name;
            location["point"] = new JsonObject { ["type"] = "Point", ["coordinates"] = new JsonArray(place.Latitude, place.Longitude) };
            location["address"] = new JsonObject { ["formattedAddress"] = place.Name };
            return location;
        }

        /// <summary>
        /// REST/V1/Routes/{Driving|Walking|Transit}?wp.0=..&amp;wp.n=..: one leg per pair of waypoints along the great
        /// circle at a fixed speed, with one itinerary instruction per leg. distanceUnit (mi/mile, km/kilometer), optmz
        /// (distance: the straight way at 50 km/h; time, timeAvoidClosure, timeWithTraffic: a road 10% longer at
        /// 80 km/h, and with traffic 20% slower) and routeAttributes (excludeItinerary, routePath) are honoured.
        /// </summary>
        private static IEnumerable<JsonNode> Routes(string mode, System.Collections.Specialized.NameValueCollection query)
        {
            double speed, detour = 1, traffic = 1;
            switch (mode)
            {
                case "walking": speed = 5; break;
                case "transit": speed = 30; break;
                case "driving": speed = 80; detour = 1.1; break;
                default: throw new Refusal(404, "The requested resource was not found.");
            }
            string unit = (query["distanceUnit"] ?? "km").ToLowerInvariant();
            if (unit != "mi" && unit != "mile" && unit != "km" && unit != "kilometer")
                throw new Refusal(400, "One or more parameters are not valid. distanceUnit: This parameter is missing or invalid.");
            bool miles = unit.StartsWith("mi");
            switch ((query["optmz"] ?? "time").ToLowerInvariant())
            {
                case "distance": if (mode == "driving") { speed = 50; detour = 1; } break;
                case "time": case "timeavoidclosure": break;
                case "timewithtraffic": traffic = 1.2; break;
                default: throw new Refusal(400, "One or more parameters are not valid. optimize: This parameter is missing or invalid.");
            }
            var attributes = (query["routeAttributes"] ?? "").ToLowerInvariant().Split(',');

            var waypoints = query.AllKeys.Where(k => k != null && Regex.IsMatch(k, @"^wp\.\d+$"))
                .OrderBy(k => int.Parse(k.Substring(3))).Select(k => query[k]).ToList();
            if (waypoints.Count < 2)
                throw new Refusal(400, "One or more parameters are not valid. waypoints: At least two waypoints are required.");
            if (waypoints.Count > 25)
                throw new Refusal(400, "One or more parameters are not valid. waypoints: At most 25 waypoints are allowed.");
            var stops = waypoints.Select(w => places.Resolve(w)).ToList();
            if (stops.Any(s => s == null))
                throw new Refusal(404, "One or more locations specified in the waypoint parameter are invalid or require more information.");

            var legs = new JsonArray();
            double totalDistance = 0, totalDuration = 0;
            for (int i = 1; i < stops.Count; i++)
            {
                Place from = stops[i - 1], to = stops[i];
                double km = Geometry.Kilometres(from.Latitude, from.Longitude, to.Latitude, to.Longitude) * detour;
                double distance = Math.Round(miles ? km / 1.609344 : km, 3);
                double duration = Math.Round(km / speed * 3600);
                totalDistance += distance;
                totalDuration += duration;
                var leg = new JsonObject
                {
                    ["travelDistance"] = distance,
                    ["travelDuration"] = duration,
                    ["startLocation"] = LocationOf(from),
                    ["endLocation"] = LocationOf(to)
                };
                if (!attributes.Contains("excludeitinerary"))
                {
                    string direction = Geometry.Compass(from.Latitude, from.Longitude, to.Latitude, to.Longitude);
                    leg["itineraryItems"] = new JsonArray(new JsonObject
                    {
                        ["compassDirection"] = direction,
                        ["instruction"] = new JsonObject { ["maneuverType"] = "DepartStart", ["text"] = (mode == "driving" ? "Drive " : mode == "walking" ? "Walk " : "Travel ") + direction + " from " + from.Name + " to " + to.Name },
                        ["maneuverPoint"] = new JsonObject { ["type"] = "Point", ["coordinates"] = new JsonArray(from.Latitude, from.Longitude) },
                        ["travelDistance"] = distance,
                        ["travelDuration"] = duration
                    });
                }
                legs.Add(leg);
            }
            var route = new JsonObject
            {
                ["__type"] = "Route:" + RestNamespace,
                ["distanceUnit"] = miles ? "Mile" : "Kilometer",
                ["durationUnit"] = "Second",
                ["travelDistance"] = Math.Round(totalDistance, 3),
                ["travelDuration"] = totalDuration,
                ["travelDurationTraffic"] = Math.Round(totalDuration * traffic),
                ["travelMode"] = mode == "driving" ? "Driving" : mode == "walking" ? "Walking" : "Transit",
                ["routeLegs"] = legs
            };
            if (attributes.Contains("routepath"))
                route["routePath"] = new JsonObject { ["line"] = new JsonObject { ["type"] = "LineString", ["coordinates"] = new JsonArray(stops.Select(s => (JsonNode)new JsonArray(s.Latitude, s.Longitude)).ToArray()) } };
            yield return route;
        }

        /// <summary>REST/v1/timezone/?query=: the time zone of the best matching place, or no resources.</summary>
        private static IEnumerable<JsonNode> TimeZone(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                throw new Refusal(400, "One or more parameters are not valid. query: This parameter is missing or invalid.");
            var place = places.Resolve(query);
            if (place == null)
                yield break;
            var zone = places.Zone(place);
            yield return new JsonObject
            {
                ["__type"] = "RESTTimeZone:" + RestNamespace,
                ["timeZoneAtLocation"] = new JsonArray(new JsonObject
                {
                    ["placeName"] = place.Name,
                    ["timeZone"] = new JsonArray(new JsonObject
                    {
                        ["genericName"] = (string)zone["genericName"],
                        ["abbreviation"] = (string)zone["abbreviation"],
                        ["ianaTimeZoneId"] = place.TimeZone,
                        ["windowsTimeZoneId"] = (string)zone["windowsTimeZoneId"],
                        ["utcOffset"] = (string)zone["utcOffset"]
                    })
                })
            };
        }

        /// <summary>
        /// geodata?SpatialFilter=GetBoundary('name',levelOfDetail,'EntityType',...): the Atom feed whose d:Shape holds
        /// "0," and the region's polygon in Bing's compressed point format; 404 for a region it does not know.
        /// </summary>
        private static string Boundary(string filter)
        {
            var match = Regex.Match(filter ?? "", @"^GetBoundary\('((?:[^']|'')*)',\s*\d+,\s*'([^']*)'");
            if (!match.Success)
                throw new Refusal(400, "One or more parameters are not valid. SpatialFilter: This parameter is missing or invalid.");
            var region = places.FindRegion(match.Groups[1].Value.Replace("''", "'"), match.Groups[2].Value);
            if (region == null)
                throw new Refusal(404, "Not Found");
            return "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>\n" +
                "<feed xmlns=\"http://www.w3.org/2005/Atom\" xmlns:d=\"http://schemas.microsoft.com/ado/2007/08/dataservices\" xmlns:m=\"http://schemas.microsoft.com/ado/2007/08/dataservices/metadata\">\n" +
                "  <title type=\"text\">GeoData</title>\n  <entry>\n    <content type=\"application/xml\">\n      <m:properties>\n" +
                "        <d:EntityID>" + SecurityElement.Escape(region.Id) + "</d:EntityID>\n" +
                "        <d:Name>" + SecurityElement.Escape(region.Name) + "</d:Name>\n" +
                "        <d:EntityType>" + SecurityElement.Escape(region.EntityType) + "</d:EntityType>\n" +
                "        <d:Shape>0," + Geometry.Compress(region.Boundary) + "</d:Shape>\n" +
                "      </m:properties>\n    </content>\n  </entry>\n</feed>\n";
        }
    }

    internal class Refusal : Exception
    {
        public int Status { get; }
        public Refusal(int status, string message) : base(message) { Status = status; }
    }

    public class Place
    {
        public string Name, Type, TimeZone;
        public double Latitude, Longitude;

        /// <summary>The words of the place's name that must all be in a query for it to match: those before the first comma.</summary>
        public string[] Key => Places.Words(Name.Split(',')[0]);

        /// <summary>Whether every word of the whole name is in the query.</summary>
        public bool Matches(string query)
        {
            var words = Places.Words(query);
            return Places.Words(Name).All(words.Contains);
        }
    }

    public class Region
    {
        public string Id, Name, EntityType;
        public List<double[]> Boundary;
    }

    /// <summary>places.json: { "timeZones": { iana: {genericName, abbreviation, windowsTimeZoneId, utcOffset} },
    /// "places": [ {name, type, point: [lat, lon], timeZone} ], "regions": [ {name, entityType, boundary: [[lat, lon]..]} ] }.</summary>
    public class Places
    {
        private List<Place> all = new List<Place>();
        private List<Region> regions = new List<Region>();
        private JsonObject zones;

        public static Places Load(string path)
        {
            var json = JsonNode.Parse(File.ReadAllText(path));
            var result = new Places { zones = json["timeZones"].AsObject() };
            foreach (var node in json["places"].AsArray())
                result.all.Add(new Place
                {
                    Name = (string)node["name"], Type = (string)node["type"], TimeZone = (string)node["timeZone"],
                    Latitude = (double)node["point"][0], Longitude = (double)node["point"][1]
                });
            int id = 0;
            foreach (var node in json["regions"].AsArray())
                result.regions.Add(new Region
                {
                    Id = (++id).ToString(CultureInfo.InvariantCulture), Name = (string)node["name"], EntityType = (string)node["entityType"],
                    Boundary = node["boundary"].AsArray().Select(p => new[] { (double)p[0], (double)p[1] }).ToList()
                });
            return result;
        }

        public static string[] Words(string text)
        {
            return Regex.Split((text ?? "").ToLowerInvariant(), @"[^\p{L}\p{N}]+").Where(w => w.Length > 0).ToArray();
        }

        /// <summary>The place whose key words are all in the query, the one that matches most words of it first.</summary>
        public Place Find(string query)
        {
            var words = Words(query);
            return all.Where(p => p.Key.All(words.Contains))
                .OrderByDescending(p => Words(p.Name).Count(words.Contains)).FirstOrDefault();
        }

        /// <summary>A waypoint or query: "latitude,longitude" (named after the nearest place within a kilometre), or a place.</summary>
        public Place Resolve(string text)
        {
            var point = Regex.Match(text ?? "", @"^\s*(-?\d+(?:\.\d+)?)\s*,\s*(-?\d+(?:\.\d+)?)\s*$");
            if (!point.Success)
                return Find(text);
            double latitude = double.Parse(point.Groups[1].Value, CultureInfo.InvariantCulture), longitude = double.Parse(point.Groups[2].Value, CultureInfo.InvariantCulture);
            var nearest = all.OrderBy(p => Geometry.Kilometres(latitude, longitude, p.Latitude, p.Longitude)).FirstOrDefault();
            bool near = nearest != null && Geometry.Kilometres(latitude, longitude, nearest.Latitude, nearest.Longitude) < 1;
            return new Place
            {
                Name = near ? nearest.Name : point.Groups[1].Value + ", " + point.Groups[2].Value, Type = "Point",
                TimeZone = near ? nearest.TimeZone : null, Latitude = latitude, Longitude = longitude
            };
        }

        public JsonObject Zone(Place place)
        {
            return zones[place.TimeZone ?? ""] as JsonObject ?? new JsonObject();
        }

        public Region FindRegion(string name, string entityType)
        {
            var words = Words(name);
            return regions.Where(r => string.Equals(r.EntityType, entityType, StringComparison.OrdinalIgnoreCase) && Words(r.Name).All(words.Contains))
                .OrderByDescending(r => Words(r.Name).Length).FirstOrDefault();
        }
    }

    public static class Geometry
    {
        private const double EarthRadiusKm = 6371.0088;

        /// <summary>The great-circle (haversine) distance in kilometres.</summary>
        public static double Kilometres(double lat1, double lon1, double lat2, double lon2)
        {
            double dLat = Radians(lat2 - lat1), dLon = Radians(lon2 - lon1);
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(Radians(lat1)) * Math.Cos(Radians(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * EarthRadiusKm * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }

        /// <summary>The compass direction of the initial bearing from the first point to the second.</summary>
        public static string Compass(double lat1, double lon1, double lat2, double lon2)
        {
            double y = Math.Sin(Radians(lon2 - lon1)) * Math.Cos(Radians(lat2));
            double x = Math.Cos(Radians(lat1)) * Math.Sin(Radians(lat2)) - Math.Sin(Radians(lat1)) * Math.Cos(Radians(lat2)) * Math.Cos(Radians(lon2 - lon1));
            double bearing = (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
            string[] names = { "north", "northeast", "east", "southeast", "south", "southwest", "west", "northwest" };
            return names[(int)Math.Round(bearing / 45) % 8];
        }

        /// <summary>Bing Maps' point compression: delta, zig-zag, then the pair folded into one number, 5 bits a character.</summary>
        public static string Compress(IEnumerable<double[]> points)
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789_-";
            var text = new StringBuilder();
            long latitude = 0, longitude = 0;
            foreach (var point in points)
            {
                long newLatitude = (long)Math.Round(point[0] * 100000), newLongitude = (long)Math.Round(point[1] * 100000);
                long dy = newLatitude - latitude, dx = newLongitude - longitude;
                latitude = newLatitude;
                longitude = newLongitude;
                dy = (dy << 1) ^ (dy >> 63);
                dx = (dx << 1) ^ (dx >> 63);
                long index = (dy + dx) * (dy + dx + 1) / 2 + dy;
                do
                {
                    long rest = index & 31;
                    index = (index - rest) / 32;
                    if (index > 0)
                        rest += 32;
                    text.Append(alphabet[(int)rest]);
                }
                while (index > 0);
            }
            return text.ToString();
        }

        private static double Radians(double degrees)
        {
            return degrees * Math.PI / 180;
        }
    }
}
