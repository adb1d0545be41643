/*
 * Plain data shapes for JSON payloads: permissions and a form digest, whose response types wrap
 * their content in a property named d, plus one field-update entry.
 */
using System.Collections.Generic;

namespace SharePointSecuritySyncApp.BusinessEntity
{
    /// <summary>
    /// Represents an Entity for update API
    /// </summary>
    public class FieldsForUpdate
    {
        public bool value { get; set; }
        public System.Guid guidValue { get; set; }
        public string fieldName { get; set; }
        public string type { get; set; }
    }
    /// <summary>
    /// One permission entry; SPPermission wraps a single entry, and SPPermissions wraps a results
    /// list of them.
    /// </summary>
    public class PermissionData
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
    public class SPPermission
    {
        public PermissionData d { get; set; }
    }
    public class SPPermissions
    {
        public PermissionList d { get; set; }
    }
    public class PermissionList
    {
        public List<PermissionData> results { get; set; }
    }

    /// <summary>
    /// Digest reaches the form digest string through d.GetContextWebInformation.FormDigestValue.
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
}
