// Stand-in for the CRM platform's plug-in pipeline: what the platform does around a plug-in step.
// It builds the execution context, tracing service and service factory, constructs the plug-in
// class as the platform does, performs the message's own operation before or after the plug-in
// according to the stage, and undoes everything written during the step when the plug-in throws.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CrmPlatformStub
{
    /// <summary>One registered step: the message, the stage and what the platform hands over.</summary>
    public class Step
    {
        public string Message;
        public int Stage = 40;
        public int Depth = 1;
        public string[] Images = new string[0];
        public string Unsecure;
        public string Secure;
        /// <summary>An Entity, or an EntityReference (Delete, Merge).</summary>
        public object Target;
        public Dictionary<string, object> Parameters = new Dictionary<string, object>();
        public string OrganizationName = "AutoMergeOrg";
        /// <summary>The calling user when a step names none.</summary>
        public static readonly Guid DefaultUser = new Guid("00000000-0000-0000-0000-00000000000a");
        public Guid UserId = DefaultUser;
    }

    public class StepResult
    {
        public List<string> Trace = new List<string>();
        /// <summary>The plug-in's error message, or null when the step went through.</summary>
        public string Error;
        public Exception Exception;
        public object Target;
        public List<Change> Changes = new List<Change>();
        /// <summary>A workflow step's outputs by argument name.</summary>
        public IDictionary<string, object> Outputs = new Dictionary<string, object>();
    }

    public class Tracing : ITracingService
    {
        public List<string> Lines = new List<string>();
        public void Trace(string format, params object[] args)
        {
            Lines.Add(args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }

    public class PluginContext : IPluginExecutionContext
    {
        public int Stage { get; set; }
        public IPluginExecutionContext ParentContext { get; set; }
        public int Mode { get; set; }
        public int IsolationMode { get; set; }
        public int Depth { get; set; }
        public string MessageName { get; set; }
        public string PrimaryEntityName { get; set; }
        public Guid? RequestId { get; set; }
        public string SecondaryEntityName { get; set; }
        public ParameterCollection InputParameters { get; set; } = new ParameterCollection();
        public ParameterCollection OutputParameters { get; set; } = new ParameterCollection();
        public ParameterCollection SharedVariables { get; set; } = new ParameterCollection();
        public Guid UserId { get; set; }
        public Guid InitiatingUserId { get; set; }
        /// <summary>
        /// BusinessUnitId and OrganizationId stay empty here, whereas the platform fills them from
        /// the caller and the organization.
        /// </summary>
        public Guid BusinessUnitId { get; set; }
        public Guid OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public Guid PrimaryEntityId { get; set; }
        public EntityImageCollection PreEntityImages { get; set; } = new EntityImageCollection();
        public EntityImageCollection PostEntityImages { get; set; } = new EntityImageCollection();
        public EntityReference OwningExtension { get; set; }
        public Guid CorrelationId { get; set; } = Guid.NewGuid();
        public bool IsExecutingOffline { get; set; }
        public bool IsOfflinePlayback { get; set; }
        /// <summary>
        /// IsInTransaction is always true here, but the platform reports false for stage 10 steps,
        /// which run outside the transaction.
        /// </summary>
        public bool IsInTransaction { get; set; } = true;
        public Guid OperationId { get; set; } = Guid.NewGuid();
        public DateTime OperationCreatedOn { get; set; } = DateTime.UtcNow;
    }

    /// <summary>Hands out the context, the tracing service and the factory, as the platform's provider does.</summary>
    public class ServiceProvider : IServiceProvider
    {
        readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
        public ServiceProvider Add<T>(T service) { services[typeof(T)] = service; return this; }
        public object GetService(Type serviceType)
        {
            object service;
            return services.TryGetValue(serviceType, out service) ? service : null;
        }
    }

    public class Pipeline
    {
        readonly Organization organization;

        public Pipeline(Organization organization)
        {
            this.organization = organization;
        }

        /// <summary>The calling user gets a usersettings row (language 1033) unless there is one.</summary>
        public void EnsureUser(Guid userId)
        {
            var query = new QueryExpression("usersettings");
            query.Criteria.AddCondition("systemuserid", ConditionOperator.Equal, userId);
            if (organization.RetrieveMultiple(query).Entities.Count == 0)
            {
                var settings = new Entity("usersettings", userId);
                settings["systemuserid"] = userId;
                settings["uilanguageid"] = 1033;
                organization.Create(settings);
                organization.Changes.RemoveAt(organization.Changes.Count - 1);
            }
        }

        /// <summary>Constructs the plug-in through its (unsecure, secure) constructor where it has one.</summary>
        public static IPlugin Construct(Type pluginType, string unsecure, string secure)
        {
            var withConfig = pluginType.GetConstructor(new[] { typeof(string), typeof(string) });
            try
            {
                return (IPlugin)(withConfig != null ? withConfig.Invoke(new object[] { unsecure, secure }) : Activator.CreateInstance(pluginType));
            }
            catch (System.Reflection.TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        public StepResult Run(Type pluginType, Step step)
        {
            EnsureUser(step.UserId);
            var result = new StepResult { Target = step.Target };
            var tracing = new Tracing();
            result.Trace = tracing.Lines;
            var context = new PluginContext
            {
                MessageName = step.Message,
                Stage = step.Stage,
                Depth = step.Depth,
                UserId = step.UserId,
                InitiatingUserId = step.UserId,
                OrganizationName = step.OrganizationName
            };
            if (step.Target != null)
                context.InputParameters["Target"] = step.Target;
            foreach (var parameter in step.Parameters)
                context.InputParameters[parameter.Key] = parameter.Value;

            var targetEntity = step.Target as Entity;
            var record = targetEntity != null ? new EntityReference(targetEntity.LogicalName, targetEntity.Id)
                : step.Target as EntityReference
                ?? (step.Parameters.ContainsKey("EntityMoniker") ? step.Parameters["EntityMoniker"] as EntityReference
                : step.Parameters.ContainsKey("LeadId") ? step.Parameters["LeadId"] as EntityReference : null);
            if (targetEntity != null && step.Message == "Create" && targetEntity.Id == Guid.Empty)
                targetEntity.Id = record.Id = Guid.NewGuid();
            if (record != null)
            {
                context.PrimaryEntityName = record.LogicalName;
                context.PrimaryEntityId = record.Id;
            }

            // Writes the plug-in makes through this factory's service trigger no other registered
            // steps, and Depth stays as the step set it; the platform runs matching steps for such
            // writes and raises Depth by one.
            var provider = new ServiceProvider()
                .Add<IPluginExecutionContext>(context)
                .Add<ITracingService>(tracing)
                .Add<IOrganizationServiceFactory>(organization);

            object snapshot = organization.Snapshot();
            int changesBefore = organization.Changes.Count;
            try
            {
                IPlugin plugin = Construct(pluginType, step.Unsecure, step.Secure);
                bool performs = new[] { "Create", "Update", "Delete", "SetState", "Merge" }.Contains(step.Message);
                if (performs && step.Message != "Create")
                    AddImage(context.PreEntityImages, step, "PreImage", record);
                if (performs && step.Stage <= 20)
                {
                    if (targetEntity != null)
                    {
                        DateTime now = DateTime.UtcNow;
                        if (step.Message == "Create" && !targetEntity.Contains("createdon")) targetEntity["createdon"] = now;
                        targetEntity["modifiedon"] = now;
                    }
                    plugin.Execute(provider);
                    Perform(step, record);
                }
                else if (performs)
                {
                    Perform(step, record);
                    if (step.Message == "Create")
                        context.OutputParameters["id"] = record.Id;
                    if (step.Message != "Delete")
                        AddImage(context.PostEntityImages, step, "PostImage", record);
                    plugin.Execute(provider);
                }
                else
                    plugin.Execute(provider);
            }
            catch (Exception ex)
            {
                organization.Restore(snapshot);
                result.Exception = ex;
                result.Error = ex.Message;
            }
            result.Changes = organization.Changes.Skip(changesBefore).ToList();
            return result;
        }

        void AddImage(EntityImageCollection images, Step step, string name, EntityReference record)
        {
            // Images exist only under the names PreImage and PostImage and always hold every
            // column, whereas the platform uses each step's registered image name and attribute
            // list.
            if (step.Images.Contains(name) && record != null)
                images[name] = organization.Retrieve(record.LogicalName, record.Id, new ColumnSet(true));
        }

        void Perform(Step step, EntityReference record)
        {
            switch (step.Message)
            {
                case "Create": organization.Create((Entity)step.Target); break;
                case "Update": organization.Update((Entity)step.Target); break;
                case "Delete": organization.Delete(record.LogicalName, record.Id); break;
                case "SetState":
                    organization.SetState(record, ((OptionSetValue)step.Parameters["State"]).Value,
                        step.Parameters.ContainsKey("Status") ? ((OptionSetValue)step.Parameters["Status"]).Value : -1);
                    break;
                case "Merge":
                    organization.Execute(new MergeRequest
                    {
                        Target = record,
                        SubordinateId = (Guid)step.Parameters["SubordinateId"],
                        UpdateContent = step.Parameters.ContainsKey("UpdateContent") ? (Entity)step.Parameters["UpdateContent"] : new Entity(record.LogicalName),
                        PerformParentingChecks = false
                    });
                    break;
            }
        }
    }
}
