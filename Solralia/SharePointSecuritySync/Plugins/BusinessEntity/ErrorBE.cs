/*
 * Models an error payload shaped as error, then code and message, then lang and value, so a
 * deserialized ErrorRootObject exposes the readable text at error.message.value.
 */
namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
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

    public class ErrorRootObject
    {
        public Error error { get; set; }
    }
}
