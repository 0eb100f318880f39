/*
 * Reacts to a contact update that turns the auto-merge ignore flag from false or absent to true.
 * Only updates made directly at depth 1 are handled, and a pre-image is required. The tag and rank
 * that the update did not touch are filled into the target from the pre-image, so that
 * Methods.Ignore sees the record's full merge state. Every other case returns without any service
 * call.
 */
using Microsoft.Xrm.Sdk;
using System;
using static LanroVik.Plugins.Common.CrmEntity;

namespace LanroVik.Plugins
{
    public class Contact_Ignore_PostUpdate : IPlugin
    {
        private readonly string preImageAlias = "PreImage";

        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                // Depth 1 means the update came straight from a caller, not from another plugin's
                // write, so writes made during Ignore do not re-enter this step.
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
                    // The instance only supplies attribute logical names.
                    var fields = new AutoMergeFields(); // dummy to get field names

                    // This check and the two below continue only when the update explicitly sets
                    // the flag to true; an omitted, null or false value ends here.
                    if (!entity.Attributes.Contains(fields.AutoMergeIgnore))
                    {
                        return;
                    }
                    if (entity.Attributes[fields.AutoMergeIgnore] == null)
                    {
                        return;
                    }
                    if (!(entity.GetAttributeValue<bool>(fields.AutoMergeIgnore)))
                    {
                        return;
                    }
                    // The flag must actually change. For example, a pre-image of true and a target
                    // of true returns, while a pre-image that is false or lacks the flag
                    // continues.
                    if (preImageEntity.Attributes.Contains(fields.AutoMergeIgnore) && preImageEntity.GetAttributeValue<bool>(fields.AutoMergeIgnore) && entity.GetAttributeValue<bool>(fields.AutoMergeIgnore))
                        return; // continue for the other two fields
                                          // we now need to get the last recent status
                    if (!entity.Attributes.Contains(fields.AutoMergeTag) && preImageEntity.Attributes.Contains(fields.AutoMergeTag) && preImageEntity.Attributes[fields.AutoMergeTag] != null)
                    {
                        // An update's target carries only the changed attributes, so the tag is
                        // copied from the pre-image. Only the in-memory target given to Ignore is
                        // changed.
                        entity.Attributes.Add(fields.AutoMergeTag, preImageEntity.GetAttributeValue<string>(fields.AutoMergeTag));
                    }
                    if (!entity.Attributes.Contains(fields.AutoMergeRank) && preImageEntity.Attributes.Contains(fields.AutoMergeRank) && preImageEntity.Attributes[fields.AutoMergeRank] != null)
                    {
                        // The rank is read as an int, which matches how the other steps read it.
                        entity.Attributes.Add(fields.AutoMergeRank, preImageEntity.GetAttributeValue<int>(fields.AutoMergeRank));
                    }

                    var methods = new Common.Methods(service, tracer, context);
                    methods.Ignore(entity);
                }
            }
            catch (InvalidPluginExecutionException)
            {
                // A bare throw keeps the original stack trace; any other exception is wrapped
                // below.
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }
    }
}
