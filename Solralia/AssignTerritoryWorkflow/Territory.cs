/*
 * Plain data holders: public fields for territories, coordinates and owners, and one class with a
 * single string property; none carries behavior or validation.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using System.Activities;
using System.ServiceModel;

namespace AssignTerritoryWorkflow
{
    #region Classes
    public class Territory
    {
        public string Name;
        public string Id;
        /// <summary>
        /// Stored as a string; nothing here resolves it to another Territory.
        /// </summary>
        public string ParentTerritoryId;
    }
    public class Location
    {
        public double Latitude;
        public double Longitude;
    }
    public class Owner
    {
        public string Name;
        public string Id;
    }
    public class DrasavanApps
    {
        public string lorleza_advancefeatures { get; set; }
    }
    #endregion
}
