// Rules that need no organization: key-conflict rule parsing and keys, field-list handling and the
// value comparisons the merge rests on.
using System;
using System.Collections.Generic;
using LanroVik.KeyConflict.Common;
using LanroVik.Plugins.Common;
using Microsoft.Xrm.Sdk;
using Xunit;

/// <summary>
/// Exercises the organization-free helpers directly, with no pipeline.
/// KeyConflictResolver.ParseRule turns rule JSON plus an association table name into a
/// KeyConflictRule or a problem message. MatchKey builds the string that decides which child rows
/// collide. The field-list and comparison helpers come from both Methods and AnyEntityMethods, and
/// several tests run the two classes through one loop of delegates so that the same assertions hold
/// for both.
/// </summary>
public class KeyConflictRuleTests
{
    [Fact]
    public void ParseRuleFillsDefaultsAndNormalisesNames()
    {
        string problem;
        // Names are trimmed and lowercased, and the match columns are deduplicated after that and
        // stripped of blanks, so " Code ", "code" and "" collapse to the single "code". With no
        // name in the JSON, the association table name also becomes the rule name.
        var rule = KeyConflictResolver.ParseRule(
            "{\"parentTable\":\" Account \",\"parentLookup\":\"ParentId\",\"matchColumns\":[\" Code \",\"code\",\"\"]}",
            "new_child", out problem);
        Assert.Null(problem);
        Assert.Equal("account", rule.ParentTable);
        Assert.Equal("new_child", rule.AssociationTable);
        Assert.Equal("new_child", rule.Name);
        Assert.Equal("parentid", rule.ParentLookup);
        Assert.Equal(new[] { "code" }, rule.MatchColumns);
        // An omitted conflictAction defaults to Delete, and an omitted maxConflicts stays null.
        Assert.Equal(ConflictActions.Delete, rule.ConflictAction);
        Assert.Null(rule.MaxConflicts);
    }

    /// <summary>
    /// Each case trips one check and needs only a substring of the message: blank text, malformed
    /// JSON, missing parentTable or parentLookup, match columns that are empty after trimming, a
    /// match column equal to parentLookup after lowercasing ("P" against "p"), an action other than
    /// Delete or Park, and a maxConflicts below 1.
    /// </summary>
    [Theory]
    [InlineData(" ", "no rule JSON")]
    [InlineData("{not json", "can't be read")]
    [InlineData("{\"parentLookup\":\"p\",\"matchColumns\":[\"c\"]}", "parentTable is missing")]
    [InlineData("{\"parentTable\":\"account\",\"matchColumns\":[\"c\"]}", "parentLookup is missing")]
    [InlineData("{\"parentTable\":\"account\",\"parentLookup\":\"p\",\"matchColumns\":[\" \"]}", "matchColumns is empty")]
    [InlineData("{\"parentTable\":\"account\",\"parentLookup\":\"p\",\"matchColumns\":[\"P\"]}", "must not include parentLookup")]
    [InlineData("{\"parentTable\":\"account\",\"parentLookup\":\"p\",\"matchColumns\":[\"c\"],\"conflictAction\":\"Merge\"}", "Delete or Park")]
    [InlineData("{\"parentTable\":\"account\",\"parentLookup\":\"p\",\"matchColumns\":[\"c\"],\"maxConflicts\":0}", "maxConflicts must be 1")]
    public void ParseRuleRejectsUnusableRules(string json, string expected)
    {
        string problem;
        // A rejected rule comes back as null, with the reason in the out parameter.
        Assert.Null(KeyConflictResolver.ParseRule(json, "new_child", out problem));
        Assert.Contains(expected, problem);
    }

    [Fact]
    public void ParseRuleRejectsAMissingAssociationTable()
    {
        string problem;
        // The association table comes from the argument, not the JSON, so a null argument fails
        // even for otherwise valid rule JSON, with this exact message.
        Assert.Null(KeyConflictResolver.ParseRule("{\"parentTable\":\"account\",\"parentLookup\":\"p\",\"matchColumns\":[\"c\"]}", null, out problem));
        Assert.Equal("associationTable is missing", problem);
    }

    [Fact]
    public void MatchKeyUsesValuesLookupIdsAndNullsOnEmptyColumns()
    {
        // Only MatchColumns is set, which is all MatchKey needs from the rule here.
        var rule = new KeyConflictRule { MatchColumns = new List<string> { "code", "region", "kind" } };
        Guid region = Guid.NewGuid();
        var row = new Entity("new_child");
        row["code"] = "A1 ";
        row["region"] = new EntityReference("new_region", region) { Name = "North" };
        row["kind"] = new OptionSetValue(3);
        // Each column adds "name=value|" in column order. Strings are trimmed ("A1 " becomes A1),
        // lookups add their Guid and option sets their integer, so the key here is
        // code=A1|region=<guid>|kind=3| with a trailing bar.
        Assert.Equal("code=A1|region=" + region + "|kind=3|", KeyConflictResolver.MatchKey(rule, row));

        var renamed = new Entity("new_child");
        renamed["code"] = "A1";
        renamed["region"] = new EntityReference("new_region", region) { Name = "Other name" };
        renamed["kind"] = new OptionSetValue(3);
        // The lookup's display Name plays no part in the key, so renaming the referenced record
        // does not change it.
        Assert.Equal(KeyConflictResolver.MatchKey(rule, row), KeyConflictResolver.MatchKey(rule, renamed));

        // A whitespace-only string, an empty Guid lookup or a missing column each make the whole
        // key null, so such a row gets no key at all.
        row["code"] = "  ";
        Assert.Null(KeyConflictResolver.MatchKey(rule, row));
        row["code"] = "A1";
        row["region"] = new EntityReference("new_region", Guid.Empty);
        Assert.Null(KeyConflictResolver.MatchKey(rule, row));
        row.Attributes.Remove("region");
        Assert.Null(KeyConflictResolver.MatchKey(rule, row));
    }
}

