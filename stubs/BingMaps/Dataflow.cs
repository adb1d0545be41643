// Part of the Bing Maps stand-in: Spatial Data Services' Geocode Dataflow, the batch geocoding jobs of the batch
// geocoding tool (001), in XML (input=xml, output=xml).
// - POST /REST/v1/Dataflows/Geocode: a GeocodeFeed (version 2.0). Each entity is geocoded at once from places.json:
//   a known address succeeds with its point, an unknown one succeeds without a response (as Bing answers), and an
//   entity with no address at all fails. 201 Created, with the job's address in the Location header.
// - GET /REST/v1/Dataflows/Geocode/{id}: the job; Pending at the first look, then Completed with its output links.
// - GET /REST/v1/Dataflows/Geocode/{id}/output/succeeded|failed: the results, as a GeocodeFeed.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;

namespace Solralia.Stubs.BingMaps
{
    public static class Dataflow
    {
        private static readonly XNamespace Geocode = "http://schemas.microsoft.com/search/local/2010/5/geocode";
        private static readonly XNamespace Rest = "http://schemas.microsoft.com/search/local/ws/rest/v1";
        private static readonly ConcurrentDictionary<string, Job> jobs = new ConcurrentDictionary<string, Job>();
        private static int lastId;

        private class Job
        {
            public string Id, Description, Created;
            public int Looks, Processed, Failed;
            public XElement Succeeded, FailedFeed;
        }

        /// <summary>Answers a request under /REST/v1/Dataflows/Geocode (path lower-cased, without the trailing slash).</summary>
        public static string Answer(HttpListenerContext context, string path, Places places, ref int status)
        {
            string baseUrl = "http://" + context.Request.Url.Authority + "/REST/v1/Dataflows/Geocode";
            string rest = path.Substring("/rest/v1/dataflows/geocode".Length).Trim('/');
            if ((context.Request.QueryString["output"] ?? "xml").ToLowerInvariant() != "xml")
                throw new Refusal(400, "One or more parameters are not valid. output: only xml is served here.");
            if (rest.Length == 0 && context.Request.HttpMethod == "POST")
            {
                if ((context.Request.QueryString["input"] ?? "").ToLowerInvariant() != "xml")
                    throw new Refusal(400, "One or more parameters are not valid. input: only xml is served here.");
                XDocument feed;
                try
                {
                    feed = XDocument.Load(context.Request.InputStream);
                }
                catch (System.Xml.XmlException ex)
                {
                    throw new Refusal(400, "The data is not valid XML: " + ex.Message);
                }
                var job = Create(feed.Root, context.Request.QueryString["description"], places);
                status = 201;
                context.Response.AddHeader("Location", baseUrl + "/" + job.Id);
                return Response(201, JobElement(job, baseUrl, "Pending"));
            }
            var parts = rest.Split('/');
            Job found;
            if (context.Request.HttpMethod != "GET" || !jobs.TryGetValue(parts[0], out found))
                throw new Refusal(404, "The requested resource was not found.");
            if (parts.Length == 1)
                return Response(200, JobElement(found, baseUrl, Interlocked.Increment(ref found.Looks) == 1 ? "Pending" : "Completed"));
            if (parts.Length == 3 && parts[1] == "output" && found.Looks > 1 && (parts[2] == "succeeded" || parts[2] == "failed"))
                return new XDocument(parts[2] == "succeeded" ? found.Succeeded : found.FailedFeed).ToString();
            throw new Refusal(404, "The requested resource was not found.");
        }

