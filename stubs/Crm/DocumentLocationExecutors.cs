// Part of the CRM stand-in: CRM's SharePoint document location URLs, which FakeXrmEasy does not compute. A
// location's absolute URL is its site's absolute URL followed by the relative URLs of its parent locations and its own.
using System;
using System.Collections.Generic;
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
            var parts = new List<string>();
            Entity current = ctx.GetEntityById(((RetrieveAbsoluteAndSiteCollectionUrlRequest)request).Target.LogicalName, ((RetrieveAbsoluteAndSiteCollectionUrlRequest)request).Target.Id);
            while (current.LogicalName == "sharepointdocumentlocation")
            {
                parts.Insert(0, current.GetAttributeValue<string>("relativeurl"));
                var parent = current.GetAttributeValue<EntityReference>("parentsiteorlocation");
                current = ctx.GetEntityById(parent.LogicalName, parent.Id);
            }
            string site = current.GetAttributeValue<string>("absoluteurl").TrimEnd('/');
            var response = new RetrieveAbsoluteAndSiteCollectionUrlResponse();
            response.Results["AbsoluteUrl"] = parts.Count == 0 ? site : site + "/" + string.Join("/", parts);
            response.Results["SiteCollectionUrl"] = site;
            return response;
        }
    }
}
