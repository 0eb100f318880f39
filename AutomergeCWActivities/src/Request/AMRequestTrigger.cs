/*
 * Workflow step that reads its four inputs and passes them to RequestHandler.AMRequestTrigger,
 * together with the workflow's primary record id and organization name. It fails the running job
 * when the handler reports no success. Missing tracing or workflow context aborts the step before
 * any record is touched.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using System;
using System.Activities;
using System.Runtime.Serialization.Json;

namespace AutomergeCWActivities.Request
{
    public sealed class AMRequestTrigger : CodeActivity
    {
        [RequiredArgument]
        [Input("Template Request Id")]
        public InArgument<string> TemplateRequestId { get; set; }
        [RequiredArgument]
        [Input("Fetch XML")]
        public InArgument<string> FetchXML { get; set; }
        [RequiredArgument]
        [Input("Trigger Threshold Number")]
        public InArgument<int> TriggerThresholdNumber { get; set; }
        [RequiredArgument]
        [Input("Api URL")]
        public InArgument<string> ApiURL { get; set; }
        [Output("Output Value")]
        public OutArgument<string> OutputValue { get; set; }
        protected override void Execute(CodeActivityContext executionContext)
        {
            ITracingService tracer = executionContext.GetExtension<ITracingService>();
            // Every later trace call depends on this extension, so the step stops here with a
            // clear message instead of failing on a null reference further down.
            if (null == tracer) { throw new InvalidPluginExecutionException("Failed to retrieve tracing service."); }
            tracer.Trace("Entered AMRequestTrigger.Execute(), Activity Instance Id: {0}, Workflow Instance Id: {1}",
            executionContext.ActivityInstanceId,
                executionContext.WorkflowInstanceId);
            // Get the context service.
            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
            if (null == context) { throw new InvalidPluginExecutionException("Failed to retrieve workflow context."); }
            tracer.Trace(
            "AMRequestTrigger.Execute(), Correlation Id: {0}, Initiating User: {1}",
            context.CorrelationId,
            context.InitiatingUserId);

            // IOrganizationService
            IOrganizationServiceFactory serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
            // The handler's queries and its update run as the workflow's user, so that user's
            // privileges decide whether the configuration record can be read and written.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
            try
            {
                string templateRequestId = this.TemplateRequestId.Get(executionContext);
                string fetchXML = this.FetchXML.Get(executionContext);
                int triggerThresholdNumber = this.TriggerThresholdNumber.Get(executionContext);
                string apiURL = this.ApiURL.Get(executionContext);

                Library.RequestHandler handler = new Library.RequestHandler(service);

                // The primary entity id is used as the id of a bririrel_automergefieldlist record,
                // so the step only works in a workflow on that entity; the handler retrieves it
                // and throws if it does not exist.
                Library.RequestHandler.AMRequestTriggerResponseModel triggerResponse = handler.AMRequestTrigger(context.PrimaryEntityId, context.OrganizationName, templateRequestId, fetchXML, triggerThresholdNumber, apiURL);
                if (!triggerResponse.Result)
                {
                    // A false Result becomes an exception with the handler's message and fails the
                    // workflow job; the not-enough-records case returns true and passes without
                    // error.
                    throw new InvalidPluginExecutionException(triggerResponse.ErrorMessage);
                }
            }
            catch (System.ServiceModel.FaultException<OrganizationServiceFault> ex)
            {
                // Only organization service faults are traced here; HTTP, JSON or GUID format
                // errors from the handler propagate without this trace line.
                tracer.Trace("Exception: {0}", ex.ToString());
                throw;
            }
            tracer.Trace("Exiting AMRequestTrigger.Execute(), Correlation Id: {0}", context.CorrelationId);
        }
    }

}
