/*
 * Drives automatic merging of tagged duplicate records through the organization service.
 * CopyFieldsAndMerge checks the licence and takes the rank-1 active, unmerged record that shares
 * the caller's tag as the winner. It then fetches the remaining records with that tag in ascending
 * rank, hands each to MergeEntities, and finally clears the winner's tags. MergeEntities applies
 * the merge, append and three address-block rules to an in-memory winner that builds up across
 * losers, then updates loser and winner before running the platform merge. ReSort and Ignore
 * renumber ranks inside a tag group. The other helpers read configuration lists and metadata,
 * filter field-name lists, rebuild the preservation list, reject duplicate configuration records
 * and deactivate listed views.
 */
using static LanroVik.Plugins.Common.CrmEntity;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LanroVik.Plugins.Helper;

namespace LanroVik.Plugins.Common
{
   public class Methods : MethodsBase
   {
      /// <summary>
      /// Holds the trace location names that CheckProvideTrace compares with the configured trace
      /// setting. Only the constructor that also takes UnSecureConfiguration assigns it, and
      /// MergeEntities reads its Loser and Winner members, so merging needs an instance built with
      /// that constructor.
      /// </summary>
      public TraceValues traceValues;

      public Methods()
      {

      }

      /// <summary>
      /// These overloads only pass the services through to MethodsBase and leave traceValues
      /// unassigned.
      /// </summary>
      public Methods(IOrganizationService organizationService)
         : base(organizationService)
      {

      }

      public Methods(IOrganizationService organizationService, IPluginExecutionContext pluginContext)
         : base(organizationService, pluginContext)
      {

      }

      public Methods(IOrganizationService organizationService, ITracingService tracingService, IPluginExecutionContext pluginContext)
         : base(organizationService, tracingService, pluginContext)
      {

      }

      /// <summary>
      /// Only overload that creates traceValues, which MergeEntities and CheckProvideTrace depend
      /// on.
      /// </summary>
      public Methods(IOrganizationService organizationService, ITracingService tracingService, IPluginExecutionContext pluginContext, UnSecureConfiguration unSecureConfiguration)
         : base(organizationService, tracingService, pluginContext, unSecureConfiguration)
      {
         traceValues = new TraceValues();
      }

      /// <summary>
      /// Entry point for one tagged record. It returns at once unless the tag for the chosen mode
      /// is present: AutoMergeTag normally, AutoMergeExpressTag when isAMExpress. It clears the
      /// caller's automerge fields when the caller is inactive or when no rank-1 winner exists.
      /// Otherwise it merges every other matching record into the winner in ascending rank and then
      /// clears the winner's fields. The five arrays name the fields each rule handles and also
      /// decide which columns are read.
      /// </summary>
      public void CopyFieldsAndMerge(Entity callerRecord, string[] mergeFieldArray, string[] appendFieldArray, string[] address1BlockArray, string[] address2BlockArray, string[] address3BlockArray, bool isAMExpress)
      {
         ///Check license
         License.CheckIfValid(OrganizationService, PluginContext.OrganizationName);

         // Union of all configured field names plus every automerge field name, so the winner and
         // the losers both carry whatever the merge rules and the clean-up read.
         string[] columnsToRetrieve = GenerateColumns(mergeFieldArray, appendFieldArray, address1BlockArray, address2BlockArray, address3BlockArray);
         // The plugin's primary entity decides which table all the following queries run against.
         string contextEntityName = PluginContext.PrimaryEntityName;

         Entity mergeWinner,
                mergeLoser;

         EntityCollection mergeableRecords;

         AutoMergeFields autoMergeFields = new AutoMergeFields();
         CommonFields commonFields = new CommonFields();

         // Primary key attribute name, built as the entity logical name followed by
         // CommonFields.Id; it is used to keep the winner out of the loser query.
         string contextEntityIdName = contextEntityName + commonFields.Id;

         ///Ignora quando não tiver AutoMergeTag
         if (!isAMExpress)
         {
            // A missing or empty AutoMergeTag means the record belongs to no duplicate group, so
            // nothing is queried or updated.
            if (!callerRecord.Attributes.Contains(autoMergeFields.AutoMergeTag) || (callerRecord.Attributes.Contains(autoMergeFields.AutoMergeTag) && String.IsNullOrEmpty(callerRecord.GetAttributeValue<string>(autoMergeFields.AutoMergeTag))))
               return;
         }
         else
         {
            // Express mode requires AutoMergeExpressTag to be present on the caller.
            if (!callerRecord.Attributes.Contains(autoMergeFields.AutoMergeExpressTag) || (callerRecord.Attributes.Contains(autoMergeFields.AutoMergeExpressTag) && String.IsNullOrEmpty(callerRecord.GetAttributeValue<string>(autoMergeFields.AutoMergeExpressTag))))
               return;
         }


         ///Ignora se estiver desativado
         if (callerRecord.GetAttributeValue<OptionSetValue>(commonFields.StateCode).Value != 0)
         {
            // An inactive caller (statecode other than 0) is never merged; only its tags and
            // trigger are reset. The fresh entity holds just the Id, so the update leaves every
            // other column alone. callerRecord must carry StateCode, because its Value is read
            // directly.
            Entity entityToUpdate = new Entity(callerRecord.LogicalName);
            entityToUpdate.Id = callerRecord.Id;
            // Sets both tags to empty and the trigger to false on the sparse entity; the Update
            // below sends them.
            CleanAutoMergeFields(ref entityToUpdate);
            OrganizationService.Update(entityToUpdate);
         }
         else
         {
            ///Retrieves the better record that has the current tag
            mergeWinner = FetchMergeWinner(callerRecord, columnsToRetrieve, isAMExpress);
            // No active, unmerged rank-1 record with the same tag exists, so the group cannot be
            // resolved now and the caller's automerge fields are reset instead.
            if (mergeWinner == null)
            {
               // Same sparse reset as for an inactive caller, so the record no longer carries the
               // tag and the trigger.
               Entity entityToUpdate = new Entity(callerRecord.LogicalName);
               entityToUpdate.Id = callerRecord.Id;
               CleanAutoMergeFields(ref entityToUpdate);
               OrganizationService.Update(entityToUpdate);
            }
            else
            {

               ///Retrieves all records with the same tag
               mergeableRecords = RetrieveRecordsWithSameTags(contextEntityName, contextEntityIdName, mergeWinner, columnsToRetrieve, isAMExpress);
               // A winner exists but has no partners. Its tags are still cleared, and null is
               // passed so the express follow-up only revisits the winner's own former group.
               if (mergeableRecords == null || mergeableRecords.Entities == null || mergeableRecords.Entities.Count == 0)
               {
                  CleanMergeWinnerAutoMergeFields(contextEntityName, contextEntityIdName, ref mergeWinner, null, isAMExpress);
               }
               else
               {

                  ///Iterate over the records with the same tag
                  for (int i = 0; i < mergeableRecords.Entities.Count; i++)
                  {
                     // Losers arrive in ascending AutoMergeRank order. mergeWinner is passed by
                     // ref, so a value copied from an earlier loser counts as filled for later
                     // ones. For example, if rank 2 supplies a phone, rank 3's phone is no longer
                     // copied under the merge list.
                     mergeLoser = mergeableRecords.Entities[i];
                     ///Merges the from the loser record to the winner record
                     MergeEntities(ref mergeWinner, mergeLoser, mergeFieldArray, appendFieldArray, address1BlockArray, address2BlockArray, address3BlockArray);
                  }
                  // Runs after all merges so that every loser has already been updated and merged;
                  // the loser collection is passed so the express branch can revisit the groups
                  // those losers belonged to.
                  CleanMergeWinnerAutoMergeFields(contextEntityName, contextEntityIdName, ref mergeWinner, mergeableRecords, isAMExpress);
               }
            }
         }



      }

