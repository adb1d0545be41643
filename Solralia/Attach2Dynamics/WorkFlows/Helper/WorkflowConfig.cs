/*
 * Resolves workflow services from the CodeActivityContext only when they are first read, and
 * caches each one in a field. Service needs both ServiceFactory and WorkflowContext, and Context
 * wraps Service, so reading Context pulls in that whole chain. Any failure is thrown again as
 * InvalidPluginExecutionException carrying only the message. The constructor passes the activity
 * context to the base Config and keeps it for these getters.
 */
using System;
using System.Activities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Workflow;

namespace Solralia.Attach2Dynamics.WorkFlows.Helper
{
    public class WorkflowConfig : SharePoint.Helper.Config
    {
        private ITracingService _tracing;
        /// <summary>
        /// The tracing service is fetched from the activity context on the first get, and later
        /// gets return that same cached object.
        /// </summary>
        public ITracingService Tracing
        {
            get
            {
                try
                {
                    if (_tracing == null) _tracing = _codeActivityContext.GetExtension<ITracingService>();
                }
                catch (InvalidPluginExecutionException ex)
                {
                    // Only the message is carried over, so the new exception keeps neither the
                    // original stack trace nor an inner exception.
                    throw new InvalidPluginExecutionException(ex.Message);
                }
                catch (System.Exception ex)
                {
                    // Other exception types are turned into InvalidPluginExecutionException, so
                    // callers only have to handle one exception type.
                    throw new InvalidPluginExecutionException(ex.Message);
                }
                // If GetExtension returns null, null is returned and the field stays null, so the
                // next get calls GetExtension again.
                return _tracing;
            }
        }

        private IWorkflowContext _workflowContext;
        public IWorkflowContext WorkflowContext
        {
            get
            {
                try
                {
                    if (_workflowContext == null) _workflowContext = _codeActivityContext.GetExtension<IWorkflowContext>();
                }
                catch (InvalidPluginExecutionException ex)
                {
                    throw new InvalidPluginExecutionException(ex.Message);
                }
                catch (System.Exception ex)
                {
                    throw new InvalidPluginExecutionException(ex.Message);
                }
                return _workflowContext;
            }
        }

        private IOrganizationServiceFactory _serviceFactory;
        public IOrganizationServiceFactory ServiceFactory
        {
            get
            {
                try
                {
                    if (_serviceFactory == null) _serviceFactory = _codeActivityContext.GetExtension<IOrganizationServiceFactory>();
                }
                catch (InvalidPluginExecutionException ex)
                {
                    throw new InvalidPluginExecutionException(ex.Message);
                }
                catch (System.Exception ex)
                {
                    throw new InvalidPluginExecutionException(ex.Message);
                }
                return _serviceFactory;
            }
        }

        private IOrganizationService _service;
        public IOrganizationService Service
        {
            get
            {
                try
                {
                    // Reading this resolves ServiceFactory and WorkflowContext first, then builds
                    // the service for the user who started the workflow. It is created once per
                    // WorkflowConfig instance.
                    if (_service == null) _service = ServiceFactory.CreateOrganizationService(WorkflowContext.InitiatingUserId);
                }
                catch (InvalidPluginExecutionException ex)
                {
                    throw new InvalidPluginExecutionException(ex.Message);
                }
                catch (System.Exception ex)
                {
                    throw new InvalidPluginExecutionException(ex.Message);
                }
                return _service;
            }
        }

        private OrganizationServiceContext _context;
        public OrganizationServiceContext Context
        {
            get
            {
                try
                {
                    // Wraps the cached Service in a single OrganizationServiceContext. That
                    // context tracks the entities loaded through it, so every use of this property
                    // shares the same tracking state.
                    if (_context == null) _context = new OrganizationServiceContext(Service);
                }
                catch (InvalidPluginExecutionException ex)
                {
                    throw new InvalidPluginExecutionException(ex.Message);
                }
                catch (System.Exception ex)
                {
                    throw new InvalidPluginExecutionException(ex.Message);
                }
                return _context;
            }
        }
       /// <summary>
       /// Every lazy getter reads this field, and it is set only after the base constructor has
       /// run.
       /// </summary>
       private System.Activities.CodeActivityContext _codeActivityContext;
       public WorkflowConfig(CodeActivityContext pCodeActivityContext) : base(pCodeActivityContext)
        {
            _codeActivityContext = pCodeActivityContext;
        }
    }
}
