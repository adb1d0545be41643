/*
 * Defines the data shapes that are turned into JSON and read back from it. ActionDetails is the
 * root: it holds UserDetails and TeamDetails, which hold lists of EntityAndRoles, and those in
 * turn hold Roles, SecurityPrivilege and UserList entries. Types marked [DataContract] serialize
 * only their [DataMember] properties, under the exact property names, so renaming a property
 * changes its JSON key. Undecorated classes serialize every public read/write property instead. No
 * type here has logic or validation, so a member absent from the JSON stays null or at its
 * default.
 */
namespace Solralia.SharePointSecuritySync.Workflows.BusinessEntity
{
    using System.Collections.Generic;
    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata;
    using System.Runtime.Serialization;

    /// <summary>
    /// Carries the inputs for one action. Which members are filled is up to the code that builds
    /// it, and unset strings stay null after a round trip.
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

        /// <summary>
        /// Typed as UserDetails, not EntityAndRoles: it carries a user id and business unit plus a
        /// list of EntityAndRoles.
        /// </summary>
        [DataMember]
        public UserDetails entityAndRoles { get; set; }

        /// <summary>
        /// RolePrivilege comes from the CRM SDK messages namespace. The array is written as a JSON
        /// array, and an absent member leaves it null.
        /// </summary>
        [DataMember]
        public RolePrivilege[] privileges { get; set; }

        [DataMember]
        public string roleId { get; set; }

        [DataMember]
        public TeamDetails teamDetails { get; set; }

        /// <summary>
        /// RelatedEntity has no [DataContract], so each entry is written with all its public
        /// properties.
        /// </summary>
        [DataMember]
        public List<RelatedEntity> relatedEntity { get; set; }

        [DataMember]
        public List<OneToManyRelationshipMetadata> oneToManyRelationships { get; set; }



        [DataMember]
        public string entityId { get; set; }


        [DataMember]
        public string permissionId { get; set; }


        [DataMember]
        public string spUserId { get; set; }

        [DataMember]
        public string entityLogicalName { get; set; }