      /// <summary>
      /// Merges one loser into the winner with three service calls, in this order. First it updates
      /// the loser's automerge fields (express tag emptied, trigger false, AutoMergeWinnerId
      /// pointing at the winner). Then it updates the winner with only the fields the rules changed
      /// plus AutoMergesPerformed. Last it executes MergeRequest. Each failing step is traced with
      /// a message template and rethrown; the outer catch wraps the whole trace buffer in an
      /// InvalidPluginExecutionException.
      /// </summary>
      public void MergeEntities(ref Entity mergeWinner, Entity mergeLoser, string[] mergeFieldArray, string[] appendFieldArray, string[] address1BlockArray, string[] address2BlockArray, string[] address3BlockArray)
      {
         CrmTracing crmTracing = new CrmTracing(TracingService);
         // Reads message templates by key for the executing user; the three templates used below
         // are formatted with loser id, loser rank and winner id as their three arguments.
         BusinessMessageHelper businessMessageHelper = new BusinessMessageHelper(OrganizationService, PluginContext.UserId);

         // Primary entity name, used for the empty UpdateContent and for the winner reference
         // written onto the loser.
         string logicalName = PluginContext.PrimaryEntityName;
         try
         {

            // Sparse copies holding only an Id. Attributes are added only when a rule changes a
            // value, so each Update sends just those columns and leaves the rest of the record
            // untouched.
            Entity mergeWinnerToUpdate = new Entity(mergeWinner.LogicalName);
            mergeWinnerToUpdate.Id = mergeWinner.Id;

            // The loser's sparse entity gathers only the automerge bookkeeping written before the
            // merge.
            Entity mergeLoserToUpdate = new Entity(mergeLoser.LogicalName);
            mergeLoserToUpdate.Id = mergeLoser.Id;


            MergeRequest mergeRequest = new MergeRequest();

            // The loser becomes the subordinate and the winner the target of the platform merge;
            // the merge marks the subordinate as merged, which is why every query here filters on
            // Merged equal to false.
            mergeRequest.SubordinateId = mergeLoser.Id;
            mergeRequest.Target = mergeWinner.ToEntityReference();


            ///Merging logic
            MergingForMergeFieldList(ref mergeWinner, ref mergeLoser, ref mergeWinnerToUpdate, mergeFieldArray);
            // The rules run in a fixed order on the same winner and the same sparse update. Merge
            // fields fill empty values, append fields join text, and each address block is copied
            // as a unit. A field named in more than one list is handled by each rule in turn, and
            // a later rule sees the earlier rule's result.
            MergingForAppendFieldList(ref mergeWinner, ref mergeLoser, ref mergeWinnerToUpdate, appendFieldArray);
            MergingForAddressBlock1FieldList(ref mergeWinner, ref mergeLoser, ref mergeWinnerToUpdate, address1BlockArray);
            MergingForAddressBlock2FieldList(ref mergeWinner, ref mergeLoser, ref mergeWinnerToUpdate, address2BlockArray);
            MergingForAddressBlock3FieldList(ref mergeWinner, ref mergeLoser, ref mergeWinnerToUpdate, address3BlockArray);

            ///Adding AutoMergesPerformed attribute
            AutoMergeFields autoMergeFields = new AutoMergeFields();
            // Merge counter on the winner, raised from the value read or started at 1. Both the
            // in-memory winner and the update are set, so the count keeps rising across losers in
            // one run: a winner at 2 with three losers ends at 5.
            if (mergeWinner.Attributes.Contains(autoMergeFields.AutoMergesPerformed))
            {
               int valueToSet = mergeWinner.GetAttributeValue<int>(autoMergeFields.AutoMergesPerformed) + 1;
               mergeWinnerToUpdate.Attributes[autoMergeFields.AutoMergesPerformed] = valueToSet;
               mergeWinner.Attributes[autoMergeFields.AutoMergesPerformed] = valueToSet;
            }
            else
            {
               mergeWinner.Attributes.Add(autoMergeFields.AutoMergesPerformed, 1);
               mergeWinnerToUpdate.Attributes.Add(autoMergeFields.AutoMergesPerformed, 1);
            }

            // The empty UpdateContent makes the merge copy no field values; the winner already
            // received them through its own Update before the merge runs.
            Entity updateContent = new Entity(logicalName);

            mergeRequest.UpdateContent = updateContent;
            ///AutoMergeExpressTag
            if (mergeLoser.Attributes.Contains(autoMergeFields.AutoMergeExpressTag))
            {
               // The loser's express tag is always written as empty, whether or not it was read.
               mergeLoserToUpdate.Attributes[autoMergeFields.AutoMergeExpressTag] = string.Empty;
            }
            else
            {
               mergeLoserToUpdate.Attributes.Add(autoMergeFields.AutoMergeExpressTag, string.Empty);
            }
            ///AutoMergeTrigger
            if (mergeLoser.Attributes.Contains(autoMergeFields.AutoMergeTrigger))
            {
               // Only a true trigger is rewritten; one already false is not sent again.
               if (mergeLoser.GetAttributeValue<bool>(autoMergeFields.AutoMergeTrigger))
                  mergeLoserToUpdate.Attributes[autoMergeFields.AutoMergeTrigger] = false;
            }
            else
            {
               mergeLoserToUpdate.Attributes.Add(autoMergeFields.AutoMergeTrigger, false);
            }
            ///AutoMergeWinnerId
            if (mergeLoser.Attributes.Contains(autoMergeFields.AutoMergeWinnerId))
            {
               if (mergeLoser[autoMergeFields.AutoMergeWinnerId] != new EntityReference(logicalName, mergeWinner.Id))
                  mergeLoserToUpdate.Attributes[autoMergeFields.AutoMergeWinnerId] = new EntityReference(logicalName, mergeWinner.Id);
            }
            else
            {
               mergeLoserToUpdate.Attributes.Add(autoMergeFields.AutoMergeWinnerId, new EntityReference(logicalName, mergeWinner.Id));
            }

            ///Updating records
            string fieldName = string.Empty;
            try
            {
               // When tracing is configured for the loser location, or for all locations, the
               // loser is updated one attribute per call, which costs extra calls but pins an
               // error to a field.
               if (CheckProvideTrace(traceValues.Loser))
                  UpdateFieldByField(mergeLoserToUpdate, ref fieldName); //Trace
               else
                  OrganizationService.Update(mergeLoserToUpdate);
            }
            catch
            {
               // Logs loser id, loser AutoMergeRank (0 when it was not read) and winner id, then
               // rethrows the original exception to the outer catch.
               crmTracing.Trace(string.Format(businessMessageHelper.ReadMessage(BusinessMessageHelper.MessageName.UpdatingLoserRecordError), mergeLoser.Id, mergeLoser.GetAttributeValue<int>(autoMergeFields.AutoMergeRank), mergeWinner.Id) + fieldName);
               throw;
            }
            try
            {
               // Reset, so that the name of the last loser field written cannot appear in the
               // winner's error text.
               fieldName = string.Empty;
               // Same choice as for the loser, keyed on the winner location.
               if (CheckProvideTrace(traceValues.Winner))
                  UpdateFieldByField(mergeWinnerToUpdate, ref fieldName); //Trace
               else
                  OrganizationService.Update(mergeWinnerToUpdate);
            }
            catch
            {
               crmTracing.Trace(string.Format(businessMessageHelper.ReadMessage(BusinessMessageHelper.MessageName.UpdatingWinnerRecordError), mergeLoser.Id, mergeLoser.GetAttributeValue<int>(autoMergeFields.AutoMergeRank), mergeWinner.Id) + fieldName);
               throw;
            }
            try
            {
               // Reached only after both updates have succeeded; if either threw, no merge request
               // is sent.
               OrganizationService.Execute(mergeRequest);
            }
            catch
            {
               crmTracing.Trace(string.Format(businessMessageHelper.ReadMessage(BusinessMessageHelper.MessageName.MergingRequestError), mergeLoser.Id, mergeLoser.GetAttributeValue<int>(autoMergeFields.AutoMergeRank), mergeWinner.Id));
               throw;
            }


         }
         catch (Exception e)
         {
            // Every failure ends here, including those rethrown above. The exception message is
            // appended to the trace buffer, and the whole buffer, not the original exception,
            // becomes the message of the exception raised to the platform.
            crmTracing.Trace(e.Message);
            var trace = crmTracing.GetTraceBuffer();
            throw new InvalidPluginExecutionException(trace);
         }
      }

      /// <summary>
      /// Sends one Update per attribute, each on a new entity holding only the Id and that
      /// attribute. fieldName is set before each call, so after an exception it names the failing
      /// attribute; after success it holds the last one written. Attributes sent before a failure
      /// stay written.
      /// </summary>
      public void UpdateFieldByField(Entity entity, ref string fieldName)
      {
         Entity _entityToUpdate;
         foreach (var attribute in entity.Attributes)
         {
            fieldName = " Field:" + attribute.Key + " Error:";
            _entityToUpdate = new Entity(entity.LogicalName, entity.Id);
            _entityToUpdate[attribute.Key] = attribute.Value;
            OrganizationService.Update(_entityToUpdate);
         }
      }

      /// <summary>
      /// True when the configured Trace value equals the given location name or traceValues.All.
      /// False when there is no configuration or no Trace value. For example, Trace set to the
      /// Winner value turns on field-by-field updates for the winner only.
      /// </summary>
      public bool CheckProvideTrace(string locationName)
      {
         bool confirmation = false;

         if (UnSecureConfiguration == null || UnSecureConfiguration.Trace == null)
            return confirmation;

         if (UnSecureConfiguration.Trace == locationName || UnSecureConfiguration.Trace == traceValues.All)
            confirmation = true;

         return confirmation;
      }

      #region Private 
      /// <summary>
      /// Loser query: active, not yet merged, not the winner, the same tag as the winner for the
      /// chosen mode, and AutoMergeWinnerId still null. Results are ordered by AutoMergeRank
      /// ascending, and that order is the order in which losers are merged.
      /// </summary>
      EntityCollection RetrieveRecordsWithSameTags(string contextEntityName, string contextEntityIdName, Entity mergeWinner, string[] columnsToRetrieve, bool isAMExpress)
      {
         AutoMergeFields autoMergeFields = new AutoMergeFields();
         CommonFields commonFields = new CommonFields();

         QueryExpression queryExpression = new QueryExpression(contextEntityName);
         // NoLock lets the query read without waiting on, or taking, shared locks on the rows.
         queryExpression.NoLock = true;
         ConditionExpression conditionState = new ConditionExpression();
         conditionState.AttributeName = commonFields.StateCode;
         conditionState.Operator = ConditionOperator.Equal;
         // statecode 0 keeps only active records.
         conditionState.Values.Add(0);
         queryExpression.Criteria.AddCondition(conditionState);


         ///Retrieve repective records by Merged field
         ConditionExpression conditionMerged = new ConditionExpression();
         // Records already consumed by a platform merge are left out.
         conditionMerged.AttributeName = commonFields.Merged;
         conditionMerged.Operator = ConditionOperator.Equal;
         conditionMerged.Values.Add(false);
         queryExpression.Criteria.AddCondition(conditionMerged);

         //Excludes the winner record
         ConditionExpression conditionExcludeId = new ConditionExpression();
         // Excludes the winner by comparing the primary key with its id.
         conditionExcludeId.AttributeName = contextEntityIdName;
         conditionExcludeId.Operator = ConditionOperator.NotEqual;
         conditionExcludeId.Values.Add(mergeWinner.Id.ToString());
         queryExpression.Criteria.AddCondition(conditionExcludeId);

         ///Retrieve only the records with the same tag
         if (!isAMExpress)
         {
            ConditionExpression conditionSameTag = new ConditionExpression();
            conditionSameTag.AttributeName = autoMergeFields.AutoMergeTag;
            conditionSameTag.Operator = ConditionOperator.Equal;
            // The tag comes from the winner; it equals the caller's tag because FetchMergeWinner
            // matched on it.
            conditionSameTag.Values.Add(mergeWinner.GetAttributeValue<string>(autoMergeFields.AutoMergeTag));
            queryExpression.Criteria.AddCondition(conditionSameTag);
         }
         else
         {
            ConditionExpression conditionSameTag = new ConditionExpression();
            conditionSameTag.AttributeName = autoMergeFields.AutoMergeExpressTag;
            conditionSameTag.Operator = ConditionOperator.Equal;
            // Express mode groups records by AutoMergeExpressTag instead of AutoMergeTag.
            conditionSameTag.Values.Add(mergeWinner.GetAttributeValue<string>(autoMergeFields.AutoMergeExpressTag));
            queryExpression.Criteria.AddCondition(conditionSameTag);
         }


         ///Excludes the ones that already have a merge winner
         ConditionExpression conditionExcludeAutoMergeWinners = new ConditionExpression();
         // Records that already point to a winner were handled in an earlier merge and are
         // skipped.
         conditionExcludeAutoMergeWinners.AttributeName = autoMergeFields.AutoMergeWinnerId;
         conditionExcludeAutoMergeWinners.Operator = ConditionOperator.Null;
         queryExpression.Criteria.AddCondition(conditionExcludeAutoMergeWinners);

         OrderExpression orderByRank = new OrderExpression();
         // Ascending rank means rank 2 is merged before rank 3, and so on.
         orderByRank.AttributeName = autoMergeFields.AutoMergeRank;
         orderByRank.OrderType = OrderType.Ascending;

         // Losers need the same columns as the winner so every rule can compare both sides.
         queryExpression.ColumnSet.AddColumns(columnsToRetrieve);
         queryExpression.Orders.Add(orderByRank);

         return OrganizationService.RetrieveMultiple(queryExpression);

      }

