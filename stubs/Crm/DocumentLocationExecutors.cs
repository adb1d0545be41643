// Part of the CRM stand-in: CRM's address of a SharePoint document location, which FakeXrmEasy does not execute.
// A location's absolute URL is its own absoluteurl, or its parent's (site or location) followed by its relativeurl;
// the site collection URL is the absoluteurl of the sharepointsite at the top of the chain.
using System;
using System.ServiceModel;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.FakeMessageExecutors;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;

namespace Solralia.Stubs.Crm
{
    public class RetrieveAbsoluteAndSiteCollectionUrlExecutor : IFakeMessageExecutor
    {
        public bool CanExecute(OrganizationRequest request) { return request is RetrieveAbsoluteAndSiteCollectionUrlRequest; }
        public Type GetResponsibleRequestType() { return typeof(RetrieveAbsoluteAndSiteCollectionUrlRequest); }

        public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            var target = ((RetrieveAbsoluteAndSiteCollectionUrlRequest)request).Target;
            string path = "", absoluteUrl = null, siteCollectionUrl = null;
            for (var reference = target; reference != null && siteCollectionUrl == null; )
            {
                if (!ctx.ContainsEntity(reference.LogicalName, reference.Id))
                    throw new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = reference.LogicalName + " With Id = " + reference.Id + " Does Not Exist" }, reference.LogicalName + " With Id = " + reference.Id + " Does Not Exist");
                var record = ctx.GetEntityById(reference.LogicalName, reference.Id);
                string own = record.GetAttributeValue<string>("absoluteurl");
                if (absoluteUrl == null && !string.IsNullOrEmpty(own))
                    absoluteUrl = own.TrimEnd('/') + path;
                else if (absoluteUrl == null)
                    path = "/" + record.GetAttributeValue<string>("relativeurl") + path;
                if (reference.LogicalName == "sharepointsite")
                    siteCollectionUrl = (own ?? "").TrimEnd('/');
                else
                    reference = record.GetAttributeValue<EntityReference>("parentsiteorlocation");
            }
            var response = new RetrieveAbsoluteAndSiteCollectionUrlResponse();
            response.Results["AbsoluteUrl"] = absoluteUrl;
            response.Results["SiteCollectionUrl"] = siteCollectionUrl;
            return response;
        }
    }
}
