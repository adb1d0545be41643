// Part of the CRM stand-in: the plug-in and workflow host. It runs one IPlugin or CodeActivity type of the built
// Solralia assembly on the in-memory organization, the way CRM calls it, and reports what came back.
using System;
using System.Activities;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Text.Json.Nodes;
using FakeXrmEasy;
using FakeXrmEasy.Plugins;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;

namespace Solralia.Stubs.Crm
{
    /// <summary>The workflow context CRM hands an activity as an extension.</summary>
    public class WorkflowContext : XrmFakedPluginExecutionContext, IWorkflowContext
    {
        public WorkflowContext()
        {
            InputParameters = new ParameterCollection();
            OutputParameters = new ParameterCollection();
            SharedVariables = new ParameterCollection();
            PreEntityImages = new EntityImageCollection();
            PostEntityImages = new EntityImageCollection();
        }
    }

    /// <summary>The trace CRM keeps for a plug-in or activity run.</summary>
    public class TracingService : FakeXrmEasy.Abstractions.IXrmFakedTracingService
    {
        private readonly StringBuilder trace = new StringBuilder();

        public void Trace(string format, params object[] args)
        {
            trace.AppendLine(args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));
        }

        public string DumpTrace()
        {
            return trace.ToString();
        }
    }

    /// <summary>What CRM hands a plug-in: its context and this run's trace, and the organization's other services.</summary>
    public class ServiceProvider : IServiceProvider
    {
        private readonly IServiceProvider services;
        private readonly IPluginExecutionContext context;
        private readonly ITracingService tracing;

        public ServiceProvider(IServiceProvider services, IPluginExecutionContext context, ITracingService tracing)
        {
            this.services = services;
            this.context = context;
            this.tracing = tracing;
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(ITracingService)) return tracing;
            if (serviceType == typeof(IPluginExecutionContext) || serviceType == typeof(IExecutionContext)) return context;
            return services.GetService(serviceType);
        }
    }

    public class ScenarioResult
    {
        public Organization Organization;
        public IDictionary<string, object> Outputs = new Dictionary<string, object>();
        public string Trace = "";
        public Exception Error;
        public List<Entity> Created = new List<Entity>();
        public List<Tuple<Entity, Entity>> Updated = new List<Tuple<Entity, Entity>>();
        public List<Entity> Deleted = new List<Entity>();
    }

    /// <summary>
    /// A scenario: { "seed": file, "type": full type name, "organizationName", "userId", "initiatingUserId",
    /// "businessUnitId", "depth", plus for a plug-in "message", "stage", "mode", "primaryEntity", "target",
    /// "preImages", "postImages" (a record, or "*" for the stored record), "inputParameters", "sharedVariables",
    /// and for a workflow activity "inputs" and "primaryEntity" ({"ref","id"}).
    /// </summary>
    public static class Scenario
    {
        public static ScenarioResult Run(string path)
        {
            return Run(JsonNode.Parse(File.ReadAllText(path)), Path.GetDirectoryName(Path.GetFullPath(path)));
        }

        /// <summary>Runs a scenario whose seed and other files are named relative to folder.</summary>
        public static ScenarioResult Run(JsonNode scenario, string folder)
        {
            var organization = Organization.Load(scenario["seed"] == null ? null : Path.Combine(folder, (string)scenario["seed"]));
            if (scenario["records"] != null)
                organization.Seed(new JsonObject { ["records"] = scenario["records"].DeepClone() }, folder);
            return Run(organization, scenario);
        }

        public static ScenarioResult Run(Organization organization, JsonNode scenario)
        {
            string typeName = (string)scenario["type"];
            Type type = System.Reflection.Assembly.Load("Solralia").GetType(typeName, true);
            var context = new WorkflowContext();
            context.OrganizationName = (string)scenario["organizationName"] ?? organization.Name;
            context.OrganizationId = Guid.NewGuid();
            context.UserId = scenario["userId"] == null ? Guid.NewGuid() : Guid.Parse((string)scenario["userId"]);
            context.InitiatingUserId = scenario["initiatingUserId"] == null ? context.UserId : Guid.Parse((string)scenario["initiatingUserId"]);
            context.BusinessUnitId = scenario["businessUnitId"] == null ? Guid.NewGuid() : Guid.Parse((string)scenario["businessUnitId"]);
            context.Depth = (int?)scenario["depth"] ?? 1;
            context.MessageName = (string)scenario["message"] ?? "Update";
            context.Stage = (int?)scenario["stage"] ?? 40;
            context.Mode = (int?)scenario["mode"] ?? 0;
            context.CorrelationId = Guid.NewGuid();
            context.OperationCreatedOn = DateTime.UtcNow;
            organization.Context.CallerProperties.CallerId = new EntityReference("systemuser", context.UserId);

            var result = new ScenarioResult { Organization = organization };
            var tracing = new TracingService();
            var before = organization.Snapshot();
            try
            {
                if (typeof(IPlugin).IsAssignableFrom(type))
                    RunPlugin(organization, scenario, context, (IPlugin)Activator.CreateInstance(type), tracing, result);
                else
                    RunActivity(organization, scenario, context, (CodeActivity)Activator.CreateInstance(type), tracing, result);
            }
            catch (Exception ex)
            {
                while ((ex is System.Reflection.TargetInvocationException || ex is AggregateException) && ex.InnerException != null)
                    ex = ex.InnerException;
                result.Error = ex;
                if (Environment.GetEnvironmentVariable("CRM_STACK") != null) Console.Error.WriteLine(ex);
            }
            result.Trace = tracing.DumpTrace();

            Compare(before, organization.Snapshot(), result);
            return result;
        }

        /// <summary>The records created, updated and deleted between two snapshots.</summary>
        public static void Compare(Dictionary<(string, Guid), Entity> before, Dictionary<(string, Guid), Entity> after, ScenarioResult result)
        {
            foreach (var pair in after)
            {
                Entity old;
                if (!before.TryGetValue(pair.Key, out old))
                    result.Created.Add(pair.Value);
                else if (Changes(old, pair.Value).Any())
                    result.Updated.Add(Tuple.Create(old, pair.Value));
            }
            result.Deleted.AddRange(before.Where(pair => !after.ContainsKey(pair.Key)).Select(pair => pair.Value));
        }

        private static void RunPlugin(Organization organization, JsonNode scenario, WorkflowContext context, IPlugin plugin, TracingService tracing, ScenarioResult result)
        {
            object target = scenario["target"] == null ? null : scenario["target"]["ref"] != null ? organization.ToValue(scenario["target"]) : organization.ToEntity(scenario["target"]);
            if (target != null)
                context.InputParameters["Target"] = target;
            foreach (var pair in (scenario["inputParameters"] as JsonObject) ?? new JsonObject())
                context.InputParameters[pair.Key] = organization.ToValue(pair.Value);
            foreach (var pair in (scenario["sharedVariables"] as JsonObject) ?? new JsonObject())
                context.SharedVariables[pair.Key] = organization.ToValue(pair.Value);

            var reference = scenario["primaryEntity"] != null ? (EntityReference)organization.ToValue(scenario["primaryEntity"])
                : target is Entity entity ? entity.ToEntityReference() : target as EntityReference;
            if (reference != null)
            {
                context.PrimaryEntityName = reference.LogicalName;
                context.PrimaryEntityId = reference.Id;
            }
            else
                context.PrimaryEntityName = (string)scenario["primaryEntityName"] ?? "none";

            // The core operation of Create, Update and Delete runs before a post-operation step, and after the others.
            bool core = scenario["core"] == null ? true : (bool)scenario["core"];
            string message = context.MessageName;
            AddImages(organization, scenario["preImages"], context.PreEntityImages, reference);
            if (core && context.Stage >= 40)
                CoreOperation(organization, message, target, context);
            AddImages(organization, scenario["postImages"], context.PostEntityImages, reference);

            var provider = new ServiceProvider(new XrmFakedPluginContextProperties(organization.Context, organization.Service, tracing).GetServiceProvider(context), context, tracing);
            try
            {
                if (scenario["entry"] == null)
                    plugin.Execute(provider);
                else
                    Enter(organization, scenario, plugin, provider, context, tracing, null, result);
                if (core && context.Stage < 40)
                    CoreOperation(organization, message, context.InputParameters.Contains("Target") ? context.InputParameters["Target"] : null, context);
            }
            finally
            {
                // What the plug-in set before it threw is shown too (CRM itself returns only the error then).
                foreach (var pair in context.OutputParameters)
                    result.Outputs[pair.Key] = pair.Value;
            }
        }

        private static void AddImages(Organization organization, JsonNode images, EntityImageCollection collection, EntityReference reference)
        {
            foreach (var pair in (images as JsonObject) ?? new JsonObject())
            {
                if (pair.Value is JsonValue && (string)pair.Value == "*")
                {
                    if (organization.Context.ContainsEntity(reference.LogicalName, reference.Id))
                        collection[pair.Key] = organization.Context.GetEntityById(reference.LogicalName, reference.Id);
                }
                else
                    collection[pair.Key] = organization.ToEntity(pair.Value);
            }
        }

        private static void CoreOperation(Organization organization, string message, object target, WorkflowContext context)
        {
            var service = organization.Service;
            if (message == "Create" && target is Entity created)
            {
                if (created.Id == Guid.Empty)
                    created.Id = Guid.NewGuid();
                context.PrimaryEntityId = created.Id;
                if (!organization.Context.ContainsEntity(created.LogicalName, created.Id))
                    service.Create(created);
                context.OutputParameters["id"] = created.Id;
            }
            else if (message == "Update" && target is Entity updated)
                service.Update(updated);
            else if (message == "Delete" && target is EntityReference deleted && organization.Context.ContainsEntity(deleted.LogicalName, deleted.Id))
                service.Delete(deleted.LogicalName, deleted.Id);
        }

        private static void RunActivity(Organization organization, JsonNode scenario, WorkflowContext context, CodeActivity activity, TracingService tracing, ScenarioResult result)
        {
            if (scenario["primaryEntity"] != null)
            {
                var reference = (EntityReference)organization.ToValue(scenario["primaryEntity"]);
                context.PrimaryEntityName = reference.LogicalName;
                context.PrimaryEntityId = reference.Id;
            }
            var inputs = new Dictionary<string, object>();
            foreach (var pair in (scenario["inputs"] as JsonObject) ?? new JsonObject())
            {
                var property = activity.GetType().GetProperty(pair.Key);
                if (property == null)
                    throw new InvalidDataException(activity.GetType().Name + " has no argument " + pair.Key);
                inputs[pair.Key] = Convert(organization.ToValue(pair.Value), property.PropertyType.GetGenericArguments()[0]);
            }
            Action<CodeActivityContext> entry = null;
            if (scenario["entry"] != null)
                entry = activityContext => Enter(organization, scenario, activity, null, context, tracing, activityContext, result);
            var outputs = WorkflowInvoker.Invoke(activity, inputs, entry, tracing, context, organization.Context.GetOrganizationServiceFactory());
            foreach (var pair in outputs)
                result.Outputs[pair.Key] = pair.Value;
        }

        /// <summary>
        /// Starts at the method named by "entry" (the first call after a licence check) instead of at Execute. Its
        /// parameters get what CRM hands the plug-in or activity, a config built from it, or "entryArgs" by name.
        /// "entry" may also be a list of steps run in turn, as the plug-in runs them after its checks: "Method", or
        /// "name = field.Method" to keep what a field's method returns under that name (or "Helper.Method": a new Helper). Arguments, by-ref parameters
        /// and kept values pass on by name to the next steps; returns and by-ref parameters are reported; a step that
        /// returns false ends the run. "entryFields" are instance fields that first get a new object, as Execute sets them.
        /// </summary>
        private static void Enter(Organization organization, JsonNode scenario, object instance, IServiceProvider provider, WorkflowContext context, TracingService tracing, CodeActivityContext activityContext, ScenarioResult result)
        {
            const System.Reflection.BindingFlags all = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            foreach (string name in (scenario["entryFields"] as JsonArray) ?? new JsonArray())
            {
                var field = instance.GetType().GetField(name, all) ?? throw new InvalidDataException(instance.GetType().Name + " has no field " + name);
                field.SetValue(instance, Activator.CreateInstance(field.FieldType));
            }
            var named = (scenario["entryArgs"] as JsonObject) ?? new JsonObject();
            var kept = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var helpers = new Dictionary<string, object>();
            var steps = scenario["entry"] is JsonArray list ? list.Select(step => (string)step).ToList() : new List<string> { (string)scenario["entry"] };
            foreach (string step in steps)
            {
                string keep = step.Contains('=') ? step.Split('=')[0].Trim() : null, name = step.Substring(step.IndexOf('=') + 1).Trim();
                object target = instance;
                if (name.Contains('.'))
                {
                    string owner = name.Split('.')[0];
                    var field = instance.GetType().GetField(owner, all);
                    // Not a field: a helper class of the plug-in's assembly that Execute makes with new, one for the run.
                    if (field == null && !helpers.ContainsKey(owner))
                        helpers[owner] = Activator.CreateInstance(instance.GetType().Assembly.GetTypes().SingleOrDefault(t => t.Name == owner) ?? throw new InvalidDataException(instance.GetType().Name + " has no field or helper " + owner));
                    target = field != null ? field.GetValue(instance) : helpers[owner];
                    name = name.Split('.')[1];
                }
                var method = target.GetType().GetMethods(all).FirstOrDefault(m => m.Name == name) ?? throw new InvalidDataException(target.GetType().Name + " has no method " + name);
                var parameters = method.GetParameters();
                var arguments = parameters.Select(parameter =>
                {
                    Type type = parameter.ParameterType.IsByRef ? parameter.ParameterType.GetElementType() : parameter.ParameterType;
                    object value;
                    if (!kept.TryGetValue(parameter.Name, out value) || value != null && !type.IsInstanceOfType(value))
                        kept[parameter.Name] = value = Argument(organization, named, parameter, type, provider, context, tracing, activityContext);
                    return value;
                }).ToArray();
                object returned = method.Invoke(method.IsStatic ? null : target, arguments);
                for (int i = 0; i < parameters.Length; i++)
                    if (parameters[i].ParameterType.IsByRef)
                        result.Outputs[parameters[i].Name] = kept[parameters[i].Name] = arguments[i];
                if (keep != null)
                    kept[keep] = returned;
                else if (method.ReturnType != typeof(void))
                    result.Outputs[name] = returned;
                if (keep == null && returned is bool passed && !passed)
                    break;
            }
        }

        private static object Argument(Organization organization, JsonObject named, System.Reflection.ParameterInfo parameter, Type type, IServiceProvider provider, WorkflowContext context, TracingService tracing, CodeActivityContext activityContext)
        {
            if (named.ContainsKey(parameter.Name))
            {
                if (named[parameter.Name] is JsonObject fields && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>) && type.GetGenericArguments()[0] == typeof(string))
                {
                    var dictionary = (System.Collections.IDictionary)Activator.CreateInstance(type);
                    foreach (var pair in fields)
                        dictionary[pair.Key] = Convert(organization.ToValue(pair.Value), type.GetGenericArguments()[1]);
                    return dictionary;
                }
                return Convert(organization.ToValue(named[parameter.Name]), type);
            }
            if (type.IsInstanceOfType(context)) return context;
            if (type == typeof(ITracingService)) return tracing;
            if (type == typeof(IOrganizationService)) return organization.Service;
            if (type == typeof(IOrganizationServiceFactory)) return organization.Context.GetOrganizationServiceFactory();
            if (type == typeof(IServiceProvider)) return provider;
            if (type == typeof(CodeActivityContext)) return activityContext;
            if (type == typeof(StringBuilder)) return new StringBuilder();
            if (provider != null && type.GetConstructor(new[] { typeof(IServiceProvider) }) != null) return Activator.CreateInstance(type, provider);
            if (activityContext != null && type.GetConstructor(new[] { typeof(CodeActivityContext) }) != null) return Activator.CreateInstance(type, activityContext);
            // A helper the plug-in makes for itself (a handler, a dictionary) is a new one; a by-ref slot starts empty.
            if (!parameter.ParameterType.IsByRef && (type.Assembly == parameter.Member.DeclaringType.Assembly || type.IsGenericType) && type.IsClass && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null) return Activator.CreateInstance(type);
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        private static object Convert(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
                return value;
            if (type == typeof(OptionSetValue))
                return new OptionSetValue(System.Convert.ToInt32(value));
            if (type == typeof(Money))
                return new Money(System.Convert.ToDecimal(value));
            if (type == typeof(DateTime))
                return DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        #region Report

        public static IEnumerable<string> Changes(Entity before, Entity after)
        {
            foreach (var name in after.Attributes.Keys.Union(before.Attributes.Keys))
            {
                if (name == "modifiedon" || name == "modifiedby" || name == "versionnumber")
                    continue;
                string old = before.Contains(name) ? Format(before[name]) : "(none)";
                string now = after.Contains(name) ? Format(after[name]) : "(none)";
                if (old != now)
                    yield return name + ": " + old + " -> " + now;
            }
        }

        public static string Format(object value)
        {
            switch (value)
            {
                case null: return "null";
                case AliasedValue aliased: return Format(aliased.Value);
                case EntityReference reference: return reference.LogicalName + "(" + reference.Id + ")" + (reference.Name == null ? "" : " " + reference.Name);
                case OptionSetValue option: return option.Value.ToString();
                case OptionSetValueCollection options: return "[" + string.Join(",", options.Select(o => o.Value)) + "]";
                case Money money: return money.Value.ToString(CultureInfo.InvariantCulture);
                case DateTime date: return date.ToString("o");
                case Entity entity: return "{" + entity.LogicalName + ": " + string.Join(", ", entity.Attributes.Select(a => a.Key + "=" + Format(a.Value))) + "}";
                case EntityCollection collection: return "[" + string.Join(", ", collection.Entities.Select(Format)) + "]";
                case Entity[] entities: return "[" + string.Join(", ", entities.Select(Format)) + "]";
                case IFormattable formattable: return formattable.ToString(null, CultureInfo.InvariantCulture);
                case object plain when plain.GetType().GetMethod("ToString", Type.EmptyTypes).DeclaringType == typeof(object):
                    return "{" + string.Join(", ", plain.GetType().GetProperties().Select(p => p.Name + "=" + Format(p.GetValue(plain)))) + "}";
                default: return value.ToString();
            }
        }

        public static string Report(ScenarioResult result)
        {
            var text = new StringBuilder();
            text.AppendLine("== Outputs");
            foreach (var pair in result.Outputs)
                text.AppendLine("  " + pair.Key + " = " + Format(pair.Value));
            text.AppendLine("== Trace");
            foreach (var line in result.Trace.Split('\n').Where(l => l.Trim().Length > 0))
                text.AppendLine("  " + line.TrimEnd());
            if (result.Error != null)
            {
                text.AppendLine("== Error shown to the user");
                text.AppendLine("  " + result.Error.GetType().Name + ": " + result.Error.Message);
            }
            text.AppendLine("== Records");
            ReportRecords(result, text);
            if (result.Organization.MetadataLog.Count > 0)
            {
                text.AppendLine("== Metadata");
                foreach (var line in result.Organization.MetadataLog)
                    text.AppendLine("  " + line);
            }
            return text.ToString();
        }

        public static void ReportRecords(ScenarioResult result, StringBuilder text)
        {
            var skip = new HashSet<string> { "createdon", "modifiedon", "createdby", "modifiedby", "versionnumber", "ownerid", "owningbusinessunit", "owninguser", "statecode", "statuscode", "overriddencreatedon", "importsequencenumber", "timezoneruleversionnumber", "utcconversiontimezonecode" };
            foreach (var entity in result.Created)
            {
                text.AppendLine("  + " + entity.LogicalName + " " + entity.Id);
                // A record created and already moved on from its first state (an e-mail sent) shows its state.
                bool moved = entity.Contains("statecode") && Format(entity["statecode"]) != "0";
                foreach (var attribute in entity.Attributes.Where(a => (!skip.Contains(a.Key) || moved && (a.Key == "statecode" || a.Key == "statuscode")) && a.Key != entity.LogicalName + "id"))
                    text.AppendLine("      " + attribute.Key + " = " + Format(attribute.Value));
            }
            foreach (var pair in result.Updated)
            {
                text.AppendLine("  ~ " + pair.Item2.LogicalName + " " + pair.Item2.Id);
                foreach (var change in Changes(pair.Item1, pair.Item2))
                    text.AppendLine("      " + change);
            }
            foreach (var entity in result.Deleted)
                text.AppendLine("  - " + entity.LogicalName + " " + entity.Id);
        }

        #endregion
    }
}