      /// <summary>
      /// Variant used after a winner is settled. It always matches on AutoMergeTag, whatever the
      /// mode, and excludes every id in ExcludeIdList. It reads only the automerge fields, which is
      /// all AdjustRecordsLeftWithSameTags needs.
      /// </summary>
      EntityCollection RetrieveRecordsWithSameTags(string contextEntityName, string contextEntityIdName, string tag, List<Guid> ExcludeIdList)
      {
         AutoMergeFields autoMergeFields = new AutoMergeFields();
         CommonFields commonFields = new CommonFields();

         QueryExpression queryExpression = new QueryExpression(contextEntityName);
         queryExpression.NoLock = true;
         ConditionExpression conditionState = new ConditionExpression();
         conditionState.AttributeName = commonFields.StateCode;
         conditionState.Operator = ConditionOperator.Equal;
         conditionState.Values.Add(0);
         queryExpression.Criteria.AddCondition(conditionState);


         ///Retrieve repective records by Merged field
         ConditionExpression conditionMerged = new ConditionExpression();
         conditionMerged.AttributeName = commonFields.Merged;
         conditionMerged.Operator = ConditionOperator.Equal;
         conditionMerged.Values.Add(false);
         queryExpression.Criteria.AddCondition(conditionMerged);


         //Excludes the winner record
         foreach (Guid Id in ExcludeIdList)
         {
            ConditionExpression conditionExcludeId = new ConditionExpression();
            conditionExcludeId.AttributeName = contextEntityIdName;
            conditionExcludeId.Operator = ConditionOperator.NotEqual;
            conditionExcludeId.Values.Add(Id.ToString());
            queryExpression.Criteria.AddCondition(conditionExcludeId);
         }



         ///Retrieve only the records with the same tag
         ConditionExpression conditionSameTag = new ConditionExpression();
         conditionSameTag.AttributeName = autoMergeFields.AutoMergeTag;
         conditionSameTag.Operator = ConditionOperator.Equal;
         // The tag is supplied by the caller rather than read from a record, so groups other than
         // the winner's current one can be queried.
         conditionSameTag.Values.Add(tag);
         queryExpression.Criteria.AddCondition(conditionSameTag);




         ///Excludes the ones that already have a merge winner
         ConditionExpression conditionExcludeAutoMergeWinners = new ConditionExpression();
         conditionExcludeAutoMergeWinners.AttributeName = autoMergeFields.AutoMergeWinnerId;
         conditionExcludeAutoMergeWinners.Operator = ConditionOperator.Null;
         queryExpression.Criteria.AddCondition(conditionExcludeAutoMergeWinners);

         // Ascending rank puts the lowest-ranked survivor first, which is the record
         // AdjustRecordsLeftWithSameTags promotes.
         OrderExpression orderByRank = new OrderExpression();
         orderByRank.AttributeName = autoMergeFields.AutoMergeRank;
         orderByRank.OrderType = OrderType.Ascending;

         queryExpression.ColumnSet.AddColumns(new string[] { autoMergeFields.AutoMergeExpressTag, autoMergeFields.AutoMergeIgnore, autoMergeFields.AutoMergeRank, autoMergeFields.AutoMergeTag, autoMergeFields.AutoMergeTrigger, autoMergeFields.AutoMergeWinnerId });
         queryExpression.Orders.Add(orderByRank);

         return OrganizationService.RetrieveMultiple(queryExpression);

      }

      /// <summary>
      /// Clears the winner's AutoMergeTag and AutoMergeExpressTag and sets its trigger to false in
      /// one update. In express mode only, it then revisits the normal-tag groups this run touched:
      /// the winner's former AutoMergeTag and each distinct AutoMergeTag found on the merged
      /// losers. Records still left in those groups get their trigger set when one remains, or rank
      /// 1 when several remain.
      /// </summary>
      void CleanMergeWinnerAutoMergeFields(string contextEntityName, string contextEntityIdName, ref Entity mergeWinner, EntityCollection recordsWithSameTag, bool isAMExpress)
      {
         AutoMergeFields autoMergeFields = new AutoMergeFields();

         Entity mergeWinnerWithCleanFields = new Entity(mergeWinner.LogicalName);
         mergeWinnerWithCleanFields.Id = mergeWinner.Id;

         ///Backup tag
         string previousTag = string.Empty;
         if (mergeWinner.Attributes.Contains(autoMergeFields.AutoMergeTag))
         {
            previousTag = mergeWinner.GetAttributeValue<string>(autoMergeFields.AutoMergeTag);
         }

         ///Remove tag
         mergeWinnerWithCleanFields[autoMergeFields.AutoMergeTag] = string.Empty;
         // Written even when the fields are already empty; mergeWinner itself keeps its values in
         // memory.
         mergeWinnerWithCleanFields[autoMergeFields.AutoMergeExpressTag] = string.Empty;
         mergeWinnerWithCleanFields.Attributes[autoMergeFields.AutoMergeTrigger] = false;
         OrganizationService.Update(mergeWinnerWithCleanFields);



         // In normal mode the remaining groups are left exactly as they are.
         if (isAMExpress)
         {
            ///Retrive id of the records/MRP and Winner to exclude from query of each next step
            List<Guid> ExcludeIdList = new List<Guid>();
            // The winner and every loser from this run are kept out of the follow-up queries.
            ExcludeIdList.Add(mergeWinner.Id);
            if (recordsWithSameTag != null)
            {
               foreach (Entity record in recordsWithSameTag.Entities)
               {
                  ExcludeIdList.Add(record.Id);
               }
            }

            ///Adjust rank the the record with same previous tag
            if (!String.IsNullOrEmpty(previousTag))
            {
               // Records outside this run that still carry the winner's former AutoMergeTag.
               EntityCollection recordsLeftWithPreviousTag = RetrieveRecordsWithSameTags(contextEntityName, contextEntityIdName, previousTag, ExcludeIdList);
               if (recordsLeftWithPreviousTag != null && recordsLeftWithPreviousTag.Entities != null && recordsLeftWithPreviousTag.Entities.Count > 0)
               {
                  AdjustRecordsLeftWithSameTags(recordsLeftWithPreviousTag);
               }
            }

            if (recordsWithSameTag != null && recordsWithSameTag.Entities != null && recordsWithSameTag.Entities.Count > 0)
            {
               // Tracks tags already handled, so a group shared by several losers is queried and
               // adjusted only once: losers tagged A, A and B give two queries.
               List<string> tagsHandled = new List<string>();
               foreach (Entity record in recordsWithSameTag.Entities)
               {
                  // Losers without an AutoMergeTag belong to no normal group and are skipped.
                  if (record.Contains(autoMergeFields.AutoMergeTag) && !String.IsNullOrEmpty(record.GetAttributeValue<string>(autoMergeFields.AutoMergeTag)))
                  {
                     if (tagsHandled.Contains(record.GetAttributeValue<string>(autoMergeFields.AutoMergeTag)))
                        continue;
                     tagsHandled.Add(record.GetAttributeValue<string>(autoMergeFields.AutoMergeTag));
                     EntityCollection recordsLeftWithPreviousTag = RetrieveRecordsWithSameTags(contextEntityName, contextEntityIdName, record.GetAttributeValue<string>(autoMergeFields.AutoMergeTag), ExcludeIdList);
                     if (recordsLeftWithPreviousTag != null && recordsLeftWithPreviousTag.Entities != null && recordsLeftWithPreviousTag.Entities.Count > 0)
                     {
                        AdjustRecordsLeftWithSameTags(recordsLeftWithPreviousTag);
                     }
                  }
               }
            }
         }
      }

      /// <summary>
      /// Expects at least one record in ascending rank order; both callers check Count above 0.
      /// With exactly one left it sets that record's trigger to true. With two or more it sets the
      /// first record's AutoMergeRank to 1, so FetchMergeWinner can find a winner there. The other
      /// records keep their ranks.
      /// </summary>
      void AdjustRecordsLeftWithSameTags(EntityCollection recordsLeftWithSameTags)
      {
         AutoMergeFields autoMergeFields = new AutoMergeFields();

         if (recordsLeftWithSameTags.Entities.Count == 1)
         {
            Entity entityToUpdate = new Entity(recordsLeftWithSameTags.Entities[0].LogicalName);
            entityToUpdate.Id = recordsLeftWithSameTags.Entities[0].Id;
            entityToUpdate[autoMergeFields.AutoMergeTrigger] = true;
            OrganizationService.Update(entityToUpdate);
         }
         else
         {
            Entity entityToUpdate = new Entity(recordsLeftWithSameTags.Entities[0].LogicalName);
            entityToUpdate.Id = recordsLeftWithSameTags.Entities[0].Id;
            entityToUpdate[autoMergeFields.AutoMergeRank] = 1;
            OrganizationService.Update(entityToUpdate);
         }

      }

      /// <summary>
      /// Fill-empty rule. For each listed field, the loser's value is copied when the loser has a
      /// non-null value and the winner lacks the field or holds null. When the winner already holds
      /// a value, that value is kept, except that a lookup on the winner pointing at this loser is
      /// set to null. Every change goes to both the in-memory winner and the sparse update.
      /// </summary>
      void MergingForMergeFieldList(ref Entity mergeWinner, ref Entity mergeLoser, ref Entity mergeWinnerToUpdate, string[] mergeFieldArray)
      {
         string fieldName = string.Empty;
         for (int i = 0; i < mergeFieldArray.Length; i++)
         {
            fieldName = mergeFieldArray[i];
            if (mergeLoser.Contains(fieldName) && mergeLoser.Attributes[fieldName] != null && (!mergeWinner.Contains(fieldName) || (mergeWinner.Contains(fieldName) && mergeWinner.Attributes[fieldName] == null)))
            {
               // A lookup on the loser that references the winner would make the winner its own
               // parent, so that field is left out.
               if (ThereIsLoopInHierarchy(mergeWinner, mergeLoser, fieldName))
                  continue;
               if (mergeWinner.Attributes.Contains(fieldName))
               {
                  if (ThereIsDifference(mergeWinner, mergeLoser, fieldName))
                  {
                     mergeWinner[fieldName] = mergeLoser[fieldName];
                     mergeWinnerToUpdate[fieldName] = mergeLoser[fieldName];
                  }
               }
               else
               {
                  // The winner did not read the field at all, so the loser's value is copied
                  // without comparison.
                  mergeWinner[fieldName] = mergeLoser[fieldName];
                  mergeWinnerToUpdate[fieldName] = mergeLoser[fieldName];
               }
            }
            else if (mergeWinner.Contains(fieldName) && mergeWinner.Attributes[fieldName] != null)
            {
               // The loser is about to be merged away, so a reference from the winner to it is
               // removed.
               if (CheckParentialFieldEqualToLoser(mergeWinner, mergeLoser, fieldName))
               {
                  mergeWinner[fieldName] = null;
                  mergeWinnerToUpdate[fieldName] = null;
               }
            }
         }
      }

