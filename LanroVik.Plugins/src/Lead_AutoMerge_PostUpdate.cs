/*
 * Runs after a lead update and, once the merge trigger is true, works out which fields to preserve
 * and hands the lead to Methods.CopyFieldsAndMerge. Merge markers, rank, trigger and state code
 * that the update does not carry are filled in from the PreImage snapshot, so the later checks and
 * Methods see the lead's full current values. The preservation field list from configuration is
 * then pruned of every field named in the append list, in the three address block lists or in the
 * pre-image express tag, so each field is handled by one rule only. Configuration given at
 * registration is parsed once in the constructor and shared with Methods on every call.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using LanroVik.Plugins.Helper;
using static LanroVik.Plugins.Common.CrmEntity;
using LanroVik.Plugins.Common;

namespace LanroVik.Plugins
{
    /// <summary>
    /// Update of lead.
    /// </summary>
    public class Lead_AutoMerge_PostUpdate : IPlugin
    {
        /// <summary>
        /// Raw unsecure configuration text, kept exactly as it was passed in.
        /// </summary>
        private readonly string _unsecureString;
        /// <summary>
        /// Parsed form of the unsecure string; it stays null when no string was given, and Methods
        /// receives it either way.
        /// </summary>
        private readonly UnSecureConfiguration _unsecureConfiguration;
        /// <summary>
        /// Key looked up in PreEntityImages; the step's pre-image must be registered under this
        /// name or the plugin has no snapshot to work from.
        /// </summary>
        private readonly string preImageAlias = "PreImage";

        /// <summary>
        /// Parameterless constructor called for an unregistered plug-in.
        /// </summary>
        public Lead_AutoMerge_PostUpdate()
        { }

        /// <summary>
        /// The platform calls this overload with the step's configuration strings; the secure
        /// string is not used.
        /// </summary>
        public Lead_AutoMerge_PostUpdate(string unsecureString, string secureString)
        {
            _unsecureString = unsecureString;

            // A null or empty string skips parsing, so _unsecureConfiguration stays null.
            if (!string.IsNullOrEmpty(unsecureString))
                _unsecureConfiguration = JsonHelper.Deserialize<UnSecureConfiguration>(unsecureString);
        }

        /// <summary>
        /// Plugin registered on update message of lead. 
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                // Obtain the execution context service from the service provider.
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

                // The InputParameters collection contains all the data passed in the message request.

                //Extract the tracing service for use in debugging sandboxed plug-ins.
                ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                // Tracing is checked first so a missing service fails before any data is touched.
                if (tracingService == null)
                    throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");

                // Depth rises with each nested pipeline call; skipping calls deeper than 2 limits
                // re-entry from updates issued further down the chain.
                if (context.Depth > 2)
                    return;

                // The snapshot is null when no image is registered under the alias.
                Entity preImageEntity = (context.PreEntityImages != null && context.PreEntityImages.Contains(preImageAlias)) ? context.PreEntityImages[preImageAlias] : null;

                if (preImageEntity == null || preImageEntity.Attributes == null)
                    return;

                // Obtain the organization service reference which you will need for
                // web service calls.
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Organization calls run as the user who made the update.
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    // Obtain the target entity from the input parmameters.
                    Entity entity = (Entity)context.InputParameters["Target"];

                    // Obtain the related fields available in Plugin.
                    AutoMergeFields fields = new AutoMergeFields();

                    CommonValues values = new CommonValues();

                    // Target holds only the attributes in the update; copying missing ones from
                    // the pre-image gives the checks below complete values, e.g. an update that
                    // only sets the trigger to true still gets the tag and rank it already had.
                    if (!entity.Attributes.Contains(fields.AutoMergeTag) && preImageEntity.Attributes.Contains(fields.AutoMergeTag) && preImageEntity.Attributes[fields.AutoMergeTag] != null)
                    {
                        entity.Attributes.Add(fields.AutoMergeTag, preImageEntity.GetAttributeValue<string>(fields.AutoMergeTag));
                    }

                    if (!entity.Attributes.Contains(fields.AutoMergeExpressTag) && preImageEntity.Attributes.Contains(fields.AutoMergeExpressTag) && preImageEntity.Attributes[fields.AutoMergeExpressTag] != null)
                    {
                        entity.Attributes.Add(fields.AutoMergeExpressTag, preImageEntity.GetAttributeValue<string>(fields.AutoMergeExpressTag));
                    }

                    if (!entity.Attributes.Contains(fields.AutoMergeMatchType) && preImageEntity.Attributes.Contains(fields.AutoMergeMatchType) && preImageEntity.Attributes[fields.AutoMergeMatchType] != null)
                    {
                        entity.Attributes.Add(fields.AutoMergeMatchType, preImageEntity.GetAttributeValue<string>(fields.AutoMergeMatchType));
                    }

                    if (!entity.Attributes.Contains(fields.AutoMergeRank) && preImageEntity.Attributes.Contains(fields.AutoMergeRank) && preImageEntity.Attributes[fields.AutoMergeRank] != null)
                    {
                        // Each value is read with the type of its attribute: rank as int, trigger
                        // as bool, state code as OptionSetValue.
                        entity.Attributes.Add(fields.AutoMergeRank, preImageEntity.GetAttributeValue<int>(fields.AutoMergeRank));
                    }

                    if (!entity.Attributes.Contains(fields.AutoMergeTrigger) && preImageEntity.Attributes.Contains(fields.AutoMergeTrigger) && preImageEntity.Attributes[fields.AutoMergeTrigger] != null)
                    {
                        entity.Attributes.Add(fields.AutoMergeTrigger, preImageEntity.GetAttributeValue<bool>(fields.AutoMergeTrigger));
                    }

                    CommonFields commonFields = new CommonFields();

                    if (!entity.Attributes.Contains(commonFields.StateCode) && preImageEntity.Attributes.Contains(commonFields.StateCode) && preImageEntity.Attributes[commonFields.StateCode] != null)
                    {
                        entity.Attributes.Add(commonFields.StateCode, preImageEntity.GetAttributeValue<OptionSetValue>(commonFields.StateCode));
                    }

                    // The express flag changes both the checks below and the way Methods merges.
                    bool isExpress = false;

                    // Express case: match type equals values.AutoMergeExpress and an express tag
                    // is present, either in the update or copied from the pre-image.
                    if (entity.Attributes.Contains(fields.AutoMergeMatchType) && entity.GetAttributeValue<string>(fields.AutoMergeMatchType) == values.AutoMergeExpress && entity.Attributes.Contains(fields.AutoMergeExpressTag))
                        isExpress = true;

                    //Check whether if we have to remove the lead from the original Auto Merge record in case if Auto Merge Tag or Auto Merge Rank is changed manually.
                    if (!isExpress && !entity.Attributes.Contains(fields.AutoMergeTag) || !entity.Attributes.Contains(fields.AutoMergeRank) || !entity.Attributes.Contains(fields.AutoMergeTrigger))
                    {
                        return;
                    }

                    // The same grouping holds for null values: the express flag excuses only a
                    // null tag.
                    if (!isExpress && entity.Attributes[fields.AutoMergeTag] == null || entity.Attributes[fields.AutoMergeRank] == null || entity.Attributes[fields.AutoMergeTrigger] == null)
                    {
                        return;
                    }

                    // Nothing merges unless the trigger is true, taking the update's value or else
                    // the pre-image's.
                    if (!entity.GetAttributeValue<bool>(fields.AutoMergeTrigger))
                    {
                        return;
                    }

                    //Plugin : Before starting we need to join the defined fields to make list for preservation.

                    Methods method = new Methods(service, tracingService, context, _unsecureConfiguration);

                    // The preservation list is the base; a null or empty list ends the call
                    // without merging.
                    EntityCollection entConfigCol = method.FetchAutoMergeConfiguration(context.PrimaryEntityName, AutoMergeConfiguration.ListTypeEnum.PreservationFieldList);

                    List<string> list = method.GetFieldList(entConfigCol);

                    if (list == null) return;
                    if (list.Count < 1) return;

                    EntityCollection entAppendCol = method.FetchAutoMergeConfiguration(context.PrimaryEntityName, AutoMergeConfiguration.ListTypeEnum.AppendFieldList);

                    List<string> appendList = method.GetFieldList(entAppendCol);

                    // Fields in the append list leave the preservation list, e.g. preservation [a,
                    // b, c] and append [b] give [a, c]; List.Remove drops only the first copy of a
                    // name.
                    if (appendList != null && appendList.Count > 0)
                    {
                        foreach (var appendItem in appendList)
                        {
                            if (list.Contains(appendItem))
                            {
                                list.Remove(appendItem);
                            }
                        }
                    }

                    // The same pruning repeats for address blocks 1 to 3, so a field in a block is
                    // handled only with that block.
                    EntityCollection entAddressBlock1Col = method.FetchAutoMergeConfiguration(context.PrimaryEntityName, AutoMergeConfiguration.ListTypeEnum.AddressBlock1List);

                    List<string> addressblock1List = method.GetFieldList(entAddressBlock1Col);

                    if (addressblock1List != null && addressblock1List.Count > 0)
                    {
                        foreach (var addressblock1Item in addressblock1List)
                        {
                            if (list.Contains(addressblock1Item))
                            {
                                list.Remove(addressblock1Item);
                            }
                        }
                    }

                    EntityCollection entAddressBlock2Col = method.FetchAutoMergeConfiguration(context.PrimaryEntityName, AutoMergeConfiguration.ListTypeEnum.AddressBlock2List);

                    List<string> addressblock2List = method.GetFieldList(entAddressBlock2Col);

                    if (addressblock2List != null && addressblock2List.Count > 0)
                    {
                        foreach (var addressblock2Item in addressblock2List)
                        {
                            if (list.Contains(addressblock2Item))
                            {
                                list.Remove(addressblock2Item);
                            }
                        }
                    }

                    EntityCollection entAddressBlock3Col = method.FetchAutoMergeConfiguration(context.PrimaryEntityName, AutoMergeConfiguration.ListTypeEnum.AddressBlock3List);

                    List<string> addressblock3List = method.GetFieldList(entAddressBlock3Col);

                    if (addressblock3List != null && addressblock3List.Count > 0)
                    {
                        foreach (var addressblock3Item in addressblock3List)
                        {
                            if (list.Contains(addressblock3Item))
                            {
                                list.Remove(addressblock3Item);
                            }
                        }
                    }

                    // The pre-image express tag is split on ';' and every name in it is removed,
                    // e.g. "x;y" removes x and y; a null tag makes Split throw, the catch swallows
                    // it and the list stays as it was.
                    if (preImageEntity.Contains("gnb_automergeexpresstag"))
                    {
                        try
                        {
                            var arrayvalue = preImageEntity.GetAttributeValue<string>("gnb_automergeexpresstag").Split(';');

                            foreach (string str in arrayvalue)
                            {
                                list.Remove(str);
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }

                    // The pruned lists go to Methods as arrays, together with the express flag.
                    method.CopyFieldsAndMerge(entity, list.ToArray(), appendList.ToArray(), addressblock1List.ToArray(), addressblock2List.ToArray(), addressblock3List.ToArray(), isExpress);
                }
            }
            catch (InvalidPluginExecutionException)
            {
                // Plugin exceptions pass through unchanged; any other exception is wrapped below
                // so the platform reports its message to the caller.
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }
    }
}
