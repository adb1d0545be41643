/*
 * Holds a shared limit-exhausted message and a callback delegate type for the geocoding form, plus
 * two plain property classes whose values are all strings, one of them carrying a list of app and
 * count pairs.
 */
using ClosedXML.Excel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Web;
using System.Windows.Forms;
using Solralia.Drasavan.BatchGeocoding;
using Microsoft.Xrm.Tooling.Connector;

namespace Solralia.Drasavan.BatchGeocoding
{
    public partial class frmBatchGeocoding : Form
    {
        /// <summary>
        /// Static and not readonly, so one text is shared by every form instance and can be
        /// replaced at runtime.
        /// </summary>
        static string geocodeLimitMsg = "You have exhausted geocoding limit, no further records can be geocoded. please conatct your CRM administrator for further extension.";


        /// <summary>
        /// Any void method taking one Dictionary&lt;string, object&gt; fits; the keys it carries
        /// are not fixed here.
        /// </summary>
        public delegate void DownloadResultsSucessfully(Dictionary<string, object> dicCreateJobDetails);
    }

    public class DrasavanApps
    {
        public string lorleza_advancefeatures { get; set; }
        public string lorleza_mioresetgeocode { get; set; }
        public string lorleza_resetgeocode { get; set; }
        public string lorleza_allowedlimitencrypted { get; set; }
        public string lorleza_allowedlimit { get; set; }
        /// <summary>
        /// Stays null unless assigned, since nothing here creates the list.
        /// </summary>
        public IList<LorlezaAppscount> lorleza_appscount { get; set; }
    }

    public class LorlezaAppscount
    {
        public string App { get; set; }
        /// <summary>
        /// Held as a string, so callers must parse it before comparing counts.
        /// </summary>
        public string Count { get; set; }
    }
}