      /// <summary>
      /// True only when the winner's value is an EntityReference whose Id and LogicalName both
      /// match the loser. A missing field, another type or a null entity gives false. The caller
      /// has already made sure the value is non-null before GetType is called.
      /// </summary>
      bool CheckParentialFieldEqualToLoser(Entity winner, Entity loser, string fieldName)
      {
         bool isEqual = false;
         if (winner == null || loser == null)
            return isEqual;
         if (!winner.Contains(fieldName))
            return isEqual;
         var type = winner[fieldName].GetType();
         if (type == typeof(EntityReference))
         {
            if (winner.GetAttributeValue<EntityReference>(fieldName).Id == loser.Id && winner.GetAttributeValue<EntityReference>(fieldName).LogicalName == loser.LogicalName)
               isEqual = true;
         }
         return isEqual;
      }

      /// <summary>
      /// Append rule. When the winner has no value, the loser's value is copied as in the merge
      /// list. When both hold differing strings, they are joined as winner text,
      /// CommonValues.VerticalBarWithSpace, loser text, and cut to the attribute's MaxLength. A
      /// non-string value already on the winner is kept. Each loser in a run appends again, so the
      /// text grows in rank order.
      /// </summary>
      void MergingForAppendFieldList(ref Entity mergeWinner, ref Entity mergeLoser, ref Entity mergeWinnerToUpdate, string[] appendFieldArray)
      {
         string fieldName = string.Empty;
         CommonValues commonValues = new CommonValues();
         for (int i = 0; i < appendFieldArray.Length; i++)
         {
            fieldName = appendFieldArray[i];
            if (mergeLoser.Contains(fieldName) && mergeLoser.Attributes[fieldName] != null)
            {
               if (!mergeWinner.Contains(fieldName) || (mergeWinner.Contains(fieldName) && mergeWinner.Attributes[fieldName] == null))
               {
                  if (mergeWinner.Attributes.Contains(fieldName))
                  {
                     if (ThereIsDifference(mergeWinner, mergeLoser, fieldName))
                     {
                        mergeWinner[fieldName] = mergeLoser[fieldName];
                        mergeWinnerToUpdate[fieldName] = mergeLoser[fieldName];
                     }
                  }
                  else
                  {
                     mergeWinner[fieldName] = mergeLoser[fieldName];
                     mergeWinnerToUpdate[fieldName] = mergeLoser[fieldName];
                  }
               }
               else
               {
                  // Only string values are appended; each differing field and loser costs one
                  // metadata request to learn the length limit.
                  if (mergeWinner[fieldName].GetType() == typeof(string))
                  {
                     if (ThereIsDifference(mergeWinner, mergeLoser, fieldName))
                     {
                        // Int32.MinValue means no limit was found. An attribute that is neither
                        // String nor Memo, or has no MaxLength, is skipped rather than appended
                        // without a bound.
                        int maxLength = Int32.MinValue;
                        AttributeMetadata attributeMetadata = RetrieveAttributeMetadata(mergeWinner.LogicalName, fieldName);
                        if (attributeMetadata.AttributeType != null)
                        {
                           if (attributeMetadata.AttributeType == AttributeTypeCode.String)
                           {
                              StringAttributeMetadata _attributeMetadata = (StringAttributeMetadata)attributeMetadata;
                              if (_attributeMetadata.MaxLength != null)
                                 maxLength = (int)_attributeMetadata.MaxLength;
                           }
                           else if (attributeMetadata.AttributeType == AttributeTypeCode.Memo)
                           {
                              MemoAttributeMetadata _attributeMetadata = (MemoAttributeMetadata)attributeMetadata;
                              if (_attributeMetadata.MaxLength != null)
                                 maxLength = (int)_attributeMetadata.MaxLength;
                           }
                        }
                        if (maxLength == Int32.MinValue)
                        {
                           continue;
                        }
                        // For example, winner "Rua 1" and loser "Rua 2" (five characters each)
                        // with a separator of length s give 10+s characters. With MaxLength 8 only
                        // the first 8 are kept, so the loser's text is cut first.
                        string appendedValue = mergeWinner[fieldName]?.ToString() + commonValues.VerticalBarWithSpace + mergeLoser[fieldName]?.ToString();
                        if (appendedValue.Length > maxLength)
                           appendedValue = appendedValue.Substring(0, maxLength);

                        mergeWinner[fieldName] = appendedValue;
                        mergeWinnerToUpdate[fieldName] = appendedValue;
                     }
                  }
               }
            }
         }
      }

      /// <summary>
      /// Block rule. The first field of the array is the control field. The block is taken over
      /// only when the loser has that field non-null and the winner lacks it or holds null. Then
      /// every field of the block is made to match the loser: non-null loser values are copied, and
      /// fields the loser lacks or holds null are set to null on the winner if the winner read
      /// them. This keeps one address from mixing parts of two records. A null or empty array does
      /// nothing.
      /// </summary>
      void MergingForAddressBlock1FieldList(ref Entity mergeWinner, ref Entity mergeLoser, ref Entity mergeWinnerToUpdate, string[] addressBlock1Array)
      {
         string fieldName = string.Empty;
         string controlFieldName = string.Empty;


         if (addressBlock1Array != null && addressBlock1Array.Length > 0)
         {
            controlFieldName = addressBlock1Array[0];
            // Control check: when the winner already has this field, its whole block is kept
            // unchanged.
            if (mergeLoser.Contains(controlFieldName) && mergeLoser.Attributes[controlFieldName] != null && (!mergeWinner.Contains(controlFieldName) || (mergeWinner.Contains(controlFieldName) && mergeWinner.Attributes[controlFieldName] == null)))
            {
               for (int i = 0; i < addressBlock1Array.Length; i++)
               {
                  fieldName = addressBlock1Array[i];
                  if (mergeLoser.Contains(fieldName) && mergeLoser[fieldName] != null)
                  {
                     if (mergeWinner.Attributes.Contains(fieldName))
                     {
                        if (ThereIsDifference(mergeWinner, mergeLoser, fieldName))
                        {
                           mergeWinner[fieldName] = mergeLoser[fieldName];
                           mergeWinnerToUpdate[fieldName] = mergeLoser[fieldName];
                        }
                     }
                     else
                     {
                        mergeWinner[fieldName] = mergeLoser[fieldName];
                        mergeWinnerToUpdate[fieldName] = mergeLoser[fieldName];
                     }
                  }
                  else
                  {
                     // For example, if the loser has street and city but no postcode, the winner's
                     // postcode is set to null when it was read, so the block matches the loser.
                     if (mergeWinner.Attributes.Contains(fieldName))
                     {
                        mergeWinner[fieldName] = null;
                        mergeWinnerToUpdate[fieldName] = null;
                     }
                  }
               }
            }
         }
      }

      /// <summary>
      /// Same block rule as MergingForAddressBlock1FieldList, applied to the second block's array
      /// and its own control field.
      /// </summary>
      void MergingForAddressBlock2FieldList(ref Entity mergeWinner, ref Entity mergeLoser, ref Entity mergeWinnerToUpdate, string[] addressBlock2Array)
      {
         string fieldName = string.Empty;
         string controlFieldName = string.Empty;


         if (addressBlock2Array != null && addressBlock2Array.Length > 0)
         {
            controlFieldName = addressBlock2Array[0];
            if (mergeLoser.Contains(controlFieldName) && mergeLoser.Attributes[controlFieldName] != null && (!mergeWinner.Contains(controlFieldName) || (mergeWinner.Contains(controlFieldName) && mergeWinner.Attributes[controlFieldName] == null)))
            {
               for (int i = 0; i < addressBlock2Array.Length; i++)
               {
                  fieldName = addressBlock2Array[i];
                  if (mergeLoser.Contains(fieldName) && mergeLoser[fieldName] != null)
                  {
                     if (mergeWinner.Attributes.Contains(fieldName))
                     {
                        if (ThereIsDifference(mergeWinner, mergeLoser, fieldName))
                        {
                           mergeWinner[fieldName] = mergeLoser[fieldName];
                           mergeWinnerToUpdate[fieldName] = mergeLoser[fieldName];
                        }
                     }
                     else
                     {
                        mergeWinner[fieldName] = mergeLoser[fieldName];
                        mergeWinnerToUpdate[fieldName] = mergeLoser[fieldName];
                     }
                  }
                  else
                  {
                     if (mergeWinner.Attributes.Contains(fieldName))
                     {
                        mergeWinner[fieldName] = null;
                        mergeWinnerToUpdate[fieldName] = null;
                     }
                  }
               }
            }
         }

      }

      /// <summary>
      /// Same block rule as MergingForAddressBlock1FieldList, applied to the third block's array
      /// and its own control field.
      /// </summary>
      void MergingForAddressBlock3FieldList(ref Entity mergeWinner, ref Entity mergeLoser, ref Entity mergeWinnerToUpdate, string[] addressBlock3Array)
      {
         string fieldName = string.Empty;
         string controlFieldName = string.Empty;


         if (addressBlock3Array != null && addressBlock3Array.Length > 0)
         {
            controlFieldName = addressBlock3Array[0];
            if (mergeLoser.Contains(controlFieldName) && mergeLoser.Attributes[controlFieldName] != null && (!mergeWinner.Contains(controlFieldName) || (mergeWinner.Contains(controlFieldName) && mergeWinner.Attributes[controlFieldName] == null)))
            {
               for (int i = 0; i < addressBlock3Array.Length; i++)
               {
                  fieldName = addressBlock3Array[i];
                  if (mergeLoser.Contains(fieldName) && mergeLoser[fieldName] != null)
                  {
                     if (mergeWinner.Attributes.Contains(fieldName))
                     {
                        if (ThereIsDifference(mergeWinner, mergeLoser, fieldName))
                        {
                           mergeWinner[fieldName] = mergeLoser[fieldName];
                           mergeWinnerToUpdate[fieldName] = mergeLoser[fieldName];
                        }
                     }
                     else
                     {
                        mergeWinner[fieldName] = mergeLoser[fieldName];
                        mergeWinnerToUpdate[fieldName] = mergeLoser[fieldName];
                     }
                  }
                  else
                  {
                     if (mergeWinner.Attributes.Contains(fieldName))
                     {
                        mergeWinner[fieldName] = null;
                        mergeWinnerToUpdate[fieldName] = null;
                     }
                  }
               }
            }
         }

      }
      #endregion

