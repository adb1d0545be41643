// Part of the CRM stand-in: CRM's ExecuteWorkflow, which FakeXrmEasy does not execute. CRM queues the on-demand process
// for the record as a system job; here that job is an asyncoperation waiting to run (operation type 10, Workflow),
// regarding the record (of the workflow's primary entity) and naming the workflow, and its id is the answer.
using System;
using System.ServiceModel;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.FakeMessageExecutors;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;

namespace Solralia.Stubs.Crm
{
    public class ExecuteWorkflowExecutor : IFakeMessageExecutor
    {
        public bool CanExecute(OrganizationRequest request) { return request is ExecuteWorkflowRequest; }
        public Type GetResponsibleRequestType() { return typeof(ExecuteWorkflowRequest); }

        public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            var execute = (ExecuteWorkflowRequest)request;
            if (!ctx.ContainsEntity("workflow", execute.WorkflowId))
                throw Fault("workflow With Id = " + execute.WorkflowId + " Does Not Exist");
            var workflow = ctx.GetEntityById("workflow", execute.WorkflowId);
            string entityName = workflow.GetAttributeValue<string>("primaryentity");
            if (!ctx.ContainsEntity(entityName, execute.EntityId))
                throw Fault(entityName + " With Id = " + execute.EntityId + " Does Not Exist");
            var job = new Entity("asyncoperation")
            {
                ["name"] = workflow.GetAttributeValue<string>("name"),
                ["operationtype"] = new OptionSetValue(10),
                ["regardingobjectid"] = new EntityReference(entityName, execute.EntityId),
                ["workflowactivationid"] = workflow.ToEntityReference(),
                ["statecode"] = new OptionSetValue(0),
                ["statuscode"] = new OptionSetValue(0)
            };
            var response = new ExecuteWorkflowResponse();
            response.Results["Id"] = ctx.GetOrganizationService().Create(job);
            return response;
        }

        private static FaultException<OrganizationServiceFault> Fault(string message)
        {
            return new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, message);
        }
    }
}
