using System;

namespace Solralia.Drasavan.BatchGeocoding
{
    /// <summary>
    /// A system or user view of an entity, bound to the views list by Name and Id
    /// </summary>
    public class ViewsInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string FetchXML { get; set; }
    }
}
