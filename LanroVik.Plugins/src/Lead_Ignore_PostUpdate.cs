/*
 * Runs after a lead update and, when the ignore flag changes to true, passes the lead to
 * Methods.Ignore. Only top-level updates at Depth 1 are handled, so updates made while an ignore
 * is being processed do not start another one. The current tag and rank are copied from the
 * PreImage snapshot into the target when the update does not carry them, so Ignore always sees
 * them. Saving a lead whose flag was already true does nothing.
 */
using LanroVik.Plugins.Common;
using static LanroVik.Plugins.Common.CrmEntity;
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;
namespace LanroVik.Plugins
{
    public class Lead_Ignore_PostUpdate : IPlugin
    {
        /// <summary>
        /// Key looked up in PreEntityImages; it must match the name of the registered pre-image.
        /// </summary>
        private readonly string preImageAlias = "PreImage";

        /// <summary>
        /// Parameterless constructor called for an unregistered plug-in.
        /// </summary>
        public Lead_Ignore_PostUpdate()
        { }

        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                // Obtain the execution context service from the service provider.
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

                //return if Depth > 1
                if (!(context.Depth == 1))
                    return;

                // The snapshot is null when no image is registered under the alias.
                Entity preImageEntity = (context.PreEntityImages != null && context.PreEntityImages.Contains(preImageAlias)) ? context.PreEntityImages[preImageAlias] : null;

                if (preImageEntity == null || preImageEntity.Attributes == null)
                    return;

                // Obtain the organization service reference which you will need for
                // web service calls.
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Organization calls run as the user who made the update.
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                //Extract the tracing service for use in debugging sandboxed plug-ins.
                ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

                // A missing tracing service stops the call with an error before anything is
                // changed.
                if (tracingService == null)
                    throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");

                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    //To check if lead needs to be ignored.

                    // Obtain the target entity from the input parmameters.
                    Entity entity = (Entity)context.InputParameters["Target"];

                    // Obtain the related fields available in Plugin.
                    AutoMergeFields fields = new AutoMergeFields();

                    // The flag must be in the update, non-null and true; any other case ends the
                    // call.
                    if (!entity.Attributes.Contains(fields.AutoMergeIgnore))
                    {
                        return;
                    }

                    if (entity.Attributes[fields.AutoMergeIgnore] == null)
                    {
                        return;
                    }

                    if (!entity.GetAttributeValue<bool>(fields.AutoMergeIgnore))
                    {
                        return;
                    }

                    // A flag that was already true in the pre-image is no change, e.g. pre-image
                    // true and update true returns here, while false or absent before and true now
                    // goes on to Ignore.
                    if (preImageEntity.Attributes.Contains(fields.AutoMergeIgnore) && preImageEntity.GetAttributeValue<bool>(fields.AutoMergeIgnore) && entity.GetAttributeValue<bool>(fields.AutoMergeIgnore))
                    {
                        return;
                    }

                    //Passing on the values from preimage.
                    if (!entity.Attributes.Contains(fields.AutoMergeTag) && preImageEntity.Attributes.Contains(fields.AutoMergeTag) && preImageEntity.Attributes[fields.AutoMergeTag] != null)
                    {
                        // Tag and rank are filled from the pre-image only when the update lacks
                        // them, so values set in this same update win.
                        entity.Attributes.Add(fields.AutoMergeTag, preImageEntity.GetAttributeValue<string>(fields.AutoMergeTag));
                    }

                    if (!entity.Attributes.Contains(fields.AutoMergeRank) && preImageEntity.Attributes.Contains(fields.AutoMergeRank) && preImageEntity.Attributes[fields.AutoMergeRank] != null)
                    {
                        entity.Attributes.Add(fields.AutoMergeRank, preImageEntity.GetAttributeValue<int>(fields.AutoMergeRank));
                    }

                    // This Methods overload takes no configuration.
                    Methods method = new Methods(service, tracingService, context);

                    method.Ignore(entity);
                }
            }
            catch (InvalidPluginExecutionException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }
    }
}
