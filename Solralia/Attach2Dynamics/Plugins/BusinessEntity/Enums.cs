/*
 * Connector and authentication kinds with explicit consecutive values starting at 966620000.
 */
namespace Solralia.Attach2Dynamics.Plugins.BusinessEntity
{
    public enum ConnectorType
    {
        SharePoint = 966620000,
        Dropbox = 966620001,
    }

    public enum AuthType
    {
        Credential = 966620000,
        App = 966620001,
    }
}