        /// <summary>Geocodes every entity of the feed, into the job's succeeded and failed feeds.</summary>
        private static Job Create(XElement feed, string description, Places places)
        {
            if (feed == null || feed.Name != Geocode + "GeocodeFeed")
                throw new Refusal(400, "The data is not a GeocodeFeed.");
            var job = new Job
            {
                Id = Interlocked.Increment(ref lastId).ToString("x8", CultureInfo.InvariantCulture),
                Description = description ?? "",
                Created = DateTime.UtcNow.ToString("o"),
                Succeeded = new XElement(Geocode + "GeocodeFeed", new XAttribute("Version", "2.0")),
                FailedFeed = new XElement(Geocode + "GeocodeFeed", new XAttribute("Version", "2.0"))
            };
            foreach (var entity in feed.Elements(Geocode + "GeocodeEntity"))
            {
                var request = entity.Element(Geocode + "GeocodeRequest");
                var address = request?.Element(Geocode + "Address");
                string query = (string)request?.Attribute("Query") ?? string.Join(" ", new[] { "AddressLine", "Locality", "AdminDistrict", "District", "PostalCode", "CountryRegion" }
                    .Select(name => ((string)address?.Attribute(name) ?? "").Trim()).Where(value => value.Length > 0));
                var result = new XElement(Geocode + "GeocodeEntity", new XAttribute("Id", (string)entity.Attribute("Id") ?? ""), request);
                job.Processed++;
                if (query.Length == 0)
                {
                    job.Failed++;
                    result.Add(new XElement(Geocode + "GeocodeResponse", new XAttribute("StatusCode", "BadRequest"), new XAttribute("FaultReason", "The request has no address and no query.")));
                    job.FailedFeed.Add(result);
                    continue;
                }
                var place = places.Find(query);
                if (place != null)
                {
                    result.Add(new XElement(Geocode + "GeocodeResponse",
                        new XAttribute("DisplayName", place.Name), new XAttribute("EntityType", place.Type),
                        new XAttribute("Confidence", place.Matches(query) ? "High" : "Medium"), new XAttribute("StatusCode", "Success"),
                        new XElement(Geocode + "Address", new XAttribute("FormattedAddress", place.Name)),
                        new XElement(Geocode + "InterpolatedLocation", new XAttribute("Latitude", place.Latitude), new XAttribute("Longitude", place.Longitude))));
                }
                result.Add(new XElement(Geocode + "StatusCode", "Success"));
                job.Succeeded.Add(result);
            }
            jobs[job.Id] = job;
            return job;
        }

        private static XElement JobElement(Job job, string baseUrl, string jobStatus)
        {
            var element = new XElement(Rest + "DataflowJob",
                new XElement(Rest + "Id", job.Id),
                new XElement(Rest + "Link", new XAttribute("role", "self"), baseUrl + "/" + job.Id),
                new XElement(Rest + "Description", job.Description),
                new XElement(Rest + "Status", jobStatus),
                new XElement(Rest + "CreatedDate", job.Created));
            if (jobStatus == "Completed")
            {
                element.Add(new XElement(Rest + "CompletedDate", DateTime.UtcNow.ToString("o")),
                    new XElement(Rest + "TotalEntityCount", job.Processed),
                    new XElement(Rest + "ProcessedEntityCount", job.Processed),
                    new XElement(Rest + "FailedEntityCount", job.Failed));
                if (job.Processed > job.Failed)
                    element.Add(new XElement(Rest + "Link", new XAttribute("role", "output"), new XAttribute("name", "succeeded"), baseUrl + "/" + job.Id + "/output/succeeded"));
                if (job.Failed > 0)
                    element.Add(new XElement(Rest + "Link", new XAttribute("role", "output"), new XAttribute("name", "failed"), baseUrl + "/" + job.Id + "/output/failed"));
            }
            return element;
        }

        private static string Response(int status, XElement job)
        {
            return new XDocument(new XElement(Rest + "Response",
                new XElement(Rest + "StatusCode", status),
                new XElement(Rest + "StatusDescription", status == 201 ? "Created" : "OK"),
                new XElement(Rest + "AuthenticationResultCode", "ValidCredentials"),
                new XElement(Rest + "ResourceSets", new XElement(Rest + "ResourceSet",
                    new XElement(Rest + "EstimatedTotal", 1),
                    new XElement(Rest + "Resources", job))))).ToString();
        }
    }
}
