/*
 * Holds the CodeActivityContext of a running workflow activity and resolves the tracing service,
 * workflow context, service factory, organization service and OrganizationServiceContext from it
 * on first use, caching each one. Service needs both ServiceFactory and WorkflowContext, and
 * Context wraps Service, so reading Context resolves the whole chain. Each getter turns any
 * failure into InvalidPluginExecutionException carrying only the original message.
 */
using System;
using System.Activities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Workflow;

namespace Solralia.Attach2Dynamics.SharePoint.Helper
{
    /// <summary>
    /// This class is Used to store variables 
    /// </summary>
    public class Config
    {
        /// <summary>
        /// All these fields stay null until their getter first runs, and after that each getter
        /// returns the cached instance.
        /// </summary>
        ITracingService _tracing;
        IWorkflowContext _workflowContext;
        IOrganizationServiceFactory _serviceFactory;
        IOrganizationService _service;
        OrganizationServiceContext _context;
        CodeActivityContext _codeActivityContext;

        public ITracingService Tracing
        {
            get
            {
                try
                {
                    // A null activity context makes this throw NullReferenceException, which
                    // surfaces as InvalidPluginExecutionException.
                    if (_tracing == null)
                        _tracing = _codeActivityContext.GetExtension<ITracingService>();
                }
                catch (InvalidPluginExecutionException ex)
                {
                    // Only the message is kept; the inner exception and stack trace are dropped.
                    throw new InvalidPluginExecutionException(ex.Message);
                }
                catch (Exception ex)
                {
                    throw new InvalidPluginExecutionException(ex.Message);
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
                catch (InvalidPluginExecutionException ex)
                {
                    throw new InvalidPluginExecutionException(ex.Message);
                }
                catch (Exception ex)
                {
                    throw new InvalidPluginExecutionException(ex.Message);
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
                catch (InvalidPluginExecutionException ex)
                {
                    throw new InvalidPluginExecutionException(ex.Message);
                }
                catch (Exception ex)
                {
                    throw new InvalidPluginExecutionException(ex.Message);
                }

                return _serviceFactory;
            }
        }

        public IOrganizationService Service
        {
            get
            {
                try
                {
                    // The service is created for the workflow context's UserId, so every call
                    // through it runs as that user.
                    if (_service == null)
                        _service = ServiceFactory.CreateOrganizationService(WorkflowContext.UserId);
                }
                catch (InvalidPluginExecutionException ex)
                {
                    throw new InvalidPluginExecutionException(ex.Message);
                }
                catch (Exception ex)
                {
                    throw new InvalidPluginExecutionException(ex.Message);
                }

                return _service;
            }
        }

        public OrganizationServiceContext Context
        {
            get
            {
                try
                {
                    // The context wraps the cached Service, so both share one connection.
                    if (_context == null)
                        _context = new OrganizationServiceContext(Service);
                }
                catch (InvalidPluginExecutionException ex)
                {
                    throw new InvalidPluginExecutionException(ex.Message);
                }
                catch (Exception ex)
                {
                    throw new InvalidPluginExecutionException(ex.Message);
                }

                return _context;
            }
        }

        /// <summary>
        /// Replacing the context does not clear values the getters have already cached from the
        /// earlier one.
        /// </summary>
        public CodeActivityContext _CodeActivityContext
        {
            get { return _codeActivityContext; }
            set { _codeActivityContext = value; }
        }
        /// <summary>
        /// Nothing is resolved here; extensions are fetched only when a property is first read.
        /// </summary>
        public Config(CodeActivityContext pCodeActivityContext)
        {
            _codeActivityContext = pCodeActivityContext;
        }
    }

}
