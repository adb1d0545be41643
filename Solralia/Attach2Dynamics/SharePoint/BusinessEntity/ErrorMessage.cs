/*
 * Error response shape: RootObject.error holds a code and a Message, whose value and lang carry
 * the text; each level may be null.
 */
using Solralia.Attach2Dynamics.SharePoint.Helper;
using Microsoft.Xrm.Sdk;

namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
{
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

    public class RootObject
    {
        public Error error { get; set; }
    }
}
