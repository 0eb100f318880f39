/*
 * After an account update, decides whether a duplicate-merge run should start and, if so, builds
 * the field lists that drive it. Merge attributes missing from the Target are first filled from
 * the pre-image, so the checks see the record's full state and not only the changed columns. The
 * append list and three address block lists are fetched, and their fields are removed from the
 * preservation list, so each field ends up in at most one of them. Fields named in the pre-image
 * express tag are then removed from all five lists. The lists and the express flag go to
 * Methods.CopyFieldsAndMerge.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using static LanroVik.Plugins.Common.CrmEntity;
using LanroVik.Plugins.Helper;
using LanroVik.Plugins.Common;

namespace LanroVik.Plugins
{
    /// <summary>
    /// Registered with an unsecure configuration string, which is parsed once per plugin instance
    /// and shared by every Execute call on that instance.
    /// </summary>
    public class Account_AutoMerge_PostUpdate : IPlugin
    {
        private readonly string _unsecureString;
        private readonly string preImageAlias = "PreImage";

        /// <summary>
        /// Stays null when the plugin is built without configuration or with an empty string, and
        /// is passed to Methods as it is.
        /// </summary>
        private readonly UnSecureConfiguration _unsecureConfiguration;
        public Account_AutoMerge_PostUpdate()
        {

        }
        /// <summary>
        /// Used when the step supplies configuration strings; the unsecure string is deserialized
        /// from JSON into UnSecureConfiguration only when it is non-empty.
        /// </summary>
        public Account_AutoMerge_PostUpdate(string unsecureString, string secureString)
        {
            _unsecureString = unsecureString;

            if (!string.IsNullOrEmpty(unsecureString))
                _unsecureConfiguration = JsonHelper.Deserialize<UnSecureConfiguration>(unsecureString);
        }
        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

                // Depth 1 and 2 pass; any deeper nested call returns at once, so longer chains of
                // updates do not re-enter this logic.
                if (context.Depth > 2)
                    return;
                //image for preimage
                var preImageEntity = context.PreEntityImages != null && context.PreEntityImages.Contains(preImageAlias) ? context.PreEntityImages[preImageAlias] : null;

                if (preImageEntity == null || preImageEntity.Attributes == null) return;

                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // The service runs as the user who made the update, so its reads and the work done
                // by Methods obey that user's security roles.
                IOrganizationService service = factory.CreateOrganizationService(context.UserId);

                ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                if (tracingService == null)
                    throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    Entity target = (Entity)context.InputParameters["Target"];
                    AutoMergeFields fields = new AutoMergeFields();
                    CommonValues values = new CommonValues();
                    // Each of these blocks copies a merge attribute from the pre-image only when
                    // the update did not carry it, so a Target value wins over the old one, even
                    // when that value is null.
                    if (!target.Attributes.Contains(fields.AutoMergeTag) && preImageEntity.Attributes.Contains(fields.AutoMergeTag) && preImageEntity.Attributes[fields.AutoMergeTag] != null)
                    {
                        target.Attributes.Add(fields.AutoMergeTag, preImageEntity.GetAttributeValue<string>(fields.AutoMergeTag));
                    }

                    if (!target.Attributes.Contains(fields.AutoMergeExpressTag) && preImageEntity.Attributes.Contains(fields.AutoMergeExpressTag) && preImageEntity.Attributes[fields.AutoMergeExpressTag] != null)
                    {
                        target.Attributes.Add(fields.AutoMergeExpressTag, preImageEntity.GetAttributeValue<string>(fields.AutoMergeExpressTag));
                    }
                    if (!target.Attributes.Contains(fields.AutoMergeMatchType) && preImageEntity.Attributes.Contains(fields.AutoMergeMatchType) && preImageEntity.Attributes[fields.AutoMergeMatchType] != null)
                    {
                        target.Attributes.Add(fields.AutoMergeMatchType, preImageEntity.GetAttributeValue<string>(fields.AutoMergeMatchType));
                    }

                    if (!target.Attributes.Contains(fields.AutoMergeRank) && preImageEntity.Attributes.Contains(fields.AutoMergeRank) && preImageEntity.Attributes[fields.AutoMergeRank] != null)
                    {
                        // Rank is read as int and the trigger below as bool, which matches how the
                        // checks further down read them.
                        target.Attributes.Add(fields.AutoMergeRank, preImageEntity.GetAttributeValue<int>(fields.AutoMergeRank));
                    }
                    if (!target.Attributes.Contains(fields.AutoMergeTrigger) && preImageEntity.Attributes.Contains(fields.AutoMergeTrigger) && preImageEntity.Attributes[fields.AutoMergeTrigger] != null)
                    {
                        target.Attributes.Add(fields.AutoMergeTrigger, preImageEntity.GetAttributeValue<bool>(fields.AutoMergeTrigger));
                    }

                    CommonFields cmfields = new CommonFields();
                    // State code is copied the same way, so the merge call receives the record's
                    // current state even when the update did not change it.
                    if (!target.Attributes.Contains(cmfields.StateCode) && preImageEntity.Attributes.Contains(cmfields.StateCode) && preImageEntity.Attributes[cmfields.StateCode] != null)
                    {
                        target.Attributes.Add(cmfields.StateCode, preImageEntity.GetAttributeValue<OptionSetValue>(cmfields.StateCode));
                    }

                    // Express mode needs both a match type equal to values.AutoMergeExpress and an
                    // express tag on the Target; a matching type with no express tag still gives
                    // false.
                    bool isExpress = false;
                    if (target.Attributes.Contains(fields.AutoMergeMatchType) &&
                        (target.GetAttributeValue<String>(fields.AutoMergeMatchType) == values.AutoMergeExpress)
                        && target.Attributes.Contains(fields.AutoMergeExpressTag))
                        isExpress = true;

                    // The tag is required unless in express mode, the rank is always required, and
                    // both must be non-null; after that the trigger must be present, non-null and
                    // true. Any failed check ends the plugin without merging.
                    if ((!isExpress && !target.Attributes.Contains(fields.AutoMergeTag))
                        || !target.Attributes.Contains(fields.AutoMergeRank))
                        return;

                    if ((!isExpress && target.Attributes[fields.AutoMergeTag] == null) || target.Attributes[fields.AutoMergeRank] == null)
                        return;

                    if (!target.Attributes.Contains(fields.AutoMergeTrigger))
                        return;

                    if (target.Attributes[fields.AutoMergeTrigger] == null)
                        return;

                    if (!target.GetAttributeValue<bool>(fields.AutoMergeTrigger))
                        return;

                    // Each list type is fetched for the primary entity name and turned into a list
                    // of field names by GetFieldList.
                    Methods methods = new Methods(service, tracingService, context, _unsecureConfiguration);
                    var searchPreservationFieldList = methods.FetchAutoMergeConfiguration(context.PrimaryEntityName, AutoMergeConfiguration.ListTypeEnum.PreservationFieldList);
                    var FieldListPreservation = methods.GetFieldList(searchPreservationFieldList);
                    // A null or empty preservation list ends the run before any other list is
                    // fetched; the other lists may be null or empty.
                    if (FieldListPreservation == null)
                        return;
                    if (FieldListPreservation.Count < 1)
                        return;
                    var searchAppendFieldList = methods.FetchAutoMergeConfiguration(context.PrimaryEntityName, AutoMergeConfiguration.ListTypeEnum.AppendFieldList);
                    var FieldListAppend = methods.GetFieldList(searchAppendFieldList);

                    // Fields in the append list are taken out of the preservation list, so each
                    // field falls under one rule; for example, preservation {a, b, c} with append
                    // {b} leaves {a, c}.
                    if (FieldListAppend != null && FieldListAppend.Count > 0)
                    {
                        foreach (var fieldName in FieldListAppend)
                        {
                            if (FieldListPreservation.Contains(fieldName))
                            {
                                FieldListPreservation.Remove(fieldName);
                            }
                        }

                    }


                    // The three address block lists are subtracted in the same way; continuing the
                    // example, block 1 {c} leaves preservation {a}.
                    var searchAddressBlock1 = methods.FetchAutoMergeConfiguration(context.PrimaryEntityName, AutoMergeConfiguration.ListTypeEnum.AddressBlock1List);
                    var FieldListAddressBlock1 = methods.GetFieldList(searchAddressBlock1);
                    if (FieldListAddressBlock1 != null && FieldListAddressBlock1.Count > 0)
                    {
                        foreach (var fieldName in FieldListAddressBlock1)
                        {
                            if (FieldListPreservation.Contains(fieldName))
                            {
                                FieldListPreservation.Remove(fieldName);
                            }
                        }
                    }

                    var searchAddressBlock2 = methods.FetchAutoMergeConfiguration(context.PrimaryEntityName, AutoMergeConfiguration.ListTypeEnum.AddressBlock2List);
                    var FieldListAddressBlock2 = methods.GetFieldList(searchAddressBlock2);
                    if (FieldListAddressBlock2 != null && FieldListAddressBlock2.Count > 0)
                    {
                        foreach (var fieldName in FieldListAddressBlock2)
                        {
                            if (FieldListPreservation.Contains(fieldName))
                            {
                                FieldListPreservation.Remove(fieldName);
                            }
                        }
                    }

                    var searchAddressBlock3 = methods.FetchAutoMergeConfiguration(context.PrimaryEntityName, AutoMergeConfiguration.ListTypeEnum.AddressBlock3List);
                    var FieldListAddressBlock3 = methods.GetFieldList(searchAddressBlock3);
                    if (FieldListAddressBlock3 != null && FieldListAddressBlock3.Count > 0)
                    {
                        foreach (var fieldName in FieldListAddressBlock3)
                        {
                            if (FieldListPreservation.Contains(fieldName))
                            {
                                FieldListPreservation.Remove(fieldName);
                            }
                        }
                    }
                    // Reads the express tag from the pre-image, not the Target, as a
                    // semicolon-separated list of field names. Each named field is removed from
                    // all five lists, so "x;y" takes x and y out wherever they appear. Remove on a
                    // name that is not present does nothing.
                    if (preImageEntity.Contains("gnb_automergeexpresstag"))
                    {

                        // Any exception in this block is swallowed, so the merge still runs with
                        // the lists as far as they had been trimmed.
                        try
                        {
                            String[] expressArray = preImageEntity.GetAttributeValue<string>("gnb_automergeexpresstag").Split(';');
                            foreach (var express in expressArray)
                            {
                                FieldListPreservation.Remove(express);
                                FieldListAppend.Remove(express);
                                FieldListAddressBlock1.Remove(express);
                                FieldListAddressBlock2.Remove(express);
                                FieldListAddressBlock3.Remove(express);
                            }


                        }
                        catch (Exception)
                        {
                        }

                    }
                    // Each list is passed as an array along with isExpress; the Target now also
                    // holds the pre-image values copied above.
                    methods.CopyFieldsAndMerge(target, FieldListPreservation.ToArray()
                   , FieldListAppend.ToArray()
                    , FieldListAddressBlock1.ToArray()
                    , FieldListAddressBlock2.ToArray()
                    , FieldListAddressBlock3.ToArray(), isExpress);


                }

            }
            catch (InvalidPluginExecutionException)
            {
                // Platform exceptions pass through unchanged; any other exception is wrapped so
                // the platform reports its message to the caller.
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }

    }
}
