/*
 * Runs after an update and, when the ignore flag is switched on, removes the record from its
 * duplicate group through AnyEntityMethods.Ignore. It acts only on direct updates at depth 1 and
 * only when the flag changes to true. The "PreImage" snapshot is used both to detect that change
 * and to supply the tag and rank when the update left them out.
 */
using LanroVik.Plugins.Common;
using static LanroVik.Plugins.Common.CrmEntity;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.ServiceModel;

namespace LanroVik.Plugins
{
    public class AnyEntity_Ignore_PostUpdate : IPlugin
    {
        /// <summary>
        /// Must equal the alias the pre-image is registered under, otherwise Execute returns
        /// without doing anything.
        /// </summary>
        private readonly string preImageAlias = "PreImage";

        public AnyEntity_Ignore_PostUpdate()
        {
        }

        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

                // Only updates made directly at depth 1 are handled, so changes written by other
                // plugins, including the merge and re-ranking, never trigger an ignore.
                if (context.Depth != 1)
                { return; }

                Entity entity_preimage = context.PreEntityImages != null && context.PreEntityImages.Contains(this.preImageAlias) ? context.PreEntityImages[this.preImageAlias] : null;
                if (entity_preimage == null || entity_preimage.Attributes == null)
                { return; }

                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Calls run as the user who made the update, with that user's privileges.
                IOrganizationService service = factory.CreateOrganizationService(context.UserId);
                ITracingService trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                if (trace == null)
                    throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");

                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    Entity entity = (Entity)context.InputParameters["Target"];
                    AutoMergeFields autoMergeFields = new AutoMergeFields();

                    // The ignore attribute must be in this update, non-null and true; an update
                    // that omits it or clears it does nothing.
                    if (!entity.Attributes.Contains(autoMergeFields.AutoMergeIgnore))
                    {
                        return;
                    }

                    if (entity.Attributes[autoMergeFields.AutoMergeIgnore] == null)
                    {
                        return;
                    }

                    if (!entity.GetAttributeValue<bool>(autoMergeFields.AutoMergeIgnore))
                    { return; }

                    // If the pre-image already held true, the flag was only sent again, so the
                    // record is not processed a second time; a change from false, or from no
                    // value, to true passes on.
                    if (entity_preimage.Attributes.Contains(autoMergeFields.AutoMergeIgnore) && entity_preimage.GetAttributeValue<bool>(autoMergeFields.AutoMergeIgnore) && entity.GetAttributeValue<bool>(autoMergeFields.AutoMergeIgnore))
                    { return; }

                    // The update usually carries only the flag, so the tag and rank are filled in
                    // from the pre-image, when the image has them, before the target is handed to
                    // Ignore.
                    if (!entity.Attributes.Contains(autoMergeFields.AutoMergeTag) && entity_preimage.Attributes.Contains(autoMergeFields.AutoMergeTag) && entity_preimage.Attributes[autoMergeFields.AutoMergeTag] != null)
                    {
                        entity.Attributes.Add(autoMergeFields.AutoMergeTag, entity_preimage.GetAttributeValue<string>(autoMergeFields.AutoMergeTag));
                    }

                    if (!entity.Attributes.Contains(autoMergeFields.AutoMergeRank) && entity_preimage.Attributes.Contains(autoMergeFields.AutoMergeRank) && entity_preimage.Attributes[autoMergeFields.AutoMergeRank] != null)
                    {
                        entity.Attributes.Add(autoMergeFields.AutoMergeRank, entity_preimage.GetAttributeValue<int>(autoMergeFields.AutoMergeRank));
                    }

                    // This constructor is given no secure string, unlike the merge plugin's.
                    AnyEntityMethods anyEntityMethods = new AnyEntityMethods(service, trace, context);
                    anyEntityMethods.Ignore(entity);
                }
            }
            catch (InvalidPluginExecutionException)
            {
                throw;
            }
            catch (Exception exc)
            {
                throw new InvalidPluginExecutionException(exc.Message, exc);
            }
        }
    }
}
