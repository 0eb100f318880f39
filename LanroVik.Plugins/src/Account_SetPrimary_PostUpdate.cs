/*
 * When an account's merge rank is changed to 1, calls Methods.ReSort with the record and its
 * previous rank. Rank and tag are first filled from the pre-image when the update lacks them, so
 * the checks compare against the record's full state.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;
using static LanroVik.Plugins.Common.CrmEntity;
using LanroVik.Plugins.Helper;
using LanroVik.Plugins.Common;

namespace LanroVik.Plugins
{
    public class Account_SetPrimary_PostUpdate : IPlugin
    {

        private readonly string preImageAlias = "PreImage";
        public Account_SetPrimary_PostUpdate()
        {

        }
        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

                // Runs only at depth 1, so a rank change made from inside another plugin or
                // workflow does not re-enter.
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

                    // Because a missing rank is filled from the pre-image, an update that does not
                    // touch the rank ends up with equal old and new values and returns at the
                    // equality check below.
                    if (!target.Attributes.Contains(fields.AutoMergeRank) && preImageEntity.Attributes.Contains(fields.AutoMergeRank) && preImageEntity.Attributes[fields.AutoMergeRank] != null)
                    {
                        target.Attributes.Add(fields.AutoMergeRank, preImageEntity.GetAttributeValue<int>(fields.AutoMergeRank));
                    }
                    if (!target.Attributes.Contains(fields.AutoMergeTag) && preImageEntity.Attributes.Contains(fields.AutoMergeTag) && preImageEntity.Attributes[fields.AutoMergeTag] != null)
                    {
                        target.Attributes.Add(fields.AutoMergeTag, preImageEntity.GetAttributeValue<string>(fields.AutoMergeTag));
                    }

                    if (!target.Attributes.Contains(fields.AutoMergeRank))
                        return;

                    if (target.Attributes[fields.AutoMergeRank] == null)
                        return;

                    // Only a new rank of exactly 1 goes on.
                    if (target.GetAttributeValue<int>(fields.AutoMergeRank) != 1)
                        return;

                    if (!preImageEntity.Attributes.Contains(fields.AutoMergeRank))
                        return;
                    // An unchanged rank returns, so the old rank must differ from 1.
                    if (preImageEntity.GetAttributeValue<int>(fields.AutoMergeRank) == target.GetAttributeValue<int>(fields.AutoMergeRank))
                        return;
                    // The old rank is passed as maxRank; for example, a record moving from rank 3
                    // to rank 1 calls ReSort(target, 3). A pre-image rank that is present but null
                    // reads as 0 through GetAttributeValue<int>.
                    int maxRank = preImageEntity.GetAttributeValue<int>(fields.AutoMergeRank);
                    Methods methods = new Methods(service, tracingService, context);
                    methods.ReSort(target, maxRank);
                }

            }
            catch (InvalidPluginExecutionException)
            {
                // Platform exceptions are rethrown unchanged; any other exception is wrapped with
                // its message.
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }

    }
}
