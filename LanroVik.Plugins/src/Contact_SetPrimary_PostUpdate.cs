/*
 * Detects a contact whose auto-merge rank has just become 1 and asks Methods.ReSort to reorder its
 * group, using the rank the record had before. It runs only at depth 1 and needs the pre-image.
 * Rank and tag are first filled into the target from the pre-image when the update omitted them,
 * and then a series of early returns filters out every case that is not a real change to rank 1.
 */
using Microsoft.Xrm.Sdk;
using System;
using static LanroVik.Plugins.Common.CrmEntity;

namespace LanroVik.Plugins
{
    public class Contact_SetPrimary_PostUpdate : IPlugin
    {
        private readonly string preImageAlias = "PreImage";

        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                if (!(context.Depth == 1))
                    return;
                var preImageEntity = (context.PreEntityImages != null && context.PreEntityImages.Contains(preImageAlias)) ? context.PreEntityImages[preImageAlias] : null;

                if (preImageEntity == null || preImageEntity.Attributes == null)
                    return;

                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                if (tracer == null)
                    throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");

                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    Entity entity = (Entity)context.InputParameters["Target"];
                    var fields = new AutoMergeFields(); // dummy to get field names

                    // Because this fill runs before the checks, an update that does not touch the
                    // rank gets the old rank back. The comparison further down then finds them
                    // equal and returns.
                    if (!entity.Attributes.Contains(fields.AutoMergeRank) && preImageEntity.Attributes.Contains(fields.AutoMergeRank) && preImageEntity.Attributes[fields.AutoMergeRank] != null)
                    {
                        entity.Attributes.Add(fields.AutoMergeRank, preImageEntity.GetAttributeValue<int>(fields.AutoMergeRank));
                    }
                    if (!entity.Attributes.Contains(fields.AutoMergeTag) && preImageEntity.Attributes.Contains(fields.AutoMergeTag) && preImageEntity.Attributes[fields.AutoMergeTag] != null)
                    {
                        entity.Attributes.Add(fields.AutoMergeTag, preImageEntity.GetAttributeValue<string>(fields.AutoMergeTag));
                    }

                    // check if primary
                    if (!entity.Attributes.Contains(fields.AutoMergeRank))
                    {
                        return;
                    }
                    if (entity.Attributes[fields.AutoMergeRank] == null)
                    {
                        return;
                    }
                    // Only a new rank of exactly 1 continues. For example, a change from 3 to 2
                    // returns here.
                    if (entity.GetAttributeValue<int>(fields.AutoMergeRank) != 1) // it is not the primary
                    {
                        return;
                    }
                    if (!preImageEntity.Attributes.Contains(fields.AutoMergeRank)) // there is no old rank
                    {
                        return;
                    }
                    // Example: a target rank of 1 with a pre-image rank of 3 continues to ReSort
                    // with oldRank 3, while a pre-image rank of 1 returns.
                    if (preImageEntity.GetAttributeValue<int>(fields.AutoMergeRank) == entity.GetAttributeValue<int>(fields.AutoMergeRank)) // the old was primary
                    {
                        return;
                    }
                    // we now need to get the last recent status
                    int oldRank = preImageEntity.GetAttributeValue<int>(fields.AutoMergeRank);

                    // The context is handed to Methods along with the service and tracer, and
                    // ReSort receives the enriched target.
                    var methods = new Common.Methods(service, tracer, context);
                    methods.ReSort(entity, oldRank);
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
