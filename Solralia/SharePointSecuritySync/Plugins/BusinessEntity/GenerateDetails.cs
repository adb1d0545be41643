/*
 * Data contracts that bundle identifiers, privilege definitions, role lists and user lists into
 * one serializable shape, with ActionDetails as the top-level container. ActionDetails mixes plain
 * string ids with nested local contracts (UserDetails, TeamDetails, RelatedEntity lists) and
 * platform SDK types. EntityAndRoles groups per-entity data, and EntityAndRolesDup flattens the
 * same kinds of data into strings.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    /// <summary>
    /// No property has a default, so any member the caller leaves unset stays null after
    /// construction.
    /// </summary>
    [DataContract]
    public class ActionDetails
    {
        [DataMember]
        public string entityName { get; set; }
        [DataMember]
        public string regardingId { get; set; }
        [DataMember]
        public string sharepointSiteId { get; set; }
        [DataMember]
        public string parentDocumentLocation { get; set; }
        [DataMember]
        public string parentLocRelativeUrl { get; set; }
        [DataMember]
        public string connectorId { get; set; }
        [DataMember]
        public string entityConfigurationId { get; set; }
        [DataMember]
        public UserDetails entityAndRoles { get; set; }
        /// <summary>
        /// privileges and oneToManyRelationships use platform SDK types directly, so their
        /// serialized form follows those types.
        /// </summary>
        [DataMember]
        public RolePrivilege[] privileges { get; set; }
        [DataMember]
        public string roleId { get; set; }
        [DataMember]
        public TeamDetails teamDetails { get; set; }
        [DataMember]
        public OneToManyRelationshipMetadata oneToManyRelationships { get; set; }
        [DataMember]
        public string entityId { get; set; }
        [DataMember]
        public string permissionId { get; set; }
        [DataMember]
        public string spUserId { get; set; }
        [DataMember]
        public List<RelatedEntity> relatedEntity { get; set; }
        [DataMember]
        public string entityLogicalName { get; set; }
        [DataMember]
        public string supportedEntityLogicalName { get; set; }
    }

    /// <summary>
    /// Pairs a record id with its entity name, both strings.
    /// </summary>
    public class RelatedEntity
    {
        [DataMember]
        public string recordId { get; set; }

        [DataMember]
        public string entityName { get; set; }
    }

    /// <summary>
    /// Groups, for one entity name and connector id, the privilege definitions, roles and user
    /// entries; UserDetails and TeamDetails each hold a list of these.
    /// </summary>
    [DataContract]
    public class EntityAndRoles
    {
        [DataMember]
        public string EntityName { get; set; }
        [DataMember]
        public string ConnectorId { get; set; }
        [DataMember]
        public List<SecurityPrivilege> securityPrivilege { get; set; }
        [DataMember]
        public List<Roles> roles { get; set; }
        [DataMember]
        public List<UserList> userList { get; set; }
    }

    /// <summary>
    /// The CanBe flags mirror the depth and reference flags of a platform privilege, and
    /// PrivilegeType reuses the SDK enum instead of a string.
    /// </summary>
    [DataContract]
    public class SecurityPrivilege
    {
        [DataMember]
        public bool CanBeBasic { get; set; }
        [DataMember]
        public bool CanBeDeep { get; set; }
        [DataMember]
        public bool CanBeEntityReference { get; set; }
        [DataMember]
        public bool CanBeGlobal { get; set; }
        [DataMember]
        public bool CanBeLocal { get; set; }
        [DataMember]
        public bool CanBeParentEntityReference { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public Guid PrivilegeId { get; set; }
        [DataMember]
        public PrivilegeType PrivilegeType { get; set; }
    }

    /// <summary>
    /// Same kinds of data as EntityAndRoles, but securityPrivilege and roles are single strings
    /// instead of lists, plus Id and DocumentsChild strings.
    /// </summary>
    [DataContract]
    public class EntityAndRolesDup
    {
        [DataMember]
        public string EntityName { get; set; }
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string DocumentsChild { get; set; }
        [DataMember]
        public string securityPrivilege { get; set; }
        [DataMember]
        public string roles { get; set; }
    }

    /// <summary>
    /// Entity name, connector id and configuration id, named like the matching members of
    /// ActionDetails.
    /// </summary>
    [DataContract]
    public class EntityConfiguration
    {
        [DataMember]
        public string entityName { get; set; }
        [DataMember]
        public string connectorId { get; set; }
        [DataMember]
        public string entityConfigurationId { get; set; }
    }
}
