/*
 * Runs after a SetState request on any entity and copies the record's modified-on time from the
 * PostImage into its auto-merge modified-on field. It ends without writing when the post-image is
 * missing or has no modified-on value, when the request has no State, or when
 * Methods.IsEntityBeingWathed returns false. The write goes through a new entity that carries only
 * the id and that one attribute, so no other field is sent in the update.
 */
using LanroVik.Plugins.Common;
using static LanroVik.Plugins.Common.CrmEntity;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace LanroVik.Plugins
{
    /// <summary>
    /// PostSetState is also called handler exception execution
    /// Issue- User cannot mark the lead as Closed if there are exceptions in QlAfterSaveSyncHandler for the lead
    /// SetState request is issued but Update to automergelastmodifiedon is not done.
    /// if user selects "Cancel Save Event" then SetState request is cancelled, but re-calculation is not be done as
    /// this a post stage plugin. To fix this added the current Plugin code to check for the modified on attribute value.
    /// </summary>
    public class All_SetAutoMergeLastModifiedOn_PostSetState : IPlugin
    {
        /// <summary>
        /// Key looked up in PostEntityImages; it must match the name of the registered post-image.
        /// </summary>
        private readonly string postImageAlias = "PostImage";
        /// <summary>
        /// Parameterless constructor called for an unregistered plug-in.
        /// </summary>
        public All_SetAutoMergeLastModifiedOn_PostSetState()
        { }

        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                // Obtain the execution context service from the service provider.
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

                // The InputParameters collection contains all the data passed in the message request.
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Organization calls run as the user who issued the SetState request.
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                //Extract the tracing service for use in debugging sandboxed plug-ins.
                ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                // A missing tracing service stops the call with an error before anything is
                // changed.
                if (tracingService == null)
                    throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");

                // The image is null when none is registered under the alias.
                Entity postImageEntity = context.PostEntityImages != null && context.PostEntityImages.Contains(postImageAlias) ? context.PostEntityImages[postImageAlias] : null;

                if (postImageEntity == null)
                    return;

                if (postImageEntity.Attributes == null)
                    return;

                AutoMergeFields fields = new AutoMergeFields();

                // The post-image must hold modified-on, because that value is what gets copied.
                if (!postImageEntity.Contains(fields.Modifiedon))
                    return;

                // Obtain entity from request
                if (context.InputParameters.Contains("EntityMoniker") && context.InputParameters["EntityMoniker"] is EntityReference)
                {
                    // The new state comes from the same request; a null state ends the call.
                    OptionSetValue state = (OptionSetValue)context.InputParameters["State"];
                    if (state == null)
                        return;

                    // This Methods overload takes only the service and the context.
                    Methods method = new Methods(service, context);

                    // A false result means this record gets no timestamp, and the call ends.
                    bool isEntityBeingWathed = method.IsEntityBeingWathed();

                    if (!isEntityBeingWathed)
                        return;

                    // Obtain the entity to check modifiedon attribute value
                    EntityReference entityRef = (EntityReference)context.InputParameters["EntityMoniker"];
                    // Only the id and the one attribute are set, so the Update sends that single
                    // field.
                    Entity entity = new Entity(entityRef.LogicalName);
                    entity.Id = entityRef.Id;

                    // The time copied is the modified-on value held in the post-image.
                    entity.Attributes[fields.AutoMergeModifiedon] = postImageEntity.Attributes[fields.Modifiedon];

                    service.Update(entity);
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
