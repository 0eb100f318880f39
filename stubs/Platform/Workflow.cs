// Stand-in for the CRM platform's workflow host: runs one custom workflow step (a code activity)
// on a record, inside its own ExecuteWorkflow system job, with the workflow context, tracing and
// service factory the platform hands over.
using System;
using System.Activities;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;

namespace CrmPlatformStub
{
    public class WorkflowContext : PluginContext, IWorkflowContext
    {
        public string StageName { get; set; }
        public int WorkflowCategory { get; set; }
        public int WorkflowMode { get; set; }
        public new IWorkflowContext ParentContext { get; set; }
    }

    public static class WorkflowHost
    {
        /// <summary>Runs the activity on the record; the outputs land in StepResult.Outputs.</summary>
        public static StepResult Run(Organization organization, Type activityType, EntityReference record, IDictionary<string, object> inputs, string organizationName = "AutoMergeOrg")
        {
            var context = new WorkflowContext
            {
                MessageName = "ExecuteWorkflow",
                PrimaryEntityName = record.LogicalName,
                PrimaryEntityId = record.Id,
                UserId = Step.DefaultUser,
                OrganizationName = organizationName,
                Stage = 40,
                Mode = 1,
                WorkflowMode = 0,
                Depth = 1
            };
            context.InitiatingUserId = context.UserId;
            new Pipeline(organization).EnsureUser(context.UserId);
            var tracing = new Tracing();
            var result = new StepResult { Trace = tracing.Lines, Target = record };
            int changesBefore = organization.Changes.Count;
            // The step runs inside its own system job, in progress (20) until it ends.
            Guid job = organization.Create(Organization.WorkflowJob(record, 20));
            try
            {
                var activity = (CodeActivity)Activator.CreateInstance(activityType);
                result.Outputs = WorkflowInvoker.Invoke(activity, inputs, tracing, context, organization);
            }
            catch (Exception ex)
            {
                result.Exception = ex;
                result.Error = ex.Message;
            }
            organization.SetState(new EntityReference("asyncoperation", job), 3, result.Error == null ? 30 : 31);
            result.Changes = organization.Changes.Skip(changesBefore).ToList();
            return result;
        }
    }
}
