/*
 * Runs before a record is created and, when its entity type is watched, copies the record's
 * created-on value into the auto-merge last-modified field of the incoming target, so both are
 * saved together. It builds an organization service for the calling user and requires a tracing
 * service. It then asks the Methods helper whether the primary entity is watched before touching
 * any attribute. Any other exception is rethrown as an InvalidPluginExecutionException, so the
 * platform cancels the create and reports the message.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Linq;
using LanroVik.Plugins.Common;

namespace LanroVik.Plugins
{
    /// <summary>
    /// Triggers on the PreCreate stage for any entity
    /// Sets the AutoMerge last modified on field from the created on value if the entity is watched
    /// </summary>
    public class All_SetAutoMergeLastModifiedOn_PreCreate : IPlugin
    {
        public All_SetAutoMergeLastModifiedOn_PreCreate()
        {


        }

        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                // Obtain the execution context from the service provider.
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

                // Obtain the organization service reference.
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                //Access the tracing service
                ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                // A missing tracing service aborts the create instead of letting it continue.
                if

                (tracer == null)
                {
                    throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");
                }

                // Only Entity targets are handled; any other kind of target falls through and the
                // record is saved unchanged.
                if ((context.InputParameters.Contains("Target")) && (context.InputParameters["Target"] is Entity))
                {
                    Entity TargetEntity = (Entity)context.InputParameters["Target"];
                    Methods helper = new Methods(service, context);

                    //Check if the PrimaryEntity is being watched
                    bool isEntityWatched = helper.IsEntityBeingWathed();
                    // For unwatched entities the target is left exactly as submitted.
                    if (!isEntityWatched)
                    {
                        return;
                    }

                    

                    
                    CrmEntity.AutoMergeFields attributeNames = new CrmEntity.AutoMergeFields();

                    //Check if Target already contains the LastModifiedOn field
                    if (TargetEntity.Attributes.Contains(attributeNames.AutoMergeModifiedon))
                    {
                        // The Entity indexer throws KeyNotFoundException when the target has no
                        // created-on attribute, and the general catch below turns that into a
                        // plugin exception. Both branches end with the field holding the
                        // created-on value.
                        TargetEntity[attributeNames.AutoMergeModifiedon] = TargetEntity[attributeNames.Createdon];
                    }
                    else
                    {
                        TargetEntity.Attributes.Add(attributeNames.AutoMergeModifiedon, TargetEntity[attributeNames.Createdon]);
                    }                        
                }
            }
            catch (InvalidPluginExecutionException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception, so its stack trace
                // survives in the platform's error details.
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }
    }
}