      #region AutoMergeConfiguration

      /// <summary>
      /// Returns active configuration records of the given list type. For every type except
      /// LicenseKey it also filters on EntityName, so licence records match whatever entityName is
      /// passed. Callers turn the FieldList values into names with GetFieldList.
      /// </summary>
      public EntityCollection FetchAutoMergeConfiguration(string entityName, AutoMergeConfiguration.ListTypeEnum listType)
      {
         QueryExpression queryExpression = new QueryExpression();
         queryExpression.NoLock = true;

         AutoMergeConfiguration autoMergeConfiguration = new AutoMergeConfiguration();
         queryExpression.EntityName = autoMergeConfiguration.LogicalName;

         queryExpression.ColumnSet.AddColumns(new string[]
         {
            autoMergeConfiguration.EntityName,
            autoMergeConfiguration.FieldList,
            autoMergeConfiguration.ListType,
            autoMergeConfiguration.StateCode
         });

         queryExpression.Criteria.AddCondition(autoMergeConfiguration.StateCode, ConditionOperator.Equal, 0);

         queryExpression.Criteria.AddCondition(autoMergeConfiguration.ListType, ConditionOperator.Equal, (int)listType);

         if (listType != AutoMergeConfiguration.ListTypeEnum.LicenseKey)
         {
            queryExpression.Criteria.AddCondition(autoMergeConfiguration.EntityName, ConditionOperator.Equal, entityName);
         }

         return OrganizationService.RetrieveMultiple(queryExpression);
      }

      /// <summary>
      /// True when at least one active configuration record of list type 4 names the plugin's
      /// primary entity. TopCount 1 stops after the first match, since only existence matters.
      /// </summary>
      public bool IsEntityBeingWathed()
      {
         string contextEntityName = PluginContext.PrimaryEntityName;

         QueryExpression queryExpression = new QueryExpression();
         AutoMergeConfiguration autoMergeConfiguration = new AutoMergeConfiguration();

         queryExpression.EntityName = autoMergeConfiguration.LogicalName;
         queryExpression.NoLock = true;
         queryExpression.ColumnSet.AddColumns(new string[]
         {
            autoMergeConfiguration.EntityName,
            autoMergeConfiguration.StateCode,
            autoMergeConfiguration.ListType
         });

         queryExpression.Criteria.AddCondition(autoMergeConfiguration.StateCode, ConditionOperator.Equal, 0);

         queryExpression.Criteria.AddCondition(autoMergeConfiguration.ListType, ConditionOperator.Equal, (int)AutoMergeConfiguration.ListTypeEnum.WatchFieldList);

         queryExpression.Criteria.AddCondition(autoMergeConfiguration.EntityName, ConditionOperator.Equal, contextEntityName);

         queryExpression.TopCount = 1;

         EntityCollection results = OrganizationService.RetrieveMultiple(queryExpression);

         if (results != null && results.Entities != null && results.Entities.Count > 0)
         {
            return true;
         }
         else
            return false;
      }

