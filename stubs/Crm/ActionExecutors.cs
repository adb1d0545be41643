// Part of the CRM stand-in: the custom actions of the products' solutions, which CRM runs as the processes the
// solutions define for them. lorleza_SolraliaDrasavanGeoCodingAction (Drasavan) is a global action whose process
// runs the GeocodingUsages activity (013): it counts one geocode on the organization's usage record.
using System;
using System.Activities;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.FakeMessageExecutors;
using Microsoft.Xrm.Sdk;

namespace Solralia.Stubs.Crm
{
    /// <summary>lorleza_SolraliaDrasavanGeoCodingAction: runs GeocodingUsages on the in-memory organization, as the calling user.</summary>
    public class GeoCodingActionExecutor : IGenericFakeMessageExecutor
    {
        public string GetRequestName() { return "lorleza_SolraliaDrasavanGeoCodingAction"; }
        public bool CanExecute(OrganizationRequest request) { return request.RequestName == GetRequestName(); }
        public Type GetResponsibleRequestType() { return typeof(OrganizationRequest); }

        public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            var activity = (CodeActivity)Activator.CreateInstance(System.Reflection.Assembly.Load("Solralia").GetType("Solralia.Drasavan.GeocodingUsages.GeocodingUsages", true));
            // A global action's process has no primary record: CRM names its entity "none".
            var organization = Organization.Of(ctx);
            var context = new WorkflowContext { MessageName = GetRequestName(), PrimaryEntityName = "none", OrganizationName = organization.Name };
            context.UserId = context.InitiatingUserId = ctx.CallerProperties.CallerId.Id;
            WorkflowInvoker.Invoke(activity, null, new TracingService(), context, organization.Context.GetOrganizationServiceFactory());
            return new OrganizationResponse { ResponseName = GetRequestName() };
        }
    }
}
