// Ignore and make-primary: the group's ranks after a record leaves it or moves to rank 1, run
// through each class's own Execute as an Update at stage 40 with a pre-image.
using System;
using System.Linq;
using CrmPlatformStub;
using LanroVik.Plugins;
using Microsoft.Xrm.Sdk;
using Xunit;

public class GroupTests
{
    /// <summary>
    /// Each row pairs an ignore plug-in class with the entity logical name it runs against; xUnit
    /// passes the two values as the theory's plugin and entity arguments.
    /// </summary>
    public static readonly object[][] Ignores =
    {
        new object[] { typeof(Account_Ignore_PostUpdate), "account" },
        new object[] { typeof(Contact_Ignore_PostUpdate), "contact" },
        new object[] { typeof(Lead_Ignore_PostUpdate), "lead" },
        new object[] { typeof(AnyEntity_Ignore_PostUpdate), "new_item" },
    };

    /// <summary>
    /// Same shape as Ignores, for the set-primary classes, over the same four entity names.
    /// </summary>
    public static readonly object[][] SetPrimaries =
    {
        new object[] { typeof(Account_SetPrimary_PostUpdate), "account" },
        new object[] { typeof(Contact_SetPrimary_PostUpdate), "contact" },
        new object[] { typeof(Lead_SetPrimary_PostUpdate), "lead" },
        new object[] { typeof(AnyEntity_SetPrimary_PostUpdate), "new_item" },
    };

    /// <summary>A tagged group ranked 1..count, plus a record of another group at rank 1.</summary>
    static Guid[] Group(Organization organization, string entity, int count, bool ignored = false)
    {
        // This record shares rank 1 with the group but has tag OTHER. The later checks, which find
        // exactly one OTHER row at rank 1, show that renumbering touched only tag T1.
        organization.Add(entity, "gnb_automergetag", "OTHER", "gnb_automergerank", 1, "gnb_automergeignore", false, "merged", false);
        // Ranks follow creation order, so index i of the returned array holds rank i+1. For
        // example, count 3 gives ids at ranks 1, 2 and 3.
        return Enumerable.Range(1, count).Select(rank => organization.Add(entity, "gnb_automergetag", "T1", "gnb_automergerank", rank,
            "gnb_automergeignore", ignored, "merged", false)).ToArray();
    }

    static StepResult Update(Organization organization, Type plugin, string entity, Guid id, string field, object value, bool preImage = true)
    {
        // The target carries only the one changed field. With preImage false the step registers no
        // image, which the tests use to check that the plug-in then writes nothing beyond the
        // target.
        return new Pipeline(organization).Run(plugin, new Step { Message = "Update", Images = preImage ? new[] { "PreImage" } : new string[0], Target = Harness.Record(entity, id, field, value) });
    }

    static object Field(Organization organization, string entity, Guid id, string field)
    {
        return organization.Get(entity, id)[field];
    }

    [Theory, MemberData(nameof(Ignores))]
    public void IgnoringARecordRenumbersTheRestFromOneAndClearsItsTag(Type plugin, string entity)
    {
        var organization = Harness.NewOrganization();
        Guid[] group = Group(organization, entity, 3);

        // Sets the ignore flag on group[0], the rank-1 member.
        var result = Update(organization, plugin, entity, group[0], "gnb_automergeignore", true);

        Assert.Null(result.Error);
        Assert.Null(Field(organization, entity, group[0], "gnb_automergetag"));
        // The two remaining members held ranks 2 and 3 and must now hold 1 and 2.
        Assert.Equal(new[] { 1, 2 }, group.Skip(1).Select(id => (int)Field(organization, entity, id, "gnb_automergerank")));
        Assert.Equal("T1", Field(organization, entity, group[1], "gnb_automergetag"));
        // Exactly one OTHER row at rank 1 shows the record outside the group was neither
        // renumbered nor duplicated.
        Assert.Equal(1, organization.Rows(entity).Count(r => r.GetAttributeValue<string>("gnb_automergetag") == "OTHER" && r.GetAttributeValue<int>("gnb_automergerank") == 1));
    }

