/*
 * Finds, counts and optionally blanks choice-field values on one entity's active records when the
 * stored value matches none of the field's defined options. OptionSetRemovalAction deserializes a
 * JSON request into the shared optionSetRemovalRequest field and sets EntityLogicalName, and then
 * dispatches to List or Clear; every query helper reads both of those fields, so the action must
 * run first. Both paths start from FetchEntityOptionSetAttributes. List counts matches per
 * attribute through FetchRecordsCount, and Clear fetches them through FetchRecords and nulls each
 * one through RemoveIllegalValues. Clear also writes progress to the console, and both paths
 * return human-readable lines in OptionSetRemovalResponse.Messages.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
namespace CustomerWorkflows.Library
{
    public class GeneralHandler
    {
        #region Class Members

        /// <summary>
        /// The organization service used for every metadata request, query and update; both
        /// constructors set it and nothing reassigns it.
        /// </summary>
        private IOrganizationService service;
        private Guid userId;
        /// <summary>
        /// Logical name of the entity to scan, copied from the request in OptionSetRemovalAction;
        /// it stays null until that method runs, and every query and the metadata request depend on
        /// it.
        /// </summary>
        private string EntityLogicalName;
        /// <summary>
        /// Language code used to pick a field's display label. Only the two-argument constructor
        /// sets it; with the other constructor it stays 0, so no label is matched and result names
        /// stay null or empty.
        /// </summary>
        private int LanguageCode;

        /// <summary>
        /// Starts as a default request (Type 0, no entity, tag filter off) and is replaced on each
        /// OptionSetRemovalAction call; the Fetch methods read RunForAMTagPopulatedOnly from it
        /// rather than taking it as a parameter.
        /// </summary>
        OptionSetRemovalRequest optionSetRemovalRequest = new OptionSetRemovalRequest();

        #endregion

        #region Constructors

        /// <summary>
        /// Sets only the service, so LanguageCode remains 0 and display labels are not resolved.
        /// </summary>
        public GeneralHandler(IOrganizationService _service)
        {
            service = _service;
        }

        /// <summary>
        /// Also stores the user and resolves the language used to choose display labels for
        /// messages.
        /// </summary>
        public GeneralHandler(IOrganizationService _service, Guid _userId)
        {
            service = _service;
            userId = _userId;
            // The returned value is compared with LocalizedLabel.LanguageCode in every label
            // lookup in this class.
            LanguageCode = Helper.GetUserLanguageId(_service, _userId);
        }


        #endregion

        #region Public Methods

        /// <summary>
        /// Handler for option set removal actions
        /// Action 1: List Entity Attributes for PickList, State, Status attributes
        /// Action 2: Filter by attribute value and remove its value
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns>JSON Seriliazed OptionSetRemovalResponse</returns>
        public string OptionSetRemovalAction(string jsonData)
        {
            // One serializer reads the request and writes the response, and it maps JSON members
            // to the public properties and fields of the nested classes by name.
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Overwrites the shared request field, so a later direct call to List or Clear reuses
            // this request's tag filter.
            optionSetRemovalRequest = serializer.Deserialize<OptionSetRemovalRequest>(jsonData);

            // Must be set before List or Clear, because the metadata request and every query read
            // this field instead of taking a parameter.
            EntityLogicalName = optionSetRemovalRequest.EntityName;
            OptionSetRemovalResponse response = new OptionSetRemovalResponse();
            // A Type that is neither List nor Clear, including a missing one that defaults to 0,
            // matches no branch, and the empty response serializes as a Messages array with no
            // items.
            if (optionSetRemovalRequest.Type == Type.List)
            {
                response = List();
            }
            else if (optionSetRemovalRequest.Type == Type.Clear)
            {
                response = Clear();
            }

            // The result is a JSON object with a single Messages array of strings, because
            // Messages is a public field on the response class.
            return serializer.Serialize(response);
        }



        /// <summary>
        /// List Entity Attributes for PickList, State, Status attributes
        /// </summary>
        /// <returns> OptionSetRemovalResponse</returns>
        public OptionSetRemovalResponse List()
        {
            // Messages is initialized by the response class, so lines can be added without a null
            // check.
            OptionSetRemovalResponse response = new OptionSetRemovalResponse();
            try
            {
                // Fetch logical attribute names to search
                List<Result> results = SearchForIllegalValues();


                // An empty list means no attribute had a record with a value outside its options;
                // the null check guards the result of SearchForIllegalValues.
                if (results != null && results.Count > 0)
                {
                    // This header line is added only when at least one attribute has a nonzero
                    // count.
                    response.Messages.Add(MessageHelper.List);

                    foreach (Result result in results)
                    {
                        // Each line pairs a label with a count, for example "Region - 12". The
                        // name part is empty when no label matched LanguageCode.
                        response.Messages.Add($"{result.OptionSetDisplayName} - {result.TotalIllegalRecords}");
                    }
                }
                else
                {
                    // This also covers an entity whose choice fields all hold only defined values.
                    response.Messages.Add(MessageHelper.NoRecord);
                }
            }
            catch (Exception ex)
            {
                // Any exception from metadata retrieval or querying, including one raised while
                // iterating a null attribute list, ends the listing. The response then holds
                // whatever lines were already added, followed by these two.
                response.Messages.Add(MessageHelper.ErrorOccurred);
                response.Messages.Add(ex.Message);
                return response;
            }
            return response;
        }


        /// <summary>
        /// Filter by attribute value and remove its value
        /// </summary>
        /// <returns> OptionSetRemovalResponse</returns>
        public OptionSetRemovalResponse Clear()
        {
            // Same shape as List, but the work underneath writes to the server, so updates made
            // before an exception stay applied.
            OptionSetRemovalResponse response = new OptionSetRemovalResponse();
            try
            {
                // Fetch logical attribute names to search
                List<Result> results = ClearIllegalValues();

                // Results hold only attributes whose fetch returned at least one record, and each
                // of those was already cleared by the time this runs.
                if (results != null && results.Count > 0)
                {
                    // The header and the per-attribute lines are added only after
                    // ClearIllegalValues has returned, so a failure part-way through leaves only
                    // the error lines in the response.
                    response.Messages.Add(MessageHelper.Cleared);

                    response.Messages.Add(MessageHelper.ClearedList);
                    foreach (Result result in results)
                    {
                        response.Messages.Add($"{result.OptionSetDisplayName} - {result.TotalIllegalRecords}");
                    }
                }
                else
                {
                    response.Messages.Add(MessageHelper.NoRecord);
                }
            }
            catch (Exception ex)
            {
                // Records updated before the failure are not rolled back; the message reports only
                // the exception text.
                response.Messages.Add(MessageHelper.ErrorOccurred);
                response.Messages.Add(ex.Message);
                return response;
            }
            return response;
        }


        /// <summary>
        /// Returns the entity's choice, state and status attributes that are customizable and
        /// updatable and that carry an OptionSet. It returns null when the response, its metadata
        /// or its attribute array is missing.
        /// </summary>
        public List<AttributeMetadata> FetchEntityOptionSetAttributes()
        {
            // Attributes-only filtering returns column metadata without relationships or
            // privileges. RetrieveAsIfPublished false means the returned options are the published
            // ones.
            RetrieveEntityRequest entityAttributeRequest = new RetrieveEntityRequest
            {
                EntityFilters = EntityFilters.Attributes,

                LogicalName = EntityLogicalName,
                RetrieveAsIfPublished = false
            };

            // Throws from the service if EntityLogicalName is null or names no entity, and List or
            // Clear catch the exception.
            var response =
            (RetrieveEntityResponse)
            service.Execute(entityAttributeRequest);
            // Each null level yields null instead of an empty list. The callers iterate the result
            // directly, so in that case the failure surfaces as an exception that List or Clear
            // catch.
            if (response == null) return null;
            else if (response.EntityMetadata == null) return null;
            else if (response.EntityMetadata.Attributes == null) return null;
            else
            {
                List<AttributeMetadata> results = new List<AttributeMetadata>();
                // The filter needs IsCustomizable to be true and IsValidForUpdate to be exactly
                // true; a null on either flag excludes the attribute, because a nullable bool
                // compared with true is false.
                foreach (AttributeMetadata attribute in response.EntityMetadata.Attributes)
                {
                    // Optionset Check
                    if (
                        (attribute.AttributeType == AttributeTypeCode.Picklist || attribute.AttributeType == AttributeTypeCode.State || attribute.AttributeType == AttributeTypeCode.Status)
                        &&
                        attribute.IsCustomizable != null && attribute.IsCustomizable.Value == true && attribute.IsValidForUpdate == true)
                    {

                        // Picklist
                        if (attribute.AttributeType == AttributeTypeCode.Picklist)
                        {
                            // The cast follows the AttributeType check, so it does not fail; the
                            // real guard is the OptionSet null check, which the query builders
                            // rely on when they read OptionSet.Options.
                            PicklistAttributeMetadata picklistAttributeMetadata = (PicklistAttributeMetadata)attribute;
                            if (picklistAttributeMetadata != null && picklistAttributeMetadata.OptionSet != null)
                            {
                                results.Add(attribute);
                            }
                        }

                        // State
                        else if (attribute.AttributeType == AttributeTypeCode.State)
                        {
                            StateAttributeMetadata stateAttributeMetadata = (StateAttributeMetadata)attribute;
                            if (stateAttributeMetadata != null && stateAttributeMetadata.OptionSet != null)
                            {
                                results.Add(attribute);
                            }
                        }

                        // Status
                        else if (attribute.AttributeType == AttributeTypeCode.Status)
                        {
                            StatusAttributeMetadata statusAttributeMetadata = (StatusAttributeMetadata)attribute;
                            if (statusAttributeMetadata != null && statusAttributeMetadata.OptionSet != null)
                            {
                                results.Add(attribute);
                            }
                        }

                    }
                }
                // Every item's AttributeType matches its runtime subtype, which lets the typed
                // foreach loops in the search and clear methods cast each item without error.
                return results;
            }
        }

        /// <summary>
        /// Count records with illegal values for each picklist, state and status attribute
        /// </summary>
        /// <returns></returns>
        public List<Result> SearchForIllegalValues()
        {
            // Collects one Result per attribute that has at least one matching record; attributes
            // with zero matches are left out.
            List<Result> results = new List<Result>();
            // May be null, in which case FindAll below throws.
            List<AttributeMetadata> attributeMetadatas = FetchEntityOptionSetAttributes();

            // Picklist
            foreach (PicklistAttributeMetadata picklistAttributeMetadata in attributeMetadatas.FindAll(p => p.AttributeType == AttributeTypeCode.Picklist))
            {
                Result result = new Result();

                // The same label lookup repeats in each loop and in RemoveIllegalValues. If no
                // label has the user's language or the label is empty, OptionSetDisplayName stays
                // null.
                if (picklistAttributeMetadata.DisplayName != null && picklistAttributeMetadata.DisplayName.LocalizedLabels != null)
                {
                    // Only the first label with a matching language is used; other languages are
                    // never used as a fallback.
                    LocalizedLabel localizedLabel = picklistAttributeMetadata.DisplayName.LocalizedLabels.FirstOrDefault(p => p.LanguageCode == LanguageCode);
                    if (localizedLabel != null && !string.IsNullOrEmpty(localizedLabel.Label))
                    {
                        result.OptionSetDisplayName = localizedLabel.Label;
                    }
                }

                // Overload resolution picks the picklist query from the loop variable's static
                // type, and each call sends one server request.
                int count = FetchRecordsCount(picklistAttributeMetadata);

                // A zero count drops the attribute, so the label lookup above is wasted work in
                // that case but changes nothing.
                if (count > 0)
                {
                    result.TotalIllegalRecords = count;
                    results.Add(result);
                }
            }

            // State
            foreach (StateAttributeMetadata stateAttributeMetadata in attributeMetadatas.FindAll(p => p.AttributeType == AttributeTypeCode.State))
            {
                // Same steps as the picklist loop, using the state overload of FetchRecordsCount.
                Result result = new Result();

                if (stateAttributeMetadata.DisplayName != null && stateAttributeMetadata.DisplayName.LocalizedLabels != null)
                {
                    LocalizedLabel localizedLabel = stateAttributeMetadata.DisplayName.LocalizedLabels.FirstOrDefault(p => p.LanguageCode == LanguageCode);
                    if (localizedLabel != null && !string.IsNullOrEmpty(localizedLabel.Label))
                    {
                        result.OptionSetDisplayName = localizedLabel.Label;
                    }
                }

                // Resolves to the StateAttributeMetadata overload, which builds the same criteria
                // over the state attribute's options.
                int count = FetchRecordsCount(stateAttributeMetadata);

                if (count > 0)
                {
                    result.TotalIllegalRecords = count;
                    results.Add(result);
                }
            }

            // Status
            foreach (StatusAttributeMetadata statusAttributeMetadata in attributeMetadatas.FindAll(p => p.AttributeType == AttributeTypeCode.Status))
            {
                // Same steps again for status attributes, in the fixed order picklist, state,
                // status, which is also the order of the output lines.
                Result result = new Result();

                if (statusAttributeMetadata.DisplayName != null && statusAttributeMetadata.DisplayName.LocalizedLabels != null)
                {
                    LocalizedLabel localizedLabel = statusAttributeMetadata.DisplayName.LocalizedLabels.FirstOrDefault(p => p.LanguageCode == LanguageCode);
                    if (localizedLabel != null && !string.IsNullOrEmpty(localizedLabel.Label))
                    {
                        result.OptionSetDisplayName = localizedLabel.Label;
                    }
                }

                // Resolves to the StatusAttributeMetadata overload.
                int count = FetchRecordsCount(statusAttributeMetadata);

                if (count > 0)
                {
                    result.TotalIllegalRecords = count;
                    results.Add(result);
                }
            }

            // Order follows the metadata order within each of the three groups.
            return results;
        }

        /// <summary>
        /// Fetches matching records per attribute and blanks them immediately, before moving to the
        /// next attribute. Its counts are the number of records actually returned, whereas
        /// SearchForIllegalValues uses the server's total count.
        /// </summary>
        public List<Result> ClearIllegalValues()
        {
            List<Result> results = new List<Result>();
            List<AttributeMetadata> attributeMetadatas = FetchEntityOptionSetAttributes();


            // Null and true are treated alike, so the console line-clearing below runs only for
            // the first attribute that has matches, across all three loops.
            bool? isFirstTime = null;

            // Picklist
            foreach (PicklistAttributeMetadata picklistAttributeMetadata in attributeMetadatas.FindAll(p => p.AttributeType == AttributeTypeCode.Picklist))
            {
                Result result = new Result();

                if (picklistAttributeMetadata.DisplayName != null && picklistAttributeMetadata.DisplayName.LocalizedLabels != null)
                {
                    LocalizedLabel localizedLabel = picklistAttributeMetadata.DisplayName.LocalizedLabels.FirstOrDefault(p => p.LanguageCode == LanguageCode);
                    if (localizedLabel != null && !string.IsNullOrEmpty(localizedLabel.Label))
                    {
                        result.OptionSetDisplayName = localizedLabel.Label;
                    }
                }

                // Returns null, not an empty list, when nothing matches, so the next check handles
                // both.
                List<Entity> records = FetchRecords(picklistAttributeMetadata);

                // Write to Console
                if (records != null && records.Count > 0)
                {
                    // Runs once per call: the first attribute with records triggers it, and the
                    // flag is then set to false for the later loops.
                    if (isFirstTime == null || isFirstTime.Value == true)
                    {
                        // Row index of the cursor, read before it is moved so the final position
                        // can be restored relative to it.
                        int currentLine = Console.CursorTop;
                        if (currentLine > 1)
                        {
                            // Moves to the start of the line above and overwrites it with a
                            // window-width run of spaces, blanking the preceding console output
                            // line.
                            Console.SetCursorPosition(0, Console.CursorTop - 1);
                            Console.Write(new string(' ', Console.WindowWidth));
                            // Places the cursor back at the start of the blanked line, so the next
                            // console output lands there. Example: with the cursor on row 5, row 4
                            // is blanked and writing resumes at column 0 of row 4.
                            Console.SetCursorPosition(0, currentLine - 1);
                        }

                        // From here on, later attributes print below the previous ones without
                        // erasing anything.
                        isFirstTime = false;
                    }

                    // The count recorded is the size of the fetched list, which is also the number
                    // of updates RemoveIllegalValues will send.
                    result.TotalIllegalRecords = records.Count;
                    results.Add(result);
                    // Updates run synchronously, one per record, before the state and status loops
                    // start.
                    RemoveIllegalValues(records, picklistAttributeMetadata);
                }
            }


            // State
            foreach (StateAttributeMetadata stateAttributeMetadata in attributeMetadatas.FindAll(p => p.AttributeType == AttributeTypeCode.State))
            {
                Result result = new Result();

                if (stateAttributeMetadata.DisplayName != null && stateAttributeMetadata.DisplayName.LocalizedLabels != null)
                {
                    LocalizedLabel localizedLabel = stateAttributeMetadata.DisplayName.LocalizedLabels.FirstOrDefault(p => p.LanguageCode == LanguageCode);
                    if (localizedLabel != null && !string.IsNullOrEmpty(localizedLabel.Label))
                    {
                        result.OptionSetDisplayName = localizedLabel.Label;
                    }
                }

                // State attributes go through the same fetch, count and clear sequence as
                // picklists.
                List<Entity> records = FetchRecords(stateAttributeMetadata);

                // Write to Console
                if (records != null && records.Count > 0)
                {
                    // Skipped when a picklist attribute already triggered the line clearing.
                    if (isFirstTime == null || isFirstTime.Value == true)
                    {
                        int currentLine = Console.CursorTop;
                        if (currentLine > 1)
                        {
                            Console.SetCursorPosition(0, Console.CursorTop - 1);
                            Console.Write(new string(' ', Console.WindowWidth));
                            Console.SetCursorPosition(0, currentLine - 1);
                        }

                        isFirstTime = false;
                    }

                    result.TotalIllegalRecords = records.Count;
                    results.Add(result);
                    RemoveIllegalValues(records, stateAttributeMetadata);
                }

            }


            // Status
            foreach (StatusAttributeMetadata statusAttributeMetadata in attributeMetadatas.FindAll(p => p.AttributeType == AttributeTypeCode.Status))
            {
                Result result = new Result();

                if (statusAttributeMetadata.DisplayName != null && statusAttributeMetadata.DisplayName.LocalizedLabels != null)
                {
                    LocalizedLabel localizedLabel = statusAttributeMetadata.DisplayName.LocalizedLabels.FirstOrDefault(p => p.LanguageCode == LanguageCode);
                    if (localizedLabel != null && !string.IsNullOrEmpty(localizedLabel.Label))
                    {
                        result.OptionSetDisplayName = localizedLabel.Label;
                    }
                }

                // Status attributes are handled last.
                List<Entity> records = FetchRecords(statusAttributeMetadata);

                // Write to Console
                if (records != null && records.Count > 0)
                {
                    // Clears the previous console line only if no earlier attribute in this call
                    // had matches.
                    if (isFirstTime == null || isFirstTime.Value == true)
                    {
                        int currentLine = Console.CursorTop;
                        if (currentLine > 1)
                        {
                            Console.SetCursorPosition(0, Console.CursorTop - 1);

                            Console.Write(new string(' ', Console.WindowWidth));
                            Console.SetCursorPosition(0, currentLine - 1);
                        }

                        isFirstTime = false;
                    }

                    // This count also equals the number of dots RemoveIllegalValues prints for
                    // this attribute.
                    result.TotalIllegalRecords = records.Count;
                    results.Add(result);
                    RemoveIllegalValues(records, statusAttributeMetadata);
                }

            }

            // Each listed attribute has already been cleared on the server when this is returned.
            return results;
        }

        /// <summary>
        /// Counts records of the entity where statecode is 0, the tag is present when requested,
        /// and this attribute holds a value that differs from every defined option value.
        /// </summary>
        private int FetchRecordsCount(PicklistAttributeMetadata picklistAttributeMetadata)
        {
            // Step 1: Fetch state active records
            QueryExpression queryExpression = new QueryExpression();
            // Depends on OptionSetRemovalAction having set the entity name.
            queryExpression.EntityName = EntityLogicalName;
            queryExpression.Criteria.FilterOperator = LogicalOperator.And;
            // All conditions are joined with And, so a record must pass every one of them to be
            // counted.
            queryExpression.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0); //Statecode = Active

            // Step 1.1: Run for AM Tag Populated Only


            if (optionSetRemovalRequest.RunForAMTagPopulatedOnly)
            {
                // Applied only when the request flag is true, restricting matches to records whose
                // gnb_automergetag has a value.
                queryExpression.Criteria.AddCondition("gnb_automergetag", ConditionOperator.NotNull);
            }



            // Step 2: Add option set criterias

            queryExpression.Criteria.AddCondition(picklistAttributeMetadata.SchemaName.ToLower(), ConditionOperator.NotNull);
            // A record matches only if its value differs from every defined option. Example: with
            // options 1, 2 and 3, a stored 7 matches and a stored 2 does not; with no defined
            // options, every non-null value matches.
            foreach (OptionMetadata optionMetadata in picklistAttributeMetadata.OptionSet.Options)
            {
                if (optionMetadata.Value != null)
                {
                    // The lowercased SchemaName is used as the attribute's column name in the
                    // query.
                    queryExpression.Criteria.AddCondition(picklistAttributeMetadata.SchemaName.ToLower(), ConditionOperator.NotEqual, optionMetadata.Value.Value);
                }
            }
            // Requests a read without locks, so rows being changed concurrently may be read in an
            // uncommitted state.
            queryExpression.NoLock = true;
            PagingInfo pagingInfo = new PagingInfo();
            // Asks the server to fill TotalRecordCount, which is the value returned below.
            pagingInfo.ReturnTotalRecordCount = true;
            queryExpression.PageInfo = pagingInfo;
            // Returns the entity rows as well as the count; only the count is used here.
            EntityCollection ec = service.RetrieveMultiple(queryExpression);
            // Returns the server-computed total, not the number of entities in this response.
            if (ec != null)
                return ec.TotalRecordCount;
            // Reached only when the service returns no collection.
            return 0;
        }

        /// <summary>
        /// Same criteria as the picklist overload, built from the state attribute's options.
        /// </summary>
        private int FetchRecordsCount(StateAttributeMetadata stateAttributeMetadata)
        {
            // Step 1: Fetch state active records
            QueryExpression queryExpression = new QueryExpression();
            queryExpression.EntityName = EntityLogicalName;
            queryExpression.Criteria.FilterOperator = LogicalOperator.And;
            queryExpression.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0); //Statecode = Active

            // Step 1.1: Run for AM Tag Populated Only


            if (optionSetRemovalRequest.RunForAMTagPopulatedOnly)
            {
                queryExpression.Criteria.AddCondition("gnb_automergetag", ConditionOperator.NotNull);
            }


            // Step 2: Add option set criterias

            queryExpression.Criteria.AddCondition(stateAttributeMetadata.SchemaName.ToLower(), ConditionOperator.NotNull);
            foreach (OptionMetadata optionMetadata in stateAttributeMetadata.OptionSet.Options)
            {
                if (optionMetadata.Value != null)
                {
                    queryExpression.Criteria.AddCondition(stateAttributeMetadata.SchemaName.ToLower(), ConditionOperator.NotEqual, optionMetadata.Value.Value);
                }
            }
            queryExpression.NoLock = true;
            PagingInfo pagingInfo = new PagingInfo();
            pagingInfo.ReturnTotalRecordCount = true;
            queryExpression.PageInfo = pagingInfo;
            EntityCollection ec = service.RetrieveMultiple(queryExpression);
            if (ec != null)
                return ec.TotalRecordCount;
            return 0;
        }

        /// <summary>
        /// Same criteria again, built from the status attribute's options.
        /// </summary>
        private int FetchRecordsCount(StatusAttributeMetadata statusAttributeMetadata)
        {
            // Step 1: Fetch state active records
            QueryExpression queryExpression = new QueryExpression();
            queryExpression.EntityName = EntityLogicalName;
            queryExpression.Criteria.FilterOperator = LogicalOperator.And;
            queryExpression.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0); //Statecode = Active

            // Step 1.1: Run for AM Tag Populated Only


            if (optionSetRemovalRequest.RunForAMTagPopulatedOnly)
            {
                queryExpression.Criteria.AddCondition("gnb_automergetag", ConditionOperator.NotNull);
            }


            // Step 2: Add option set criterias

            queryExpression.Criteria.AddCondition(statusAttributeMetadata.SchemaName.ToLower(), ConditionOperator.NotNull);
            foreach (OptionMetadata optionMetadata in statusAttributeMetadata.OptionSet.Options)
            {
                if (optionMetadata.Value != null)
                {
                    queryExpression.Criteria.AddCondition(statusAttributeMetadata.SchemaName.ToLower(), ConditionOperator.NotEqual, optionMetadata.Value.Value);
                }
            }
            queryExpression.NoLock = true;
            PagingInfo pagingInfo = new PagingInfo();
            pagingInfo.ReturnTotalRecordCount = true;
            queryExpression.PageInfo = pagingInfo;
            EntityCollection ec = service.RetrieveMultiple(queryExpression);
            if (ec != null)
                return ec.TotalRecordCount;
            return 0;
        }


        /// <summary>
        /// Builds the same query as FetchRecordsCount but returns the matching entities for
        /// updating; only the Id and LogicalName of each are used later.
        /// </summary>
        private List<Entity> FetchRecords(PicklistAttributeMetadata picklistAttributeMetadata)
        {
            // Step 1: Fetch state active records
            QueryExpression queryExpression = new QueryExpression();
            queryExpression.EntityName = EntityLogicalName;
            queryExpression.Criteria.FilterOperator = LogicalOperator.And;
            queryExpression.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0); //Statecode = Active

            // Step 1.1: Run for AM Tag Populated Only


            if (optionSetRemovalRequest.RunForAMTagPopulatedOnly)
            {
                queryExpression.Criteria.AddCondition("gnb_automergetag", ConditionOperator.NotNull);
            }

            
            // Step 2: Add option set criterias

            queryExpression.Criteria.AddCondition(picklistAttributeMetadata.SchemaName.ToLower(), ConditionOperator.NotNull);
            foreach (OptionMetadata optionMetadata in picklistAttributeMetadata.OptionSet.Options)
            {
                if (optionMetadata.Value != null)
                {
                    queryExpression.Criteria.AddCondition(picklistAttributeMetadata.SchemaName.ToLower(), ConditionOperator.NotEqual, optionMetadata.Value.Value);
                }
            }
            queryExpression.NoLock = true;
            PagingInfo pagingInfo = new PagingInfo();
            pagingInfo.ReturnTotalRecordCount = true;
            queryExpression.PageInfo = pagingInfo;
            // Every page is requested, so the list holds all matching records.
            EntityCollection ec = RetrieveAllPages(queryExpression);
            // ToList copies the entities into a list that the caller passes to
            // RemoveIllegalValues.
            if (ec != null && ec.Entities != null && ec.Entities.Count > 0)
                return ec.Entities.ToList();
            // Null stands for no matches, and every caller checks for null before using the list.
            return null;
        }


        /// <summary>
        /// Runs the query from its first page and follows the paging cookie while the server
        /// reports more records, adding every page's entities to the first page's collection.
        /// </summary>
        private EntityCollection RetrieveAllPages(QueryExpression queryExpression)
        {
            queryExpression.PageInfo.PageNumber = 1;
            EntityCollection ec = service.RetrieveMultiple(queryExpression);
            EntityCollection page = ec;
            while (page != null && page.MoreRecords)
            {
                queryExpression.PageInfo.PageNumber++;
                queryExpression.PageInfo.PagingCookie = page.PagingCookie;
                page = service.RetrieveMultiple(queryExpression);
                ec.Entities.AddRange(page.Entities);
            }
            return ec;
        }

        /// <summary>
        /// Prints a label line and then blanks this attribute on each record through separate
        /// Update calls, printing one dot per record.
        /// </summary>
        private void RemoveIllegalValues(List<Entity> entityList, PicklistAttributeMetadata picklistAttributeMetadata)
        {
            // Stays empty when no label matches LanguageCode, so the console line ends after "for
            // ".
            string message = string.Empty;
            if (picklistAttributeMetadata.DisplayName != null && picklistAttributeMetadata.DisplayName.LocalizedLabels != null)
            {
                LocalizedLabel localizedLabel = picklistAttributeMetadata.DisplayName.LocalizedLabels.FirstOrDefault(p => p.LanguageCode == LanguageCode);
                if (localizedLabel != null && !string.IsNullOrEmpty(localizedLabel.Label))
                {
                    message = localizedLabel.Label;
                }
            }

            // The empty line first ends the row of progress dots left by a previous attribute.
            Console.WriteLine();
            Console.WriteLine(string.Format(MessageHelper.ClearingIllegalOptionsetValue, message));


            // Each record is processed in turn, and an exception from Update stops the loop,
            // leaving the earlier records already cleared.
            foreach (Entity entity in entityList)
            {
                // A fresh entity holding only the id and one attribute means the update changes
                // nothing else on the record.
                Entity toBeUpdated = new Entity();
                toBeUpdated.LogicalName = entity.LogicalName;
                toBeUpdated.Id = entity.Id;
                // Setting the column to null in the update clears the stored value on the server.
                toBeUpdated.Attributes.Add(picklistAttributeMetadata.SchemaName.ToLower(), null);
                Console.Write(MessageHelper.Dot);
                // The dot is written before the update is sent, so the dot count can exceed the
                // number of successful updates by one when an update fails.
                service.Update(toBeUpdated);
            }
        }

        /// <summary>
        /// State variant of FetchRecords, with identical filtering and the same null result when
        /// nothing matches.
        /// </summary>
        private List<Entity> FetchRecords(StateAttributeMetadata stateAttributeMetadata)
        {
            // Step 1: Fetch state active records
            QueryExpression queryExpression = new QueryExpression();
            queryExpression.EntityName = EntityLogicalName;
            queryExpression.Criteria.FilterOperator = LogicalOperator.And;
            queryExpression.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0); //Statecode = Active

            // Step 1.1: Run for AM Tag Populated Only


            if (optionSetRemovalRequest.RunForAMTagPopulatedOnly)
            {
                queryExpression.Criteria.AddCondition("gnb_automergetag", ConditionOperator.NotNull);
            }


            // Step 2: Add option set criterias
            queryExpression.Criteria.AddCondition(stateAttributeMetadata.SchemaName.ToLower(), ConditionOperator.NotNull);
            foreach (OptionMetadata optionMetadata in stateAttributeMetadata.OptionSet.Options)
            {
                if (optionMetadata.Value != null)
                {
                    queryExpression.Criteria.AddCondition(stateAttributeMetadata.SchemaName.ToLower(), ConditionOperator.NotEqual, optionMetadata.Value.Value);
                }
            }
            queryExpression.NoLock = true;
            PagingInfo pagingInfo = new PagingInfo();
            pagingInfo.ReturnTotalRecordCount = true;
            queryExpression.PageInfo = pagingInfo;
            EntityCollection ec = RetrieveAllPages(queryExpression);
            if (ec != null && ec.Entities != null && ec.Entities.Count > 0)
                return ec.Entities.ToList();
            return null;
        }


        /// <summary>
        /// State variant of RemoveIllegalValues, which clears the state attribute in the same
        /// per-record way.
        /// </summary>
        private void RemoveIllegalValues(List<Entity> entityList, StateAttributeMetadata stateAttributeMetadata)
        {
            string message = string.Empty;
            if (stateAttributeMetadata.DisplayName != null && stateAttributeMetadata.DisplayName.LocalizedLabels != null)
            {
                LocalizedLabel localizedLabel = stateAttributeMetadata.DisplayName.LocalizedLabels.FirstOrDefault(p => p.LanguageCode == LanguageCode);
                if (localizedLabel != null && !string.IsNullOrEmpty(localizedLabel.Label))
                {
                    message = localizedLabel.Label;
                }
            }

            Console.WriteLine();
            Console.WriteLine(string.Format(MessageHelper.ClearingIllegalOptionsetValue, message));

            foreach (Entity entity in entityList)
            {
                Entity toBeUpdated = new Entity();
                toBeUpdated.LogicalName = entity.LogicalName;
                toBeUpdated.Id = entity.Id;
                toBeUpdated.Attributes.Add(stateAttributeMetadata.SchemaName.ToLower(), null);
                Console.Write(MessageHelper.Dot);
                service.Update(toBeUpdated);
            }
        }

        /// <summary>
        /// Status variant of FetchRecords.
        /// </summary>
        private List<Entity> FetchRecords(StatusAttributeMetadata statusAttributeMetadata)
        {
            // Step 1: Fetch state active records
            QueryExpression queryExpression = new QueryExpression();
            queryExpression.EntityName = EntityLogicalName;
            queryExpression.Criteria.FilterOperator = LogicalOperator.And;
            queryExpression.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0); //Statecode = Active

            // Step 1.1: Run for AM Tag Populated Only


            if (optionSetRemovalRequest.RunForAMTagPopulatedOnly)
            {
                queryExpression.Criteria.AddCondition("gnb_automergetag", ConditionOperator.NotNull);
            }


            // Step 2: Add option set criterias

            queryExpression.Criteria.AddCondition(statusAttributeMetadata.SchemaName.ToLower(), ConditionOperator.NotNull);
            foreach (OptionMetadata optionMetadata in statusAttributeMetadata.OptionSet.Options)
            {
                if (optionMetadata.Value != null)
                {
                    queryExpression.Criteria.AddCondition(statusAttributeMetadata.SchemaName.ToLower(), ConditionOperator.NotEqual, optionMetadata.Value.Value);
                }
            }
            queryExpression.NoLock = true;
            PagingInfo pagingInfo = new PagingInfo();
            pagingInfo.ReturnTotalRecordCount = true;
            queryExpression.PageInfo = pagingInfo;
            EntityCollection ec = RetrieveAllPages(queryExpression);
            if (ec != null && ec.Entities != null && ec.Entities.Count > 0)
                return ec.Entities.ToList();
            return null;
        }


        /// <summary>
        /// Status variant of RemoveIllegalValues.
        /// </summary>
        private void RemoveIllegalValues(List<Entity> entityList, StatusAttributeMetadata statusAttributeMetadata)
        {
            string message = string.Empty;
            if (statusAttributeMetadata.DisplayName != null && statusAttributeMetadata.DisplayName.LocalizedLabels != null)
            {
                LocalizedLabel localizedLabel = statusAttributeMetadata.DisplayName.LocalizedLabels.FirstOrDefault(p => p.LanguageCode == LanguageCode);
                if (localizedLabel != null && !string.IsNullOrEmpty(localizedLabel.Label))
                {
                    message = localizedLabel.Label;
                }
            }

            Console.WriteLine();
            Console.WriteLine(string.Format(MessageHelper.ClearingIllegalOptionsetValue, message));

            foreach (Entity entity in entityList)
            {
                Entity toBeUpdated = new Entity();
                toBeUpdated.LogicalName = entity.LogicalName;
                toBeUpdated.Id = entity.Id;
                toBeUpdated.Attributes.Add(statusAttributeMetadata.SchemaName.ToLower(), null);
                Console.Write(MessageHelper.Dot);
                service.Update(toBeUpdated);
            }
        }
        #endregion

        #region Classes

        /// <summary>
        /// Shape of the incoming JSON; properties are matched by name during deserialization, and
        /// missing ones keep their defaults (Type 0, EntityName null, flag false).
        /// </summary>
        public class OptionSetRemovalRequest
        {
            /// <summary>
            /// Nested enum Type, which inside this class hides System.Type; 0 is not a declared
            /// value, and it selects neither action.
            /// </summary>
            public Type Type { get; set; }
            public string EntityName { get; set; }
            /// <summary>
            /// When true, every query also requires gnb_automergetag to be non-null.
            /// </summary>
            public bool RunForAMTagPopulatedOnly { get; set; }
        }

        /// <summary>
        /// Serialized as the action's return value.
        /// </summary>
        public class OptionSetRemovalResponse
        {
            /// <summary>
            /// A public field rather than a property. It is initialized here, so callers never see
            /// it null.
            /// </summary>
            public List<string> Messages = new List<string>();
        }

        /// <summary>
        /// One line of the report, covering one attribute and how many records matched it.
        /// </summary>
        public class Result
        {
            public string OptionSetDisplayName { get; set; }
            /// <summary>
            /// Holds the server's total in List and the fetched list's size in Clear.
            /// </summary>
            public int TotalIllegalRecords { get; set; }

        }
        #endregion

        

        #region Enum
        /// <summary>
        /// Numeric values are what a JSON request supplies for Type when it uses numbers.
        /// </summary>
        public enum Type
        {
            /// <summary>
            /// Starts at 1, so a request without a Type defaults to 0 and performs no action.
            /// </summary>
            List = 1,
            Clear = 2
        }
        #endregion
    }
}
