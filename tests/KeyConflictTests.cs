// The three pre-merge key-conflict plug-ins, run by the pipeline on a Merge at stage 20.
using System;
using System.Collections.Generic;
using System.Linq;
using CrmPlatformStub;
using LanroVik.KeyConflict;
using Microsoft.Xrm.Sdk;
using Xunit;

public class KeyConflictTests
{
    /// <summary>
    /// Composite-format template for one rule. {0} is the parent table and {1} is spliced in before
    /// the closing brace, so "" gives the base rule and ",\"maxConflicts\":1" adds a setting.
    /// Doubled braces produce literal JSON braces.
    /// </summary>
    const string Rule = "{{\"parentTable\":\"{0}\",\"associationTable\":\"new_code\",\"parentLookup\":\"new_parentid\",\"matchColumns\":[\"new_value\"]{1}}}";

    /// <summary>
    /// Builds a parent table and a child table linked through new_parentid, then two parents. The
    /// winner gets children with values A1 and B2, and the loser gets one child per loserValues
    /// entry; a null entry makes a child whose value is null.
    /// </summary>
    static Organization Org(string parent, out Guid winner, out Guid loser, params string[] loserValues)
    {
        var organization = Harness.NewOrganization();
        organization.AddEntity(parent, 1);
        organization.AddEntity("new_code", 10001);
        organization.AddOneToMany("new_" + parent + "_code", parent, "new_code", "new_parentid");
        winner = organization.Add(parent);
        loser = organization.Add(parent);
        organization.Add("new_code", "new_parentid", new EntityReference(parent, winner), "new_value", "A1");
        organization.Add("new_code", "new_parentid", new EntityReference(parent, winner), "new_value", "B2");
        foreach (string value in loserValues)
            organization.Add("new_code", "new_parentid", new EntityReference(parent, loser), "new_value", value);
        return organization;
    }

    static Step Merge(string parent, Guid winner, Guid loser)
    {
        return new Step
        {
            Message = "Merge", Stage = 20, Target = new EntityReference(parent, winner),
            Parameters = new Dictionary<string, object> { { "SubordinateId", loser } }
        };
    }

    static List<Entity> Codes(Organization organization, Guid parent)
    {
        return organization.Rows("new_code").Where(r => r.GetAttributeValue<EntityReference>("new_parentid")?.Id == parent).ToList();
    }

    [Fact]
    public void AccountDeletesTheLosersConflictingRowsBeforeTheMerge()
    {
        Guid winner, loser;
        // The loser has children a1, C3 and null. Four winner rows A1, B2, C3 and null are
        // expected afterwards, so a1 is treated as conflicting with A1 and deleted, while C3 and
        // the null row end up on the winner.
        var organization = Org("account", out winner, out loser, "a1", "C3", null);
        organization.Config(12, "new_code", string.Format(Rule, "account", ""));

        var result = organization.Run<Account_ResolveKeyConflicts_PreMerge>(Merge("account", winner, loser));

        Assert.Null(result.Error);
        // That is the winner's own two rows plus the two loser rows that did not conflict.
        Assert.Equal(4, Codes(organization, winner).Count);
        Assert.Equal(new[] { "A1", "B2", "C3", null }.OrderBy(v => v), Codes(organization, winner).Select(r => r.GetAttributeValue<string>("new_value")).OrderBy(v => v));
        // The merged flag on the loser shows that the pipeline went on to perform the merge after
        // the pre-merge step.
        Assert.True(organization.Get("account", loser).GetAttributeValue<bool>("merged"));
        Assert.Contains(result.Trace, l => l.Contains("deleted new_code"));
    }

    [Fact]
    public void ContactParksConflictingRowsAndTracesBadRulesAndLeavesOtherTablesAlone()
    {
        Guid winner, loser;
        var organization = Org("contact", out winner, out loser, "B2");
        // Three rules name new_code: a contact rule that parks, an account rule with maxConflicts
        // 0, and a lead rule. The contact rule is expected to act, and the maxConflicts 0 rule is
        // expected to be traced as skipped.
        organization.Config(12, "new_code", string.Format(Rule, "contact", ",\"conflictAction\":\"park\""));
        organization.Config(12, "new_code", string.Format(Rule, "account", ",\"maxConflicts\":0"));
        organization.Config(12, "new_code", string.Format(Rule, "lead", ""));
        // The id is captured before the merge because afterwards the parked row no longer points
        // at the loser.
        Guid parkedId = Codes(organization, loser).Single().Id;

        var result = organization.Run<Contact_ResolveKeyConflicts_PreMerge>(Merge("contact", winner, loser));

        Assert.Null(result.Error);
        var parked = organization.Get("new_code", parkedId);
        Assert.Null(parked.GetAttributeValue<EntityReference>("new_parentid"));
        // Parking keeps the row but clears its parent lookup and sets its statecode to 1.
        Assert.Equal(1, parked.GetAttributeValue<OptionSetValue>("statecode").Value);
        Assert.Contains(result.Trace, l => l.Contains("skipped: maxConflicts must be 1 or more"));
    }

    [Fact]
    public void LeadStopsTheMergeWithNothingChangedPastMaxConflicts()
    {
        Guid winner, loser;
        // Both loser values, A1 and B2, match winner rows, giving 2 conflicts against a limit of
        // 1.
        var organization = Org("lead", out winner, out loser, "A1", "B2");
        organization.Config(12, "new_code", string.Format(Rule, "lead", ",\"maxConflicts\":1"));

        var result = organization.Run<Lead_ResolveKeyConflicts_PreMerge>(Merge("lead", winner, loser));

        Assert.Contains("found 2 conflicting 'new_code' rows", result.Error);
        // No changes at all are recorded: loser rows are neither deleted nor moved, and the merge
        // itself does not take place.
        Assert.Empty(result.Changes);
        Assert.Equal(2, Codes(organization, loser).Count);
        Assert.False(organization.Get("lead", loser).GetAttributeValue<bool>("merged"));
    }

    [Fact]
    public void APluginRegisteredForAnotherTableDoesNothing()
    {
        Guid winner, loser;
        var organization = Org("account", out winner, out loser, "A1");
        organization.Config(12, "new_code", string.Format(Rule, "account", ""));

        // The contact plug-in runs on an account merge. The winner ends with 2 + 1 = 3 rows, so
        // the loser's A1 row was moved rather than deleted.
        var result = organization.Run<Contact_ResolveKeyConflicts_PreMerge>(Merge("account", winner, loser));

        Assert.Null(result.Error);
        Assert.Equal(3, Codes(organization, winner).Count);
    }
}
