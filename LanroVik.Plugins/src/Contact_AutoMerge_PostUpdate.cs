/*
 * Merges matching contact records when an update leaves the auto-merge trigger set to true. The
 * target is first completed from the pre-image with the tag, express tag, match type, rank and
 * trigger. The step then decides between express matching and tag matching and loads the
 * preservation field list from configuration. Any field that also appears on the append list, the
 * three address block lists or the express tag is removed from the preservation list. All lists,
 * together with the express flag, then go to CopyFieldsAndMerge, and options from the step's
 * unsecure configuration string travel along in Common.Methods.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using static LanroVik.Plugins.Common.CrmEntity;

namespace LanroVik.Plugins
{
    /// <summary>
    /// Event handler for merge matching records created or modified
    /// Target = contact
    /// Pipeline stage = Post update
    /// gnb_automergetrigger is set
    /// gnb_automergetag and gnb_automergerank are not empty
    /// </summary>
    public class Contact_AutoMerge_PostUpdate : IPlugin
    {
        /// <summary>
        /// The alias must match the name of the image registered on the step; without it the step
        /// returns early.
        /// </summary>
        private readonly string preImageAlias = "PreImage";
        private readonly string _unsecureString;
        /// <summary>
        /// This stays null when the parameterless constructor is used or when the configuration
        /// string is null or empty, and it is passed to Methods in that state.
        /// </summary>
        private readonly UnSecureConfiguration _unsecureConfiguration;

        // https://msdn.microsoft.com/en-us/library/gg309544(v=crm.8).aspx

        public Contact_AutoMerge_PostUpdate()
        {
        }

        /// <summary>
        /// The platform calls this constructor with the step's configuration strings. The unsecure
        /// string is deserialized from JSON only when it is non-empty.
        /// </summary>
        public Contact_AutoMerge_PostUpdate(string unsecureString, string secureString)
        {
            _unsecureString = unsecureString;
            // Deserialize unsecureString
            if (!string.IsNullOrEmpty(unsecureString))
                _unsecureConfiguration = Helper.JsonHelper.Deserialize<UnSecureConfiguration>(unsecureString);

        }

        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                // Depths 1 and 2 pass. For example, a user's update (1) that causes a write firing
                // this step again (2) still merges, but a further nested write (3) exits.
                if (context.Depth > 2) // infinite self loop when the record is modified by the plugin itself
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
                    var fields = new AutoMergeFields(); // dummy to get field names
                    var common = new CommonValues();

                    // search against these fields to see whether the new record exists in the shadow entity
                    if (!entity.Attributes.Contains(fields.AutoMergeTag) && preImageEntity.Attributes.Contains(fields.AutoMergeTag) && preImageEntity.Attributes[fields.AutoMergeTag] != null)
                    {
                        entity.Attributes.Add(fields.AutoMergeTag, preImageEntity.GetAttributeValue<string>(fields.AutoMergeTag));
                    }

                    // The express tag is restored so that express detection below works even when
                    // this update did not change it.
                    if (!entity.Attributes.Contains(fields.AutoMergeExpressTag) && preImageEntity.Attributes.Contains(fields.AutoMergeExpressTag) && preImageEntity.Attributes[fields.AutoMergeExpressTag] != null)
                    {
                        entity.Attributes.Add(fields.AutoMergeExpressTag, preImageEntity.GetAttributeValue<string>(fields.AutoMergeExpressTag));
                    }

                    // The match type is restored for the same reason, since express mode is chosen
                    // from it.
                    if (!entity.Attributes.Contains(fields.AutoMergeMatchType) && preImageEntity.Attributes.Contains(fields.AutoMergeMatchType) && preImageEntity.Attributes[fields.AutoMergeMatchType] != null)
                    {
                        entity.Attributes.Add(fields.AutoMergeMatchType, preImageEntity.GetAttributeValue<string>(fields.AutoMergeMatchType));
                    }

                    // the rank is already considered in the search query
                    if (!entity.Attributes.Contains(fields.AutoMergeRank) && preImageEntity.Attributes.Contains(fields.AutoMergeRank) && preImageEntity.Attributes[fields.AutoMergeRank] != null)
                    {
                        entity.Attributes.Add(fields.AutoMergeRank, preImageEntity.GetAttributeValue<int>(fields.AutoMergeRank));
                    }
                    // the trigger is helpful to flip back to automerge when there was a crash
                    if (!entity.Attributes.Contains(fields.AutoMergeTrigger) && preImageEntity.Attributes.Contains(fields.AutoMergeTrigger) && preImageEntity.Attributes[fields.AutoMergeTrigger] != null)
                    {
                        // Restoring the trigger means that an update changing only, say, the name
                        // still merges when the pre-image trigger was true.
                        entity.Attributes.Add(fields.AutoMergeTrigger, preImageEntity.GetAttributeValue<bool>(fields.AutoMergeTrigger));
                    }

                    // The instance supplies the state code attribute name.
                    var crmFields = new CommonFields(); // dummy to get field names

                    bool express = false;
                    // Express mode needs the match type to equal the express value and the express
                    // tag attribute to be present, even if its value is null.
                    if (entity.Attributes.Contains(fields.AutoMergeMatchType)
                        && (entity.GetAttributeValue<string>(fields.AutoMergeMatchType) == common.AutoMergeExpress)
                        && entity.Attributes.Contains(fields.AutoMergeExpressTag)
                        )
                        express = true;

                    // Rank and trigger are always required, but the tag is required only outside
                    // express mode. For example, an express record with no tag continues, while a
                    // tag-mode record without a tag returns.
                    if (((!express && !entity.Attributes.Contains(fields.AutoMergeTag)) || !entity.Attributes.Contains(fields.AutoMergeRank)) || !entity.Attributes.Contains(fields.AutoMergeTrigger))
                    {
                        return;
                    }
                    // The same rule is applied to null values, after presence has been confirmed
                    // above.
                    if (((!express && entity.Attributes[fields.AutoMergeTag] == null) || entity.Attributes[fields.AutoMergeRank] == null) || entity.Attributes[fields.AutoMergeTrigger] == null)
                    {
                        return;
                    }
                    // A trigger that is present but false ends the step without merging.
                    if (!(entity.GetAttributeValue<bool>(fields.AutoMergeTrigger)))
                    {
                        return;
                    }
                    // Methods receives the unsecure configuration alongside the service, tracer
                    // and context.
                    var methods = new Common.Methods(service, tracer, context, _unsecureConfiguration);

                    EntityCollection preservationFields;
                    // The configuration is looked up by the primary entity name, so each entity
                    // type has its own lists.
                    preservationFields = methods.FetchAutoMergeConfiguration(context.PrimaryEntityName, AutoMergeConfiguration.ListTypeEnum.PreservationFieldList);
                    List<string> preservationFieldList;
                    preservationFieldList = methods.GetFieldList(preservationFields);
                    // A missing or empty preservation list means there is nothing to merge, so the
                    // other lists are never fetched.
                    if (preservationFieldList == null)
                        return;
                    if (preservationFieldList.Count < 1)
                        return;

                    // keep the state code - deactivate will be the final thing to do
                    if (!entity.Attributes.Contains(crmFields.StateCode) && preImageEntity.Attributes.Contains(crmFields.StateCode) && preImageEntity.Attributes[crmFields.StateCode] != null)
                    {
                        // State code is an OptionSetValue taken from the pre-image when the update
                        // did not carry it.
                        entity.Attributes.Add(crmFields.StateCode, preImageEntity.GetAttributeValue<OptionSetValue>(crmFields.StateCode));
                    }

                    EntityCollection appendFields;
                    appendFields = methods.FetchAutoMergeConfiguration(context.PrimaryEntityName, AutoMergeConfiguration.ListTypeEnum.AppendFieldList);
                    List<string> appendFieldList;
                    appendFieldList = methods.GetFieldList(appendFields);
                    // Example: with preservation [a, b, c] and append [b], preservation becomes
                    // [a, c], so b is handled only by the append list.
                    if (appendFieldList != null && appendFieldList.Count > 0)
                    {
                        foreach (var appendField in appendFieldList)
                        {
                            if (preservationFieldList.Contains(appendField))
                            {
                                preservationFieldList.Remove(appendField); // copy the append fields over the preservation fields
                                // you can not have the same field on the both lists otherwise it would bring trouble mixing
                            }
                        }
                    }
                    // because of the way we are building the field list it is safe (no exceptions)
                    // even when there is not address block 1

                    EntityCollection address1Fields;
                    address1Fields = methods.FetchAutoMergeConfiguration(context.PrimaryEntityName, AutoMergeConfiguration.ListTypeEnum.AddressBlock1List);
                    List<string> address1FieldList;
                    address1FieldList = methods.GetFieldList(address1Fields);
                    // The same pruning applies to address block 1, so its fields are copied as a
                    // block and not field by field.
                    if (address1FieldList != null && address1FieldList.Count > 0)
                    {
                        foreach (var address1Field in address1FieldList)
                        {
                            if (preservationFieldList.Contains(address1Field))
                            {
                                preservationFieldList.Remove(address1Field); // copy the address fields over the preservation fields
                                // you can not have the same field on the both lists otherwise it would bring trouble mixing
                            }
                        }
                    }

                    EntityCollection address2Fields;
                    address2Fields = methods.FetchAutoMergeConfiguration(context.PrimaryEntityName, AutoMergeConfiguration.ListTypeEnum.AddressBlock2List);
                    List<string> address2FieldList;
                    address2FieldList = methods.GetFieldList(address2Fields);
                    // Address block 2 fields are removed from preservation in the same way.
                    if (address2FieldList != null && address2FieldList.Count > 0)
                    {
                        foreach (var address2Field in address2FieldList)
                        {
                            if (preservationFieldList.Contains(address2Field))
                            {
                                preservationFieldList.Remove(address2Field); // copy the address fields over the preservation fields
                                // you can not have the same field on the both lists otherwise it would bring trouble mixing
                            }
                        }
                    }
                    EntityCollection address3Fields;
                    address3Fields = methods.FetchAutoMergeConfiguration(context.PrimaryEntityName, AutoMergeConfiguration.ListTypeEnum.AddressBlock3List);
                    List<string> address3FieldList;
                    address3FieldList = methods.GetFieldList(address3Fields);
                    // Address block 3 is pruned last. The null check here is matched by the
                    // null-to-empty conversion before the merge call.
                    if (address3FieldList != null && address3FieldList.Count > 0)
                    {
                        foreach (var address3Field in address3FieldList)
                        {
                            if (preservationFieldList.Contains(address3Field))
                            {
                                preservationFieldList.Remove(address3Field); // copy the address fields over the preservation fields
                                // you can not have the same field on the both lists otherwise it would bring trouble mixing
                            }
                        }
                    }

                    // The attribute is read by its literal name from the pre-image, not from the
                    // target.
                    if (preImageEntity.Contains("gnb_automergeexpresstag"))
                    {
                        try
                        {
                            // Entries are separated by semicolons. For example, "x;y" removes x
                            // and y, and an entry not in the list is ignored by Remove.
                            var autoMergeExpressTag = preImageEntity.GetAttributeValue<string>("gnb_automergeexpresstag").Split(';');
                            foreach (var expressField in autoMergeExpressTag)
                                preservationFieldList.Remove(expressField);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // A null address block 3 list becomes an empty array.
                    var address3FieldArray = address3FieldList != null ? address3FieldList.ToArray() : new string[0];
                    // The pruned preservation list goes in with the append list, the three address
                    // block lists and the express flag, along with the target that now holds the
                    // restored merge attributes and state code.
                    methods.CopyFieldsAndMerge(entity, preservationFieldList.ToArray(), appendFieldList.ToArray(), address1FieldList.ToArray(), address2FieldList.ToArray(), address3FieldArray, express);
                }
            }
            catch (InvalidPluginExecutionException)
            {
                // A bare throw keeps the original stack trace; any other exception is wrapped
                // below with its message kept.
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }
    }
}
