/*
 * Data contract body with __metadata, which reuses Metadata1 for its type string, plus Title and
 * Description, all serialized under those exact member names.
 */
using Solralia.Attach2Dynamics.SharePoint.Helper;
using Microsoft.Xrm.Sdk;
using System.Runtime.Serialization;


namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
{
    [DataContract]
    public class CreateGroupMetadata
    {
        [DataMember]
        public Metadata1 __metadata { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string Description { get; set; }
    }
}
