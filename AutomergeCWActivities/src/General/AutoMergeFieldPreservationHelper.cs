/*
 * Workflow step that returns its Input Value unchanged as Output Value, making the input available
 * as an output to later workflow steps. It does the same setup as the request trigger step:
 * tracing and the workflow context must be present, or the step throws before the input is read.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using System;
using System.Activities;
using System.Runtime.Serialization.Json;

namespace AutomergeCWActivities.General
{
    public sealed class AutoMergeFieldPreservationHelper : CodeActivity
    {
        [RequiredArgument]
        [Input("Input Value")]
        public InArgument<string> InputValue { get; set; }


        [Output("Output Value")]
        public OutArgument<string> OutputValue { get; set; }

        protected override void Execute(CodeActivityContext executionContext)
        {
            ITracingService tracer = executionContext.GetExtension<ITracingService>();
            // Without the tracing service nothing can be logged, so the step stops with an
            // explicit error instead of a null reference later.
            if (null == tracer) { throw new InvalidPluginExecutionException("Failed to retrieve tracing service."); }
            tracer.Trace("Entered AutoMergeFieldPreservationHelper.Execute(), Activity Instance Id: {0}, Workflow Instance Id: {1}",
            executionContext.ActivityInstanceId,
            executionContext.WorkflowInstanceId);
            // Get the context service.
            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
            if (null == context) { throw new InvalidPluginExecutionException("Failed to retrieve workflow context."); }
            tracer.Trace(
            "AutoMergeFieldPreservationHelper.Execute(), Correlation Id: {0}, Initiating User: {1}",
            context.CorrelationId,
            context.InitiatingUserId);

            // IOrganizationService
            IOrganizationServiceFactory serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
            try
            {
                string inputValue = this.InputValue.Get(executionContext);

                // The string is returned exactly as received, with no trimming or conversion.
                OutputValue.Set(executionContext, inputValue);
            }
            catch (System.ServiceModel.FaultException<OrganizationServiceFault> ex)
            {
                // Only organization service faults are traced before they are rethrown; the copy
                // itself makes no service call.
                tracer.Trace("Exception: {0}", ex.ToString());
                throw;
            }
            tracer.Trace("Exiting AutoMergeFieldPreservationHelper.Execute(), Correlation Id: {0}", context.CorrelationId);
        }
    }
}
