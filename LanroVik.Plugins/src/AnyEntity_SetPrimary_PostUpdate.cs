/*
 * Runs after an update and, when a record's rank changes to 1, makes it the primary of its
 * duplicate group by calling AnyEntityMethods.ReSort with the record's previous rank so the rest
 * of the group can be re-ranked. Rank and tag missing from the update are first filled in from the
 * "PreImage" snapshot. The record must have had a rank before, and that rank must differ from the
 * new one.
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
    public class AnyEntity_SetPrimary_PostUpdate : IPlugin
    {
        /// <summary>
        /// Must equal the alias the pre-image is registered under, otherwise Execute returns
        /// without doing anything.
        /// </summary>
        private readonly string preImageAlias = "PreImage";

        public AnyEntity_SetPrimary_PostUpdate()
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

                // Only direct updates at depth 1 are handled, so ranks written by ReSort or by the
                // merge plugin do not start another re-sort.
                if (context.Depth != 1)
                { return; }

                Entity entity_preimage = context.PreEntityImages != null && context.PreEntityImages.Contains(this.preImageAlias) ? context.PreEntityImages[this.preImageAlias] : null;
                if (entity_preimage == null || entity_preimage.Attributes == null)
                { return; }

                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService service = factory.CreateOrganizationService(context.UserId);
                ITracingService trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                if (trace == null)
                    throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");

                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    Entity entity = (Entity)context.InputParameters["Target"];
                    AutoMergeFields autoMergeFields = new AutoMergeFields();

                    // Because a missing rank is copied from the pre-image, an update that does not
                    // touch rank ends up equal to the old value and stops at the comparison below.
                    if (!entity.Attributes.Contains(autoMergeFields.AutoMergeRank) && entity_preimage.Attributes.Contains(autoMergeFields.AutoMergeRank) && entity_preimage.Attributes[autoMergeFields.AutoMergeRank] != null)
                    {
                        entity.Attributes.Add(autoMergeFields.AutoMergeRank, entity_preimage.GetAttributeValue<int>(autoMergeFields.AutoMergeRank));
                    }

                    if (!entity.Attributes.Contains(autoMergeFields.AutoMergeTag) && entity_preimage.Attributes.Contains(autoMergeFields.AutoMergeTag) && entity_preimage.Attributes[autoMergeFields.AutoMergeTag] != null)
                    {
                        // The tag is filled in from the pre-image so ReSort receives it even when
                        // the update carried only the rank.
                        entity.Attributes.Add(autoMergeFields.AutoMergeTag, entity_preimage.GetAttributeValue<string>(autoMergeFields.AutoMergeTag));
                    }

                    if (!entity.Attributes.Contains(autoMergeFields.AutoMergeRank))
                    {
                        return;
                    }

                    // A rank sent as null means it was cleared, which is not a promotion.
                    if (entity.Attributes[autoMergeFields.AutoMergeRank] == null)
                    {
                        return;
                    }

                    // Only a move to rank 1 is handled; for example, a change from 3 to 2 returns
                    // here.
                    if (entity.GetAttributeValue<int>(autoMergeFields.AutoMergeRank) != 1)
                    {
                        return;
                    }

                    // A record with no earlier rank has no previous position to move from, so
                    // nothing is re-ranked.
                    if (!entity_preimage.Attributes.Contains(autoMergeFields.AutoMergeRank))
                    {
                        return;
                    }

                    // Old rank 1 and new rank 1 means the record is already primary, so the group
                    // is left as it is.
                    if (entity_preimage.GetAttributeValue<int>(autoMergeFields.AutoMergeRank) == entity.GetAttributeValue<int>(autoMergeFields.AutoMergeRank))
                    {
                        return;
                    }

                    // The previous rank is passed separately because the target now holds 1; for
                    // example, promoting the record from rank 3 passes 3.
                    int preimage_attr_rank = entity_preimage.GetAttributeValue<int>(autoMergeFields.AutoMergeRank);
                    AnyEntityMethods anyEntityMethods = new AnyEntityMethods(service, trace, context);
                    anyEntityMethods.ReSort(entity, preimage_attr_rank);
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
