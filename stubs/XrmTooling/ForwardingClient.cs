// Part of the XrmTooling stand-in: an OrganizationWebProxyClient whose organization service sends each request to
// `stubs/Crm serve` as the SDK's own data contract, with the bearer token, and reads back the response or fault.
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;

namespace Microsoft.Xrm.Tooling.Connector
{
    internal class ForwardingClient : OrganizationWebProxyClient, IOrganizationService
    {
        private readonly Uri serviceUrl;
        private readonly string token;

        public ForwardingClient(Uri serviceUrl, string token) : base(serviceUrl, false)
        {
            this.serviceUrl = new Uri(serviceUrl.GetLeftPart(UriPartial.Path));
            this.token = token;
            HeaderToken = token;
        }

        static ForwardingClient()
        {
            // The SDK's type resolver knows the messages of the loaded assemblies only: load Microsoft.Crm.Sdk.Proxy too.
            typeof(Microsoft.Crm.Sdk.Messages.WhoAmIResponse).Assembly.GetTypes();
        }

        private static DataContractSerializer Serializer(Type type)
        {
            return new DataContractSerializer(type, new DataContractSerializerSettings { DataContractResolver = new KnownTypesResolver() });
        }

        OrganizationResponse IOrganizationService.Execute(OrganizationRequest request)
        {
            var body = new MemoryStream();
            Serializer(typeof(OrganizationRequest)).WriteObject(body, request);
            try
            {
                string answer = CrmServiceClient.Post(serviceUrl, "application/xml", Encoding.UTF8.GetString(body.ToArray()), token);
                return (OrganizationResponse)Serializer(typeof(OrganizationResponse)).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(answer)));
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response && response.StatusCode == HttpStatusCode.InternalServerError)
            {
                var fault = (OrganizationServiceFault)Serializer(typeof(OrganizationServiceFault)).ReadObject(response.GetResponseStream());
                throw new FaultException<OrganizationServiceFault>(fault, new FaultReason(fault.Message));
            }
        }

        Guid IOrganizationService.Create(Entity entity)
        {
            return (Guid)((IOrganizationService)this).Execute(new CreateRequest { Target = entity }).Results["id"];
        }

        Entity IOrganizationService.Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return (Entity)((IOrganizationService)this).Execute(new RetrieveRequest { Target = new EntityReference(entityName, id), ColumnSet = columnSet }).Results["Entity"];
        }

        void IOrganizationService.Update(Entity entity)
        {
            ((IOrganizationService)this).Execute(new UpdateRequest { Target = entity });
        }

        void IOrganizationService.Delete(string entityName, Guid id)
        {
            ((IOrganizationService)this).Execute(new DeleteRequest { Target = new EntityReference(entityName, id) });
        }

        void IOrganizationService.Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            ((IOrganizationService)this).Execute(new AssociateRequest { Target = new EntityReference(entityName, entityId), Relationship = relationship, RelatedEntities = relatedEntities });
        }

        void IOrganizationService.Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            ((IOrganizationService)this).Execute(new DisassociateRequest { Target = new EntityReference(entityName, entityId), Relationship = relationship, RelatedEntities = relatedEntities });
        }

        EntityCollection IOrganizationService.RetrieveMultiple(QueryBase query)
        {
            return (EntityCollection)((IOrganizationService)this).Execute(new RetrieveMultipleRequest { Query = query }).Results["EntityCollection"];
        }
    }
}
