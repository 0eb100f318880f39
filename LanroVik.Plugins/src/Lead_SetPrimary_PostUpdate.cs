/*
 * Runs after a lead update and, when the lead's rank changes to 1 from another value, calls
 * Methods.ReSort with the old rank. Only top-level updates at Depth 1 are handled, so updates made
 * during the re-sort do not start another one. Rank and tag missing from the update are copied
 * from the PreImage snapshot first, so ReSort receives the lead with both. A save that leaves rank
 * at 1, or that does not touch rank at all, never reaches ReSort.
 */
using LanroVik.Plugins.Common;
using static LanroVik.Plugins.Common.CrmEntity;
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;
namespace LanroVik.Plugins
{
    public class Lead_SetPrimary_PostUpdate : IPlugin
    {
        /// <summary>
        /// Key looked up in PreEntityImages; it must match the name of the registered pre-image.
        /// </summary>
        private readonly string preImageAlias = "PreImage";
        /// <summary>
        /// Parameterless constructor called for an unregistered plug-in.
        /// </summary>
        public Lead_SetPrimary_PostUpdate()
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
                    //To check if rank of the lead is updated to 1.

                    // Obtain the target entity from the input parmameters.
                    Entity entity = (Entity)context.InputParameters["Target"];

                    // Obtain the related fields available in Plugin.                
                    AutoMergeFields fields = new AutoMergeFields();

                    //Passing on the values from preimage.
                    if (!entity.Attributes.Contains(fields.AutoMergeRank) && preImageEntity.Attributes.Contains(fields.AutoMergeRank) && preImageEntity.Attributes[fields.AutoMergeRank] != null)
                    {
                        // When the update carries no rank, the copied value equals the pre-image
                        // value, so the equality check further down returns; only a real change of
                        // rank reaches ReSort.
                        entity.Attributes.Add(fields.AutoMergeRank, preImageEntity.GetAttributeValue<int>(fields.AutoMergeRank));
                    }

                    if (!entity.Attributes.Contains(fields.AutoMergeTag) && preImageEntity.Attributes.Contains(fields.AutoMergeTag) && preImageEntity.Attributes[fields.AutoMergeTag] != null)
                    {
                        entity.Attributes.Add(fields.AutoMergeTag, preImageEntity.GetAttributeValue<string>(fields.AutoMergeTag));
                    }

                    // From here on, rank must be present, non-null and exactly 1.
                    if (!entity.Attributes.Contains(fields.AutoMergeRank))
                    {
                        return;
                    }

                    if (entity.Attributes[fields.AutoMergeRank] == null)
                    {
                        return;
                    }

                    if (entity.GetAttributeValue<int>(fields.AutoMergeRank) != 1)
                    {
                        return;
                    }

                    // Without a previous rank there is nothing to compare against, so the call
                    // ends.
                    if (!preImageEntity.Attributes.Contains(fields.AutoMergeRank))
                    {
                        return;
                    }

                    // Unchanged rank means the lead was already first, e.g. pre-image 1 and update
                    // 1 returns here.
                    if (preImageEntity.GetAttributeValue<int>(fields.AutoMergeRank) == entity.GetAttributeValue<int>(fields.AutoMergeRank))
                    {
                        return;
                    }

                    // The old rank goes to ReSort as maxRank, e.g. a lead moved from rank 3 to 1
                    // passes 3.
                    var maxRank = preImageEntity.GetAttributeValue<int>(fields.AutoMergeRank);

                    Methods method = new Methods(service, tracingService, context);
                    method.ReSort(entity, maxRank);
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
