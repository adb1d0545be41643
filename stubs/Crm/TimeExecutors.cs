// Part of the CRM stand-in: CRM's time zone conversion, which FakeXrmEasy does not execute. A time zone code is
// looked up in the organization's timezonedefinition records, whose standardname is the Windows time zone id.
using System;
using System.Linq;
using System.ServiceModel;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.FakeMessageExecutors;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;

namespace Solralia.Stubs.Crm
{
    public class LocalTimeFromUtcTimeExecutor : IFakeMessageExecutor
    {
        public bool CanExecute(OrganizationRequest request) { return request is LocalTimeFromUtcTimeRequest; }
        public Type GetResponsibleRequestType() { return typeof(LocalTimeFromUtcTimeRequest); }

        public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            var local = (LocalTimeFromUtcTimeRequest)request;
            var definition = ctx.CreateQuery("timezonedefinition").FirstOrDefault(d => d.GetAttributeValue<int>("timezonecode") == local.TimeZoneCode);
            if (definition == null)
                throw new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = "Unknown time zone code " + local.TimeZoneCode }, "Unknown time zone code " + local.TimeZoneCode);
            var zone = TimeZoneInfo.FindSystemTimeZoneById(definition.GetAttributeValue<string>("standardname"));
            var response = new LocalTimeFromUtcTimeResponse();
            response.Results["LocalTime"] = DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(local.UtcTime, DateTimeKind.Utc), zone), DateTimeKind.Unspecified);
            return response;
        }
    }
}
