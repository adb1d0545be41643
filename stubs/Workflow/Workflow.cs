// Stand-in for Microsoft.Xrm.Sdk.Workflow: the argument attributes and the workflow context that CRM hands an activity.
using System;
using Microsoft.Xrm.Sdk;

namespace Microsoft.Xrm.Sdk.Workflow
{
    public interface IWorkflowContext : IExecutionContext
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class InputAttribute : Attribute
    {
        public InputAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OutputAttribute : Attribute
    {
        public OutputAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ReferenceTargetAttribute : Attribute
    {
        public ReferenceTargetAttribute(string entityName) { EntityName = entityName; }
        public string EntityName { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class AttributeTargetAttribute : Attribute
    {
        public AttributeTargetAttribute(string entityName, string attributeName) { EntityName = entityName; AttributeName = attributeName; }
        public string EntityName { get; private set; }
        public string AttributeName { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class DefaultAttribute : Attribute
    {
        public DefaultAttribute(string value) { Value = value; }
        public string Value { get; private set; }
    }
}
