/*
 * Finds and removes duplicate child rows before two parent records are merged, driven by rules
 * stored as JSON in a settings table. Resolve gets the active rules for the parent table through
 * LoadRules and ParseRule, then runs ApplyRule for each one. ApplyRule reads the child rows linked
 * to the loser and to the winner through RetrieveRows, turns each row into a key with MatchKey and
 * ValueText, and deletes or parks every loser row whose key the winner also has. Read failures and
 * too many conflicts throw InvalidPluginExecutionException, which fails the merge. A rule whose
 * JSON is bad is only traced and skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace LanroVik.KeyConflict.Common
{
    /// <summary>
    /// Runs the AutoMerge key conflict rules when two records are merged.
    ///
    /// A conflict is: a child row pointing at the loser whose match columns hold
    /// the same values as a child row pointing at the winner.
    /// 
    /// Such a loser row is deleted, or parked if the rule says so, before the merge runs.
    /// 
    /// The rules are data, read from the AutoMerge settings table. Nothing in this
    /// file knows the name of any child table.
    /// </summary>
    public class KeyConflictResolver
    {
        /// <summary>
        /// The option-set value of "Key Conflict", on the AutoMerge setting.
        /// </summary>
        public const int KeyConflictRuleListType = 12;

        /// <summary>
        /// These are the logical names of the settings table and the columns read from it: the list
        /// type picks key conflict rows, the entity name is the fallback association table, and the
        /// field list holds the rule JSON.
        /// </summary>
        private const string SettingsTable = "gnb_automergefieldlist";
        private const string SettingsListType = "gnb_listtype";
        private const string SettingsEntityName = "gnb_entityname";
        private const string SettingsFieldList = "gnb_fieldlist";
        /// <summary>
        /// This limit applies when a rule leaves maxConflicts unset.
        /// </summary>
        private const int DefaultMaxConflicts = 1000;

        private readonly IOrganizationService service;
        private readonly ITracingService trace;

        public KeyConflictResolver(IOrganizationService service, ITracingService trace)
        {
            this.service = service;
            this.trace = trace;
        }

        /// <summary>
        /// Resolve conflicts for this parent. winnerId is the survivor, loserId the one
        /// being merged away. Returns the number of loser rows dealt with.
        /// </summary>
        public int Resolve(string parentTable, Guid winnerId, Guid loserId)
        {
            // Only rules whose parentTable equals this table come back, so a merge with no
            // matching rule ends here with no trace and no further queries.
            List<KeyConflictRule> rules = LoadRules(parentTable);
            if (rules.Count == 0)
            {
                return 0;
            }

            int handled = 0;
            // Each rule reads its rows again, so a row that an earlier rule deleted or parked is
            // no longer seen by a later rule on the same table and lookup.
            foreach (KeyConflictRule rule in rules)
            {
                handled += ApplyRule(rule, winnerId, loserId);
            }

            trace.Trace(
                "KeyConflict: {0} rule(s), {1} conflicting row(s) handled; winner {2}, loser {3}.",
                rules.Count, handled, winnerId, loserId);
            return handled;
        }

        public List<KeyConflictRule> LoadRules(string parentTable)
        {
            var query = new QueryExpression(SettingsTable)
            {
                ColumnSet = new ColumnSet(SettingsEntityName, SettingsFieldList),
                NoLock = true
            };
            // Only active settings records of the key conflict type are read, and NoLock lets the
            // read go ahead without waiting on locks held on the settings table.
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            query.Criteria.AddCondition(SettingsListType, ConditionOperator.Equal, KeyConflictRuleListType);

            var rules = new List<KeyConflictRule>();
            foreach (Entity row in service.RetrieveMultiple(query).Entities)
            {
                string association = row.GetAttributeValue<string>(SettingsEntityName);
                string problem;
                // A bad rule is traced and skipped rather than failing the merge. Filtering by
                // parent table comes only after parsing, so a bad rule for any entity is traced on
                // every merge.
                KeyConflictRule rule = ParseRule(row.GetAttributeValue<string>(SettingsFieldList), association, out problem);
                if (rule == null)
                {
                    trace.Trace("KeyConflict: settings record {0} ({1}) skipped: {2}", row.Id, association, problem);
                    continue;
                }
                // The comparison ignores case, and ParseRule has already trimmed and lowercased
                // rule.ParentTable.
                if (!string.Equals(rule.ParentTable, parentTable, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                rules.Add(rule);
            }
            return rules;
        }

        /// <summary>
        /// Turns one settings record's JSON into a rule, filling in defaults and normalising names.
        /// It returns null, with the reason in problem, when the JSON can't be used. It reads no
        /// data, so these checks cover only the rule's shape, not whether its tables and columns
        /// exist.
        /// </summary>
        public static KeyConflictRule ParseRule(string json, string entityName, out string problem)
        {
            problem = null;
            if (string.IsNullOrWhiteSpace(json))
            {
                problem = "no rule JSON";
                return null;
            }

            KeyConflictRule rule;
            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    // Missing JSON keys leave their properties null, and the defaulting and checks
                    // below fill those in or reject the rule.
                    rule = (KeyConflictRule)new DataContractJsonSerializer(typeof(KeyConflictRule)).ReadObject(stream);
                }
            }
            catch (Exception ex)
            {
                problem = "the rule JSON can't be read (" + ex.Message + ")";
                return null;
            }
            if (rule == null)
            {
                problem = "the rule JSON is empty";
                return null;
            }

            // When the JSON names no child table, the settings record's own entity name is used
            // instead.
            if (string.IsNullOrWhiteSpace(rule.AssociationTable))
            {
                rule.AssociationTable = entityName;
            }
            rule.ParentTable = Clean(rule.ParentTable);
            rule.AssociationTable = Clean(rule.AssociationTable);
            rule.ParentLookup = Clean(rule.ParentLookup);
            // Match column names are trimmed, lowercased, stripped of blanks and deduplicated, so
            // [" Code ", "code", ""] becomes ["code"].
            rule.MatchColumns = (rule.MatchColumns ?? new List<string>()).Select(Clean).Where(c => c.Length > 0).Distinct().ToList();
            // A blank action becomes Delete, and any other value is only trimmed, which is why the
            // later checks compare it ignoring case.
            rule.ConflictAction = string.IsNullOrWhiteSpace(rule.ConflictAction) ? ConflictActions.Delete : rule.ConflictAction.Trim();
            if (string.IsNullOrWhiteSpace(rule.Name))
            {
                rule.Name = rule.AssociationTable;
            }
            if (rule.ParentTable.Length == 0) { problem = "parentTable is missing"; return null; }
            if (rule.AssociationTable.Length == 0) { problem = "associationTable is missing"; return null; }
            if (rule.ParentLookup.Length == 0) { problem = "parentLookup is missing"; return null; }
            if (rule.MatchColumns.Count == 0) { problem = "matchColumns is empty"; return null; }
            // The parent lookup always differs between a loser row and a winner row, so including
            // it would mean no row could ever match.
            if (rule.MatchColumns.Contains(rule.ParentLookup)) { problem = "matchColumns must not include parentLookup"; return null; }
            if (!string.Equals(rule.ConflictAction, ConflictActions.Delete, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(rule.ConflictAction, ConflictActions.Park, StringComparison.OrdinalIgnoreCase))
            {
                problem = "conflictAction must be Delete or Park, not '" + rule.ConflictAction + "'";
                return null;
            }
            // A limit of zero or less is rejected, while an absent value falls back to
            // DefaultMaxConflicts in ApplyRule.
            if (rule.MaxConflicts.HasValue && rule.MaxConflicts.Value < 1) { problem = "maxConflicts must be 1 or more"; return null; }
            return rule;
        }

        /// <summary>
        /// Applies one rule and returns how many loser rows it deleted or parked. Every check that
        /// can stop the merge comes before the first change, so a rule that throws has changed
        /// nothing itself.
        /// </summary>
        private int ApplyRule(KeyConflictRule rule, Guid winnerId, Guid loserId)
        {
            List<Entity> loserRows;
            HashSet<string> winnerKeys;
            try
            {
                loserRows = RetrieveRows(rule, loserId);
                if (loserRows.Count == 0)
                {
                    // With no loser rows there is nothing to compare, so the winner's rows are
                    // never read.
                    return 0;
                }
                // Every row pointing at the winner, keyed by its match columns only.
                winnerKeys = new HashSet<string>(
                    RetrieveRows(rule, winnerId).Select(r => MatchKey(rule, r)).Where(k => k != null),
                    StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // The people who set this up will need to know which rule this was.
                throw new InvalidPluginExecutionException(string.Format(
                    "AutoMerge key conflict rule '{0}' could not read table '{1}' (lookup '{2}', columns '{3}'). Check the rule's table and column names. {4}",
                    rule.Name, rule.AssociationTable, rule.ParentLookup, string.Join(",", rule.MatchColumns), ex.Message), ex);
            }

            // Keys compare ignoring case, so match values "AB1" and "ab1" count as the same. Rows
            // with any empty match column get a null key and never conflict.
            List<Entity> conflicting = loserRows.Where(r =>
            {
                string key = MatchKey(rule, r);
                return key != null && winnerKeys.Contains(key);
            }).ToList();
            if (conflicting.Count == 0)
            {
                return 0;
            }

            int maxConflicts = rule.MaxConflicts ?? DefaultMaxConflicts;
            // For example, with no maxConflicts and 1001 conflicting rows, 1001 > 1000, so the
            // merge stops before any row is touched.
            if (conflicting.Count > maxConflicts)
            {
                throw new InvalidPluginExecutionException(string.Format(
                    "AutoMerge key conflict rule '{0}' found {1} conflicting '{2}' rows on the merged record, more than its limit of {3}. Nothing was changed. Raise maxConflicts in the rule, or clean up these rows first.",
                    rule.Name, conflicting.Count, rule.AssociationTable, maxConflicts));
            }

            // The comparison ignores case, so "park" also parks, and any other action that passed
            // ParseRule means Delete.
            bool park = string.Equals(rule.ConflictAction, ConflictActions.Park, StringComparison.OrdinalIgnoreCase);
            foreach (Entity row in conflicting)
            {
                trace.Trace(
                    "KeyConflict: rule '{0}': {1} {2} row {3}: the winner already has {4}. Loser {5}, winner {6}.",
                    rule.Name, park ? "parked" : "deleted", rule.AssociationTable, row.Id, MatchText(rule, row), loserId, winnerId);
                if (park)
                {
                    // Parking updates only two columns: clearing the parent lookup means the row
                    // no longer points at the loser, and statecode 1 is the de-activation that
                    // Park describes.
                    var parked = new Entity(rule.AssociationTable, row.Id);
                    parked[rule.ParentLookup] = null;
                    parked["statecode"] = new OptionSetValue(1);
                    service.Update(parked);
                }
                else
                {
                    service.Delete(rule.AssociationTable, row.Id);
                }
            }
            // The count covers only conflicting rows, whether they were parked or deleted.
            return conflicting.Count;
        }

        /// <summary>Every row of the association pointing at this parent.</summary>
        private List<Entity> RetrieveRows(KeyConflictRule rule, Guid parentId)
        {
            // Only the match columns are requested, and the row id comes back with every row,
            // which is all that a delete or park needs.
            var query = new QueryExpression(rule.AssociationTable)
            {
                ColumnSet = new ColumnSet(rule.MatchColumns.ToArray()),
                PageInfo = new PagingInfo { Count = 5000, PageNumber = 1 }
            };
            query.Criteria.AddCondition(rule.ParentLookup, ConditionOperator.Equal, parentId);

            var rows = new List<Entity>();
            // Pages of 5000 rows are read until MoreRecords is false, and each next request
            // carries the previous page's paging cookie, so a parent with many child rows is read
            // in full.
            for (;;)
            {
                EntityCollection page = service.RetrieveMultiple(query);
                rows.AddRange(page.Entities);
                if (!page.MoreRecords)
                {
                    break;
                }
                query.PageInfo.PageNumber++;
                query.PageInfo.PagingCookie = page.PagingCookie;
            }
            return rows;
        }

        /// <summary>
        /// The match columns of a row as one comparable string, or null if any of them is empty.
        /// Lookups are compared by the id of their target, not by their name.
        /// </summary>
        public static string MatchKey(KeyConflictRule rule, Entity row)
        {
            // Builds "column=value|" for each match column in rule order. For columns code and
            // region, holding A1 and a lookup to id g, the key is "code=A1|region=g|".
            var key = new StringBuilder();
            foreach (string column in rule.MatchColumns)
            {
                string text = ValueText(row.Contains(column) ? row[column] : null);
                if (text == null)
                {
                    // A single empty column makes the whole key null, so a partly filled row is
                    // never treated as a duplicate.
                    return null;
                }
                key.Append(column).Append('=').Append(text).Append('|');
            }
            return key.ToString();
        }

        /// <summary>The match columns of a row as readable text, with names of lookups where known.</summary>
        public static string MatchText(KeyConflictRule rule, Entity row)
        {
            var parts = new List<string>();
            foreach (string column in rule.MatchColumns)
            {
                object value = row.Contains(column) ? row[column] : null;
                // Unlike MatchKey, this shows empty columns as "(empty)", because the text only
                // goes to the trace.
                string raw = ValueText(value) ?? "(empty)";
                EntityReference lookup = value as EntityReference;
                // The display name comes from the lookup's Name first, then from the row's
                // formatted value. It is shown beside the raw value only when it differs, as in
                // "region 'North' (id)".
                string name = lookup != null && !string.IsNullOrWhiteSpace(lookup.Name) ? lookup.Name
                    : row.FormattedValues.Contains(column) ? row.FormattedValues[column] : null;
                parts.Add(string.IsNullOrWhiteSpace(name) || name == raw ? column + " " + raw : string.Format("{0} '{1}' ({2})", column, name, raw));
            }
            return string.Join(", ", parts);
        }

        /// <summary>
        /// A value as plain, culture-invariant text. This has to be the same on both
        /// rows for the comparison to work, so dates are written as UTC round-trip text,
        /// because the same row can come back as utc one time and local the next.
        /// </summary>
        private static string ValueText(object value)
        {
            if (value == null)
            {
                return null;
            }
            // A lookup with an empty id counts as empty. Otherwise only its id is used, so two
            // lookups with different names but the same id match.
            if (value is EntityReference lookup)
            {
                return lookup.Id == Guid.Empty ? null : lookup.Id.ToString();
            }
            if (value is OptionSetValue option)
            {
                // An option set compares by its number and Money by its decimal amount, both
                // written in invariant culture, so 3 and 12.5 never pick up a local separator.
                return option.Value.ToString(CultureInfo.InvariantCulture);
            }
            if (value is Money money)
            {
                return money.Value.ToString(CultureInfo.InvariantCulture);
            }
            if (value is DateTime date)
            {
                // DateTime must be handled before the IFormattable branch, which would otherwise
                // format it without converting to UTC.
                return date.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            }
            if (value is IFormattable formattable)
            {
                // Numbers, Guids and other formattable values are written in invariant culture, so
                // a decimal 1.5 is "1.5" whatever the server's locale.
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }
            // Other values, such as strings, lose trailing spaces only. So "AB " matches "AB" but
            // " AB" does not, and an all-space string counts as empty.
            string text = value.ToString().TrimEnd();
            return text.Length == 0 ? null : text;
        }

        private static string Clean(string name)
        {
            // Null becomes empty, and names are trimmed and lowercased so that settings written in
            // any case compare alike.
            return (name ?? string.Empty).Trim().ToLowerInvariant();
        }
    }

    /// <summary>
    /// One rule, as the JSON in the rule's settings record.
    ///   - associationTable: the child table that holds the key
    ///   - parentLookup: the lookup column on that table pointing at the merged record
    ///   - matchColumns: the columns whose values must all be equal for two rows to be "the same"
    /// </summary>
    [DataContract]
    public class KeyConflictRule
    {
        /// <summary>
        /// Each JSON key must be spelled exactly as the Name given in its DataMember attribute.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "parentTable")]
        public string ParentTable { get; set; }

        [DataMember(Name = "associationTable")]
        public string AssociationTable { get; set; }

        [DataMember(Name = "parentLookup")]
        public string ParentLookup { get; set; }

        [DataMember(Name = "matchColumns")]
        public List<string> MatchColumns { get; set; }

        [DataMember(Name = "keyName")]
        public string KeyName { get; set; }

        /// <summary>What to do with the duplicate on the loser. Delete (the default) or Park.</summary>
        [DataMember(Name = "conflictAction")]
        public string ConflictAction { get; set; }

        /// <summary>The most duplicates one merge may deal with before it stops. Default 1000.</summary>
        [DataMember(Name = "maxConflicts")]
        public int? MaxConflicts { get; set; }
    }
}
