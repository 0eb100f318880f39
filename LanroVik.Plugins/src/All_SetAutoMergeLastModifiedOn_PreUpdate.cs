/*
 * Runs before an update and stamps the auto-merge last-modified field with the target's
 * modified-on value. It does so only when at least one watched field is in the update and differs
 * from its pre-image value. It stops early when the call depth exceeds 5, when no pre-image is
 * registered under the alias, or when the configuration yields no watched fields. The watch list
 * comes from the Methods helper: FetchAutoMergeConfiguration loads the entity's watch-field
 * configuration and GetFieldList turns it into attribute names.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Linq;
using LanroVik.Plugins.Common;

namespace LanroVik.Plugins
{
    /// <summary>
    /// Triggers on the PreUpdate stage for any entity
    /// </summary>
    public class All_SetAutoMergeLastModifiedOn_PreUpdate : IPlugin
    {
        /// <summary>
        /// This alias must match the pre-image registered on the plugin step; otherwise no image is
        /// found and the update passes through unstamped.
        /// </summary>
        private readonly string preImageAlias = "PreImage";
        public All_SetAutoMergeLastModifiedOn_PreUpdate()
        {


        }

        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                // Obtain the execution context from the service provider.
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                // Nested executions at depth 6 and above return without stamping, which limits
                // recursion when updates trigger further updates.
                if (context.Depth > 5)
                {
                    return;
                }

                // Obtain the organization service reference.
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                //Access the tracing service
                ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                if(tracer == null)
                {
                    throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");
                }

                Entity preImage = context.PreEntityImages != null && context.PreEntityImages.Contains(preImageAlias) ? context.PreEntityImages[preImageAlias] : null;

                // Without the pre-image, changes cannot be told apart from resent values, so
                // nothing is stamped.
                if(preImage == null || preImage.Attributes == null)
                {
                    return;
                }

                if ((context.InputParameters.Contains("Target")) && (context.InputParameters["Target"] is Entity))
                {
                    Entity TargetEntity = (Entity)context.InputParameters["Target"];
                    Methods helper = new Methods(service);
                    EntityCollection AutoMergeConfiguration = helper.FetchAutoMergeConfiguration(context.PrimaryEntityName, CrmEntity.AutoMergeConfiguration.ListTypeEnum.WatchFieldList);
                    List<string> fieldList = helper.GetFieldList(AutoMergeConfiguration);
                    // A null list and an empty list both mean nothing is watched for this entity.
                    if(fieldList == null)
                    {
                        return;
                    }
                    if(fieldList.Count<1)
                    {
                        return;
                    }
                    CrmEntity.AutoMergeFields attributeNames = new CrmEntity.AutoMergeFields();
                    foreach (string item in fieldList)
                    {

                        // Watched fields not sent in this update cannot have changed.
                        if (!TargetEntity.Attributes.Contains(item))
                        {
                            continue;
                        }

                        // A field sent in the update but absent from the pre-image counts as
                        // changed. Example: target "B" against pre-image "A" goes on to stamp,
                        // while "A" against "A" is skipped.
                        if (TargetEntity.Attributes.Contains(item) && preImage.Attributes.Contains(item))
                        {
                            if (object.Equals(TargetEntity.Attributes[item], preImage.Attributes[item]))
                            {
                                //no changes confirmed, skipping
                                continue;
                            }
                        }
                        if (TargetEntity.Attributes.Contains(attributeNames.AutoMergeModifiedon))
                        {
                             // Reads modified-on from the target; if it is missing, the indexer
                             // throws and the catch below reports it as a plugin exception.
                             TargetEntity[attributeNames.AutoMergeModifiedon] = TargetEntity[attributeNames.Modifiedon];
                        }
                        else
                        {
                             TargetEntity.Attributes.Add(attributeNames.AutoMergeModifiedon, TargetEntity[attributeNames.Modifiedon]);
                        }
                        // One changed field is enough, so the remaining watched fields are not
                        // examined.
                        break;
                    }                    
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
