/*
 * Runs after an update of any record and, once the record's trigger flag is true, merges it with
 * its duplicates through AnyEntityMethods.CopyFieldsAndMerge. An update's Target carries only the
 * attributes that changed, so the tag, express tag, match type, rank, trigger and state are first
 * filled in from the "PreImage" snapshot. The plugin then checks that the record qualifies. It
 * reads five field lists from the auto-merge configuration for the primary entity: preservation,
 * append, and three address blocks. Any append or address-block field is taken out of the
 * preservation list before all five lists and the express flag are passed to the merge.
 */
using LanroVik.Plugins.Common;
using static LanroVik.Plugins.Common.CrmEntity;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace LanroVik.Plugins
{
    /// <summary>
    /// Built to be registered on a post-operation update step with a pre-image under the alias
    /// below; the two-string constructor receives the step's unsecure and secure configuration.
    /// </summary>
    public class AnyEntity_AutoMerge_PostUpdate : IPlugin
    {
        /// <summary>
        /// Must equal the alias the pre-image is registered under, otherwise Execute finds no image
        /// and returns without doing anything.
        /// </summary>
        private readonly string preImageAlias = "PreImage";
        public string _unsecureString = string.Empty;
        public string _secureString = string.Empty;

        public AnyEntity_AutoMerge_PostUpdate()
        {
        }

        /// <summary>
        /// The secure string is later handed to AnyEntityMethods for the merge, so a null, empty or
        /// whitespace value throws here and every run of the step then fails instead of merging
        /// without it.
        /// </summary>
        public AnyEntity_AutoMerge_PostUpdate(string unsecureString, string secureString)
        {
            if (string.IsNullOrWhiteSpace(secureString))
            {
                throw new InvalidPluginExecutionException("Secure strings are required for this plugin to execute.");
            }

            this._unsecureString = unsecureString;
            this._secureString = secureString;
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

                // Depth counts nested plugin calls, so values above 2 come from chained updates,
                // such as those the merge itself makes; returning here stops the plugin from
                // re-entering itself, while depths 1 and 2 still run.
                if (context.Depth > 2)
                { return; }

                // Without the pre-image there is nothing to fill omitted attributes from, so a
                // step registered without it silently does nothing.
                Entity entity_preimage = context.PreEntityImages != null && context.PreEntityImages.Contains(this.preImageAlias) ? context.PreEntityImages[this.preImageAlias] : null;
                if (entity_preimage == null || entity_preimage.Attributes == null)
                { return; }

                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Operations run as the user who made the update, so that user's privileges apply
                // to every read and write of the merge.
                IOrganizationService service = factory.CreateOrganizationService(context.UserId);
                ITracingService trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                if (trace == null)
                    throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");

                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    Entity entity = (Entity)context.InputParameters["Target"];
                    AutoMergeFields autoMergeFields = new AutoMergeFields();

                    // Each of these blocks copies a value from the pre-image only when the update
                    // omitted the attribute and the image holds a non-null value; an attribute
                    // sent in the update wins, even when it is null, so clearing a field still
                    // stops the checks below.
                    if (!entity.Attributes.Contains(autoMergeFields.AutoMergeTag) && entity_preimage.Attributes.Contains(autoMergeFields.AutoMergeTag) && entity_preimage.Attributes[autoMergeFields.AutoMergeTag] != null)
                    {
                        entity.Attributes.Add(autoMergeFields.AutoMergeTag, entity_preimage.GetAttributeValue<string>(autoMergeFields.AutoMergeTag));
                    }

                    if (!entity.Attributes.Contains(autoMergeFields.AutoMergeExpressTag) && entity_preimage.Attributes.Contains(autoMergeFields.AutoMergeExpressTag) && entity_preimage.Attributes[autoMergeFields.AutoMergeExpressTag] != null)
                    {
                        entity.Attributes.Add(autoMergeFields.AutoMergeExpressTag, entity_preimage.GetAttributeValue<string>(autoMergeFields.AutoMergeExpressTag));
                    }

                    if (!entity.Attributes.Contains(autoMergeFields.AutoMergeMatchType) && entity_preimage.Attributes.Contains(autoMergeFields.AutoMergeMatchType) && entity_preimage.Attributes[autoMergeFields.AutoMergeMatchType] != null)
                    {
                        entity.Attributes.Add(autoMergeFields.AutoMergeMatchType, entity_preimage.GetAttributeValue<string>(autoMergeFields.AutoMergeMatchType));
                    }

                    if (!entity.Attributes.Contains(autoMergeFields.AutoMergeRank) && entity_preimage.Attributes.Contains(autoMergeFields.AutoMergeRank) && entity_preimage.Attributes[autoMergeFields.AutoMergeRank] != null)
                    {
                        // Rank is read as an int and the trigger as a bool below, so the stored
                        // values must have those types.
                        entity.Attributes.Add(autoMergeFields.AutoMergeRank, entity_preimage.GetAttributeValue<int>(autoMergeFields.AutoMergeRank));
                    }

                    if (!entity.Attributes.Contains(autoMergeFields.AutoMergeTrigger) && entity_preimage.Attributes.Contains(autoMergeFields.AutoMergeTrigger) && entity_preimage.Attributes[autoMergeFields.AutoMergeTrigger] != null)
                    {
                        entity.Attributes.Add(autoMergeFields.AutoMergeTrigger, entity_preimage.GetAttributeValue<bool>(autoMergeFields.AutoMergeTrigger));
                    }

                    CommonFields commonFields = new CommonFields();
                    // State is filled in too, so that CopyFieldsAndMerge receives it alongside the
                    // auto-merge attributes even when the update did not touch it.
                    if (!entity.Attributes.Contains(commonFields.StateCode) && entity_preimage.Attributes.Contains(commonFields.StateCode) && entity_preimage.Attributes[commonFields.StateCode] != null)
                    {
                        entity.Attributes.Add(commonFields.StateCode, entity_preimage.GetAttributeValue<OptionSetValue>(commonFields.StateCode));
                    }

                    CommonValues commonValues = new CommonValues();
                    bool express = false;

                    // Express needs both the express match type and an express tag key; for
                    // example, express match type with no express tag leaves express false, and
                    // the record then needs the ordinary tag to continue.
                    if (entity.Attributes.Contains(autoMergeFields.AutoMergeMatchType) && entity.GetAttributeValue<string>(autoMergeFields.AutoMergeMatchType) == commonValues.AutoMergeExpress && entity.Attributes.Contains(autoMergeFields.AutoMergeExpressTag))
                    {
                        express = true;
                    }

                    // The record qualifies only when it has express or a tag, plus a rank and a
                    // trigger; missing any of these keys ends the run.
                    if (
                            !(
                                (express || entity.Attributes.Contains(autoMergeFields.AutoMergeTag)) &&
                                entity.Attributes.Contains(autoMergeFields.AutoMergeRank)
                            )
                        ||
                        !entity.Attributes.Contains(autoMergeFields.AutoMergeTrigger))
                    {
                        return;
                    }

                    // Same rule on values: a key that is present but set to null also ends the
                    // run, which keeps the indexer reads and typed reads below from seeing nulls.
                    if (
                            !(
                                (express || entity.Attributes[autoMergeFields.AutoMergeTag] != null) &&
                                entity.Attributes[autoMergeFields.AutoMergeRank] != null
                            )
                        ||
                        entity.Attributes[autoMergeFields.AutoMergeTrigger] == null)
                    {
                        return;
                    }

                    // Only a trigger of true starts a merge, so an update that sets it to false is
                    // a no-op.
                    if (!entity.GetAttributeValue<bool>(autoMergeFields.AutoMergeTrigger))
                    { return; }

                    AnyEntityMethods anyEntityMethods = new AnyEntityMethods(service, trace, context, this._secureString);
                    EntityCollection preservationCollection = anyEntityMethods.FetchAutoMergeConfiguration(context.PrimaryEntityName, LanroVik.Plugins.Common.CrmEntity.AutoMergeConfiguration.ListTypeEnum.PreservationFieldList);
                    List<string> preservationList = anyEntityMethods.GetFieldList(preservationCollection);
                    // Without preservation fields there is nothing to merge, so a null or empty
                    // list ends the run before the other four lists are fetched.
                    if (preservationList == null)
                    { return; }

                    if (preservationList.Count < 1)
                    { return; }

                    EntityCollection appendCollection = anyEntityMethods.FetchAutoMergeConfiguration(context.PrimaryEntityName, LanroVik.Plugins.Common.CrmEntity.AutoMergeConfiguration.ListTypeEnum.AppendFieldList);
                    List<string> appendList = anyEntityMethods.GetFieldList(appendCollection);

                    // Append fields are handled by appending, so they are removed from
                    // preservation; for example, preservation [a, b, c] with append [b] leaves [a,
                    // c].
                    if (appendList != null && appendList.Count > 0)
                    {
                        foreach (var appendField in appendList)
                        {
                            if (preservationList.Contains(appendField))
                            {
                                preservationList.Remove(appendField);
                            }
                        }
                    }

                    // Address fields are handled as blocks, so each block's fields also leave the
                    // preservation list; after the three passes, preservation shares no field with
                    // the append or address lists.
                    EntityCollection addressBlock1Collection = anyEntityMethods.FetchAutoMergeConfiguration(context.PrimaryEntityName, LanroVik.Plugins.Common.CrmEntity.AutoMergeConfiguration.ListTypeEnum.AddressBlock1List);
                    List<string> addressBlock1List = anyEntityMethods.GetFieldList(addressBlock1Collection);
                    if (addressBlock1List != null && addressBlock1List.Count > 0)
                    {
                        foreach (var addrField in addressBlock1List)
                        {
                            if (preservationList.Contains(addrField))
                            {
                                preservationList.Remove(addrField);
                            }
                        }
                    }

                    EntityCollection addressBlock2Collection = anyEntityMethods.FetchAutoMergeConfiguration(context.PrimaryEntityName, LanroVik.Plugins.Common.CrmEntity.AutoMergeConfiguration.ListTypeEnum.AddressBlock2List);
                    List<string> addressBlock2List = anyEntityMethods.GetFieldList(addressBlock2Collection);
                    if (addressBlock2List != null && addressBlock2List.Count > 0)
                    {
                        foreach (var addrField in addressBlock2List)
                        {
                            if (preservationList.Contains(addrField))
                            {
                                preservationList.Remove(addrField);
                            }
                        }
                    }

                    EntityCollection addressBlock3Collection = anyEntityMethods.FetchAutoMergeConfiguration(context.PrimaryEntityName, LanroVik.Plugins.Common.CrmEntity.AutoMergeConfiguration.ListTypeEnum.AddressBlock3List);
                    List<string> addressBlock3List = anyEntityMethods.GetFieldList(addressBlock3Collection);
                    if (addressBlock3List != null && addressBlock3List.Count > 0)
                    {
                        foreach (var addrField in addressBlock3List)
                        {
                            if (preservationList.Contains(addrField))
                            {
                                preservationList.Remove(addrField);
                            }
                        }
                    }

                    // The target goes in with its filled-in values, together with the pruned
                    // preservation list, the append list, the three address blocks and the express
                    // flag.
                    anyEntityMethods.CopyFieldsAndMerge(
                        entity,
                        preservationList.ToArray(),
                        appendList.ToArray(),
                        addressBlock1List.ToArray(),
                        addressBlock2List.ToArray(),
                        addressBlock3List.ToArray(),
                        express

                    );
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
