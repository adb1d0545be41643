using Microsoft.Xrm.Sdk;
using System;

namespace Solralia
{
    /// <summary>
    /// What CRM hands a plug-in: its execution context, the organization service of the calling user and the
    /// tracing service, read from the service provider the first time they are asked for.
    /// </summary>
    public class PluginConfig : IConfig
    {
        #region Properties and Variables

        private ITracingService _tracing;
        public ITracingService Tracing
        {
            get
            {
                try
                {
                    if (_tracing == null)
                        _tracing = (ITracingService)_serviceProvider.GetService(typeof(ITracingService));
                }
                catch (InvalidPluginExecutionException ex)
                {
                    throw new InvalidPluginExecutionException(ex.Message);
                }
                catch (Exception ex)
                {
                    throw new InvalidPluginExecutionException(ex.Message);
                }
                return _tracing;
            }
        }

        private IPluginExecutionContext _pluginContext;
        public IPluginExecutionContext PluginContext
        {
            get
            {
                try
                {
                    if (_pluginContext == null)
                        _pluginContext = (IPluginExecutionContext)_serviceProvider.GetService(typeof(IPluginExecutionContext));
                }
                catch (InvalidPluginExecutionException ex)
                {
                    throw new InvalidPluginExecutionException(ex.Message);
                }
                catch (Exception ex)
                {
                    throw new InvalidPluginExecutionException(ex.Message);
                }
                return _pluginContext;
            }
        }

        private IOrganizationServiceFactory _serviceFactory;
        public IOrganizationServiceFactory ServiceFactory
        {
            get
            {
                try
                {
                    if (_serviceFactory == null)
                        _serviceFactory = (IOrganizationServiceFactory)_serviceProvider.GetService(typeof(IOrganizationServiceFactory));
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

        private IOrganizationService _service;
        public IOrganizationService Service
        {
            get
            {
                try
                {
                    if (_service == null)
                        _service = ServiceFactory.CreateOrganizationService(PluginContext.UserId);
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

        IExecutionContext IConfig.ExecutionContext
        {
            get { return PluginContext; }
        }

        private IServiceProvider _serviceProvider;

        #endregion

        public PluginConfig(IServiceProvider serviceProvider)
        {
            this._serviceProvider = serviceProvider;
        }
    }
}
