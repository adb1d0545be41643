using System;
using Microsoft.Xrm.Sdk;
using Solralia.Drasavan.API;

namespace Solralia.Drasavan
{
    /// <summary>
    /// Geocodes an address for the GeoCodeAddress workflow (011) and plug-in (012): the Bing Maps key kept in CRM,
    /// read by CRMHandler, and Bing's location of the address, asked by BingmapHandler (null when Bing finds none).
    /// </summary>
    public class GeoCodingHandler
    {
        public RetrieveLocation GeoCode(IOrganizationService service, string address, ref ITracingService tracingService)
        {
            string methodHierarchy = "GeoCode: ";
            RetrieveLocation location = null;
            try
            {
                string bingMapKey = new CRMHandler().RetrieveConfigurationDetails(service);
                location = new BingmapHandler().GetLocation(address, bingMapKey);
                tracingService.Trace("Geocoded: " + address);

                //// An address Bing does not know comes back at 0,0: the callers take no location for it
                if (location.latitude == 0 && location.longitude == 0)
                {
                    location = null;
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(methodHierarchy + ex.Message);
            }
            return location;
        }
    }
}

// The namespace of 011's GeocodeService proxy (Reference.cs, left out of the build), which 011's GeoCodeAddress names in a using directive.
namespace Solralia.Drasavan.Geocoding { }