    [Theory, MemberData(nameof(Ignores))]
    public void ALoneRemainingMemberLosesItsTagAndAFlagAlreadyOnDoesNothing(Type plugin, string entity)
    {
        var organization = Harness.NewOrganization();
        Guid[] pair = Group(organization, entity, 2);
        // Ignoring one record of a pair leaves one member. Both records are then expected to be
        // untagged, the remaining one included.
        Assert.Null(Update(organization, plugin, entity, pair[1], "gnb_automergeignore", true).Error);
        Assert.Null(Field(organization, entity, pair[0], "gnb_automergetag"));
        Assert.Null(Field(organization, entity, pair[1], "gnb_automergetag"));

        // This group is built with the ignore flag already true, so the update sets a value the
        // record already has.
        Guid[] ignored = Group(organization, entity, 3, ignored: true);
        var result = Update(organization, plugin, entity, ignored[2], "gnb_automergeignore", true);
        Assert.Null(result.Error);
        // Only one change, the target's own update, is recorded, and the tag stays T1.
        Assert.Single(result.Changes);
        Assert.Equal("T1", Field(organization, entity, ignored[2], "gnb_automergetag"));

        Guid[] unregistered = Group(organization, entity, 2);
        // This is the same flag change as before but with no pre-image registered, and nothing
        // beyond the target write is expected.
        result = Update(organization, plugin, entity, unregistered[0], "gnb_automergeignore", true, preImage: false);
        Assert.Null(result.Error);
        Assert.Single(result.Changes);
    }

    [Theory, MemberData(nameof(SetPrimaries))]
    public void MakingARecordPrimaryRenumbersThoseAboveItsOldRankFromTwo(Type plugin, string entity)
    {
        var organization = Harness.NewOrganization();
        Guid[] group = Group(organization, entity, 4);

        // Moves the record at rank 3 to rank 1.
        var result = Update(organization, plugin, entity, group[2], "gnb_automergerank", 1);

        Assert.Null(result.Error);
        // The records at ranks 1 and 2, ahead of the old rank 3, each move down one place to 2 and
        // 3, while rank 4 keeps its place. So the ranks {1, 2, 3, 4} become {2, 3, 1, 4}.
        Assert.Equal(new[] { 2, 3, 1, 4 }, group.Select(id => (int)Field(organization, entity, id, "gnb_automergerank")));
        Assert.Equal(1, organization.Rows(entity).Count(r => r.GetAttributeValue<string>("gnb_automergetag") == "OTHER" && r.GetAttributeValue<int>("gnb_automergerank") == 1));
    }

    [Theory, MemberData(nameof(SetPrimaries))]
    public void AnUnchangedRankOrAMoveToAnotherRankDoesNothing(Type plugin, string entity)
    {
        var organization = Harness.NewOrganization();
        Guid[] group = Group(organization, entity, 3);

        // Setting rank 1 on the record already at rank 1 is no change, so only the target write is
        // recorded.
        Assert.Single(Update(organization, plugin, entity, group[0], "gnb_automergerank", 1).Changes);
        // A move to rank 2 rather than 1 triggers nothing else, so group[2] now shares rank 2 with
        // group[1], as the next assertion shows.
        Assert.Single(Update(organization, plugin, entity, group[2], "gnb_automergerank", 2).Changes);
        Assert.Equal(new[] { 1, 2, 2 }, group.Select(id => (int)Field(organization, entity, id, "gnb_automergerank")));

        // group[2] is at rank 2, so this is a real move to rank 1. Without a pre-image, though,
        // the plug-in is expected to do nothing.
        var withoutImage = Update(organization, plugin, entity, group[2], "gnb_automergerank", 1, preImage: false);
        Assert.Null(withoutImage.Error);
        Assert.Single(withoutImage.Changes);
    }
}
