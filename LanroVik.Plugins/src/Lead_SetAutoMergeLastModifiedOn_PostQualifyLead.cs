/*
 * Runs after a lead is qualified and copies the lead's modified-on time into its auto-merge
 * modified-on field. The lead is read back by the id in the request with only those two columns,
 * and the copied value is written with a single update. Any failure is raised as a plugin
 * exception.
 */
using static LanroVik.Plugins.Common.CrmEntity;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace LanroVik.Plugins
{
    public class Lead_SetAutoMergeLastModifiedOn_PostQualifyLead : IPlugin
    {
        /// <summary>
        /// Parameterless constructor called for an unregistered plug-in.
        /// </summary>
        public Lead_SetAutoMergeLastModifiedOn_PostQualifyLead()
        { }

        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                // Obtain the execution context service from the service provider.
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

                // The InputParameters collection contains all the data passed in the message request.
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Organization calls run as the user who qualified the lead.
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                //Extract the tracing service for use in debugging sandboxed plug-ins.
                ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                // A missing tracing service stops the call with an error before anything is
                // changed.
                if (tracingService == null)
                    throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");

                // Obtain Lead id from request
                if (context.InputParameters.Contains("LeadId") && context.InputParameters["LeadId"] is EntityReference)
                {
                    // The QualifyLead request names the lead through its LeadId parameter; any
                    // other shape of request is ignored.
                    EntityReference entityRef = (EntityReference)context.InputParameters["LeadId"];

                    // Obtain the related fields available in Plugin.

                    AutoMergeFields fields = new AutoMergeFields();

                    // Obtain the lead entity to check modifiedon attribute value
                    Entity entity = service.Retrieve(entityRef.LogicalName, entityRef.Id, new ColumnSet(fields.AutoMergeModifiedon, fields.Modifiedon));

                    // The value copied is the modified-on time read before the Update below runs.
                    entity.Attributes[fields.AutoMergeModifiedon] = entity.Attributes[fields.Modifiedon];

                    // The retrieved entity already carries the lead's id, so it is updated
                    // directly.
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
