/*
 * Wraps a list of Row under a property also named Row; the list is null until assigned.
 */
using Solralia.Attach2Dynamics.SharePoint.Helper;
using Microsoft.Xrm.Sdk;
using System.Collections.Generic;

namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
{
    public class SearchContent
    {
        public List<Row> Row { get; set; }
    }
}
