/*
 * A custom workflow activity that reads a JSON string, passes it to
 * GeneralHandler.OptionSetRemovalAction with an organization service bound to the workflow's user,
 * and writes the handler's returned string to the output argument. Execute gets the tracing
 * service first, then the workflow context, then the service factory. If the tracing service or
 * the workflow context is missing, the run stops with an exception.
 */
namespace CustomerWorkflows.General
{
    using System.Activities;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Workflow;
    using CustomerWorkflows.Library;

    public sealed class OptionSetRemovalAction : CodeActivity
    {
        /// <summary>
        /// Marked as required, but an empty string still reaches Execute, which then skips the
        /// handler.
        /// </summary>
        [RequiredArgument]
        [Input("JSON Input")]
        public InArgument<string> JSOnInput
        {
            get;
            set;
        }

        /// <summary>
        /// Left unset when the input is empty.
        /// </summary>
        [Output("JSON Output")]
        public OutArgument<string> JSONOutput
        {
            get;
            set;
        }

        protected override void Execute(CodeActivityContext executionContext)
        {
            ITracingService tracingService = executionContext.GetExtension<ITracingService>();

            if (tracingService == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve tracing service.");
            }

            tracingService.Trace("Entered OptionSetRemovalAction.Execute(), Activity Instance Id: {0}, Workflow Instance Id: {1}",
                executionContext.ActivityInstanceId,
                executionContext.WorkflowInstanceId);

            IWorkflowContext workflowContext = executionContext.GetExtension<IWorkflowContext>();
            if (workflowContext == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve workflow context.");
            }
            tracingService.Trace("OptionSetRemovalAction.Execute(), Correlation Id: {0}, Initiating User: {1}",
                workflowContext.CorrelationId,
                workflowContext.InitiatingUserId);

            IOrganizationServiceFactory serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
            // Calls run as workflowContext.UserId, while the trace above logs InitiatingUserId;
            // these two ids can differ.
            IOrganizationService service = serviceFactory.CreateOrganizationService(workflowContext.UserId);

            // Get the input parameter.
            string inputParameter = JSOnInput.Get<string>(executionContext);
            // On null or empty input, no handler is built and only the exit trace is written. On
            // the other path, that exit trace is not written.
            if (!string.IsNullOrEmpty(inputParameter))
            {
                GeneralHandler generalHandler = new GeneralHandler(service, workflowContext.UserId);
                string returnStatus = generalHandler.OptionSetRemovalAction(inputParameter);
                JSONOutput.Set(executionContext, returnStatus);
            }
            else
                tracingService.Trace("Exiting OptionSetRemovalAction.Execute(), Correlation Id: {0}",
                  workflowContext.CorrelationId);
        }
    }
}
