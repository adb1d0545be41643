/*
 * Holds one entity name string; the class has a DataMember on its property but no DataContract
 * attribute.
 */
namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    public class EntityConfigurationList
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public string EntityName { get; set; }
    }
}
