/*
 * When an account's ignore flag is switched on, fills the Target's merge tag and rank from the
 * pre-image and hands the record to Methods.Ignore. It runs only for direct, non-nested updates
 * and only on the change from not ignored to ignored, so saving a record that is already ignored
 * does nothing.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;
using static LanroVik.Plugins.Common.CrmEntity;
using LanroVik.Plugins.Helper;
using LanroVik.Plugins.Common;

namespace LanroVik.Plugins
{
    public class Account_Ignore_PostUpdate : IPlugin
    {
        private readonly string preImageAlias = "PreImage";
        public Account_Ignore_PostUpdate()
        {

        }
        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

                // Depth 1 only, so updates caused by another plugin or workflow never reach
                // Ignore.
                if (context.Depth != 1)
                    return;
                //image for preimage
                var preImageEntity = context.PreEntityImages != null && context.PreEntityImages.Contains(preImageAlias) ? context.PreEntityImages[preImageAlias] : null;

                if (preImageEntity == null || preImageEntity.Attributes == null) return;

                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService service = factory.CreateOrganizationService(context.UserId);

                ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                if (tracingService == null)
                    throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    Entity target = (Entity)context.InputParameters["Target"];
                    AutoMergeFields fields = new AutoMergeFields();

                    // The update must set the ignore flag to true; a flag that is absent, null or
                    // false returns.
                    if (!target.Attributes.Contains(fields.AutoMergeIgnore))
                        return;

                    if (target.Attributes[fields.AutoMergeIgnore] == null)
                        return;

                    if (!target.GetAttributeValue<bool>(fields.AutoMergeIgnore))
                        return;
                    // If the pre-image already had the flag set to true, the record was ignored
                    // before and is skipped, so Ignore runs once per switch-on.
                    if (preImageEntity.Attributes.Contains(fields.AutoMergeIgnore) && preImageEntity.GetAttributeValue<bool>(fields.AutoMergeIgnore) && target.GetAttributeValue<bool>(fields.AutoMergeIgnore))
                        return;

                    // Tag and rank come from the pre-image when the update did not include them,
                    // so Ignore gets the record's current values.
                    if (!target.Attributes.Contains(fields.AutoMergeTag) && preImageEntity.Attributes.Contains(fields.AutoMergeTag) && preImageEntity.Attributes[fields.AutoMergeTag] != null)
                    {
                        target.Attributes.Add(fields.AutoMergeTag, preImageEntity.GetAttributeValue<string>(fields.AutoMergeTag));
                    }
                    if (!target.Attributes.Contains(fields.AutoMergeRank) && preImageEntity.Attributes.Contains(fields.AutoMergeRank) && preImageEntity.Attributes[fields.AutoMergeRank] != null)
                    {
                        target.Attributes.Add(fields.AutoMergeRank, preImageEntity.GetAttributeValue<int>(fields.AutoMergeRank));
                    }
                    // No configuration is passed here, unlike in the merge plugin.
                    Methods methods = new Methods(service, tracingService, context);
                    methods.Ignore(target);


                }

            }
            catch (InvalidPluginExecutionException)
            {
                // Platform exceptions are rethrown as they are; any other exception is wrapped
                // with its message.
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }


    }

}
