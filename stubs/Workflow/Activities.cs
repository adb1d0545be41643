// Stand-in for System.Activities: only the members that the Solralia workflow activities call.
// An activity runs through WorkflowInvoker, which keeps the argument values and the extensions.
using System;
using System.Collections.Generic;

namespace System.Activities
{
    public abstract class CodeActivity
    {
        protected abstract void Execute(CodeActivityContext context);

        internal void Run(CodeActivityContext context)
        {
            Execute(context);
        }
    }

    public class CodeActivityContext
    {
        internal readonly Dictionary<Argument, object> Values = new Dictionary<Argument, object>();
        internal readonly List<object> Extensions = new List<object>();

        public T GetExtension<T>() where T : class
        {
            foreach (object extension in Extensions)
            {
                if (extension is T found)
                    return found;
            }
            return null;
        }
    }

    public abstract class Argument
    {
        internal abstract Type ArgumentType { get; }

        internal object GetValue(CodeActivityContext context)
        {
            object value;
            if (context.Values.TryGetValue(this, out value))
                return value;
            return ArgumentType.IsValueType ? Activator.CreateInstance(ArgumentType) : null;
        }

        public T Get<T>(CodeActivityContext context)
        {
            return (T)GetValue(context);
        }
    }

    public class InArgument<T> : Argument
    {
        internal override Type ArgumentType { get { return typeof(T); } }

        public T Get(CodeActivityContext context)
        {
            return (T)GetValue(context);
        }

        public void Set(CodeActivityContext context, T value)
        {
            context.Values[this] = value;
        }
    }

    public class OutArgument<T> : InArgument<T>
    {
    }

    public class InOutArgument<T> : InArgument<T>
    {
    }

    public class RequiredArgumentAttribute : Attribute
    {
    }

    public class InvalidWorkflowException : Exception
    {
        public InvalidWorkflowException(string message) : base(message)
        {
        }
    }

    /// <summary>Runs an activity with input values and extensions, and returns the output values.</summary>
    public static class WorkflowInvoker
    {
        public static IDictionary<string, object> Invoke(CodeActivity activity, IDictionary<string, object> inputs, params object[] extensions)
        {
            return Invoke(activity, inputs, null, extensions);
        }

        /// <summary>Runs body in place of the activity's Execute, with the same arguments and extensions.</summary>
        public static IDictionary<string, object> Invoke(CodeActivity activity, IDictionary<string, object> inputs, Action<CodeActivityContext> body, params object[] extensions)
        {
            CodeActivityContext context = new CodeActivityContext();
            context.Extensions.AddRange(extensions);
            foreach (var property in activity.GetType().GetProperties())
            {
                if (!typeof(Argument).IsAssignableFrom(property.PropertyType))
                    continue;
                Argument argument = (Argument)property.GetValue(activity);
                if (argument == null)
                {
                    argument = (Argument)Activator.CreateInstance(property.PropertyType);
                    property.SetValue(activity, argument);
                }
                object value;
                if (inputs != null && inputs.TryGetValue(property.Name, out value))
                    context.Values[argument] = value;
                else
                {
                    var defaultValue = (Microsoft.Xrm.Sdk.Workflow.DefaultAttribute)Attribute.GetCustomAttribute(property, typeof(Microsoft.Xrm.Sdk.Workflow.DefaultAttribute));
                    if (defaultValue != null)
                        context.Values[argument] = defaultValue.Value;
                }
            }

            (body ?? activity.Run)(context);

            var outputs = new Dictionary<string, object>();
            foreach (var property in activity.GetType().GetProperties())
            {
                Type type = property.PropertyType;
                if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(OutArgument<>) || type.GetGenericTypeDefinition() == typeof(InOutArgument<>)))
                    outputs[property.Name] = ((Argument)property.GetValue(activity)).GetValue(context);
            }
            return outputs;
        }
    }
}
