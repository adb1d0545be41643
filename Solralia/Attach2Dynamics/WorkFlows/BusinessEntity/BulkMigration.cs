/*
 * Plain classes that JSON payloads map onto. AppDigest nests D10 and D11 so that a reply shaped
 * d.GetContextWebInformation.FormDigestValue yields the digest string. SPHierarchyFieldData holds
 * one field's id, name, logical name and schema name. WorkflowNames gives each instance three
 * fixed Guid values.
 */
using System;
using System.Runtime.Serialization;

namespace Solralia.Attach2Dynamics.WorkFlows.BusinessEntity
{
    public class AppDigest
    {
        public D10 d { get; set; }
    }

    public class D10
    {
        public D11 GetContextWebInformation { get; set; }
    }

    public class D11
    {
        public string FormDigestValue { get; set; }
    }

    public class SPHierarchyFieldData
    {
        public string id { get; set; }
        public string name { get; set; }
        public string fieldLogicalName { get; set; }
        public string schemaName { get; set; }
    }

    [DataContract]
    public class WorkflowNames
    {
        /// <summary>
        /// Each new WorkflowNames instance holds these same three Guid values, set by field
        /// initialisers.
        /// </summary>
        public Guid Bulk_Migration_Move_Email_Attachments = new Guid("3D60AF44-9787-47BA-899B-22CD56897C07");

        public Guid Bulk_Migration_Move_Notes = new Guid("A1EDF13C-3839-480F-95C9-0E4B1F9066CD");

        public Guid Bulk_Migration_Move_Sales_Literature_Attachments = new Guid("09CD5661-C92E-4F20-A53D-EE66B0B6EFBD");
    }
}
