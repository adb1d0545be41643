/*
 * SiteColl reads one site's ServerRelativeUrl from d, while SubsiteColl reads a list of them from
 * d.results. Proerties and SiteResult hold the same single field under different type names.
 */
using System.Collections.Generic;

namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    public class SiteColl
    {
        public Proerties d { get; set; }
    }

    public class SubsiteCollResults
    {
        public List<SiteResult> results { get; set; }
    }

    public class SubsiteColl
    {
        public SubsiteCollResults d { get; set; }
    }

    public class SiteResult
    {
        public string ServerRelativeUrl { get; set; }
    }

    public class Proerties
    {
        public string ServerRelativeUrl { get; set; }
    }
}