        [DataMember]
        public string supportedEntityLogicalName { get; set; }
    }

    /// <summary>
    /// Groups, for one entity and connector, its privileges, the roles and the users. The three
    /// lists are independent and are not cross-checked here.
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
    /// Puts a role and a single privilege into one record, so a role with several privileges needs
    /// one Roles entry per privilege.
    /// </summary>
    [DataContract]
    public class Roles
    {
        [DataMember]
        public string RoleId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string BusinessUnitId { get; set; }

        /// <summary>
        /// Kept as text rather than a number, so any comparison against depth values is a string
        /// comparison.
        /// </summary>
        [DataMember]
        public string PrivilegeDepthMask { get; set; }

        [DataMember]
        public string PrivilegeName { get; set; }

        [DataMember]
        public string PrivilegeID { get; set; }
    }

    /// <summary>
    /// Holds a privilege's CanBe* depth flags, name, id and PrivilegeType, an Xrm SDK enum that is
    /// written as its number.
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

        /// <summary>
        /// A Guid is written in its string form; if absent from the JSON it stays Guid.Empty.
        /// </summary>
        [DataMember]
        public System.Guid PrivilegeId { get; set; }

        [DataMember]
        public PrivilegeType PrivilegeType { get; set; }
    }

    /// <summary>
    /// With no [DataContract], the serializer ignores the [DataMember] marks and writes every
    /// public read/write property by its own name; here that gives the same two members.
    /// </summary>
    public class RelatedEntity
    {
        [DataMember]
        public string recordId { get; set; }

        [DataMember]
        public string entityName { get; set; }

    }

    #region Connector Object
    /// <summary>
    /// Holds one connector's settings: site identity and URL, file rules (blocked_extensions,
    /// max_size), and group and user ids. All are serialized under their snake_case property names.
    /// </summary>
    [DataContract]
    public class Connector
    {
        [DataMember]
        public string name { get; set; }

        [DataMember]
        public string connector_id { get; set; }

        [DataMember]
        public string id { get; set; }

        [DataMember]
        public string token { get; set; }

        [DataMember]
        public string secret { get; set; }

        [DataMember]
        public string sharepoint_site_id { get; set; }

        [DataMember]
        public string sharepoint_site_name { get; set; }

        [DataMember]
        public string sharepoint_site_logical_name { get; set; }

        [DataMember]
        public string blocked_extensions { get; set; }

        [DataMember]
        public string absolute_url { get; set; }

        [DataMember]
        public int connector_type_value { get; set; }

        /// <summary>
        /// Written as its underlying number, so the JSON holds one of the two values declared in
        /// AuthType.
        /// </summary>
        [DataMember]
        public AuthType auth_type_value { get; set; }

        [DataMember]
        public int max_size { get; set; }

        [DataMember]
        public string sub_site { get; set; }

        [DataMember]
        public string authenticatedby { get; set; }

        [DataMember]
        public string grpids { get; set; }

        [DataMember]
        public string userids { get; set; }
    }

    /// <summary>
    /// The explicit numbers are what gets stored and read, so changing them changes how existing
    /// JSON is interpreted.
    /// </summary>
    public enum AuthType
    {
        Credential = 966620000,
        App = 966620001
    }
    #endregion
    public class Message
    {
        public string lang { get; set; }
        public string value { get; set; }
    }

    public class Error
    {
        public string code { get; set; }
        public Message message { get; set; }
    }

    /// <summary>
    /// ErrorRootObject, Error and Message together read a body shaped
    /// {"error":{"code":…,"message":{"lang":…,"value":…}}}. The lower-case names must stay as they
    /// are to match.
    /// </summary>
    public class ErrorRootObject
    {
        public Error error { get; set; }
    }

    public class DGroupSP
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// Reads a body shaped {"d":{"Id":…}} with Id as text. SPGroups reads
    /// {"d":{"results":[{"Id":n},…]}} with numeric ids.
    /// </summary>
    public class GroupSP
    {
        public DGroupSP d { get; set; }
    }

    public class GroupResults
    {
        public List<Result> results { get; set; }
    }

    public class Result
    {
        public int Id { get; set; }
    }

    public class SPGroups
    {
        public GroupResults d { get; set; }
    }


    /// <summary>
    /// Reads d.GetContextWebInformation.FormDigestValue. A missing level leaves a null on that
    /// path.
    /// </summary>
    public class Digest
    {
        public ContextInformation d { get; set; }
    }

    public class ContextInformation
    {
        public FormDigest GetContextWebInformation { get; set; }
    }

    public class FormDigest
    {
        public string FormDigestValue { get; set; }
    }

    public class ResultRole
    {
        public int Id { get; set; }
    }

    public class RoleDefinitionBindings
    {
        public List<ResultRole> results { get; set; }
    }

    /// <summary>
    /// PrincipalId names the member, and RoleDefinitionBindings.results lists the bound role ids,
    /// so a principal with two roles yields two ResultRole entries.
    /// </summary>
    public class ResultGroup
    {
        public RoleDefinitionBindings RoleDefinitionBindings { get; set; }
        public int PrincipalId { get; set; }
    }

    public class DGroupFolder
    {
        public List<ResultGroup> results { get; set; }
    }

    public class GroupOfFolder
    {
        public DGroupFolder d { get; set; }
    }

    public class UniquePermissions
    {
        public resultPerm d { get; set; }
    }

    public class resultPerm
    {
        /// <summary>
        /// Typed as string, not bool, so the value is handled as text.
        /// </summary>
        public string HasUniqueRoleAssignments { get; set; }
    }

    /// <summary>
    /// Without explicit values, members are numbered from 0 in order: Create is 0 and RevokeAccess
    /// is 11. Inserting a member shifts every later number.
    /// </summary>
    public enum MessageType
    {
        Create,
        Update,
        Delete,
        ModifyAccess,
        Associate,
        Disassociate,
        ReplacePrivilege,
        Assign,
        GrantAccess,
        AddMembers,
        RemoveMembers,
        RevokeAccess,
        /// <summary>
        /// AssignRoles reuses ReplacePrivilege's value 6. The two compare equal, and a stored 6
        /// cannot show which name was used.
        /// </summary>
        AssignRoles = ReplacePrivilege
    }

    public class Notification
    {
        public string From { get; set; }
        public string To { get; set; }
        public bool NotifyToSolralia { get; set; }
        public string NotifyInterval { get; set; }
    }

    [DataContract]
    public class PrimaryEntityAttributes
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string Name { get; set; }
    }

    /// <summary>
    /// BusinessUnit and UserId are strings here, while TeamDetails uses Guids, so values moved
    /// between them need conversion.
    /// </summary>
    [DataContract]
    public class UserDetails
    {
        [DataMember]
        public List<EntityAndRoles> EntityRoles { get; set; }

        [DataMember]
        public string BusinessUnit { get; set; }

        [DataMember]
        public string UserId { get; set; }
    }

    [DataContract]
    public class TeamDetails
    {
        [DataMember]
        public List<EntityAndRoles> EntityRoles { get; set; }

        [DataMember]
        public System.Guid BusinessUnit { get; set; }

        [DataMember]
        public System.Guid TeamId { get; set; }

        /// <summary>
        /// Users has no data-contract mark, so each entry is written with its Id property.
        /// </summary>
        [DataMember]
        public List<Users> users { get; set; }

        [DataMember]
        public List<Roles> roles { get; set; }

    }

    public class Users
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// One user row: the user, the role and privilege, the depth mask as text, the business unit
    /// and a group id.
    /// </summary>
    [DataContract]
    public class UserList
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DepthMask { get; set; }

        [DataMember]
        public string UserId { get; set; }

        [DataMember]
        public string UserEmail { get; set; }

        [DataMember]
        public string PrivilegeId { get; set; }

        [DataMember]
        public string RoleId { get; set; }

        [DataMember]
        public string BusinessUnitId { get; set; }

        [DataMember]
        public string GroupId { get; set; }

    }

    /// <summary>
    /// Reads {"d":{"Id":…}} with Id as text, unlike the int Id of Result and ResultRole.
    /// </summary>
    public class SPUser
    {
        public User d { get; set; }
    }

    public class User
    {
        public string Id { get; set; }
    }
}
