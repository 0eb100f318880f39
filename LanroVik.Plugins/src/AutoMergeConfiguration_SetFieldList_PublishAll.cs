/*
 * Rebuilds the preserved-field list every time customisations are published. It creates an
 * organisation service under the calling user and requires a tracing service. For any message
 * other than PublishAll it exits without doing anything, and for PublishAll it hands the work to
 * Common.Methods. Every failure surfaces as an InvalidPluginExecutionException, so the platform
 * reports the message to the caller.
 */
using Microsoft.Xrm.Sdk;
using System;
using static LanroVik.Plugins.Common.CrmEntity;

namespace LanroVik.Plugins
{
    public class AutoMergeConfiguration_SetFieldList_PublishAll : IPlugin
    {
        private readonly string preImageAlias = "PreImage";

        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                var preImageEntity = (context.PreEntityImages != null && context.PreEntityImages.Contains(preImageAlias)) ? context.PreEntityImages[preImageAlias] : null;

                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                if (tracer == null)
                    throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");

                // The step is expected on PublishAll only, and this check keeps it from acting if
                // it is fired by another message.
                if (context.MessageName != "PublishAll")
                    return;

                var methods = new Common.Methods(service);
                // The rebuild is called with a null argument; nothing from the execution context
                // is passed on.
                methods.SetPreservationFieldListByExlutionListForPublishall(null);
            }
            catch (InvalidPluginExecutionException ex)
            {
                // Wrapping keeps the original exception as the inner exception while exposing its
                // message.
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }
    }
}
