/*
 * Holds the settings for one entity: configuration and connector ids and names, the entity name,
 * the folder path and schema, hierarchy fields, and current and hierarchy record ids. The two
 * bools, auto_move_notes and isOverride, default to false. connector_type is a ConnectorType enum,
 * so an int such as Connector.connector_type_value needs a cast before comparison.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
{
    public class EntityConfiguration
    {
        #region Public Member Properties.
        public string entity_configurationid { get; set; }

        public string connector_id { get; set; }

        public string connector_name { get; set; }

        public string connector_logical_name { get; set; }

        public string entity { get; set; }

        public string folder_path { get; set; }

        public string folder_schema { get; set; }

        public bool auto_move_notes { get; set; }

        public bool isOverride { get; set; }

        public ConnectorType connector_type { get; set; }

        public string hierarchytype { get; set; }
        public string hierarchyfield { get; set; }

        public string hierarchyRecordId { get; set; }

        public string primaryname { get; set; }

        public string currentRecordId { get; set; }

        public string selectedHierarchyRecordType { get; set; }



        #endregion Public Member Properties.
    }
}
