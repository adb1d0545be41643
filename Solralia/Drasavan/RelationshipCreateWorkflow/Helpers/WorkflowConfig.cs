/*
 * Gives a custom workflow activity lazy access to its tracing service, workflow context,
 * organization service and query context, all taken from the CodeActivityContext passed to the
 * constructor. Each property resolves its object on first read and caches it in a field, so later
 * reads return the same instance. Service depends on ServiceFactory and WorkflowContext, and
 * Context depends on Service, so reading Context first resolves the whole chain. Any failure while
 * resolving is rethrown as InvalidPluginExecutionException carrying only the original message.
 */
using System;
using System.Activities;


using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;



namespace Solralia.Drasavan.RelationshipCreateWorkflow.Helpers
{

    public class WorkflowConfig
    {

        /// <summary>
        /// These backing fields stay null until the matching property is first read; the
        /// constructor sets only _codeActivityContext.
        /// </summary>
        private ITracingService _tracing;
        private IWorkflowContext _workflowContext;
        private IOrganizationServiceFactory _serviceFactory;
        private IOrganizationService _service;
        private OrganizationServiceContext _context;

        private CodeActivityContext _codeActivityContext;
        public ITracingService Tracing
        {
            get
            {
                try
                {
                    // If GetExtension returns null, the field stays null and the next read tries
                    // again; the same holds for the other lazily resolved properties.
                    if (_tracing == null)
                        _tracing = _codeActivityContext.GetExtension<ITracingService>();

                }
                catch (InvalidPluginExecutionException Ex)
                {
                    throw new InvalidPluginExecutionException(Ex.Message);
                }
                catch (Exception Ex)
                {
                    throw new InvalidPluginExecutionException(Ex.Message);
                }

                return _tracing;
            }


        }

        public IWorkflowContext WorkflowContext
        {
            get
            {
                try
                {
                    if (_workflowContext == null)
                        _workflowContext = _codeActivityContext.GetExtension<IWorkflowContext>();

                }
                catch (InvalidPluginExecutionException Ex)
                {
                    throw new InvalidPluginExecutionException(Ex.Message);
                }
                catch (Exception Ex)
                {
                    throw new InvalidPluginExecutionException(Ex.Message);
                }

                return _workflowContext;
            }


        }

        public IOrganizationServiceFactory ServiceFactory
        {
            get
            {
                try
                {
                    if (_serviceFactory == null)
                        _serviceFactory = _codeActivityContext.GetExtension<IOrganizationServiceFactory>();

                }
                catch (InvalidPluginExecutionException Ex)
                {
                    throw new InvalidPluginExecutionException(Ex.Message);
                }
                catch (Exception Ex)
                {
                    throw new InvalidPluginExecutionException(Ex.Message);
                }

                return _serviceFactory;
            }

        }

        /// <summary>
        /// Calls made through this service run as the user given by WorkflowContext.UserId.
        /// </summary>
        public IOrganizationService Service
        {
            get
            {
                try
                {
                    // The first read also resolves ServiceFactory and WorkflowContext, so a
                    // failure in either surfaces here.
                    if (_service == null)
                        _service = ServiceFactory.CreateOrganizationService(WorkflowContext.UserId);

                }
                catch (InvalidPluginExecutionException Ex)
                {
                    throw new InvalidPluginExecutionException(Ex.Message);
                }
                catch (Exception Ex)
                {
                    throw new InvalidPluginExecutionException(Ex.Message);
                }

                return _service;
            }
        }

        /// <summary>
        /// Wraps Service, so its first read also resolves Service and everything Service needs.
        /// </summary>
        public OrganizationServiceContext Context
        {
            get
            {
                try
                {
                    if (_context == null)
                        _context = new OrganizationServiceContext(Service);

                }
                catch (InvalidPluginExecutionException Ex)
                {
                    throw new InvalidPluginExecutionException(Ex.Message);
                }
                catch (Exception Ex)
                {
                    throw new InvalidPluginExecutionException(Ex.Message);
                }

                return _context;
            }
        }

        /// <summary>
        /// Stores the activity context only, and nothing is resolved until a property is read; a
        /// null context makes that first read throw, wrapped as InvalidPluginExecutionException.
        /// </summary>
        public WorkflowConfig(CodeActivityContext pCodeActivityContext)
        {
            _codeActivityContext = pCodeActivityContext;


        }
    }
}
