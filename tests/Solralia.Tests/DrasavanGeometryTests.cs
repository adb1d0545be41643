using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xrm.Sdk;
using Solralia.Drasavan;
using Xunit;

namespace Solralia.Tests
{
    /// <summary>The geometry the Drasavan API search rests on: distances, proximity zones, polygons and Bing's compressed shapes.</summary>
    public class DrasavanGeometryTests
    {
        private static readonly BingmapHandler Bing = new BingmapHandler();

        private static List<Locations> Polygon(params double[] latLon)
        {
            return Enumerable.Range(0, latLon.Length / 2).Select(i => new Locations { Latitude = latLon[2 * i], Longitude = latLon[2 * i + 1] }).ToList();
        }

        [Fact]
        public void CheckProximity_MeasuresTheGreatCircleAndPicksTheFirstZoneThatHoldsIt()
        {
            Assert.Equal(145.41, Bing.CalculateDistance(47.6062, -122.3321, 45.5152, -122.6784), 2);

            var pike = new Entity("account");
            Assert.True(Bing.CheckProximity(47.6097, -122.3422, 47.6205, -122.3493, "km", "1,2", ref pike));
            Assert.Equal(2.0, pike["distanceZone"]);
            Assert.Equal(1.314, (double)pike["distanceInfoLabel"], 3);

            var near = new Entity("account");
            Assert.False(Bing.CheckProximity(47.6097, -122.3422, 47.6205, -122.3493, "km", "1", ref near));
            Assert.False(near.Contains("distanceZone"));
            Assert.True(Bing.CheckProximity(47.6097, -122.3422, 47.6205, -122.3493, "Miles", "1", ref near));
        }

        [Fact]
        public void FindPointInShape_TellsTheInsideOfAConcavePolygon()
        {
            ITracingService tracing = null;
            // A "U": two arms joined at the bottom, open at the top between longitudes -122.3 and -122.2.
            var u = Polygon(48.0, -122.4, 48.0, -122.3, 47.2, -122.3, 47.2, -122.2, 48.0, -122.2, 48.0, -122.1, 47.0, -122.1, 47.0, -122.4);

            Assert.True(Bing.FindPointInShape(u, 47.5, -122.35, ref tracing));
            Assert.True(Bing.FindPointInShape(u, 47.1, -122.25, ref tracing));
            Assert.False(Bing.FindPointInShape(u, 47.5, -122.25, ref tracing));
            Assert.False(Bing.FindPointInShape(u, 46.5, -122.25, ref tracing));
            Assert.True(Bing.FindPointInShapeList(new List<List<Locations>> { Polygon(45, -120, 45, -119, 44, -119), u }, 47.5, -122.15, ref tracing));
        }

        [Fact]
        public void Shapes_FromBingAndFromGeographies_DecodeToTheirPoints()
        {
            // Bing's documented example of its point compression.
            var decode = typeof(BingmapHandler).GetMethod("TryParseEncodedValue", BindingFlags.Static | BindingFlags.NonPublic);
            var arguments = new object[] { "vx1vilihnM6hR7mEl2Q", null, null };
            Assert.True((bool)decode.Invoke(null, arguments));
            var points = (List<Coordinate>)arguments[1];
            Assert.Equal(new[] { 35.89431, 35.89393, 35.89374, 35.89337 }, points.Select(p => System.Math.Round(p.Latitude, 5)));
            Assert.Equal(new[] { -110.72522, -110.72578, -110.72606, -110.72662 }, points.Select(p => System.Math.Round(p.Longitude, 5)));
            Assert.False((bool)decode.Invoke(null, new object[] { "0", null, null }));

            var one = Bing.ProcessGeographies("47.7,-122.22||47.7,-122.05||47.55,-122.05");
            Assert.Single(one);
            Assert.Equal(-122.05, one[0][2].Longitude);
            var two = Bing.ProcessGeographies("45.7,-122.75|45.7,-122.5|45.61,-122.5||46,-123|46,-122|45,-122");
            Assert.Equal(new[] { 3, 3 }, two.Select(p => p.Count));
        }
    }
}
