/*
 * Data contract for a reply whose d member holds a Group with a string Id, unlike Result, whose Id
 * is an int.
 */
using Solralia.Attach2Dynamics.SharePoint.Helper;
using Microsoft.Xrm.Sdk;
using System.Runtime.Serialization;

namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
{
    [DataContract]
    public class GroupMetadata
    {
        [DataMember]
        public Group d { get; set; }
    }

    [DataContract]
    public class Group
    {
        [DataMember]
        public string Id { get; set; }
    }
}
