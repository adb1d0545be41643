using System;
using System.Linq;
using Solralia.Drasavan;
using Xunit;

namespace Solralia.Tests
{
    /// <summary>GeocodingUsages.</summary>
    public class GeocodingUsagesTests
    {
        private static readonly Guid Usage = new Guid("d0000000-0000-0000-0000-000000000001");

        [Fact]
        public void GeocodingUsages_IncrementsTheEncryptedCountAndRecordsTheEntity()
        {
            var result = Scenarios.Run("drasavan/geocodingusages-account.json");

            Assert.Null(result.Error);
            var usage = result.Record("lorleza_drasavanusage", Usage);
            Assert.Equal("42", new EncryptDecryptHandler().Decrypt((string)usage["lorleza_currentcount"]));
            Assert.Equal(42, usage["lorleza_currentcount_plain"]);
            Assert.Equal("account", result.Records("lorleza_drasavangeocodeusage").Single()["lorleza_gecodedentityname"]);
        }

        [Fact]
        public void GeocodingUsages_StartsFromZeroAndReusesTheEntityRecord()
        {
            var result = Scenarios.Run("drasavan/geocodingusages-contact.json");

            Assert.Null(result.Error);
            Assert.Equal("1", new EncryptDecryptHandler().Decrypt((string)result.Record("lorleza_drasavanusage", Usage)["lorleza_currentcount"]));
            var geocoded = result.Records("lorleza_drasavangeocodeusage").Single();
            Assert.NotEqual("old", geocoded["lorleza_name"]);
        }

        [Fact]
        public void EncryptDecryptHandler_RoundTripsAndAnswersEmptyForGarbage()
        {
            var handler = new EncryptDecryptHandler();
            Assert.Equal("12345", handler.Decrypt(handler.Encrypt("12345")));
            Assert.Equal("", handler.Decrypt("not base64"));
            Assert.Equal("", handler.Encrypt(""));
        }
    }
}
