/*
 * Data contract for a reply that lists ids: RootObjectGroup.d.results is a list of Result, each
 * with an int Id. Absent members leave results null and Id at 0.
 */
using Solralia.Attach2Dynamics.SharePoint.Helper;
using Microsoft.Xrm.Sdk;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
{
    [DataContract]
    public class RootObjectGroup
    {
        [DataMember]
        public D2 d { get; set; }
    }

    [DataContract]
    public class D2
    {
        [DataMember]
        public List<Result> results { get; set; }
    }

    [DataContract]
    public class Result
    {
        [DataMember]
        public int Id { get; set; }
    }
}
