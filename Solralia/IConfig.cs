using Microsoft.Xrm.Sdk;

namespace Solralia
{
    /// <summary>
    /// What a plug-in's PluginConfig and a workflow activity's WorkflowConfig both hold: the tracing service, the
    /// organization service and the execution context. The shared helpers (Utility) take either through it.
    /// </summary>
    public interface IConfig
    {
        ITracingService Tracing { get; }

        IOrganizationService Service { get; }

        IExecutionContext ExecutionContext { get; }
    }
}
