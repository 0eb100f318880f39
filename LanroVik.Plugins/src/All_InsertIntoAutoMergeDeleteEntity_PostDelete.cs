/*
 * Logs every deleted record into an AutoMergeDelete entity so it can be cleaned up later. From the
 * delete target it takes the entity's logical name and the record id, and it looks up the numeric
 * object type code through a metadata request. It then creates one log record, under the calling
 * user, that holds all three values. Failures are turned into InvalidPluginExecutionException.
 */
using static LanroVik.Plugins.Common.CrmEntity;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;

namespace LanroVik.Plugins
{
    public class All_InsertIntoAutoMergeDeleteEntity_PostDelete : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService service = factory.CreateOrganizationService(context.UserId);

                ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                if (tracer == null)
                    throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");

                // A Delete request carries its target as an EntityReference, so only that shape
                // produces a log entry.
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is EntityReference)
                {
                    var entityReference = (EntityReference)context.InputParameters["Target"];
                    var fields = new AutoMergeDelete();
                    var autoMergeDeleteRecord = new Entity(fields.LogicalName);
                    autoMergeDeleteRecord.Attributes.Add(fields.EntityName, entityReference.LogicalName);

                    // The metadata request exists only to obtain the object type code, which the
                    // reference does not carry.
                    var retrieveEntity = new RetrieveEntityRequest();
                    retrieveEntity.LogicalName = entityReference.LogicalName;
                    var entityMetadata = (RetrieveEntityResponse)service.Execute(retrieveEntity);

                    // ObjectTypeCode is a nullable int. If it is empty, .Value throws, and that
                    // exception is wrapped by the general catch.
                    autoMergeDeleteRecord.Attributes.Add(fields.EntityTypeCode, entityMetadata.EntityMetadata.ObjectTypeCode.Value);
                    // The id is stored as its string form rather than as a lookup, because the
                    // referenced record no longer exists.
                    autoMergeDeleteRecord.Attributes.Add(fields.Guid, entityReference.Id.ToString());

                    service.Create(autoMergeDeleteRecord);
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