public class FieldListRuleTests
{
    /// <summary>
    /// Builds field-list rows whose gnb_fieldlist holds one comma-separated list each; a null
    /// argument gives a row with a null list.
    /// </summary>
    static EntityCollection Lists(params string[] fieldLists)
    {
        var collection = new EntityCollection();
        foreach (string list in fieldLists)
        {
            var row = new Entity("gnb_automergefieldlist");
            row["gnb_fieldlist"] = list;
            collection.Entities.Add(row);
        }
        return collection;
    }

    [Fact]
    public void GetFieldListSplitsConcatenatesAndKeepsDuplicates()
    {
        // Each row's list is split on commas, entries lose their spaces and empties are skipped,
        // and the rows are joined in order. The null list adds nothing, "na me" becomes "name",
        // and the repeated name is kept rather than deduplicated.
        var methods = new Methods();
        Assert.Equal(new[] { "name", "phone", "email", "name" }, methods.GetFieldList(Lists("name, phone,,email", null, "na me")));
        // A null collection and an empty one both give an empty list rather than an exception.
        Assert.Empty(methods.GetFieldList(null));
        Assert.Empty(new AnyEntityMethods().GetFieldList(new EntityCollection()));
    }

    [Fact]
    public void RemoveItemsAndStartsWithLowerCaseTheList()
    {
        // All three removal calls, whether given a single string or a list and on either class,
        // match case-insensitively and also lowercase the entries they keep, so Name and Email
        // come back as name and email.
        foreach (var remover in new Func<List<string>, List<string>>[]
        {
            l => { new Methods().RemoveItems(ref l, new List<string> { "phone" }); return l; },
            l => { new AnyEntityMethods().RemoveItems(ref l, new List<string> { "PHONE" }); return l; },
            l => { new Methods().RemoveItems(ref l, "Phone"); return l; },
        })
        {
            Assert.Equal(new[] { "name", "email" }, remover(new List<string> { "Name", "Phone", "Email" }));
        }
        var list = new List<string> { "address1_line1", "Address1_City", "name" };
        // Prefix removal is case-insensitive too and drops every entry that starts with the
        // prefix.
        new Methods().RemoveItemsStartsWith(ref list, "ADDRESS1_");
        Assert.Equal(new[] { "name" }, list);
    }

    [Fact]
    public void AddFirstItemMovesAnExactMatchToTheFront()
    {
        var list = new List<string> { "a", "b", "c" };
        // An exact match is moved, not copied, so the list still holds three entries.
        new Methods().AddFirstItem(ref list, "c");
        Assert.Equal(new[] { "c", "a", "b" }, list);
        // Here matching is case-sensitive: "B" does not match "b", and the list is left as it was,
        // with nothing prepended.
        new AnyEntityMethods().AddFirstItem(ref list, "B");
        Assert.Equal(new[] { "c", "a", "b" }, list);
    }
}

public class MergeComparisonRuleTests
{
    /// <summary>
    /// Each record gets a fresh Id and a single field, so two records share only what the test
    /// sets.
    /// </summary>
    static Entity Record(string field, object value)
    {
        var entity = new Entity("account", Guid.NewGuid());
        entity[field] = value;
        return entity;
    }

    [Fact]
    public void ThereIsDifferenceComparesTypedValuesAndDoubtCountsAsDifferent()
    {
        // Equal strings, ints and decimals count as no difference. A different string, a field
        // present on only one side, a null record, or float values, even when equal, all count as
        // a difference.
        foreach (var methods in new Func<Entity, Entity, string, bool>[] { new Methods().ThereIsDifference, new AnyEntityMethods().ThereIsDifference })
        {
            Assert.False(methods(Record("f", "a"), Record("f", "a"), "f"));
            Assert.True(methods(Record("f", "a"), Record("f", "b"), "f"));
            Assert.False(methods(Record("f", 5), Record("f", 5), "f"));
            Assert.False(methods(Record("f", 1.5m), Record("f", 1.5m), "f"));
            Assert.True(methods(Record("f", "a"), Record("g", "a"), "f"));
            Assert.True(methods(null, Record("f", "a"), "f"));
            Assert.True(methods(Record("f", 1f), Record("f", 1f), "f"));
        }
    }

    [Fact]
    public void ThereIsLoopInHierarchyWhenTheLoserPointsAtTheWinner()
    {
        // A loop is reported when the loser's lookup in the named field carries the winner's Id,
        // whatever logical name the reference has. A lookup to another Id, the same Guid stored as
        // text, or a missing field do not count.
        foreach (var methods in new Func<Entity, Entity, string, bool>[] { new Methods().ThereIsLoopInHierarchy, new AnyEntityMethods().ThereIsLoopInHierarchy })
        {
            var winner = new Entity("account", Guid.NewGuid());
            Assert.True(methods(winner, Record("parentaccountid", new EntityReference("contact", winner.Id)), "parentaccountid"));
            Assert.False(methods(winner, Record("parentaccountid", new EntityReference("account", Guid.NewGuid())), "parentaccountid"));
            Assert.False(methods(winner, Record("name", winner.Id.ToString()), "name"));
            Assert.False(methods(winner, Record("other", "x"), "parentaccountid"));
        }
    }
}