      /// <summary>
      /// Check config list: Merge field list, Append field list, Address field list, Preservation field list, LicenseKey
      /// </summary>
      /// <param name="autoMergeFieldListCollection"></param>
      /// <returns></returns>
      public List<string> GetFieldList(EntityCollection autoMergeFieldListCollection)
      {
         // A null collection, a null entity list or no records all give an empty list.
         if (autoMergeFieldListCollection == null)
            return new List<string>();

         if (autoMergeFieldListCollection.Entities == null)
            return new List<string>();

         if (autoMergeFieldListCollection.Entities.Count < 1)
            return new List<string>();

         List<string> fieldList = new List<string>();

         AutoMergeConfiguration autoMergeConfiguration = new AutoMergeConfiguration();

         foreach (Entity entity in autoMergeFieldListCollection.Entities)
         {
            if (entity.Contains(autoMergeConfiguration.FieldList) && entity[autoMergeConfiguration.FieldList] != null)
            {
               // Removes every space and splits on commas, dropping empty entries: "name,
               // phone,,email" gives name, phone, email. Lists from several records are
               // concatenated and duplicates are kept.
               fieldList.AddRange(entity.GetAttributeValue<string>(autoMergeConfiguration.FieldList).Replace(" ", "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            }
         }

         return fieldList;
      }


      #endregion

      /// <summary>
      /// Winner query: active, not merged, the same tag as the caller for the chosen mode, no
      /// AutoMergeWinnerId, and AutoMergeRank exactly 1; the caller itself can match. When several
      /// records share rank 1, the first returned row is used. Returns null when none has rank 1.
      /// callerRecord must contain the tag attribute for the mode, which CopyFieldsAndMerge has
      /// checked.
      /// </summary>
      public Entity FetchMergeWinner(Entity callerRecord, string[] columnsToRetrieve, bool isAMExpress)
      {
         // Primary key name built from the logical name plus "id", the same form ReSort and Ignore
         // use.
         string contextEntityIdName = callerRecord.LogicalName + "id";

         AutoMergeFields autoMergeFields = new AutoMergeFields();

         QueryExpression queryExpression = new QueryExpression(callerRecord.LogicalName);
         queryExpression.NoLock = true;
         ConditionExpression conditionState = new ConditionExpression();
         conditionState.AttributeName = "statecode";
         conditionState.Operator = ConditionOperator.Equal;
         conditionState.Values.Add(0);
         queryExpression.Criteria.AddCondition(conditionState);


         ///Retrieve repective records by Merged field
         ConditionExpression conditionMerged = new ConditionExpression();
         conditionMerged.AttributeName = "merged";
         conditionMerged.Operator = ConditionOperator.Equal;
         conditionMerged.Values.Add(false);
         queryExpression.Criteria.AddCondition(conditionMerged);

         ///Retrieve only the records with the same tag
         if (!isAMExpress)
         {
            ConditionExpression conditionSameTag = new ConditionExpression();
            conditionSameTag.AttributeName = autoMergeFields.AutoMergeTag;
            conditionSameTag.Operator = ConditionOperator.Equal;
            conditionSameTag.Values.Add(callerRecord.Attributes[autoMergeFields.AutoMergeTag].ToString());
            queryExpression.Criteria.AddCondition(conditionSameTag);
         }
         else
         {
            ConditionExpression conditionSameTag = new ConditionExpression();
            conditionSameTag.AttributeName = autoMergeFields.AutoMergeExpressTag;
            conditionSameTag.Operator = ConditionOperator.Equal;
            conditionSameTag.Values.Add(callerRecord.Attributes[autoMergeFields.AutoMergeExpressTag].ToString());
            queryExpression.Criteria.AddCondition(conditionSameTag);
         }




         ///Excludes the ones that already have a merge winner
         ConditionExpression conditionExcludeAutoMergeWinners = new ConditionExpression();
         conditionExcludeAutoMergeWinners.AttributeName = autoMergeFields.AutoMergeWinnerId;
         conditionExcludeAutoMergeWinners.Operator = ConditionOperator.Null;
         queryExpression.Criteria.AddCondition(conditionExcludeAutoMergeWinners);

         ///Retrieve only rank 1
         ConditionExpression conditionRank = new ConditionExpression();
         conditionRank.AttributeName = autoMergeFields.AutoMergeRank;
         conditionRank.Operator = ConditionOperator.Equal;
         conditionRank.Values.Add(1);
         // Only the record holding rank 1 in the group can become the winner.
         queryExpression.Criteria.AddCondition(conditionRank);


         queryExpression.ColumnSet.AddColumns(columnsToRetrieve);

         EntityCollection results = OrganizationService.RetrieveMultiple(queryExpression);

         if (results != null && results.Entities != null && results.Entities.Count > 0)
         {
            return results.Entities[0];
         }
         else
            return null;
      }

      /// <summary>
      /// Renumbers a group after a rank change. Records in the caller's AutoMergeTag group (active,
      /// unmerged, no winner, not the caller) whose rank is below previousRank get ranks 2, 3 and
      /// so on, in their current ascending order. Records at or above previousRank, and the caller,
      /// are untouched. For example, previousRank 4 with others at 1, 2 and 3 gives them 2, 3 and
      /// 4, leaving rank 1 free.
      /// </summary>
      public void ReSort(Entity callerRecord, int previousRank)
      {
         string contextEntityName = PluginContext.PrimaryEntityName;

         AutoMergeFields autoMergeFields = new AutoMergeFields();
         // Without a rank or a tag on the caller there is no group to renumber.
         if (!callerRecord.Attributes.Contains(autoMergeFields.AutoMergeRank) || (callerRecord.Attributes.Contains(autoMergeFields.AutoMergeRank) && callerRecord.Attributes[autoMergeFields.AutoMergeRank] == null))
            return;
         if (!callerRecord.Attributes.Contains(autoMergeFields.AutoMergeTag) || (callerRecord.Attributes.Contains(autoMergeFields.AutoMergeTag) && callerRecord.Attributes[autoMergeFields.AutoMergeTag] == null))
            return;

         QueryExpression queryExpression = new QueryExpression(contextEntityName);
         queryExpression.NoLock = true;
         ConditionExpression conditionState = new ConditionExpression();
         conditionState.AttributeName = "statecode";
         conditionState.Operator = ConditionOperator.Equal;
         conditionState.Values.Add(0);
         queryExpression.Criteria.AddCondition(conditionState);


         ///Retrieve repective records by Merged field
         ConditionExpression conditionMerged = new ConditionExpression();
         conditionMerged.AttributeName = "merged";
         conditionMerged.Operator = ConditionOperator.Equal;
         conditionMerged.Values.Add(false);
         queryExpression.Criteria.AddCondition(conditionMerged);

         ///Retrieve only the records with the same tag
         ConditionExpression conditionSameTag = new ConditionExpression();
         conditionSameTag.AttributeName = autoMergeFields.AutoMergeTag;
         conditionSameTag.Operator = ConditionOperator.Equal;
         conditionSameTag.Values.Add(callerRecord.Attributes[autoMergeFields.AutoMergeTag].ToString());
         queryExpression.Criteria.AddCondition(conditionSameTag);

         ///Excludes the ones that already have a merge winner
         ConditionExpression conditionExcludeAutoMergeWinners = new ConditionExpression();
         conditionExcludeAutoMergeWinners.AttributeName = autoMergeFields.AutoMergeWinnerId;
         conditionExcludeAutoMergeWinners.Operator = ConditionOperator.Null;
         queryExpression.Criteria.AddCondition(conditionExcludeAutoMergeWinners);


         ///Retrieve only the ranks below the previous rank
         ConditionExpression conditionsEqualToPrevious = new ConditionExpression();
         // LessThan previousRank picks only the records that rank ahead of the caller's former
         // position.
         conditionsEqualToPrevious.AttributeName = autoMergeFields.AutoMergeRank;
         conditionsEqualToPrevious.Operator = ConditionOperator.LessThan;
         conditionsEqualToPrevious.Values.Add(previousRank);
         queryExpression.Criteria.AddCondition(conditionsEqualToPrevious);

         ///Excludes the own record
         string contextEntityIdName = contextEntityName + "id";
         ConditionExpression conditionExcludeId = new ConditionExpression();
         conditionExcludeId.AttributeName = contextEntityIdName;
         conditionExcludeId.Operator = ConditionOperator.NotEqual;
         conditionExcludeId.Values.Add(callerRecord.Id.ToString());
         queryExpression.Criteria.AddCondition(conditionExcludeId);


         // Only the automerge fields are needed, because just the rank is checked and written.
         queryExpression.ColumnSet.AddColumns(GenerateColumns());
         queryExpression.AddOrder(autoMergeFields.AutoMergeRank, OrderType.Ascending);
         EntityCollection results = OrganizationService.RetrieveMultiple(queryExpression);


         if (results == null || results.Entities == null || results.Entities.Count <= 0)
         { }
         else
         {
            // Numbering starts at 2; each record that returned a rank uses the next number in
            // turn.
            int startRankWith = 2;
            foreach (Entity entity in results.Entities)
            {
               Entity entityToUpdate = new Entity(entity.LogicalName);
               entityToUpdate.Id = entity.Id;
               if (entity.Attributes.Contains(autoMergeFields.AutoMergeRank))
               {
                  entityToUpdate[autoMergeFields.AutoMergeRank] = startRankWith;
                  OrganizationService.Update(entityToUpdate);
                  startRankWith = startRankWith + 1;
               }
            }
         }
      }

      /// <summary>
      /// Takes the caller out of its AutoMergeTag group and renumbers the others. Other active,
      /// unmerged, winner-less records in the group that are not ignored get ranks 1, 2, 3 and so
      /// on in ascending order. When none remain, the caller's tag is cleared and AutoMergeIgnore
      /// is reset to false. When exactly one remains, that record also loses its tag and its ignore
      /// flag, since a group of one has nothing to merge.
      /// </summary>
      public void Ignore(Entity callerRecord)
      {
         string contextEntityName = PluginContext.PrimaryEntityName;

         AutoMergeFields autoMergeFields = new AutoMergeFields();
         if (!callerRecord.Attributes.Contains(autoMergeFields.AutoMergeRank) || (callerRecord.Attributes.Contains(autoMergeFields.AutoMergeRank) && callerRecord.Attributes[autoMergeFields.AutoMergeRank] == null))
            return;
         if (!callerRecord.Attributes.Contains(autoMergeFields.AutoMergeTag) || (callerRecord.Attributes.Contains(autoMergeFields.AutoMergeTag) && callerRecord.Attributes[autoMergeFields.AutoMergeTag] == null))
            return;

         QueryExpression queryExpression = new QueryExpression(contextEntityName);
         queryExpression.NoLock = true;
         ConditionExpression conditionState = new ConditionExpression();
         conditionState.AttributeName = "statecode";
         conditionState.Operator = ConditionOperator.Equal;
         conditionState.Values.Add(0);
         queryExpression.Criteria.AddCondition(conditionState);


         ///Retrieve repective records by Merged field
         ConditionExpression conditionMerged = new ConditionExpression();
         conditionMerged.AttributeName = "merged";
         conditionMerged.Operator = ConditionOperator.Equal;
         conditionMerged.Values.Add(false);
         queryExpression.Criteria.AddCondition(conditionMerged);

         ///Retrieve only the records with the same tag
         ConditionExpression conditionSameTag = new ConditionExpression();
         conditionSameTag.AttributeName = autoMergeFields.AutoMergeTag;
         conditionSameTag.Operator = ConditionOperator.Equal;
         conditionSameTag.Values.Add(callerRecord.Attributes[autoMergeFields.AutoMergeTag].ToString());
         queryExpression.Criteria.AddCondition(conditionSameTag);



         ///Excludes the ones that already have a merge winner
         ConditionExpression conditionExcludeAutoMergeWinners = new ConditionExpression();
         conditionExcludeAutoMergeWinners.AttributeName = autoMergeFields.AutoMergeWinnerId;
         conditionExcludeAutoMergeWinners.Operator = ConditionOperator.Null;
         queryExpression.Criteria.AddCondition(conditionExcludeAutoMergeWinners);

         ///Excludes the ones that is ignored
         ConditionExpression conditionExcludeIgnoreds = new ConditionExpression();
         // Records already flagged as ignored take no part in the renumbering.
         conditionExcludeIgnoreds.AttributeName = autoMergeFields.AutoMergeIgnore;
         conditionExcludeIgnoreds.Operator = ConditionOperator.NotEqual;
         conditionExcludeIgnoreds.Values.Add(true);
         queryExpression.Criteria.AddCondition(conditionExcludeIgnoreds);


         ///Excludes the own record
         string contextEntityIdName = contextEntityName + "id";
         ConditionExpression conditionExcludeId = new ConditionExpression();
         conditionExcludeId.AttributeName = contextEntityIdName;
         conditionExcludeId.Operator = ConditionOperator.NotEqual;
         conditionExcludeId.Values.Add(callerRecord.Id.ToString());
         queryExpression.Criteria.AddCondition(conditionExcludeId);


         queryExpression.ColumnSet.AddColumns(GenerateColumns());
         queryExpression.AddOrder(autoMergeFields.AutoMergeRank, OrderType.Ascending);
         EntityCollection results = OrganizationService.RetrieveMultiple(queryExpression);


         // Nobody is left to group with, so the caller is fully released: tag cleared and ignore
         // flag reset.
         if (results == null || results.Entities == null || results.Entities.Count <= 0)
         {
            Entity entityToUpdate = new Entity(callerRecord.LogicalName);
            entityToUpdate.Id = callerRecord.Id;
            entityToUpdate[autoMergeFields.AutoMergeTag] = null;
            entityToUpdate[autoMergeFields.AutoMergeIgnore] = false;
            OrganizationService.Update(entityToUpdate);
         }
         else
         {
            // For example, remaining ranks 2, 3 and 5 become 1, 2 and 3.
            int startRankWith = 1;
            foreach (Entity entity in results.Entities)
            {
               Entity entityToUpdate = new Entity(entity.LogicalName);
               entityToUpdate.Id = entity.Id;
               if (entity.Attributes.Contains(autoMergeFields.AutoMergeRank))
               {
                  entityToUpdate[autoMergeFields.AutoMergeRank] = startRankWith;
                  // A single survivor has no partner, so its tag and ignore flag are cleared along
                  // with its new rank.
                  if (results.Entities.Count == 1)
                  {
                     entityToUpdate[autoMergeFields.AutoMergeTag] = null;
                     entityToUpdate[autoMergeFields.AutoMergeIgnore] = false;
                  }
                  OrganizationService.Update(entityToUpdate);
                  startRankWith = startRankWith + 1;
               }
            }

            // Runs after the renumbering and clears only the caller's tag; its ignore flag is left
            // as it was.
            Entity winner = new Entity(callerRecord.LogicalName);
            winner.Id = callerRecord.Id;
            winner.Attributes[autoMergeFields.AutoMergeTag] = null;

            OrganizationService.Update(winner);
         }
      }

      /// <summary>
      /// Sets both tags to empty strings and the trigger to false on the given entity, overwriting
      /// or adding each key. The caller still has to send the Update.
      /// </summary>
      void CleanAutoMergeFields(ref Entity entity)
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
      /// Reads the entity's published attribute metadata (RetrieveAsIfPublished false) and returns
      /// the SchemaName of every attribute whose IsValidForUpdate is true, sorted. Returns null
      /// when the response, its metadata or its attribute list is missing, and an empty list when
      /// no attribute is updatable. SchemaName keeps its casing, which is why the removal helpers
      /// lower-case before comparing.
      /// </summary>
      public List<string> FetchEntityValidForUpdateFields(string entityName)
      {
         RetrieveEntityRequest retrieveEntityRequest = new RetrieveEntityRequest();
         retrieveEntityRequest.EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Attributes;
         retrieveEntityRequest.LogicalName = entityName;
         retrieveEntityRequest.RetrieveAsIfPublished = false;

         RetrieveEntityResponse response = (RetrieveEntityResponse)OrganizationService.Execute(retrieveEntityRequest);

         if (response == null)
            return null;

         if (response.EntityMetadata == null)
            return null;

         if (response.EntityMetadata.Attributes == null)
            return null;

         List<string> result = new List<string>();
         foreach (Microsoft.Xrm.Sdk.Metadata.AttributeMetadata attributeMetadata in response.EntityMetadata.Attributes)
         {
            if (attributeMetadata.IsValidForUpdate == true)
            {
               result.Add(attributeMetadata.SchemaName);
            }
         }

         if (result != null && result.Count > 0)
         {
            result.Sort();
         }

         return result;
      }

      /// <summary>
      /// One request per call for the published metadata of a single attribute; null when the
      /// response or its metadata is missing. MergingForAppendFieldList reads AttributeType and
      /// MaxLength from the result.
      /// </summary>
      public AttributeMetadata RetrieveAttributeMetadata(string entityName, string fieldName)
      {
         RetrieveAttributeRequest retrieveAttributeRequest = new RetrieveAttributeRequest();
         retrieveAttributeRequest.EntityLogicalName = entityName;
         retrieveAttributeRequest.LogicalName = fieldName;
         retrieveAttributeRequest.RetrieveAsIfPublished = false;

         RetrieveAttributeResponse response = (RetrieveAttributeResponse)OrganizationService.Execute(retrieveAttributeRequest);

         if (response == null)
            return null;

         if (response.AttributeMetadata == null)
            return null;

         return response.AttributeMetadata;

      }

      /// <summary>
      /// Removes from sourceList one occurrence of each name in removeList, ignoring case. Returns
      /// with sourceList unchanged if either list is null or empty. For example, ["Name","Phone"]
      /// minus ["phone"] gives ["name"].
      /// </summary>
      public void RemoveItems(ref List<string> sourceList, List<string> removeList)
      {
         if (sourceList == null || sourceList.Count <= 0)
            return;
         if (removeList == null || removeList.Count <= 0)
            return;

         // ConvertAll builds a new list, so the caller's variable is pointed at a lower-cased
         // copy, even when nothing matches, and the list object first passed in stays as it was.
         sourceList = sourceList.ConvertAll(p => p.ToLower());
         removeList = removeList.ConvertAll(p => p.ToLower());
         foreach (string p in removeList)
         {
            if (sourceList.Contains(p))
            {
               sourceList.Remove(p);
            }
         }
      }

      /// <summary>
      /// Single-name form of the list overload: the caller's variable gets a lower-cased copy, and
      /// the first case-insensitive match is removed from it.
      /// </summary>
      public void RemoveItems(ref List<string> sourceList, string removeItem)
      {
         if (sourceList == null || sourceList.Count <= 0)
            return;
         if (string.IsNullOrEmpty(removeItem))
            return;

         sourceList = sourceList.ConvertAll(p => p.ToLower());
         removeItem = removeItem.ToLower();
         sourceList.Remove(removeItem);
      }

      /// <summary>
      /// Moves item to the front when present, comparing with exact case; ["a","b","c"] with "c"
      /// becomes ["c","a","b"]. Nothing happens when the item is absent or empty, or the list is
      /// empty.
      /// </summary>
      public void AddFirstItem(ref List<string> sourceList, string item)
      {
         if (sourceList == null || sourceList.Count <= 0)
            return;
         if (string.IsNullOrEmpty(item))
            return;

         if (sourceList.Contains(item))
         {
            sourceList.Remove(item);
            sourceList.Insert(0, item);
         }
      }

      /// <summary>
      /// Lower-cases the list into a new copy and drops every name that starts with the lower-cased
      /// prefix. For a prefix "xy", both "xy_line1" and "XY_City" are removed.
      /// </summary>
      public void RemoveItemsStartsWith(ref List<string> sourceList, string startsWith)
      {
         if (sourceList == null || sourceList.Count <= 0)
            return;
         if (string.IsNullOrEmpty(startsWith))
            return;

         sourceList = sourceList.ConvertAll(p => p.ToLower());
         startsWith = startsWith.ToLower();
         sourceList.RemoveAll(p => p.StartsWith(startsWith));
      }

      /// <summary>
      /// Defaults to true, so a null entity, a field missing on either side, or a type not listed
      /// below counts as different and leads to overwriting. For the listed types it reports false
      /// when the two typed values compare equal with ==. The type of entity1's value decides the
      /// comparison; a null value there also counts as different.
      /// </summary>
      public bool ThereIsDifference(Entity entity1, Entity entity2, string fieldName)
      {
         bool isDifference = true;
         if (entity1 == null || entity2 == null)
            return isDifference;
         if (!entity1.Contains(fieldName) || !entity2.Contains(fieldName))
            return isDifference;
         var type = entity1[fieldName]?.GetType();
         if (type == typeof(string))
         {
            if (entity1.GetAttributeValue<string>(fieldName) == entity2.GetAttributeValue<string>(fieldName))
               isDifference = false;
         }
         else if (type == typeof(Int32))
         {
            if (entity1.GetAttributeValue<int>(fieldName) == entity2.GetAttributeValue<int>(fieldName))
               isDifference = false;
         }
         else if (type == typeof(Boolean))
         {
            if (entity1.GetAttributeValue<Boolean>(fieldName) == entity2.GetAttributeValue<Boolean>(fieldName))
               isDifference = false;
         }
         else if (type == typeof(EntityReference))
         {
            if (entity1.GetAttributeValue<EntityReference>(fieldName) == entity2.GetAttributeValue<EntityReference>(fieldName))
               isDifference = false;
         }
         else if (type == typeof(Money))
         {
            if (entity1.GetAttributeValue<Money>(fieldName) == entity2.GetAttributeValue<Money>(fieldName))
               isDifference = false;
         }
         else if (type == typeof(OptionSetValue))
         {
            if (entity1.GetAttributeValue<OptionSetValue>(fieldName) == entity2.GetAttributeValue<OptionSetValue>(fieldName))
               isDifference = false;
         }
         else if (type == typeof(DateTime))
         {
            if (entity1.GetAttributeValue<DateTime>(fieldName) == entity2.GetAttributeValue<DateTime>(fieldName))
               isDifference = false;
         }
         else if (type == typeof(Guid))
         {
            if (entity1.GetAttributeValue<Guid>(fieldName) == entity2.GetAttributeValue<Guid>(fieldName))
               isDifference = false;
         }
         else if (type == typeof(decimal))
         {
            if (entity1.GetAttributeValue<decimal>(fieldName) == entity2.GetAttributeValue<decimal>(fieldName))
               isDifference = false;
         }
         else if (type == typeof(double))
         {
            if (entity1.GetAttributeValue<double>(fieldName) == entity2.GetAttributeValue<double>(fieldName))
               isDifference = false;
         }
         return isDifference;
      }

      /// <summary>
      /// True only when the loser's value is an EntityReference whose Id equals the winner's Id;
      /// the logical name is not compared. Any other type, a missing field or a null entity gives
      /// false.
      /// </summary>
      public bool ThereIsLoopInHierarchy(Entity winnerEntity, Entity loserEntity, string fieldName)
      {
         bool isSameParent = false;
         if (winnerEntity == null || loserEntity == null)
            return isSameParent;
         if (!loserEntity.Contains(fieldName))
            return isSameParent;
         var type = loserEntity[fieldName].GetType();
         if (type == typeof(EntityReference))
         {
            if (loserEntity.GetAttributeValue<EntityReference>(fieldName) != null)
            {
               if (loserEntity.GetAttributeValue<EntityReference>(fieldName).Id == winnerEntity.Id)
                  isSameParent = true;
            }
         }
         return isSameParent;
      }


      /// <summary>
      /// Concatenates the five arrays, treating null ones as empty, and removes exact duplicates.
      /// It then appends the value of every public field of AutoMergeFields, read by reflection,
      /// and removes duplicates again. Each of those values is cast to string. For example, merge
      /// ["name"] and append ["name","notes"] give name, notes, then the automerge fields.
      /// </summary>
      string[] GenerateColumns(string[] mergeFieldArray, string[] appendFieldArray, string[] address1BlockArray, string[] address2BlockArray, string[] address3BlockArray)
      {
         List<string> columnsToRetrieve = new List<string>();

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

         columnsToRetrieve.AddRange(mergeFieldList);
         columnsToRetrieve.AddRange(appendFieldList);
         columnsToRetrieve.AddRange(address1BlockList);
         columnsToRetrieve.AddRange(address2BlockList);
         columnsToRetrieve.AddRange(address3BlockList);

         columnsToRetrieve = columnsToRetrieve.Distinct().ToList();

         AutoMergeFields autoMergeFields = new AutoMergeFields();
         Type t = autoMergeFields.GetType();
         // Reflection means any public field added to AutoMergeFields is retrieved on every merge
         // without further changes here.
         FieldInfo[] fi = t.GetFields();
         foreach (FieldInfo item in fi)
         {
            columnsToRetrieve.Add((string)item.GetValue(autoMergeFields));
         }
         columnsToRetrieve = columnsToRetrieve.Distinct().ToList();

         return columnsToRetrieve.ToArray();
      }




      /// <summary>
      /// Only the automerge field names, for queries that read ranks and tags but none of the
      /// configured fields.
      /// </summary>
      string[] GenerateColumns()
      {
         List<string> columnsToRetrieve = new List<string>();

         AutoMergeFields autoMergeFields = new AutoMergeFields();
         Type t = autoMergeFields.GetType();
         FieldInfo[] fi = t.GetFields();
         foreach (FieldInfo item in fi)
         {
            columnsToRetrieve.Add((string)item.GetValue(autoMergeFields));
         }
         columnsToRetrieve.Distinct();

         return columnsToRetrieve.ToArray();
      }

      /// <summary>
      /// Reads a list of view ids under the key "Views" from ConstantHelper and does nothing when
      /// it is null or empty. It queries system views (SavedQuery) whose id is any of those ids and
      /// whose statecode is 0, and sends a SetStateRequest with state 1 and status -1 for each
      /// match. The same is then done for personal views (UserQuery).
      /// </summary>
      public void DisableViews()
      {
         ConstantHelper constProvider = new ConstantHelper(OrganizationService);

         //Fetch view description
         List<Guid> viewsToDisable = constProvider.ReadMessage(ConstantHelper.Elements.Views);


         //Disable view
         if (viewsToDisable == null)
            return;
         if (!(viewsToDisable.Count > 0))
            return;

         EntityCollection returnCollection = null;
         QueryExpression _queryExpression = null;
         FilterExpression _filterExpression = null;
         FilterExpression _filterExpression_stateCode = null;


         UserQuery userQuery = new UserQuery();
         SavedQuery savedQuery = new SavedQuery();
         
         _queryExpression = new QueryExpression()
         {
            EntityName = savedQuery.LogicalName
         };
         // OR group: a view matches when its id equals any listed id.
         _filterExpression = new FilterExpression()
         {
            FilterOperator = LogicalOperator.Or
         };
         foreach (Guid view in viewsToDisable)
         {
            _filterExpression.AddCondition(savedQuery.SavedQueryId, ConditionOperator.Equal, view);
         }

         _filterExpression_stateCode = new FilterExpression()
         {
            FilterOperator = LogicalOperator.And
         };
         _filterExpression_stateCode.AddCondition(savedQuery.StateCode, ConditionOperator.Equal, (int)SavedQueryState.Active);

         // The top-level AND joins the id group with the statecode group: id X or id Y, and
         // statecode 0.
         _queryExpression.Criteria.FilterOperator = LogicalOperator.And;
         _queryExpression.Criteria.AddFilter(_filterExpression);
         _queryExpression.Criteria.AddFilter(_filterExpression_stateCode);

         returnCollection = OrganizationService.RetrieveMultiple(_queryExpression);

         if (returnCollection != null && returnCollection.Entities != null)
         {
            foreach (Entity finding_entity in returnCollection.Entities)
            {
               // Only views matched as active reach this request.
               SetStateRequest _request = new SetStateRequest
               {
                  EntityMoniker = finding_entity.ToEntityReference(),
                  State = new OptionSetValue((int)SavedQueryState.Inactive),
                  Status = new OptionSetValue(-1)
               };
               OrganizationService.Execute(_request);
            }
         }

         // The same id list is checked against personal views, since an id may belong to either
         // table.
         _queryExpression = new QueryExpression()
         {
            EntityName = userQuery.LogicalName
         };
         _filterExpression = new FilterExpression()
         {
            FilterOperator = LogicalOperator.Or
         };
         foreach (Guid view in viewsToDisable)
         {
            _filterExpression.AddCondition(userQuery.UserQueryId, ConditionOperator.Equal, view);
         }

         _filterExpression_stateCode = new FilterExpression()
         {
            FilterOperator = LogicalOperator.And
         };
         _filterExpression_stateCode.AddCondition(userQuery.StateCode, ConditionOperator.Equal, (int)UserQueryState.Active);

         _queryExpression.Criteria.FilterOperator = LogicalOperator.And;
         _queryExpression.Criteria.AddFilter(_filterExpression);
         _queryExpression.Criteria.AddFilter(_filterExpression_stateCode);

         returnCollection = OrganizationService.RetrieveMultiple(_queryExpression);

         if (returnCollection != null && returnCollection.Entities != null)
         {
            foreach (Entity finding_entity in returnCollection.Entities)
            {
               SetStateRequest _request = new SetStateRequest
               {
                  EntityMoniker = finding_entity.ToEntityReference(),
                  State = new OptionSetValue((int)UserQueryState.Inactive),
                  Status = new OptionSetValue(-1)
               };
               OrganizationService.Execute(_request);
            }
         }
      }


      #region Automerge Configuration Helper
      /// <summary>
      /// Throws when another active configuration record has the same list type and, except for
      /// list type 5, the same entity name. Each value is taken from the target when present,
      /// otherwise from preImage, so an update that changes only one of them is checked against the
      /// stored other. Nothing is checked when either value cannot be found.
      /// </summary>
      public void CheckDuplicateAutomergeConfiguration( AutoMergeConfiguration autoMergeConfigFields, Entity target, Entity preImage = null)
      { 
         OptionSetValue listType = target.Contains(autoMergeConfigFields.ListType) ? target.GetAttributeValue<OptionSetValue>(autoMergeConfigFields.ListType) : preImage != null && preImage.Contains(autoMergeConfigFields.ListType) ? preImage.GetAttributeValue<OptionSetValue>(autoMergeConfigFields.ListType) : null;
         string entityName = target.Contains(autoMergeConfigFields.EntityName) ? target.GetAttributeValue<string>(autoMergeConfigFields.EntityName) : preImage != null && preImage.Contains(autoMergeConfigFields.EntityName) ? preImage.GetAttributeValue<string>(autoMergeConfigFields.EntityName): string.Empty;

         if (listType != null && !string.IsNullOrEmpty(entityName))
         { 
            QueryExpression query = new QueryExpression(autoMergeConfigFields.LogicalName);

            query.Criteria.AddCondition(autoMergeConfigFields.StateCode, ConditionOperator.Equal, 0);
            query.Criteria.AddCondition(autoMergeConfigFields.ListType, ConditionOperator.Equal, listType.Value);
            // Excludes the record being saved, so it is never counted as its own duplicate.
            query.Criteria.AddCondition(autoMergeConfigFields.PrimaryField, ConditionOperator.NotEqual, target.Id);

            if (listType.Value != (int)AutoMergeConfiguration.ListTypeEnum.LicenseKey)
                query.Criteria.AddCondition(autoMergeConfigFields.EntityName, ConditionOperator.Equal, entityName);

            EntityCollection results = OrganizationService.RetrieveMultiple(query);
            int recordsCount = results.Entities.Count;

            // Any match at all counts as a duplicate.
            if (recordsCount > 0)
            { 
               throw new InvalidPluginExecutionException("Duplicate configuration record found !");
            } 
         } 
      }

      /// <summary>
      /// Builds the preservation list from everything not claimed elsewhere. Starting from
      /// entityFieldList, it removes the three address-block lists, the given keys and the
      /// customer's list, then every name with an address or automerge prefix. The rest, joined by
      /// CommonValues.Seperator, goes into the entity's existing active preservation record. It
      /// throws first if any name in fieldList is missing from entityFieldList. Nothing is written
      /// when no preservation record exists.
      /// </summary>
      public void SetPreservationFieldListByExclutionList(Entity autoMergeConfiguration, string entityName, string fieldList, List<string> entityFieldList, List<string> keys)
      {
         // Split without trimming, so " phone" with a leading space fails the existence check even
         // when phone exists.
         List<string> customerFieldList = GetFieldsAsArray(fieldList);
         CheckTheFieldsExistOnMetada(entityFieldList, customerFieldList, entityName);

         EntityCollection existingAddressBlock1Entities = FetchAutoMergeConfiguration(entityName, AutoMergeConfiguration.ListTypeEnum.AddressBlock1List);
         List<string> address1BlockArray = GetFieldList(existingAddressBlock1Entities);

         EntityCollection existingAddressBlock2Entities = FetchAutoMergeConfiguration(entityName, AutoMergeConfiguration.ListTypeEnum.AddressBlock2List);
         List<string> address2BlockArray = GetFieldList(existingAddressBlock2Entities);

         EntityCollection existingAddressBlock3Entities = FetchAutoMergeConfiguration(entityName, AutoMergeConfiguration.ListTypeEnum.AddressBlock3List);
         List<string> address3BlockArray = GetFieldList(existingAddressBlock3Entities);

         AutoMergeConfiguration autoMergeConfig = new AutoMergeConfiguration();

         CommonValues commonValues = new CommonValues();

         // The helpers replace the list with a lower-cased copy before removing anything, so the
         // names written are lower-case whenever any step passed its early return.
         RemoveItems(ref entityFieldList, address1BlockArray);
         RemoveItems(ref entityFieldList, address2BlockArray);
         RemoveItems(ref entityFieldList, address3BlockArray);
         RemoveItems(ref entityFieldList, keys);
         RemoveItems(ref entityFieldList, customerFieldList);
         RemoveItemsStartsWith(ref entityFieldList, commonValues.Address1Prefix);
         RemoveItemsStartsWith(ref entityFieldList, commonValues.Address2Prefix);
         RemoveItemsStartsWith(ref entityFieldList, commonValues.Address3Prefix);
         RemoveItemsStartsWith(ref entityFieldList, commonValues.AutoMergeFieldPrefix);

         // Only the first active preservation record for the entity is updated.
         Entity preservationEntity = GetAutomergeConfigurationRecord(entityName, AutoMergeConfiguration.ListTypeEnum.PreservationFieldList);
         if (preservationEntity != null)
         {
            Entity updateEntity = new Entity(preservationEntity.LogicalName, preservationEntity.Id);
            updateEntity[autoMergeConfig.FieldList] = String.Join(commonValues.Seperator, entityFieldList.ToArray());
            OrganizationService.Update(updateEntity);
         }
      }

      /// <summary>
      /// Splits on commas only and drops empty pieces, keeping spaces: "a,,b, c" gives "a", "b" and
      /// " c".
      /// </summary>
      public List<string> GetFieldsAsArray(string fieldsAsString)
      {
         return fieldsAsString.Split(',').Where(q => q != "").ToList();
      }

      /// <summary>
      /// Case-insensitive check that every customer field exists in entityFieldList; throws on the
      /// first missing name, with that name and the entity in the message.
      /// </summary>
      public void CheckTheFieldsExistOnMetada(List<string> entityFieldList, List<string> customerFieldList, string entityName)
      {
         foreach (string field in customerFieldList)
         {
            if (!entityFieldList.Any(q => q.ToLower() == field.ToLower()))
            {
               throw new InvalidPluginExecutionException("The field: " + field + " was not found on the " + entityName + " table");
            }
         }
      }

      /// <summary>
      /// Returns the first active configuration record of the given list type for the entity, or
      /// null. No columns are requested, so only the Id and the logical name are usable, which is
      /// all SetPreservationFieldListByExclutionList needs.
      /// </summary>
      public Entity GetAutomergeConfigurationRecord(string entityName, AutoMergeConfiguration.ListTypeEnum listType)
      {
         QueryExpression preservationFieldListQuery = new QueryExpression("gnb_automergefieldlist");

         //Pegando a lista de exclusão de campos do config
         preservationFieldListQuery.NoLock = true;
         preservationFieldListQuery.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
         preservationFieldListQuery.Criteria.AddCondition("gnb_entityname", ConditionOperator.Equal, entityName);
         preservationFieldListQuery.Criteria.AddCondition("gnb_listtype", ConditionOperator.Equal, (int)listType);

         return OrganizationService.RetrieveMultiple(preservationFieldListQuery).Entities.FirstOrDefault();
      }

      /// <summary>
      /// Saves the field list of every active configuration record of list type 10 again, limited
      /// to entityName when one is given. The value written equals the value read, so each Update
      /// changes no data and only raises an update on the record.
      /// </summary>
      public void SetPreservationFieldListByExlutionListForPublishall(string entityName)
      {
         QueryExpression preservationFieldListQuery = new QueryExpression("gnb_automergefieldlist");
         preservationFieldListQuery.ColumnSet = new ColumnSet(new string[] { "gnb_fieldlist" });
         //Pegando a lista de exclusão de campos do config
         preservationFieldListQuery.NoLock = true;

         preservationFieldListQuery.Criteria.AddCondition("gnb_listtype", ConditionOperator.Equal, (int)AutoMergeConfiguration.ListTypeEnum.PreversationExclutionFieldList);
         preservationFieldListQuery.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);

         // An empty or null entityName widens the run to every entity's records of this list type.
         if (!string.IsNullOrEmpty(entityName))
            preservationFieldListQuery.Criteria.AddCondition("gnb_entityname", ConditionOperator.Equal, entityName);

         List<Entity> preservationFields = OrganizationService.RetrieveMultiple(preservationFieldListQuery).Entities.ToList();

         foreach (var entity in preservationFields)
         {
            Entity _entity = new Entity(entity.LogicalName, entity.Id);
            _entity["gnb_fieldlist"] = entity.GetAttributeValue<string>("gnb_fieldlist");

            OrganizationService.Update(_entity);
         }

      }
      #endregion
   }
}
