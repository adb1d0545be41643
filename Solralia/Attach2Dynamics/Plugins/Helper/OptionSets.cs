using System.Runtime.Serialization;

namespace Solralia.Attach2Dynamics.Plugins.Helper
{
    #region Entities

    #region lorleza_Connector

    /// <summary>
    /// 'lorleza_connectortype' of 'lorleza_connector': where a connector keeps the moved attachments.<br />
    /// </summary>
    [DataContract]
    public enum lorleza_Connector_lorleza_ConnectorType
    {
        
        [EnumMember]
        SharePoint = 966620000,
        
        [EnumMember]
        DropBox = 966620001,
        
        [EnumMember]
        Azure = 966620002,
        
        [EnumMember]
        NoCode = 966620003,
    }

    #endregion

    #endregion
}
