/*
 * Merges records that share an auto-merge tag (or express tag) into the record ranked 1 in that
 * group, then keeps the rest of the group consistent. CopyFieldsAndMerge drives each run: it finds
 * the winner, fetches the other untouched members in rank order, and calls MergeEntities once per
 * loser. MergeEntities fills the winner's empty fields, appends text fields and copies address
 * blocks, moves related records, and stamps the loser with the winner's id. Because every lookup
 * filters on an empty AutoMergeWinnerId, that stamp removes a loser from all later queries. ReSort
 * and Ignore renumber a group's ranks when a record moves or is ignored, and DisableViews switches
 * off a configured list of views. Settings parsed from the secure configuration are held on the
 * instance and read by the relation-moving, error-handling and workflow code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;
using static LanroVik.Plugins.Common.CrmEntity;
using LanroVik.Plugins.Helper;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk.Client;

namespace LanroVik.Plugins.Common
{
    /// <summary>
    /// Wraps the auto-merge operations around the services, tracing service and plugin context that
    /// MethodsBase holds; every query and update here goes through OrganizationService.
    /// </summary>
    public class AnyEntityMethods : MethodsBase
    {
        /// <summary>
        /// Intersect entity names whose many-to-many links are left on the loser. They are matched
        /// exactly and case-sensitively against ManyToManyRelationshipMetadata.IntersectEntityName
        /// in SetLoserRelatedRecordsToWinner.
        /// </summary>
        public List<string> IgnoredManyToManyRelationships = new List<string>();
        /// <summary>
        /// Logical names of referencing entities whose child records are not repointed. They are
        /// compared with OneToManyRelationshipMetadata.ReferencingEntity, so one entry skips every
        /// one-to-many relationship that entity has to this one.
        /// </summary>
        public List<string> IgnoredOneToManyRelationships = new List<string>();

        public AnyEntityMethods()
        { }

        public AnyEntityMethods(IOrganizationService organizationService) : base(organizationService)
        { }

        public AnyEntityMethods(IOrganizationService organizationService, IPluginExecutionContext pluginContext) : base(organizationService, pluginContext)
        { }

        public AnyEntityMethods(IOrganizationService organizationService, ITracingService tracingService, IPluginExecutionContext pluginContext) : base(organizationService, tracingService, pluginContext)
        { }

        /// <summary>
        /// Only this constructor parses the secure configuration. Instances built with the other
        /// constructors have a null pluginParameter, so SetLoserRelatedRecordsToWinner, the two
        /// related-record updaters and RunWorkflowOnRecord need GetPluginParameter to be called
        /// first.
        /// </summary>
        public AnyEntityMethods(IOrganizationService organizationService, ITracingService tracingService, IPluginExecutionContext pluginContext, string secureConfig) : base(organizationService, tracingService, pluginContext, secureConfig)
        {
            GetPluginParameter(secureConfig);
        }

        /// <summary>
        /// Deserializes the JSON into pluginParameter and rebuilds both ignore lists from it,
        /// replacing any lists already set. A null json throws from Encoding.GetBytes before
        /// deserialization starts.
        /// </summary>
        public void GetPluginParameter(string json)
        {
            // The text is handed over as UTF-16 bytes. DataContractJsonSerializer detects UTF-16
            // as well as UTF-8, so it reads this stream.
            using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(json)))
            {
                var serializer = new DataContractJsonSerializer(typeof(PluginParameter));
                pluginParameter = (PluginParameter)serializer.ReadObject(stream);
                // Splitting on commas does not trim the pieces, so "a, b" yields "a" and " b", and
                // " b" never matches a relationship name. Blank or missing settings give an empty
                // list, which ignores nothing.
                IgnoredManyToManyRelationships = string.IsNullOrWhiteSpace(pluginParameter.IgnoredManyToManyRelationships) ? new List<string>() : pluginParameter.IgnoredManyToManyRelationships.Split(',').ToList();
                IgnoredOneToManyRelationships = string.IsNullOrWhiteSpace(pluginParameter.IgnoredOneToManyRelationships) ? new List<string>() : pluginParameter.IgnoredOneToManyRelationships.Split(',').ToList();
            }
        }

        /// <summary>
        /// Holds the parsed settings for the lifetime of the instance; it is null until
        /// GetPluginParameter has run.
        /// </summary>
        public PluginParameter pluginParameter { get; set; }


        /// <summary>
        /// Shape of the secure-configuration JSON; property names in the JSON must match these
        /// names for the values to be read.
        /// </summary>
        public class PluginParameter
        {
            public Guid WorkflowId { get; set; }
            /// <summary>
            /// When false, SetLoserRelatedRecordsToWinner does nothing and related records stay
            /// linked to the loser.
            /// </summary>
            public bool ChangeRelations { get; set; }

            public string IgnoredManyToManyRelationships { get; set; }
            public string IgnoredOneToManyRelationships { get; set; }

            /// <summary>
            /// Read by the catch blocks of UpdateRelatedRecord and UpdateManyToManyRecord to decide
            /// whether a failed move throws, is traced, or is skipped.
            /// </summary>
            public WhenErrorAccured ErrorActions { get; set; } = WhenErrorAccured.GiveError;

        }

        /// <summary>
        /// Serialized as its number, so the JSON carries 1, 2 or 3 for the three choices.
        /// </summary>
        public enum WhenErrorAccured
        {
            StillTrace = 1,
            GiveError = 2,
            Continue = 3
        }


        #region GenericMergeSubscribe

        /// <summary>
        /// If AutoMerge Tag or AutoMergeExpressTag fields are populated, loops the records its equal to
        /// </summary>
        public void CopyFieldsAndMerge(Entity callerRecord, string[] mergeFieldArray, string[] appendFieldArray, string[] address1BlockArray, string[] address2BlockArray, string[] address3BlockArray, bool isAMExpress)
        {
            // Runs before any configuration is read or record queried, so it gates the whole
            // merge.
            License.CheckIfValid(OrganizationService, PluginContext.OrganizationName);

            // The query columns are the configured fields plus every auto-merge field, so later
            // steps can both compare field values and read tags, rank and winner id from the same
            // retrieved records.
            var columnsToRetrieve = GenerateColumns(mergeFieldArray, appendFieldArray, address1BlockArray, address2BlockArray, address3BlockArray);

            var entityName = PluginContext.PrimaryEntityName;

            AutoMergeFields autoMergeFields = new AutoMergeFields();
            CommonFields commonFields = new CommonFields();
            // Name of the primary key attribute, used to keep the winner out of the loser query.
            string contextEntityIdName = entityName + commonFields.Id;
            // The mode decides which tag drives the run. A caller whose tag is missing or empty
            // returns at once without writing anything.
            if (!isAMExpress)
            {
                // Order AutoMerge
                if (!callerRecord.Attributes.Contains(autoMergeFields.AutoMergeTag) ||
                    (callerRecord.Attributes.Contains(autoMergeFields.AutoMergeTag) && string.IsNullOrEmpty(callerRecord.GetAttributeValue<string>(autoMergeFields.AutoMergeTag))))
                {
                    return;
                }
            }
            else
            {
                // Order AutoMerge Express
                if (!callerRecord.Attributes.Contains(autoMergeFields.AutoMergeExpressTag) ||
                    (callerRecord.Attributes.Contains(autoMergeFields.AutoMergeExpressTag) && string.IsNullOrEmpty(callerRecord.GetAttributeValue<string>(autoMergeFields.AutoMergeExpressTag))))
                {
                    return;
                }
            }

            // The caller must carry statecode, since .Value is read directly. A caller that is no
            // longer active (state not 0) just has its tags and trigger cleared, with no merge.
            if (callerRecord.GetAttributeValue<OptionSetValue>(commonFields.StateCode).Value != 0)
            {
                Entity contextEntityToUpdate = new Entity(callerRecord.LogicalName);
                contextEntityToUpdate.Id = callerRecord.Id;
                CleanAutoMergeFields(ref contextEntityToUpdate);
                OrganizationService.Update(contextEntityToUpdate);
            }
            else
            {
                // The winner is the active rank-1 record with the same tag and no winner id. This
                // can be the caller itself or another record of the group.
                Entity mergeWinner = FetchMergeWinner(callerRecord, columnsToRetrieve, isAMExpress);
                // With no rank-1 record the group cannot merge, so only the caller's tags are
                // cleared and the rest of the group is left alone.
                if (mergeWinner == null)
                {
                    Entity contextEntityToUpdate = new Entity(callerRecord.LogicalName);
                    contextEntityToUpdate.Id = callerRecord.Id;
                    CleanAutoMergeFields(ref contextEntityToUpdate);
                    OrganizationService.Update(contextEntityToUpdate);
                }
                else
                {
                    // Losers are the other active members with the same tag and no winner id,
                    // sorted by rank ascending. For example, ranks 1, 2, 3 with winner rank 1 give
                    // losers rank 2 then rank 3.
                    EntityCollection recordsWithSameTag = this.RetrieveRecordsWithSameTags(entityName, contextEntityIdName, mergeWinner, columnsToRetrieve, isAMExpress);
                    if (recordsWithSameTag == null || recordsWithSameTag.Entities == null || recordsWithSameTag.Entities.Count == 0)
                    {
                        // A winner without losers still has its tags cleared. The null collection
                        // tells the express follow-up that no loser tags need checking.
                        CleanMergeWinnerAutoMergeFields(entityName, contextEntityIdName, ref mergeWinner, null, isAMExpress);
                    }
                    else
                    {
                        // Relationship metadata is fetched once here and reused for every loser,
                        // instead of once per merge.
                        var retrieveEntityResponse = GetEntityRelationshipsMetadata(entityName);

                        // Losers are merged in rank order. mergeWinner is passed by ref and picks
                        // up each copied value, so a field filled from rank 2 is no longer empty
                        // when rank 3 is merged, and lower-ranked losers only fill what is still
                        // missing.
                        for (int i = 0; i < recordsWithSameTag.Entities.Count; i++)
                        {
                            Entity mergeLoser = recordsWithSameTag.Entities[i];

                            MergeEntities(ref mergeWinner, mergeLoser, retrieveEntityResponse, mergeFieldArray, appendFieldArray, address1BlockArray, address2BlockArray, address3BlockArray);
                        }

                        // Runs after all losers are merged, so the winner's tags are cleared only
                        // once its fields are complete.
                        CleanMergeWinnerAutoMergeFields(entityName, contextEntityIdName, ref mergeWinner, recordsWithSameTag, isAMExpress);
                    }
                }
            }




        }

        /// <summary>
        /// Merges a record with another
        /// </summary>
        /// <param name="mergeWinner"></param>
        /// <param name="mergeLoser"></param>
        public void MergeEntities(ref Entity mergeWinner, Entity mergeLoser, RetrieveEntityResponse retrieveEntityResponse, string[] mergeFieldArray, string[] appendFieldArray, string[] address1BlockArray, string[] address2BlockArray, string[] address3BlockArray)
        {
            // Merges one loser into the winner through a chain of steps: field rules, counter,
            // loser flags, related records, workflow, loser update, then winner update. Any
            // failure is traced and rethrown as InvalidPluginExecutionException, which stops the
            // remaining losers in CopyFieldsAndMerge.
            CrmTracing crmTracing = new CrmTracing(TracingService);
            BusinessMessageHelper businessMessage = new BusinessMessageHelper(OrganizationService, PluginContext.UserId);

            var entityName = PluginContext.PrimaryEntityName;

            try
            {
                // Sparse copy holding only the winner's changed attributes, so the final Update
                // writes just what this loser contributed instead of every retrieved column.
                Entity mergeWinnerToUpdate = new Entity(mergeWinner.LogicalName) { Id = mergeWinner.Id };

                // Sparse loser record that receives only the cleared tag, trigger and winner-id
                // values.
                Entity updatableLoser = new Entity(mergeLoser.LogicalName)
                {
                    Id = mergeLoser.Id
                };

                MergeRequest mergeRequest = new MergeRequest();

                mergeRequest.SubordinateId = mergeLoser.Id;
                mergeRequest.Target = mergeWinner.ToEntityReference();

                // The five rule sets run in a fixed order, and each one updates both mergeWinner
                // (seen by later rules and later losers) and mergeWinnerToUpdate (what gets
                // saved). A merge field that also appears in an address block can therefore be
                // overwritten by the block step.
                MergingForMergeFieldList(ref mergeWinner, ref mergeLoser, ref mergeWinnerToUpdate, mergeFieldArray);
                MergingForAppendFieldList(ref mergeWinner, ref mergeLoser, ref mergeWinnerToUpdate, appendFieldArray);
                MergingForAddressBlock1FieldList(ref mergeWinner, ref mergeLoser, ref mergeWinnerToUpdate, address1BlockArray);
                MergingForAddressBlock2FieldList(ref mergeWinner, ref mergeLoser, ref mergeWinnerToUpdate, address2BlockArray);
                MergingForAddressBlock3FieldList(ref mergeWinner, ref mergeLoser, ref mergeWinnerToUpdate, address3BlockArray);


                AutoMergeFields autoMergeFields = new AutoMergeFields();

                //mergeWinner's count of autoTag's merges plus 1
                if (mergeWinner.Attributes.Contains(autoMergeFields.AutoMergesPerformed))
                {
                    // The counter goes up once per loser, based on the in-memory winner. For
                    // example, a winner at 2 merged with two losers is saved as 3 and then 4.
                    int mergesPerformed = mergeWinner.GetAttributeValue<int>(autoMergeFields.AutoMergesPerformed) + 1;
                    mergeWinnerToUpdate.Attributes[autoMergeFields.AutoMergesPerformed] = mergesPerformed;
                    mergeWinner.Attributes[autoMergeFields.AutoMergesPerformed] = mergesPerformed;
                }
                else
                {
                    // A winner without a retrieved counter starts at 1; later losers in the same
                    // run then take the increment branch.
                    mergeWinner.Attributes.Add(autoMergeFields.AutoMergesPerformed, 1);
                    mergeWinnerToUpdate.Attributes.Add(autoMergeFields.AutoMergesPerformed, 1);
                }




                Entity updateContent = new Entity(entityName);
                mergeRequest.UpdateContent = updateContent;

                //empty mergeLoser's AutoMergeExpressTag field
                if (mergeLoser.Attributes.Contains(autoMergeFields.AutoMergeExpressTag))
                {
                    // The loser's express tag is always written as empty, whether or not it was
                    // retrieved.
                    updatableLoser.Attributes[autoMergeFields.AutoMergeExpressTag] = string.Empty;
                }
                else
                {
                    updatableLoser.Attributes.Add(autoMergeFields.AutoMergeExpressTag, string.Empty);
                }

                //set mergeLoser.AutoMergeTrigger to false
                if (mergeLoser.Attributes.Contains(autoMergeFields.AutoMergeTrigger))
                {
                    // The trigger is written only when it is currently true; if it was not
                    // retrieved at all it is written as false anyway.
                    if (mergeLoser.GetAttributeValue<bool>(autoMergeFields.AutoMergeTrigger) == true)
                        updatableLoser.Attributes[autoMergeFields.AutoMergeTrigger] = false;
                }
                else
                {
                    updatableLoser.Attributes.Add(autoMergeFields.AutoMergeTrigger, false);
                }

                //set mergeLoser's AutowinnerId fields with mergeWinner's Id. For tracing instead of the retrieving from fetxml condition
                if (mergeLoser.Attributes.Contains(autoMergeFields.AutoMergeWinnerId))
                {
                    if (mergeLoser[autoMergeFields.AutoMergeWinnerId] != new EntityReference(entityName, mergeWinner.Id))
                        updatableLoser.Attributes[autoMergeFields.AutoMergeWinnerId] = new EntityReference(entityName, mergeWinner.Id);
                }
                else
                {
                    // Stamping the winner's id on the loser takes it out of every later query
                    // here, since FetchMergeWinner, both RetrieveRecordsWithSameTags overloads,
                    // ReSort and Ignore all require AutoMergeWinnerId to be null.
                    updatableLoser.Attributes.Add(autoMergeFields.AutoMergeWinnerId, new EntityReference(entityName, mergeWinner.Id));
                }

                // Children and many-to-many links are moved before the loser is updated, so they
                // are already on the winner when the loser is marked.
                SetLoserRelatedRecordsToWinner(retrieveEntityResponse, mergeWinner, mergeLoser);


                try
                {
                    // The configured workflow is requested for the loser before its flags are
                    // changed. A failure in either call goes to the catch below, so the loser
                    // keeps its old flags.
                    RunWorkflowOnRecord(mergeLoser);
                    OrganizationService.Update(updatableLoser);
                }
                catch (Exception ex)
                {
                    // The trace reads the loser's rank with GetAttributeValue<int>, which gives 0
                    // when the rank was not retrieved.
                    crmTracing.Trace(string.Format(businessMessage.ReadMessage(BusinessMessageHelper.MessageName.UpdatingLoserRecordError), mergeLoser.Id, mergeLoser.GetAttributeValue<int>(autoMergeFields.AutoMergeRank), mergeWinner.Id));
                    throw new InvalidPluginExecutionException(ex.Message);
                }


                try
                {
                    // The winner is saved once per loser, after that loser is marked, so after
                    // each loser the stored winner reflects every merge so far.
                    OrganizationService.Update(mergeWinnerToUpdate);
                }
                catch
                {
                    crmTracing.Trace(string.Format(businessMessage.ReadMessage(BusinessMessageHelper.MessageName.UpdatingWinnerRecordError), mergeLoser.Id, mergeLoser.GetAttributeValue<int>(autoMergeFields.AutoMergeRank), mergeWinner.Id));
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Both inner failures end up here. The message is traced, then the exception is
                // rethrown with the text from GetTraceBuffer as its message.
                crmTracing.Trace(ex.Message);
                string debugString = crmTracing.GetTraceBuffer();
                throw new InvalidPluginExecutionException(debugString);
            }
        }

        /// <summary>
        /// Repoints everything linked to the loser onto the winner, using the entity's relationship
        /// metadata. Only relationships whose entity or intersect name is not on the ignore lists
        /// are touched.
        /// </summary>
        public void SetLoserRelatedRecordsToWinner(RetrieveEntityResponse retrieveEntityResponse, Entity winner, Entity loser)
        {
            // Requires pluginParameter to be set; with ChangeRelations false, related records stay
            // on the loser.
            if (pluginParameter.ChangeRelations)
            {
                // The relationships are read from the first entry in the response's Results, which
                // is the EntityMetadata returned by GetEntityRelationshipsMetadata.
                EntityMetadata metaData = ((EntityMetadata)retrieveEntityResponse.Results.FirstOrDefault().Value);

                foreach (var oneToMany in metaData.OneToManyRelationships)
                {
                    // Each one-to-many relationship in which this entity is the referenced side
                    // gives a child entity and its lookup. Children whose entity name is on the
                    // ignore list are skipped.
                    if (!IgnoredOneToManyRelationships.Any(q => q == oneToMany.ReferencingEntity))
                    {

                        // Finds the children whose lookup holds the loser's id; the query filters
                        // on the id only.
                        var reletedRecords = this.GetOneToManyRelatedRecords(oneToMany.ReferencingEntity, oneToMany.ReferencingAttribute, loser.ToEntityReference());
                        // Each child is updated one at a time. How a failure is handled depends on
                        // ErrorActions, so a GiveError setting stops the loop at the first failed
                        // child.
                        reletedRecords.ForEach(q => UpdateRelatedRecord(winner.ToEntityReference(), q, oneToMany.ReferencingAttribute));
                    }

                }

                foreach (var manyToMany in metaData.ManyToManyRelationships)
                {
                    // Many-to-many relationships are skipped when their intersect entity name is
                    // on the ignore list.
                    if (!IgnoredManyToManyRelationships.Any(q => q == manyToMany.IntersectEntityName))
                    {
                        // Collects one entry for every partner record linked to the loser through
                        // this relationship, each carrying both winner and loser.
                        List<ManyToManyRecord> reletedRecords = this.GetManyToManyRelatedRecords(manyToMany, loser.ToEntityReference(), winner.ToEntityReference(), OrganizationService);
                        reletedRecords.ForEach(q => UpdateManyToManyRecord(q));
                    }

                }

            }
        }

        /// <summary>
        /// Reads the intersect rows that hold the loser's id and turns each one into a
        /// ManyToManyRecord. The record names the partner on the other side of the link, plus the
        /// winner and loser references.
        /// </summary>
        public List<ManyToManyRecord> GetManyToManyRelatedRecords(ManyToManyRelationshipMetadata manyToMany, EntityReference loser, EntityReference winner, IOrganizationService service)
        {
            List<ManyToManyRecord> returnList = new List<ManyToManyRecord>();

            // The side whose entity name matches the loser is searched and the other side is read.
            // For a self-referential relationship both names match, so Entity1 is always treated
            // as the loser's side.
            string searchField = manyToMany.Entity1LogicalName == loser.LogicalName ? manyToMany.Entity1IntersectAttribute : manyToMany.Entity2IntersectAttribute;
            string updateField = manyToMany.Entity1LogicalName == loser.LogicalName ? manyToMany.Entity2IntersectAttribute : manyToMany.Entity1IntersectAttribute;
            string entityName = manyToMany.Entity1LogicalName == loser.LogicalName ? manyToMany.Entity2LogicalName : manyToMany.Entity1LogicalName;

            // Only the partner's key column is requested; the rows are read from the intersect
            // entity directly.
            QueryExpression filterQry = new QueryExpression(manyToMany.IntersectEntityName);
            filterQry.ColumnSet = new ColumnSet(updateField);
            filterQry.Criteria.AddCondition(searchField, ConditionOperator.Equal, loser.Id);

            List<Entity> entityRecordList = service.RetrieveMultiple(filterQry).Entities.ToList();

            foreach (var item in entityRecordList)
            {
                // The partner reference is built from the other side's entity name and the id read
                // from the intersect row. If the row has no value there, GetAttributeValue<Guid>
                // gives Guid.Empty.
                returnList.Add(new ManyToManyRecord()
                {
                    RelationshipName = manyToMany.SchemaName,
                    Record = new EntityReference(entityName, item.GetAttributeValue<Guid>(updateField)),
                    Loser = loser,
                    Winner = winner
                });
            }

            return returnList;

        }


        /// <summary>
        /// One link to move: the partner record, the relationship used for associate and
        /// disassociate, and the records it moves from and to.
        /// </summary>
        public class ManyToManyRecord
        {
            public EntityReference Record { get; set; }
            public string RelationshipName { get; set; }
            public EntityReference Winner { get; set; }
            public EntityReference Loser { get; set; }
        }

        /// <summary>
        /// Moves one link from loser to winner, handling failure by ErrorActions. The relationship
        /// schema name stored in RelationshipName is passed to both requests.
        /// </summary>
        public void UpdateManyToManyRecord(ManyToManyRecord manyToManyRecord)
        {
            try
            {
                // Associating with the winner comes first. If the disassociate then fails, the
                // partner stays linked to both records instead of losing its link.
                AssociateRequest associateRequest = new AssociateRequest()
                {
                    Target = new EntityReference(manyToManyRecord.Winner.LogicalName, manyToManyRecord.Winner.Id),
                    RelatedEntities =
                            new EntityReferenceCollection() { new EntityReference(manyToManyRecord.Record.LogicalName, manyToManyRecord.Record.Id) },
                    Relationship = new Relationship(manyToManyRecord.RelationshipName)

                };
                OrganizationService.Execute(associateRequest);

                // Removes the same partner from the loser only after the winner link was created.
                DisassociateRequest disassociateRequest = new DisassociateRequest()
                {
                    Target = new EntityReference(manyToManyRecord.Loser.LogicalName, manyToManyRecord.Loser.Id),
                    RelatedEntities =
                            new EntityReferenceCollection() { new EntityReference(manyToManyRecord.Record.LogicalName, manyToManyRecord.Record.Id) },
                    Relationship = new Relationship(manyToManyRecord.RelationshipName)

                };
                OrganizationService.Execute(disassociateRequest);
            }
            catch (Exception ex)
            {
                //continue|giveError|still trace
                if (pluginParameter.ErrorActions == WhenErrorAccured.Continue)
                {
                    // Continue drops the failure silently and the caller moves on to the next
                    // link.
                    return;
                }
                else if (pluginParameter.ErrorActions == WhenErrorAccured.GiveError)
                {
                    // GiveError traces the failure and throws, which ends the plugin run unless a
                    // caller catches it; MergeEntities wraps it again with the trace buffer.
                    TracingService.Trace("Error when updating " + manyToManyRecord.RelationshipName + " field on " + manyToManyRecord.Record.Id + " record . Details : " + ex.Message);
                    throw new InvalidPluginExecutionException("Error when updating " + manyToManyRecord.RelationshipName + " field on " + manyToManyRecord.Record.Id + " record . Details : " + ex.Message);
                }
                else if (pluginParameter.ErrorActions == WhenErrorAccured.StillTrace)
                {
                    // StillTrace records the failure in the trace log but lets the remaining links
                    // be processed.
                    TracingService.Trace("Error when updating " + manyToManyRecord.RelationshipName + " field on " + manyToManyRecord.Record.Id + " record . Details : " + ex.Message);
                    return;
                }
            }
        }



        /// <summary>
        /// Returns records of the given entity whose lookup holds the given id. The query sets no
        /// columns, so each returned record carries little more than its id, and the later Update
        /// sends only the lookup that is set on it.
        /// </summary>
        public List<Entity> GetOneToManyRelatedRecords(string from, string filterField, EntityReference filterValue)
        {
            QueryExpression q = new QueryExpression(from);
            q.Criteria.AddCondition(new ConditionExpression(filterField, ConditionOperator.Equal, filterValue.Id));
            return OrganizationService.RetrieveMultiple(q).Entities.ToList();
        }

        /// <summary>
        /// Sets the record's lookup to the winner and saves it, handling failure according to
        /// ErrorActions.
        /// </summary>
        public void UpdateRelatedRecord(EntityReference winner, Entity record, string referencingAttribute)
        {
            try
            {
                // The retrieved record is changed in place and sent as the update, so only its
                // returned attributes plus this lookup are written.
                record[referencingAttribute] = winner;
                OrganizationService.Update(record);
            }
            catch (Exception ex)
            {
                // The three ErrorActions branches match those in UpdateManyToManyRecord: skip
                // quietly, trace and throw, or trace and continue.
                if (pluginParameter.ErrorActions == WhenErrorAccured.Continue)
                {
                    return;
                }
                else if (pluginParameter.ErrorActions == WhenErrorAccured.GiveError)
                {
                    TracingService.Trace("Error when updating " + referencingAttribute + " field on " + record.Id + " record . Details : " + ex.Message);
                    throw new InvalidPluginExecutionException("Error when updating " + referencingAttribute + " field on " + record.Id + " record . Details : " + ex.Message);
                }
                else if (pluginParameter.ErrorActions == WhenErrorAccured.StillTrace)
                {
                    TracingService.Trace("Error when updating " + referencingAttribute + " field on " + record.Id + " record . Details : " + ex.Message);
                    return;
                }
            }

        }



        /// <summary>
        /// Fetches only the relationship part of the entity's metadata, which is all
        /// SetLoserRelatedRecordsToWinner needs.
        /// </summary>
        public RetrieveEntityResponse GetEntityRelationshipsMetadata(string logicalName)
        {
            RetrieveEntityRequest retrieveDetails = new RetrieveEntityRequest
            {
                LogicalName = logicalName,
                EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Relationships
            };
            return (RetrieveEntityResponse)OrganizationService.Execute(retrieveDetails);

        }

        /// <summary>
        /// Common method for retrieving records with the same AutoMergeTag have the same value and sorting by their rank.
        /// </summary>
        /// <param name="contextEntityName"></param>
        /// <param name="contextEntityIdName"></param>
        /// <param name="mergeWinner"></param>
        /// <returns></returns>
        private EntityCollection RetrieveRecordsWithSameTags(string contextEntityName, string contextEntityIdName, Entity mergeWinner, string[] columnsToRetrieve, bool isAMExpress)
        {
            AutoMergeFields autoMergeFields = new AutoMergeFields();
            CommonFields commonFields = new CommonFields();

            // Builds an AND query for the active records in the winner's group, excluding the
            // winner and records already merged, ordered by rank. Only the winner's values drive
            // it, so the caller's own record is returned as a loser when the caller is not the
            // winner.
            QueryExpression query = new QueryExpression(contextEntityName);
            // NoLock lets the read skip waiting on row locks, so it may see data from uncommitted
            // writes.
            query.NoLock = true;
            ConditionExpression stateCondition = new ConditionExpression
            {
                AttributeName = commonFields.StateCode,
                Operator = ConditionOperator.Equal,
                Values = { 0 }
            };
            query.Criteria.AddCondition(stateCondition);

            // Keeps the winner out of its own loser list; the key is compared as a string of the
            // Guid.
            ConditionExpression winnerExclusionCondition = new ConditionExpression
            {
                AttributeName = contextEntityIdName,
                Operator = ConditionOperator.NotEqual,
                Values = { mergeWinner.Id.ToString() }
            };
            query.Criteria.AddCondition(winnerExclusionCondition);

            // Which tag is matched follows the mode, using the winner's value for it;
            // CopyFieldsAndMerge found the winner by the same tag, so it is set.
            if (!isAMExpress)
            {
                ConditionExpression autoMergeTagCondition = new ConditionExpression
                {
                    AttributeName = autoMergeFields.AutoMergeTag,
                    Operator = ConditionOperator.Equal,
                    Values = { mergeWinner.GetAttributeValue<string>(autoMergeFields.AutoMergeTag) }
                };
                query.Criteria.AddCondition(autoMergeTagCondition);
            }
            else
            {
                ConditionExpression autoMergeExpressTagCondition = new ConditionExpression
                {
                    AttributeName = autoMergeFields.AutoMergeExpressTag,
                    Operator = ConditionOperator.Equal,
                    Values = { mergeWinner.GetAttributeValue<string>(autoMergeFields.AutoMergeExpressTag) }
                };
                query.Criteria.AddCondition(autoMergeExpressTagCondition);
            }

            // Records that already carry a winner id were merged earlier and are excluded here.
            ConditionExpression autoMergeWinnerIdCondition = new ConditionExpression
            {
                AttributeName = autoMergeFields.AutoMergeWinnerId,
                Operator = ConditionOperator.Null
            };
            query.Criteria.AddCondition(autoMergeWinnerIdCondition);


            // Ascending rank fixes the merge order: rank 2 is merged before rank 3, and so on.
            OrderExpression autoMergeRankOrder = new OrderExpression
            {
                AttributeName = autoMergeFields.AutoMergeRank,
                OrderType = OrderType.Ascending
            };

            // The caller's column list, which already holds every auto-merge field from
            // GenerateColumns.
            query.ColumnSet.AddColumns(columnsToRetrieve);
            query.Orders.Add(autoMergeRankOrder);

            return OrganizationService.RetrieveMultiple(query);
        }

        /// <summary>
        /// Finds the active members of a normal-tag group that are still unmerged, leaving out
        /// every id in ExcludeIdList. Used after an express merge to find what is left in the
        /// groups it touched.
        /// </summary>
        private EntityCollection RetrieveRecordsWithSameTags(string contextEntityName, string contextEntityIdName, string tag, List<Guid> ExcludeIdList)
        {
            AutoMergeFields autoMergeFields = new AutoMergeFields();
            CommonFields commonFields = new CommonFields();

            QueryExpression query = new QueryExpression(contextEntityName);
            query.NoLock = true;
            ConditionExpression stateCondition = new ConditionExpression
            {
                AttributeName = commonFields.StateCode,
                Operator = ConditionOperator.Equal,
                Values = { 0 }
            };
            query.Criteria.AddCondition(stateCondition);



            // One NotEqual condition is added for each id, ANDed with the rest. For example, a
            // list of three ids adds three conditions that all must hold.
            foreach (var exItem in ExcludeIdList)
            {
                ConditionExpression idExclusionCondition = new ConditionExpression
                {
                    AttributeName = contextEntityIdName,
                    Operator = ConditionOperator.NotEqual,
                    Values = { exItem.ToString() }
                };
                query.Criteria.AddCondition(idExclusionCondition);
            }

            // This overload always matches the normal tag, never the express tag.
            ConditionExpression autoMergeTagCondition = new ConditionExpression
            {
                AttributeName = autoMergeFields.AutoMergeTag,
                Operator = ConditionOperator.Equal,
                Values = { tag }
            };
            query.Criteria.AddCondition(autoMergeTagCondition);


            ConditionExpression autoMergeWinnerIdCondition = new ConditionExpression
            {
                AttributeName = autoMergeFields.AutoMergeWinnerId,
                Operator = ConditionOperator.Null
            };
            query.Criteria.AddCondition(autoMergeWinnerIdCondition);


            OrderExpression autoMergeRankOrder = new OrderExpression
            {
                AttributeName = autoMergeFields.AutoMergeRank,
                OrderType = OrderType.Ascending
            };

            // Only the auto-merge fields are read, since AdjustRecordsLeftWithSameTags needs just
            // the id and the rank order.
            query.ColumnSet.AddColumns(autoMergeFields.AutoMergeExpressTag, autoMergeFields.AutoMergeIgnore, autoMergeFields.AutoMergeRank, autoMergeFields.AutoMergeTag, autoMergeFields.AutoMergeTrigger, autoMergeFields.AutoMergeWinnerId);
            query.Orders.Add(autoMergeRankOrder);

            return OrganizationService.RetrieveMultiple(query);
        }


        /// <summary>
        /// AutoMergeTag, AutoMergeExpressTag, AutoMergeTrigger
        /// </summary>
        /// <param name="contextEntityName"></param>
        /// <param name="contextEntityIdName"></param>
        /// <param name="mergeWinner"></param>
        /// <param name="recordsWithSameTag"></param>
        private void CleanMergeWinnerAutoMergeFields(string contextEntityName, string contextEntityIdName, ref Entity mergeWinner, EntityCollection recordsWithSameTag, bool isAMExpress)
        {
            // Clears the winner's tags and trigger in one update. After an express merge it also
            // repairs the normal-tag groups that the winner and losers came from.
            AutoMergeFields autoMergeFields = new AutoMergeFields();

            Entity updateEntity = new Entity(mergeWinner.LogicalName)
            {
                Id = mergeWinner.Id
            };

            // The winner's normal tag is saved before the update below blanks it, since the
            // express follow-up needs it to find the winner's former group.
            string oldAutoMergeTagValue = string.Empty;

            if (mergeWinner.Attributes.Contains(autoMergeFields.AutoMergeTag))
            {
                oldAutoMergeTagValue = mergeWinner.GetAttributeValue<string>(autoMergeFields.AutoMergeTag);
            }

            // Both tags are blanked whatever the mode, so the winner leaves its normal group and
            // its express group together.
            updateEntity[autoMergeFields.AutoMergeTag] = string.Empty;
            updateEntity[autoMergeFields.AutoMergeExpressTag] = string.Empty;
            updateEntity.Attributes[autoMergeFields.AutoMergeTrigger] = false;

            // This write happens in both modes; the remainder runs only for express merges.
            OrganizationService.Update(updateEntity);

            // An express group can span several normal groups. Those groups lost members to this
            // merge, and the members left behind need a new rank 1 or a trigger.
            if (isAMExpress)
            {
                // The winner and all losers just merged are gathered here to be excluded from the
                // leftover queries.
                List<Guid> excludeIdList = new List<Guid>();
                excludeIdList.Add(mergeWinner.Id);

                if (recordsWithSameTag != null)
                {
                    foreach (var item in recordsWithSameTag.Entities)
                    {
                        excludeIdList.Add(item.Id);
                    }
                }

                // The winner's former normal group is checked first, when it had a normal tag.
                if (!string.IsNullOrEmpty(oldAutoMergeTagValue))
                {

                    var recordsLeftWithSameTags = RetrieveRecordsWithSameTags(contextEntityName, contextEntityIdName, oldAutoMergeTagValue, excludeIdList);
                    if (recordsLeftWithSameTags != null && recordsLeftWithSameTags.Entities != null && recordsLeftWithSameTags.Entities.Count > 0)
                    {
                        AdjustRecordsLeftWithSameTags(recordsLeftWithSameTags);
                    }

                }

                // The losers still carry the normal tags they were retrieved with, since their
                // updates did not touch AutoMergeTag in memory.
                if (recordsWithSameTag != null && recordsWithSameTag.Entities != null && recordsWithSameTag.Entities.Count > 0)
                {
                    List<string> tagsTraced = new List<string>();

                    foreach (var item in recordsWithSameTag.Entities)
                    {
                        // Losers without a normal tag belonged to no normal group and need no
                        // follow-up.
                        if (item.Contains(autoMergeFields.AutoMergeTag) && !string.IsNullOrEmpty(item.GetAttributeValue<string>(autoMergeFields.AutoMergeTag)))
                        {
                            // Each distinct tag is queried once. For example, losers tagged A, A,
                            // B lead to queries for A and B only.
                            if (tagsTraced.Contains(item.GetAttributeValue<string>(autoMergeFields.AutoMergeTag)))
                            {
                                continue;
                            }
                            tagsTraced.Add(item.GetAttributeValue<string>(autoMergeFields.AutoMergeTag));

                            var recordsLeftWithSameTags = RetrieveRecordsWithSameTags(contextEntityName, contextEntityIdName, item.GetAttributeValue<string>(autoMergeFields.AutoMergeTag), excludeIdList);
                            if (recordsLeftWithSameTags != null && recordsLeftWithSameTags.Entities != null && recordsLeftWithSameTags.Entities.Count > 0)
                            {
                                AdjustRecordsLeftWithSameTags(recordsLeftWithSameTags);
                            }
                        }
                    }
                }




            }



        }

        /// <summary>
        /// If only one record left - AutoMergeTrigger = true
        /// If more then one left - AutoMergeRank = 1
        /// </summary>
        /// <param name="recordsLeftWithSameTags"></param>
        private void AdjustRecordsLeftWithSameTags(EntityCollection recordsLeftWithSameTags)
        {
            // Repairs a group left with at least one unmerged record. The caller must pass a
            // non-empty collection, since Entities[0] is read in both branches.
            AutoMergeFields autoMergeFields = new AutoMergeFields();


            // A single remaining record has nothing to merge with, so its trigger is set to true
            // and nothing else changes.
            if (recordsLeftWithSameTags.Entities.Count == 1)
            {
                Entity oneRecordLeftWithSameTags = new Entity(recordsLeftWithSameTags.Entities[0].LogicalName)
                {
                    Id = recordsLeftWithSameTags.Entities[0].Id
                };
                oneRecordLeftWithSameTags[autoMergeFields.AutoMergeTrigger] = true;

                OrganizationService.Update(oneRecordLeftWithSameTags);
            }
            else
            {
                // With several left, the first one by rank is promoted to rank 1 and the others
                // keep their ranks. For example, remaining ranks 3 and 5 become 1 and 5.
                Entity rankRecordLeftWithSameTags = new Entity(recordsLeftWithSameTags.Entities[0].LogicalName)
                {
                    Id = recordsLeftWithSameTags.Entities[0].Id
                };
                rankRecordLeftWithSameTags[autoMergeFields.AutoMergeRank] = 1;
                OrganizationService.Update(rankRecordLeftWithSameTags);
            }

        }

        /// <summary>
        /// Merge rule for plain fields: the winner takes the loser's value only where the winner
        /// has none, so a value already on the winner always wins. The array must not be null,
        /// since its Length is read without a guard.
        /// </summary>
        private void MergingForMergeFieldList(ref Entity mergeWinner, ref Entity mergeLoser, ref Entity mergeWinnerToUpdate, string[] mergeFieldArray)
        {
            string tempAttrName = string.Empty;
            for (int i = 0; i < mergeFieldArray.Length; i++)
            {
                // A field is taken only when the loser has a non-null value and the winner lacks
                // it or holds null. It is skipped when the loser's lookup points at the winner,
                // which would make the winner reference itself.
                tempAttrName = mergeFieldArray[i];

                //merge winner needs the value (if its null) -- merge rule 1
                if (mergeLoser.Contains(tempAttrName) && mergeLoser.Attributes[tempAttrName] != null && (!(mergeWinner.Contains(tempAttrName)) || (mergeWinner.Contains(tempAttrName) && mergeWinner.Attributes[tempAttrName] == null)))
                {

                    //check for (lookup)loop in hierarchy
                    if (ThereIsLoopInHierarchy(mergeWinner, mergeLoser, tempAttrName)) continue;

                    if (mergeWinner.Attributes.Contains(tempAttrName))
                    {
                        if (ThereIsDifference(mergeWinner, mergeLoser, tempAttrName))
                        {
                            mergeWinner[tempAttrName] = mergeLoser[tempAttrName];
                            mergeWinnerToUpdate[tempAttrName] = mergeLoser[tempAttrName];
                        }
                    }
                    else
                    {
                        // When the winner did not retrieve the field at all, the loser's value is
                        // copied with no comparison.
                        mergeWinner[tempAttrName] = mergeLoser[tempAttrName];
                        mergeWinnerToUpdate[tempAttrName] = mergeLoser[tempAttrName];
                    }
                }
            }
        }

        /// <summary>
        /// Append rule: an empty winner field is filled as in the merge rule. A text field already
        /// filled on the winner gets the loser's differing value added after a separator, cut to
        /// the field's maximum length. The array must not be null.
        /// </summary>
        private void MergingForAppendFieldList(ref Entity mergeWinner, ref Entity mergeLoser, ref Entity mergeWinnerToUpdate, string[] appendFieldArray)
        {
            string tempAttrName = string.Empty;
            CommonValues commonValues = new CommonValues();

            for (int i = 0; i < appendFieldArray.Length; i++)
            {

                tempAttrName = appendFieldArray[i];

                // A loser with no value or null contributes nothing to this field.
                if (mergeLoser.Contains(tempAttrName) && mergeLoser.Attributes[tempAttrName] != null)
                {
                    //merge winner needs the value (if its null)
                    if (!(mergeWinner.Contains(tempAttrName)) || (mergeWinner.Contains(tempAttrName) && mergeWinner.Attributes[tempAttrName] == null))
                    {
                        // The winner field is empty here, so this branch behaves like the merge
                        // rule for this field.
                        if (mergeWinner.Attributes.Contains(tempAttrName))
                        {
                            if (ThereIsDifference(mergeWinner, mergeLoser, tempAttrName))
                            {
                                mergeWinner[tempAttrName] = mergeLoser[tempAttrName];
                                mergeWinnerToUpdate[tempAttrName] = mergeLoser[tempAttrName];
                            }
                        }
                        else
                        {
                            mergeWinner[tempAttrName] = mergeLoser[tempAttrName];
                            mergeWinnerToUpdate[tempAttrName] = mergeLoser[tempAttrName];
                        }

                    }
                    else
                    {
                        //merge winner needs the value (if its not null)
                        if (mergeWinner[tempAttrName].GetType() == typeof(string))
                        {
                            // Only string values are concatenated, and only when the two texts
                            // differ; equal text or non-string values leave the winner unchanged.
                            if (ThereIsDifference(mergeWinner, mergeLoser, tempAttrName))
                            {
                                //Concatenate values
                                int maxLength = int.MinValue;
                                // int.MinValue is a sentinel for "no usable length". One metadata
                                // request is made for every field concatenated, for each loser.
                                var _metadata = RetrieveAttributeMetadata(mergeWinner.LogicalName, tempAttrName);

                                // Only single-line text and memo attributes give a length. Any
                                // other attribute type keeps the sentinel and the value is left as
                                // it is.
                                if (_metadata.AttributeType != null)
                                {
                                    if (_metadata.AttributeType == AttributeTypeCode.String)
                                    {
                                        var textAttMetadata = (StringAttributeMetadata)_metadata;
                                        if (textAttMetadata.MaxLength != null)
                                            maxLength = textAttMetadata.MaxLength.Value;
                                    }
                                    else if (_metadata.AttributeType == AttributeTypeCode.Memo)
                                    {
                                        var memoAttMetadata = (MemoAttributeMetadata)_metadata;
                                        if (memoAttMetadata.MaxLength != null)
                                            maxLength = memoAttMetadata.MaxLength.Value;
                                    }
                                }

                                // Without a known maximum length nothing is appended.
                                if (!(maxLength == int.MinValue))
                                {
                                    // Appends accumulate across losers in rank order, giving
                                    // winner, separator, rank-2 value, separator, rank-3 value. A
                                    // null side contributes an empty string.
                                    string concatedString = mergeWinner[tempAttrName]?.ToString() + commonValues.VerticalBarWithSpace + mergeLoser[tempAttrName]?.ToString();
                                    // Cutting keeps the start of the text. For example, a
                                    // 95-character winner plus a separator of length k plus a
                                    // 10-character loser is cut to the first 100 characters when
                                    // the limit is 100, so the end of the loser's value is
                                    // dropped.
                                    if (concatedString.Length > maxLength)
                                        concatedString = concatedString.Substring(0, maxLength);

                                    mergeWinner[tempAttrName] = concatedString;
                                    mergeWinnerToUpdate[tempAttrName] = concatedString;
                                }

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies a whole address block from the loser or none of it, so the winner never mixes
        /// lines from two addresses. The first name in the array is the gate field; a null or empty
        /// array does nothing.
        /// </summary>
        private void MergingForAddressBlock1FieldList(ref Entity mergeWinner, ref Entity mergeLoser, ref Entity mergeWinnerToUpdate, string[] addressBlock1Array)
        {
            string tempAttrName = string.Empty;
            string controlFieldName = string.Empty;

            // A null or empty array means no first-block address is configured.
            if (addressBlock1Array != null && addressBlock1Array.Length > 0)
            {
                // The gate field decides for the whole block. Once it is filled on the winner,
                // later losers cannot replace any part of this block.
                controlFieldName = addressBlock1Array[0];
                //loser needs the value and winner address needs to be empty (if its null)
                if (mergeLoser.Contains(controlFieldName) && mergeLoser.Attributes[controlFieldName] != null && (!(mergeWinner.Contains(controlFieldName)) || (mergeWinner.Contains(controlFieldName) && mergeWinner.Attributes[controlFieldName] == null)))
                {
                    // For example, with block [line1, city, postcode], a winner with city "X" and
                    // no line1, and a loser with line1 "L", postcode "P" and no city: the winner
                    // ends up with line1 "L", postcode "P" and city set to null.
                    for (int i = 0; i < addressBlock1Array.Length; i++)
                    {
                        tempAttrName = addressBlock1Array[i];

                        // Loser values present in the block are copied over the winner's values.
                        if (mergeLoser.Contains(tempAttrName) && mergeLoser[tempAttrName] != null)
                        {
                            if (mergeWinner.Attributes.Contains(tempAttrName))
                            {
                                if (ThereIsDifference(mergeWinner, mergeLoser, tempAttrName))
                                {
                                    mergeWinner[tempAttrName] = mergeLoser[tempAttrName];
                                    mergeWinnerToUpdate[tempAttrName] = mergeLoser[tempAttrName];
                                }
                            }
                            else
                            {
                                mergeWinner[tempAttrName] = mergeLoser[tempAttrName];
                                mergeWinnerToUpdate[tempAttrName] = mergeLoser[tempAttrName];
                            }
                        }
                        else
                        {
                            // A block field the loser lacks is cleared on the winner only when the
                            // winner retrieved that field. Leftovers from the winner's partial
                            // address are removed this way, and fields the winner never had stay
                            // unwritten.
                            if (mergeWinner.Attributes.Contains(tempAttrName))
                            {
                                mergeWinner[tempAttrName] = null;
                                mergeWinnerToUpdate[tempAttrName] = null;
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Same block rule as the first address block, applied to the second configured block. Its
        /// first entry is the gate, null and empty arrays are skipped, and fields the loser lacks
        /// are cleared on the winner.
        /// </summary>
        private void MergingForAddressBlock2FieldList(ref Entity mergeWinner, ref Entity mergeLoser, ref Entity mergeWinnerToUpdate, string[] addressBlock2Array)
        {
            string tempAttrName = string.Empty;
            string controlFieldName = string.Empty;

            if (addressBlock2Array != null && addressBlock2Array.Length > 0)
            {
                controlFieldName = addressBlock2Array[0];
                //loser needs the value and winner address needs to be empty (if its null)
                if (mergeLoser.Contains(controlFieldName) && mergeLoser.Attributes[controlFieldName] != null && (!(mergeWinner.Contains(controlFieldName)) || (mergeWinner.Contains(controlFieldName) && mergeWinner.Attributes[controlFieldName] == null)))
                {
                    for (int i = 0; i < addressBlock2Array.Length; i++)
                    {
                        tempAttrName = addressBlock2Array[i];

                        if (mergeLoser.Contains(tempAttrName) && mergeLoser[tempAttrName] != null)
                        {
                            if (mergeWinner.Attributes.Contains(tempAttrName))
                            {
                                if (ThereIsDifference(mergeWinner, mergeLoser, tempAttrName))
                                {
                                    mergeWinner[tempAttrName] = mergeLoser[tempAttrName];
                                    mergeWinnerToUpdate[tempAttrName] = mergeLoser[tempAttrName];
                                }
                            }
                            else
                            {
                                mergeWinner[tempAttrName] = mergeLoser[tempAttrName];
                                mergeWinnerToUpdate[tempAttrName] = mergeLoser[tempAttrName];
                            }
                        }
                        else
                        {
                            if (mergeWinner.Attributes.Contains(tempAttrName))
                            {
                                mergeWinner[tempAttrName] = null;
                                mergeWinnerToUpdate[tempAttrName] = null;
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Same block rule again for the third configured block; it runs last, so it sees any
        /// values that earlier rule sets wrote to the winner.
        /// </summary>
        private void MergingForAddressBlock3FieldList(ref Entity mergeWinner, ref Entity mergeLoser, ref Entity mergeWinnerToUpdate, string[] addressBlock3Array)
        {
            string tempAttrName = string.Empty;
            string controlFieldName = string.Empty;

            if (addressBlock3Array != null && addressBlock3Array.Length > 0)
            {
                controlFieldName = addressBlock3Array[0];
                //loser needs the value and winner address needs to be empty (if its null)
                if (mergeLoser.Contains(controlFieldName) && mergeLoser.Attributes[controlFieldName] != null && (!(mergeWinner.Contains(controlFieldName)) || (mergeWinner.Contains(controlFieldName) && mergeWinner.Attributes[controlFieldName] == null)))
                {
                    for (int i = 0; i < addressBlock3Array.Length; i++)
                    {
                        tempAttrName = addressBlock3Array[i];

                        if (mergeLoser.Contains(tempAttrName) && mergeLoser[tempAttrName] != null)
                        {
                            if (mergeWinner.Attributes.Contains(tempAttrName))
                            {
                                if (ThereIsDifference(mergeWinner, mergeLoser, tempAttrName))
                                {
                                    mergeWinner[tempAttrName] = mergeLoser[tempAttrName];
                                    mergeWinnerToUpdate[tempAttrName] = mergeLoser[tempAttrName];
                                }
                            }
                            else
                            {
                                mergeWinner[tempAttrName] = mergeLoser[tempAttrName];
                                mergeWinnerToUpdate[tempAttrName] = mergeLoser[tempAttrName];
                            }
                        }
                        else
                        {
                            if (mergeWinner.Attributes.Contains(tempAttrName))
                            {
                                mergeWinner[tempAttrName] = null;
                                mergeWinnerToUpdate[tempAttrName] = null;
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Reads the active configuration rows of one list type. Rows of every type except
        /// LicenseKey are further limited to the given entity, so license rows are read for all
        /// entities.
        /// </summary>
        public EntityCollection FetchAutoMergeConfiguration(string entityName, AutoMergeConfiguration.ListTypeEnum listType)
        {
            QueryExpression query = new QueryExpression();
            query.NoLock = true;

            AutoMergeConfiguration autoMergeConfiguration = new AutoMergeConfiguration();
            query.EntityName = autoMergeConfiguration.LogicalName;
            query.ColumnSet.AddColumns(autoMergeConfiguration.EntityName, autoMergeConfiguration.FieldList, autoMergeConfiguration.ListType, autoMergeConfiguration.StateCode);
            query.Criteria.AddCondition(autoMergeConfiguration.StateCode, ConditionOperator.Equal, 0);
            query.Criteria.AddCondition(autoMergeConfiguration.ListType, ConditionOperator.Equal, (int)listType);

            // For LicenseKey the entity name argument is ignored.
            if (listType != AutoMergeConfiguration.ListTypeEnum.LicenseKey)
            {
                query.Criteria.AddCondition(autoMergeConfiguration.EntityName, ConditionOperator.Equal, entityName);
            }

            //AutoMergeConfiguration.FieldListType should be merge , append, address1, address2s, or address3s
            return OrganizationService.RetrieveMultiple(query);
        }

        /// <summary>
        /// True when at least one active EntitiesToWatch row names the primary entity of the plugin
        /// context. TopCount 1 keeps the query to an existence check.
        /// </summary>
        public bool IsEntityBeingWathed()
        {
            var entityName = this.PluginContext.PrimaryEntityName;
            QueryExpression query = new QueryExpression();
            var autoMergeConfiguration = new AutoMergeConfiguration();
            query.EntityName = autoMergeConfiguration.LogicalName;
            query.NoLock = true;
            query.ColumnSet.AddColumns(autoMergeConfiguration.EntityName, autoMergeConfiguration.StateCode, autoMergeConfiguration.ListType);
            query.Criteria.AddCondition(autoMergeConfiguration.StateCode, ConditionOperator.Equal, 0);
            query.Criteria.AddCondition(autoMergeConfiguration.ListType, ConditionOperator.Equal, (int)AutoMergeConfiguration.ListTypeEnum.EntitiesToWatch);
            query.Criteria.AddCondition(autoMergeConfiguration.EntityName, ConditionOperator.Equal, entityName);
            query.TopCount = 1;

            var autoMergeWathcedEntityList = OrganizationService.RetrieveMultiple(query);

            if (autoMergeWathcedEntityList != null && autoMergeWathcedEntityList.Entities != null && autoMergeWathcedEntityList.Entities.Count > 0)
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Flattens the FieldList text of every row into one list of attribute names. A null or
        /// empty collection gives an empty list, not null.
        /// </summary>
        public List<string> GetFieldList(EntityCollection autoMergeFieldListCollection)
        {
            if (autoMergeFieldListCollection == null)
                return new List<string>();
            else if (autoMergeFieldListCollection.Entities == null)
                return new List<string>();
            else if (autoMergeFieldListCollection.Entities.Count < 1)
                return new List<string>();
            else
            {
                List<string> addingList = new List<string>();
                AutoMergeConfiguration autoMergeConfiguration = new AutoMergeConfiguration();
                foreach (var listItem in autoMergeFieldListCollection.Entities)
                {
                    if (listItem.Contains(autoMergeConfiguration.FieldList) && listItem[autoMergeConfiguration.FieldList] != null)
                    {
                        // All spaces are removed before splitting and empty pieces are dropped.
                        // For example, "name, telephone1,,email" gives name, telephone1, email.
                        // Duplicates across rows are kept.
                        addingList.AddRange(listItem.GetAttributeValue<string>(autoMergeConfiguration.FieldList).Replace(" ", "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                    }
                }
                return addingList;
            }

        }

        /// <summary>
        /// Returns the active, unmerged record with rank 1 in the caller's group, or null if there
        /// is none. The caller must hold the tag for its mode, since the value is read with the
        /// indexer and ToString.
        /// </summary>
        public Entity FetchMergeWinner(Entity callerRecord, string[] columnsToRetrieve, bool isAMExpress)
        {
            AutoMergeFields autoMergeFields = new AutoMergeFields();

            QueryExpression query = new QueryExpression(callerRecord.LogicalName);
            query.NoLock = true;
            ConditionExpression stateCondition = new ConditionExpression
            {
                AttributeName = "statecode",
                Operator = ConditionOperator.Equal,
                Values = { 0 }
            };
            query.Criteria.AddCondition(stateCondition);

            // The caller's value for the mode's tag selects the group; the caller itself can match
            // and be returned as its own winner.
            if (!isAMExpress)
            {
                ConditionExpression autoMergeTagCondition = new ConditionExpression
                {
                    AttributeName = autoMergeFields.AutoMergeTag,
                    Operator = ConditionOperator.Equal,
                    Values = { callerRecord.Attributes[autoMergeFields.AutoMergeTag].ToString() }
                };
                query.Criteria.AddCondition(autoMergeTagCondition);
            }
            else
            {

                ConditionExpression autoMergeExpressTagCondition = new ConditionExpression
                {
                    AttributeName = autoMergeFields.AutoMergeExpressTag,
                    Operator = ConditionOperator.Equal,
                    Values = { callerRecord.Attributes[autoMergeFields.AutoMergeExpressTag].ToString() }
                };
                query.Criteria.AddCondition(autoMergeExpressTagCondition);
            }

            ConditionExpression autoMergeWinnerIdCondition = new ConditionExpression
            {
                AttributeName = autoMergeFields.AutoMergeWinnerId,
                Operator = ConditionOperator.Null
            };
            query.Criteria.AddCondition(autoMergeWinnerIdCondition);


            ConditionExpression autoMergeRankCondition = new ConditionExpression
            {
                AttributeName = autoMergeFields.AutoMergeRank,
                Operator = ConditionOperator.Equal,
                Values = { 1 }
            };
            // Only an exact rank of 1 qualifies, so a group whose lowest rank is 2 has no winner
            // until it is renumbered.
            query.Criteria.AddCondition(autoMergeRankCondition);

            query.ColumnSet.AddColumns(columnsToRetrieve);

            EntityCollection entityCollection = OrganizationService.RetrieveMultiple(query);

            // When several records hold rank 1, the first one returned is used; the query sets no
            // order to decide between them.
            if (entityCollection != null && entityCollection.Entities != null && entityCollection.Entities.Count > 0)
            {
                return entityCollection.Entities[0];
            }

            return null;
        }

        /// <summary>
        /// Renumbers a group after the caller has moved up from previousRank. Active, unmerged
        /// members other than the caller that ranked above it get ranks 2, 3, and so on, in their
        /// current order; members at or below previousRank are not touched.
        /// </summary>
        public void ReSort(Entity callerRecord, int previousRank)
        {
            var entityName = PluginContext.PrimaryEntityName;

            // A caller without a rank or without a normal tag has no group to renumber, so the
            // method returns without querying.
            AutoMergeFields autoMergeFields = new AutoMergeFields();
            // Order Element Not Exist Otherwise
            if (!callerRecord.Attributes.Contains(autoMergeFields.AutoMergeRank) ||
                ((callerRecord.Attributes.Contains(autoMergeFields.AutoMergeRank)) && (callerRecord.Attributes[autoMergeFields.AutoMergeRank] == null)))
            {
                return;
            }
            // Order Element Not Exist Otherwise
            if (!callerRecord.Attributes.Contains(autoMergeFields.AutoMergeTag) ||
                ((callerRecord.Attributes.Contains(autoMergeFields.AutoMergeTag)) && (callerRecord.Attributes[autoMergeFields.AutoMergeTag] == null)))
            {
                return;
            }

            QueryExpression query = new QueryExpression(entityName);
            query.NoLock = true;
            ConditionExpression stateCondition = new ConditionExpression
            {
                AttributeName = "statecode",
                Operator = ConditionOperator.Equal,
                Values = { 0 }
            };
            query.Criteria.AddCondition(stateCondition);


            ConditionExpression autoMergeTagCondition = new ConditionExpression
            {
                AttributeName = autoMergeFields.AutoMergeTag,
                Operator = ConditionOperator.Equal,
                Values = { callerRecord.Attributes[autoMergeFields.AutoMergeTag].ToString() }
            };
            query.Criteria.AddCondition(autoMergeTagCondition);


            ConditionExpression autoMergeWinnerIdCondition = new ConditionExpression
            {
                AttributeName = autoMergeFields.AutoMergeWinnerId,
                Operator = ConditionOperator.Null
            };
            query.Criteria.AddCondition(autoMergeWinnerIdCondition);

            ConditionExpression autoMergeRankCondition = new ConditionExpression
            {
                AttributeName = autoMergeFields.AutoMergeRank,
                Operator = ConditionOperator.LessThan,
                Values = { previousRank }
            };
            // For example, a caller moving from rank 4 to 1 with others at 1, 2, 3 and 5: those at
            // 1, 2, 3 become 2, 3, 4, and rank 5 stays.
            query.Criteria.AddCondition(autoMergeRankCondition);

            // The key attribute is taken as the entity name plus "id".
            string contextEntityIdName = entityName + "id";
            ConditionExpression callerExclusionCondition = new ConditionExpression
            {
                AttributeName = contextEntityIdName,
                Operator = ConditionOperator.NotEqual,
                Values = { callerRecord.Id.ToString() }
            };
            query.Criteria.AddCondition(callerExclusionCondition);

            // Only the auto-merge fields are read; renumbering needs nothing else.
            query.ColumnSet.AddColumns(GenerateColumns());


            query.AddOrder(autoMergeFields.AutoMergeRank, OrderType.Ascending);

            EntityCollection entityCollection = OrganizationService.RetrieveMultiple(query);

            if (entityCollection == null || entityCollection.Entities == null || entityCollection.Entities.Count <= 0)
            {
                return;
            }

            // Numbering starts at 2, which leaves rank 1 to the caller.
            int rankToUpdate = 2;

            foreach (var result in entityCollection.Entities)
            {
                Entity updateEntity = new Entity(result.LogicalName)
                {
                    Id = result.Id
                };

                // Only results that returned a rank are renumbered, and the counter moves only for
                // them, so the new ranks stay consecutive.
                if (result.Attributes.Contains(autoMergeFields.AutoMergeRank))
                {
                    updateEntity[autoMergeFields.AutoMergeRank] = rankToUpdate;

                    OrganizationService.Update(updateEntity);

                    rankToUpdate++;
                }

            }
        }

        /// <summary>
        /// Takes the caller out of its group and closes the gap it leaves. The other active,
        /// unmerged, non-ignored members are renumbered from 1 in their current order, and the
        /// caller's tag is then cleared.
        /// </summary>
        public void Ignore(Entity callerRecord)
        {
            var entityName = PluginContext.PrimaryEntityName;

            AutoMergeFields autoMergeFields = new AutoMergeFields();
            // Order Element Not Exist Otherwise
            if (!callerRecord.Attributes.Contains(autoMergeFields.AutoMergeRank) ||
                ((callerRecord.Attributes.Contains(autoMergeFields.AutoMergeRank)) && (callerRecord.Attributes[autoMergeFields.AutoMergeRank] == null)))
            {
                return;
            }
            // Order Element Not Exist Otherwise
            if (!callerRecord.Attributes.Contains(autoMergeFields.AutoMergeTag) ||
                ((callerRecord.Attributes.Contains(autoMergeFields.AutoMergeTag)) && (callerRecord.Attributes[autoMergeFields.AutoMergeTag] == null)))
            {
                return;
            }

            QueryExpression query = new QueryExpression(entityName);
            query.NoLock = true;
            ConditionExpression stateCondition = new ConditionExpression
            {
                AttributeName = "statecode",
                Operator = ConditionOperator.Equal,
                Values = { 0 }
            };
            query.Criteria.AddCondition(stateCondition);


            ConditionExpression autoMergeTagCondition = new ConditionExpression
            {
                AttributeName = autoMergeFields.AutoMergeTag,
                Operator = ConditionOperator.Equal,
                Values = { callerRecord.Attributes[autoMergeFields.AutoMergeTag].ToString() }
            };
            query.Criteria.AddCondition(autoMergeTagCondition);


            ConditionExpression autoMergeWinnerIdCondition = new ConditionExpression
            {
                AttributeName = autoMergeFields.AutoMergeWinnerId,
                Operator = ConditionOperator.Null
            };
            query.Criteria.AddCondition(autoMergeWinnerIdCondition);

            ConditionExpression autoMergeIgnoreCondition = new ConditionExpression
            {
                AttributeName = autoMergeFields.AutoMergeIgnore,
                Operator = ConditionOperator.NotEqual,
                Values = { true }
            };
            // Members already marked as ignored are not counted or renumbered.
            query.Criteria.AddCondition(autoMergeIgnoreCondition);

            string contextEntityIdName = entityName + "id";
            ConditionExpression callerExclusionCondition = new ConditionExpression
            {
                AttributeName = contextEntityIdName,
                Operator = ConditionOperator.NotEqual,
                Values = { callerRecord.Id.ToString() }
            };
            query.Criteria.AddCondition(callerExclusionCondition);

            query.ColumnSet.AddColumns(GenerateColumns());


            query.AddOrder(autoMergeFields.AutoMergeRank, OrderType.Ascending);

            EntityCollection entityCollection = OrganizationService.RetrieveMultiple(query);

            // When nobody else is left, the caller loses its tag and its ignore flag together, and
            // nothing is renumbered.
            if (entityCollection == null || entityCollection.Entities == null || entityCollection.Entities.Count <= 0)
            {
                //if there are no other records left in that AM group, clean AutoMergeTag field on remaning ignored record
                Entity updateIgnoredEntity = new Entity(callerRecord.LogicalName)
                {
                    Id = callerRecord.Id
                };

                // The tag is cleared with null here, while CleanAutoMergeFields writes an empty
                // string.
                updateIgnoredEntity[autoMergeFields.AutoMergeTag] = null;
                updateIgnoredEntity[autoMergeFields.AutoMergeIgnore] = false;
                OrganizationService.Update(updateIgnoredEntity);

                return;
            }

            // For example, with the caller at rank 1 and others at 2 and 3, the others become 1
            // and 2.
            int rankToUpdate = 1;

            foreach (var result in entityCollection.Entities)
            {
                Entity updateEntity = new Entity(result.LogicalName)
                {
                    Id = result.Id
                };

                if (result.Attributes.Contains(autoMergeFields.AutoMergeRank))
                {
                    updateEntity[autoMergeFields.AutoMergeRank] = rankToUpdate;

                    // A single remaining member cannot merge with anyone, so its tag and ignore
                    // flag are cleared along with its new rank.
                    if (entityCollection.Entities.Count == 1)
                    {
                        updateEntity[autoMergeFields.AutoMergeTag] = null;
                        updateEntity[autoMergeFields.AutoMergeIgnore] = false;
                    }

                    OrganizationService.Update(updateEntity);

                    rankToUpdate++;
                }

            }

            Entity callerToUpdate = new Entity(callerRecord.LogicalName)
            {
                Id = callerRecord.Id
            };

            // The caller keeps its ignore flag here and loses only its tag, so it drops out of the
            // group's queries.
            callerToUpdate.Attributes[autoMergeFields.AutoMergeTag] = null;
            OrganizationService.Update(callerToUpdate);
        }

        /// <summary>
        /// Sets both tags to empty and the trigger to false on the given entity, adding each
        /// attribute when it is missing. At both call sites the entity is a fresh sparse record, so
        /// the add branches are the ones that run.
        /// </summary>
        private void CleanAutoMergeFields(ref Entity entity)
        {
            AutoMergeFields autoMergeFields = new AutoMergeFields();
            if (entity.Attributes.Contains(autoMergeFields.AutoMergeTag))
            {
                entity.Attributes[autoMergeFields.AutoMergeTag] = string.Empty;
            }
            else
            {
                entity.Attributes.Add(autoMergeFields.AutoMergeTag, string.Empty);
            }

            if (entity.Attributes.Contains(autoMergeFields.AutoMergeExpressTag))
            {
                entity.Attributes[autoMergeFields.AutoMergeExpressTag] = string.Empty;
            }
            else
            {
                entity.Attributes.Add(autoMergeFields.AutoMergeExpressTag, string.Empty);
            }


            if (entity.Attributes.Contains(autoMergeFields.AutoMergeTrigger))
            {
                entity.Attributes[autoMergeFields.AutoMergeTrigger] = false;
            }
            else
            {
                entity.Attributes.Add(autoMergeFields.AutoMergeTrigger, false);
            }
        }

        /// <summary>
        /// IsValidForUpdate = true fields
        /// </summary>
        /// <param name="entityName"></param>
        /// <returns></returns>
        public List<string> FetchEntityValidForUpdateFields(string entityName)
        {
            // Requests attribute metadata for the entity, reading the current definitions rather
            // than only the published ones.
            RetrieveEntityRequest request = new RetrieveEntityRequest();
            request.EntityFilters = EntityFilters.Attributes;
            request.LogicalName = entityName;
            request.RetrieveAsIfPublished = false;
            RetrieveEntityResponse response =
                (RetrieveEntityResponse)OrganizationService.Execute(request);

            // A missing response or missing metadata gives null, while an entity with no updatable
            // attributes gives an empty list; callers have to handle both.
            if (response == null) return null;
            if (response.EntityMetadata == null) return null;
            if (response.EntityMetadata.Attributes == null) return null;


            List<string> returnList = new List<string>();
            foreach (var item in response.EntityMetadata.Attributes)
            {
                if (item.IsValidForUpdate == true)
                {
                    // Schema names are collected, not logical names, so the casing can differ from
                    // the logical names used elsewhere; the RemoveItems methods lowercase before
                    // comparing.
                    returnList.Add(item.SchemaName);
                }
            }
            if (returnList != null && returnList.Count > 0)
            {
                // Sorted with the default string comparer, which follows the current culture.
                returnList.Sort();
            }
            return returnList;
        }

        /// <summary>
        /// Fetches one attribute's metadata, reading the current definitions rather than only the
        /// published ones; a null response or null metadata gives null.
        /// </summary>
        public AttributeMetadata RetrieveAttributeMetadata(string entityName, string fieldName)
        {
            RetrieveAttributeRequest request = new RetrieveAttributeRequest();
            request.EntityLogicalName = entityName;
            request.LogicalName = fieldName;
            request.RetrieveAsIfPublished = false;
            RetrieveAttributeResponse response =
                (RetrieveAttributeResponse)OrganizationService.Execute(request);

            if (response == null) return null;
            if (response.AttributeMetadata == null) return null;

            else return response.AttributeMetadata;
        }

        /// <summary>
        /// Removes each name in removeList once from sourceList, ignoring case, and replaces
        /// sourceList through ref with a lowercased copy. If either list is null or empty it
        /// returns early and sourceList keeps its original casing.
        /// </summary>
        public void RemoveItems(ref List<string> sourceList, List<string> removeList)
        {
            if (sourceList == null || sourceList.Count <= 0) return;
            if (removeList == null || removeList.Count <= 0) return;

            // Lowercasing here means every entry comes back lowercased whenever removal runs,
            // including entries that were not removed.
            sourceList = sourceList.ConvertAll(p => p.ToLower());
            removeList = removeList.ConvertAll(p => p.ToLower());

            foreach (var item in removeList)
            {
                // List.Remove drops only the first match. For example, ["Name","EMail","Name"]
                // minus ["name"] gives ["email","name"].
                if (sourceList.Contains(item))
                {
                    sourceList.Remove(item);
                }

            }
        }

        /// <summary>
        /// Removes the first case-insensitive match of one name and lowercases the whole list
        /// through ref; a null or empty list or name returns early and leaves the casing as it was.
        /// </summary>
        public void RemoveItems(ref List<string> sourceList, string removeItem)
        {
            if (sourceList == null || sourceList.Count <= 0) return;
            if (string.IsNullOrEmpty(removeItem)) return;

            sourceList = sourceList.ConvertAll(p => p.ToLower());
            removeItem = removeItem.ToLower();

            sourceList.Remove(removeItem);
        }

        /// <summary>
        /// Moves a name to the front when present. The comparison is case-sensitive, so after the
        /// lowercasing methods the name must be passed in lowercase; a missing name leaves the list
        /// unchanged.
        /// </summary>
        public void AddFirstItem(ref List<string> sourceList, string item)
        {
            if (sourceList == null || sourceList.Count <= 0) return;
            if (string.IsNullOrEmpty(item)) return;

            // For example, moving "b" in ["a","b","c"] gives ["b","a","c"].
            if (sourceList.Contains(item))
            {
                sourceList.Remove(item);
                sourceList.Insert(0, item);
            }
        }

        /// <summary>
        /// Removes every name starting with the given prefix, ignoring case, and returns the list
        /// lowercased through ref. For example, prefix "address1" removes "address1_line1" and
        /// "address1_city".
        /// </summary>
        public void RemoveItemsStartsWith(ref List<string> sourceList, string startsWith)
        {
            if (sourceList == null || sourceList.Count <= 0) return;
            if (string.IsNullOrEmpty(startsWith)) return;

            sourceList = sourceList.ConvertAll(p => p.ToLower());
            startsWith = startsWith.ToLower();

            // StartsWith with no comparison argument follows the current culture.
            sourceList.RemoveAll(p => p.StartsWith(startsWith));
        }

        /// <summary>
        /// Reports whether the two records hold different values for a field. It answers true
        /// whenever it cannot compare, so callers treat doubt as a change.
        /// </summary>
        public bool ThereIsDifference(Entity entity1, Entity entity2, string fieldName)
        {
            bool returnValue = true;
            if (entity1 == null || entity2 == null) return returnValue;
            // A null record, or a field missing on either record, counts as different.
            if (!entity1.Contains(fieldName) || !entity2.Contains(fieldName)) return returnValue;

            // The type of the first record's value chooses the comparison; a null value or a type
            // not listed below keeps the answer true.
            Type valueType = entity1[fieldName]?.GetType();
            if (valueType == typeof(string))
            {
                if (entity1.GetAttributeValue<string>(fieldName) == entity2.GetAttributeValue<string>(fieldName)) returnValue = false;
            }
            else if (valueType == typeof(int))
            {
                if (entity1.GetAttributeValue<int>(fieldName) == entity2.GetAttributeValue<int>(fieldName)) returnValue = false;
            }
            else if (valueType == typeof(bool))
            {
                if (entity1.GetAttributeValue<bool>(fieldName) == entity2.GetAttributeValue<bool>(fieldName)) returnValue = false;
            }
            else if (valueType == typeof(EntityReference))
            {
                if (entity1.GetAttributeValue<EntityReference>(fieldName) == entity2.GetAttributeValue<EntityReference>(fieldName)) returnValue = false;
            }
            else if (valueType == typeof(Money))
            {
                if (entity1.GetAttributeValue<Money>(fieldName) == entity2.GetAttributeValue<Money>(fieldName)) returnValue = false;
            }
            else if (valueType == typeof(OptionSetValue))
            {
                if (entity1.GetAttributeValue<OptionSetValue>(fieldName) == entity2.GetAttributeValue<OptionSetValue>(fieldName)) returnValue = false;
            }
            else if (valueType == typeof(DateTime))
            {
                if (entity1.GetAttributeValue<DateTime>(fieldName) == entity2.GetAttributeValue<DateTime>(fieldName)) returnValue = false;
            }
            else if (valueType == typeof(Guid))
            {
                if (entity1.GetAttributeValue<Guid>(fieldName) == entity2.GetAttributeValue<Guid>(fieldName)) returnValue = false;
            }
            else if (valueType == typeof(decimal))
            {
                if (entity1.GetAttributeValue<decimal>(fieldName) == entity2.GetAttributeValue<decimal>(fieldName)) returnValue = false;
            }
            else if (valueType == typeof(double))
            {
                if (entity1.GetAttributeValue<double>(fieldName) == entity2.GetAttributeValue<double>(fieldName)) returnValue = false;
            }

            // For example, two string values "a" and "a" give false, while values of an unlisted
            // type give true.
            return returnValue;
        }

        /// <summary>
        /// True only when the loser's value for the field is a lookup pointing at the winner's id.
        /// The entity name in the lookup is not checked.
        /// </summary>
        public bool ThereIsLoopInHierarchy(Entity winnerEntity, Entity loserEntity, string fieldName)
        {
            bool returnValue = false;
            if (winnerEntity == null || loserEntity == null) return returnValue;
            // A field the loser lacks cannot form a loop. The caller has already checked that the
            // loser's value is non-null, which the GetType call below needs.
            if (!loserEntity.Contains(fieldName)) return returnValue;

            Type valueType = loserEntity[fieldName].GetType();

            if (valueType == typeof(EntityReference))
            {
                if (loserEntity.GetAttributeValue<EntityReference>(fieldName) != null)
                {
                    // For example, a parent lookup on the loser that names the winner would make
                    // the winner its own parent, so the field is skipped.
                    if (loserEntity.GetAttributeValue<EntityReference>(fieldName).Id == winnerEntity.Id)
                        returnValue = true;
                }

            }


            return returnValue;
        }

        /// <summary>
        /// Builds the column list for the merge queries: the configured fields from all five
        /// arrays, with null arrays treated as empty, followed by every auto-merge field.
        /// </summary>
        private string[] GenerateColumns(string[] mergeFieldArray, string[] appendFieldArray, string[] address1BlockArray, string[] address2BlockArray, string[] address3BlockArray)
        {
            List<string> returnList = new List<string>();

            List<string> mergeFieldList = new List<string>();
            if (mergeFieldArray != null)
                mergeFieldList = mergeFieldArray.ToList();

            List<string> appendFieldList = new List<string>();
            if (appendFieldArray != null)
                appendFieldList = appendFieldArray.ToList();

            List<string> address1BlockList = new List<string>();
            if (address1BlockArray != null)
                address1BlockList = address1BlockArray.ToList();

            List<string> address2BlockList = new List<string>();
            if (address2BlockArray != null)
                address2BlockList = address2BlockArray.ToList();

            List<string> address3BlockList = new List<string>();
            if (address3BlockArray != null)
                address3BlockList = address3BlockArray.ToList();

            returnList.AddRange(mergeFieldList);
            returnList.AddRange(appendFieldList);
            returnList.AddRange(address1BlockList);
            returnList.AddRange(address2BlockList);
            returnList.AddRange(address3BlockList);
            // Distinct is case-sensitive, so "Name" and "name" both stay in the list.
            returnList = returnList.Distinct().ToList();

            AutoMergeFields autoMergeFields = new AutoMergeFields();
            // Every public field of AutoMergeFields is read by reflection and cast to string, so a
            // field added to that class joins every query automatically, and it must hold a
            // string.
            var fieldsType = autoMergeFields.GetType();
            var fields = fieldsType.GetFields();
            foreach (var field in fields)
            {
                // Auto-merge fields come after the configured ones, and the second Distinct drops
                // any that were already configured.
                returnList.Add((string)field.GetValue(autoMergeFields));
            }
            returnList = returnList.Distinct().ToList();

            return returnList.ToArray();
        }

        /// <summary>
        /// Returns the auto-merge fields alone, read by the same reflection; ReSort and Ignore use
        /// it.
        /// </summary>
        private string[] GenerateColumns()
        {
            List<string> returnList = new List<string>();

            AutoMergeFields autoMergeFields = new AutoMergeFields();
            var fieldsType = autoMergeFields.GetType();
            var fields = fieldsType.GetFields();
            foreach (var field in fields)
            {
                returnList.Add((string)field.GetValue(autoMergeFields));
            }
            returnList = returnList.Distinct().ToList();

            return returnList.ToArray();
        }


        /// <summary>
        /// Deactivates the configured views by id. The same id list is used for system views and
        /// then for personal views, and each query only matches active views of its own kind.
        /// </summary>
        public void DisableViews()
        {
            ConstantHelper helper = new ConstantHelper(OrganizationService);
            // A null or empty id list returns before any query.
            List<Guid> removelList = helper.ReadMessage(BusinessMessageHelper.MessageName.Views);

            if (removelList == null) return;
            if (removelList.Count <= 0) return;


            //Disable views
            EntityCollection retrievevedEntity = null;
            QueryExpression queryCommon = null;
            FilterExpression filterByViews = null;
            FilterExpression filterByStateCode = null;

            UserQuery userQuery = new UserQuery();
            SavedQuery savedQuery = new SavedQuery();
            queryCommon = new QueryExpression();
            queryCommon.EntityName = savedQuery.LogicalName;

            filterByViews = new FilterExpression();
            // The OR group matches any listed id, and it is ANDed with the active-state filter
            // below.
            filterByViews.FilterOperator = LogicalOperator.Or;
            foreach (Guid guid in removelList)
            {
                filterByViews.AddCondition(savedQuery.SavedQueryId, ConditionOperator.Equal, guid);
            }

            filterByStateCode = new FilterExpression();
            filterByStateCode.FilterOperator = LogicalOperator.And;
            // Only active views are fetched, so views already inactive are not sent another state
            // change.
            filterByStateCode.AddCondition(savedQuery.StateCode, ConditionOperator.Equal, (int)SavedQueryState.Active);

            queryCommon.Criteria.FilterOperator = Microsoft.Xrm.Sdk.Query.LogicalOperator.And;
            queryCommon.Criteria.AddFilter(filterByViews);
            queryCommon.Criteria.AddFilter(filterByStateCode);

            retrievevedEntity = OrganizationService.RetrieveMultiple(queryCommon);
            if (retrievevedEntity != null && retrievevedEntity.Entities != null)
            {
                foreach (Entity item in retrievevedEntity.Entities)
                {
                    // Each view is switched to its inactive state one request at a time; -1 is
                    // passed as the status.
                    SetStateRequest setStateRequest = new SetStateRequest();

                    setStateRequest.EntityMoniker = item.ToEntityReference();
                    setStateRequest.State = new OptionSetValue((int)SavedQueryState.Inactive);
                    setStateRequest.Status = new OptionSetValue(-1);

                    OrganizationService.Execute(setStateRequest);
                }
            }

            // Personal views get the same id filter and deactivation as the system views above.
            queryCommon = new QueryExpression();
            queryCommon.EntityName = userQuery.LogicalName;

            filterByViews = new FilterExpression();
            filterByViews.FilterOperator = LogicalOperator.Or;
            foreach (Guid guid in removelList)
            {
                filterByViews.AddCondition(userQuery.UserQueryId, ConditionOperator.Equal, guid);
            }

            filterByStateCode = new FilterExpression();
            filterByStateCode.FilterOperator = LogicalOperator.And;
            filterByStateCode.AddCondition(userQuery.StateCode, ConditionOperator.Equal, (int)UserQueryState.Active);

            queryCommon.Criteria.FilterOperator = Microsoft.Xrm.Sdk.Query.LogicalOperator.And;
            queryCommon.Criteria.AddFilter(filterByViews);
            queryCommon.Criteria.AddFilter(filterByStateCode);

            retrievevedEntity = OrganizationService.RetrieveMultiple(queryCommon);
            if (retrievevedEntity != null && retrievevedEntity.Entities != null)
            {
                foreach (Entity item in retrievevedEntity.Entities)
                {
                    SetStateRequest setStateRequest = new SetStateRequest();
                    setStateRequest.EntityMoniker = item.ToEntityReference();
                    setStateRequest.State = new OptionSetValue((int)UserQueryState.Inactive);
                    setStateRequest.Status = new OptionSetValue(-1);

                    OrganizationService.Execute(setStateRequest);
                }
            }
        }

        /// <summary>
        /// Requests the workflow whose id is in pluginParameter for the target record;
        /// pluginParameter must be set before this is called.
        /// </summary>
        public void RunWorkflowOnRecord(Entity target)
        {
            var runWorkflowRequest = new ExecuteWorkflowRequest()
            {
                WorkflowId = pluginParameter.WorkflowId,
                EntityId = target.Id
            };
            OrganizationService.Execute(runWorkflowRequest);
        }

        public void MergeLoserRelationsToWinner(Entity loserRecord, Entity winnerRecord)
        {
            if (pluginParameter.ChangeRelations)
            {
            }
        }

        #endregion
    }
}
