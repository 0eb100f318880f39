/*
 * After a state change, copies the record's new modifiedon value from the post-image into its
 * auto-merge modified-on field, but only when Methods.IsEntityBeingWathed returns true. The record
 * comes from the EntityMoniker input and not from a fixed entity type, so the same code serves any
 * entity the step is registered on.
 */
using LanroVik.Plugins.Common;
using static LanroVik.Plugins.Common.CrmEntity;
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;

namespace LanroVik.Plugins
{
    public class All_SetAutoMergeLastModifiedOn_PostSetStateDynamicEntity : IPlugin
    {
        private readonly string postImageAlias = "PostImage";
        public All_SetAutoMergeLastModifiedOn_PostSetStateDynamicEntity()
        {

        }
        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                // Obtain the execution context service from the service provider.
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

                // Obtain the organization service reference.
                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // The write-back runs as the user who changed the state.
                IOrganizationService service = factory.CreateOrganizationService(context.UserId);

                ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                if (tracingService == null)
                    throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");

                // A post-image registered as PostImage that holds modifiedon is required; without
                // it the plugin returns without writing.
                Entity postImage = context.PostEntityImages != null && context.PostEntityImages.Contains(postImageAlias) ? context.PostEntityImages[postImageAlias] : null;
                if (postImage == null)
                    return;
                if (postImage.Attributes == null)
                    return;
                AutoMergeFields autoMergeFields = new AutoMergeFields();
                if (!postImage.Contains(autoMergeFields.Modifiedon))
                    return;
                if (context.InputParameters.Contains("EntityMoniker") && context.InputParameters["EntityMoniker"] is EntityReference)
                {
                    // State is read as an OptionSetValue, and a null state ends the run.
                    OptionSetValue state = (OptionSetValue)context.InputParameters["State"];
                    if (state == null)
                        return;
                    // This Methods constructor takes no tracing service and no configuration.
                    Methods methods = new Methods(service, context);
                    var isWathed = methods.IsEntityBeingWathed();
                    if (!isWathed)
                        return;
                    var entRef = (EntityReference)context.InputParameters["EntityMoniker"];
                    // A new entity that carries only the Id and one attribute makes the update
                    // write just that field and leave the rest of the record untouched.
                    Entity updateState = new Entity(entRef.LogicalName);
                    updateState.Id = entRef.Id;
                    // New modified value from the Post set state
                    updateState.Attributes[autoMergeFields.AutoMergeModifiedon] = postImage.Attributes[autoMergeFields.Modifiedon];

                    // This is a separate update of the record, so it can fire any update steps
                    // registered on that entity.
                    service.Update(updateState);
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
