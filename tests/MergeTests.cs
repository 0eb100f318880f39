// Merging a tagged group: through each merge class's Execute the licence check refuses (no key is
// ever made); behind the check, the methods CopyFieldsAndMerge calls, on an instance built as the
// plug-in builds it.
using System;
using System.Collections.Generic;
using System.Linq;
using CrmPlatformStub;
using LanroVik.Plugins;
using LanroVik.Plugins.Common;
using Microsoft.Xrm.Sdk;
using Xunit;

public class MergeTests
{
    static readonly string[] Preserved = { "name", "telephone1" };
    static readonly string[] Appended = { "description" };
    static readonly string[] Address = { "address1_line1", "address1_city", "address1_postalcode" };
    /// <summary>
    /// These are the columns fetched for a winner: the configured fields plus the auto-merge fields
    /// that the merge reads and writes on winner and loser.
    /// </summary>
    static readonly string[] Columns = Preserved.Concat(Appended).Concat(Address)
        .Concat(new[] { "gnb_automergetag", "gnb_automergeexpresstag", "gnb_automergerank", "gnb_automergetrigger", "gnb_automergewinnerid", "gnb_automergesperformed" }).ToArray();

    /// <summary>
    /// Each row pairs a merge plug-in class with the entity it runs against, for the MemberData
    /// theories.
    /// </summary>
    public static readonly object[][] MergeClasses =
    {
        new object[] { typeof(Account_AutoMerge_PostUpdate), "account" },
        new object[] { typeof(Contact_AutoMerge_PostUpdate), "contact" },
        new object[] { typeof(Lead_AutoMerge_PostUpdate), "lead" },
        new object[] { typeof(AnyEntity_AutoMerge_PostUpdate), "new_item" },
    };

    /// <summary>Configuration and a group of two: a winner at rank 1 and a loser at rank 2.</summary>
    static Organization Group(string entity, out Guid winner, out Guid loser)
    {
        var organization = Harness.NewOrganization();
        organization.AddEntity(entity, 1);
        // The description column is capped at 20 characters, which is what shortens the appended
        // text in the merge test.
        organization.AddAttribute(entity, "description", "Memo", maxLength: 20);
        // The three configuration rows hold lists matching the field sets the later tests pass
        // directly: all merged fields, the appended description, and the address block in order.
        organization.Config(1, entity, "name, telephone1, description, address1_line1, address1_city, address1_postalcode");
        organization.Config(7, entity, "description");
        organization.Config(2, entity, string.Join(",", Address));
        // The winner at rank 1 has a name, a description, city Porto, postal code 4000 and a merge
        // count of 2. It has no telephone1 or address1_line1.
        winner = organization.Add(entity, "gnb_automergetag", "T1", "gnb_automergerank", 1, "gnb_automergetrigger", false, "merged", false,
            "name", "Contoso", "description", "Head office", "address1_city", "Porto", "address1_postalcode", "4000", "gnb_automergesperformed", 2);
        // The loser at rank 2 has the telephone1 and address1_line1 the winner lacks, a different
        // name, description and city, and no postal code.
        loser = organization.Add(entity, "gnb_automergetag", "T1", "gnb_automergerank", 2, "gnb_automergetrigger", false, "merged", false,
            "name", "Contoso Ltd", "telephone1", "555", "description", "Second office", "address1_line1", "Rua 1", "address1_city", "Lisboa");
        return organization;
    }

    /// <summary>
    /// The default secure string turns ChangeRelations off. preImage false drops the image, as in
    /// the group tests.
    /// </summary>
    static Step Trigger(string entity, Guid id, bool trigger = true, string secure = "{\"ChangeRelations\":false}", bool preImage = true)
    {
        return new Step { Message = "Update", Images = preImage ? new[] { "PreImage" } : new string[0], Secure = secure, Target = Harness.Record(entity, id, "gnb_automergetrigger", trigger) };
    }

    [Theory, MemberData(nameof(MergeClasses))]
    public void ATriggeredMergeIsRefusedWithoutALicenceAndChangesNothing(Type plugin, string entity)
    {
        Guid winner, loser;
        var organization = Group(entity, out winner, out loser);

        var result = new Pipeline(organization).Run(plugin, Trigger(entity, loser));

        // When the plug-in fails, Changes stays empty and the stored trigger stays false, so not
        // even the triggering update is kept.
        Assert.Equal("AutoMerge License Key needed or not valid!", result.Error);
        Assert.Empty(result.Changes);
        Assert.False((bool)organization.Get(entity, loser)["gnb_automergetrigger"]);
    }

    [Theory, MemberData(nameof(MergeClasses))]
    public void AnUpdateThatDoesNotQualifyReturnsWithNothingWritten(Type plugin, string entity)
    {
        Guid winner, loser;
        var organization = Group(entity, out winner, out loser);
        var pipeline = new Pipeline(organization);

        // A trigger value of false does not qualify, so only the target write is recorded.
        Assert.Single(pipeline.Run(plugin, Trigger(entity, loser, trigger: false)).Changes);
        // Here the trigger is true but there is no pre-image.
        var withoutImage = pipeline.Run(plugin, Trigger(entity, loser, preImage: false));
        Assert.Null(withoutImage.Error);
        Assert.Single(withoutImage.Changes);
        // The previous run stored the trigger as true, so it is reset. The loser's rank is then
        // cleared, and the next trigger on a record without a rank must write nothing more.
        organization.Update(Harness.Record(entity, loser, "gnb_automergetrigger", false));
        organization.Update(Harness.Record(entity, loser, "gnb_automergerank", null));
        Assert.Single(pipeline.Run(plugin, Trigger(entity, loser)).Changes);
        // With its tag cleared, the winner is no longer in a group, so triggering it writes
        // nothing beyond the target.
        organization.Update(Harness.Record(entity, winner, "gnb_automergetag", null, "gnb_automergetrigger", false));
        Assert.Single(pipeline.Run(plugin, Trigger(entity, winner)).Changes);
        // A second run, with the trigger already stored as true, still returns no error.
        Assert.Null(pipeline.Run(plugin, Trigger(entity, winner)).Error);
    }

    [Fact]
    public void AnyEntityMergeWithoutASecureStringFailsWithItsOwnMessage()
    {
        Guid winner, loser;
        var organization = Group("new_item", out winner, out loser);

        // For the AnyEntity class a secure string of one space counts as missing. It fails with
        // its own message instead of the licence one.
        var result = organization.Run<AnyEntity_AutoMerge_PostUpdate>(Trigger("new_item", loser, secure: " "));

        Assert.Equal("Secure strings are required for this plugin to execute.", result.Error);
        Assert.Empty(result.Changes);
    }

    static PluginContext Context(Organization organization, string entity, Guid caller)
    {
        // The context names the loser as the primary record and carries a new user id, which
        // EnsureUser is given before the context is used.
        var context = new PluginContext { PrimaryEntityName = entity, PrimaryEntityId = caller, UserId = Guid.NewGuid(), OrganizationName = "AutoMergeOrg" };
        new Pipeline(organization).EnsureUser(context.UserId);
        return context;
    }

    [Fact]
    public void TheWinnerIsTheActiveUnmergedRankOneRecordOfTheTag()
    {
        Guid winner, loser;
        var organization = Group("account", out winner, out loser);
        // The original winner is set to statecode 1. A merged rank-1 row of T1 and an unmerged
        // rank-1 row of T2 are added, leaving `active` as the only qualifying candidate.
        organization.Update(Harness.Record("account", winner, "statecode", new OptionSetValue(1)));
        organization.Add("account", "gnb_automergetag", "T1", "gnb_automergerank", 1, "merged", true);
        organization.Add("account", "gnb_automergetag", "T2", "gnb_automergerank", 1, "merged", false);
        Guid active = organization.Add("account", "gnb_automergetag", "T1", "gnb_automergerank", 1, "merged", false);
        var methods = new Methods(organization, new Tracing(), Context(organization, "account", loser), null);

        Assert.Equal(active, methods.FetchMergeWinner(organization.Get("account", loser), Columns, false).Id);
        // No record carries tag T3, so no winner is found and null comes back.
        Assert.Null(new AnyEntityMethods(organization, new Tracing(), Context(organization, "account", loser))
            .FetchMergeWinner(Harness.Record("account", loser, "gnb_automergetag", "T3"), Columns, false));
    }

    [Fact]
    public void MergeEntitiesFillsAppendsCopiesTheAddressStampsTheLoserAndMerges()
    {
        Guid winnerId, loserId;
        var organization = Group("account", out winnerId, out loserId);
        var methods = new Methods(organization, new Tracing(), Context(organization, "account", loserId), null);
        Entity winner = methods.FetchMergeWinner(organization.Get("account", loserId), Columns, false);

        // winner is passed by ref, so the method may assign a new entity to the caller's variable.
        methods.MergeEntities(ref winner, organization.Get("account", loserId), Preserved, Appended, Address, new string[0], new string[0]);

        var stored = organization.Get("account", winnerId);
        // The winner's name is kept, while telephone1, which the winner lacked, is filled from the
        // loser.
        Assert.Equal("Contoso", stored["name"]);
        Assert.Equal("555", stored["telephone1"]);
        // "Head office | Second office" would be 27 characters. The 20-character limit cuts it to
        // "Head office | Second", that is 11 + 3 + 6 characters.
        Assert.Equal("Head office | Second", stored["description"]);
        // The winner lacked address1_line1, the block's first field, so the whole block comes from
        // the loser. The postal code becomes null because the loser had none, replacing 4000.
        Assert.Equal("Rua 1", stored["address1_line1"]);
        Assert.Equal("Lisboa", stored["address1_city"]);
        Assert.Null(stored["address1_postalcode"]);
        // The count of 2 merges plus this one gives 3.
        Assert.Equal(3, stored["gnb_automergesperformed"]);
        var merged = organization.Get("account", loserId);
        // The loser is stamped: the express tag is emptied, the trigger is off, the winner lookup
        // is set, merged is true and statecode is 1.
        Assert.Equal(string.Empty, merged["gnb_automergeexpresstag"]);
        Assert.False((bool)merged["gnb_automergetrigger"]);
        Assert.Equal(winnerId, ((EntityReference)merged["gnb_automergewinnerid"]).Id);
        Assert.True((bool)merged["merged"]);
        Assert.Equal(1, ((OptionSetValue)merged["statecode"]).Value);
    }

    [Fact]
    public void AnAddressBlockIsTakenWholeOnlyWhenTheWinnerLacksItsFirstField()
    {
        Guid winnerId, loserId;
        var organization = Group("account", out winnerId, out loserId);
        var methods = new Methods(organization, new Tracing(), Context(organization, "account", loserId), null);
        Entity winner = methods.FetchMergeWinner(organization.Get("account", loserId), Columns, false);
        // With city first, the winner's existing city decides the case: the block is left as it
        // is, and address1_line1 is not added even though the winner lacks it.
        string[] cityFirst = { "address1_city", "address1_line1", "address1_postalcode" };

        methods.MergeEntities(ref winner, organization.Get("account", loserId), new string[0], new string[0], cityFirst, new string[0], new string[0]);

        var stored = organization.Get("account", winnerId);
        Assert.False(stored.Contains("address1_line1"));
        Assert.Equal("Porto", stored["address1_city"]);
        Assert.Equal("4000", stored["address1_postalcode"]);
    }

    [Fact]
    public void AWinnerLookupClearedByAnEarlierLoserIsFilledByALaterOne()
    {
        Guid winnerId, loserId;
        var organization = Group("account", out winnerId, out loserId);
        Guid parent = organization.Add("account", "name", "Parent");
        // The winner's parent points at the first loser, so merging that loser is expected to
        // leave the lookup empty. The rank-3 record, whose parent is `parent`, should then fill
        // it.
        organization.Update(Harness.Record("account", winnerId, "parentaccountid", new EntityReference("account", loserId)));
        Guid lastId = organization.Add("account", "gnb_automergetag", "T1", "gnb_automergerank", 3, "merged", false, "parentaccountid", new EntityReference("account", parent));
        var methods = new Methods(organization, new Tracing(), Context(organization, "account", loserId), null);
        string[] lookups = { "parentaccountid" };
        Entity winner = methods.FetchMergeWinner(organization.Get("account", loserId), Columns.Concat(lookups).ToArray(), false);

        // Both losers merge into the same winner variable in rank order, so the second call works
        // on the winner as the first call left it.
        foreach (Guid loser in new[] { loserId, lastId })
            methods.MergeEntities(ref winner, organization.Get("account", loser), lookups, new string[0], new string[0], new string[0], new string[0]);

        Assert.Equal(parent, organization.Get("account", winnerId).GetAttributeValue<EntityReference>("parentaccountid").Id);
    }

    [Fact]
    public void AFailingUpdateCarriesTheMessageAndTheTraceSettingNamesTheField()
    {
        // Each pass runs once without configuration and once with Trace set to LoserUpdates.
        foreach (string trace in new[] { null, "LoserUpdates" })
        {
            Guid winnerId, loserId;
            var organization = Group("account", out winnerId, out loserId);
            var configuration = trace == null ? null : LanroVik.Plugins.Helper.JsonHelper.Deserialize<CrmEntity.UnSecureConfiguration>("{\"Trace\":\"" + trace + "\"}");
            var methods = new Methods(organization, new Tracing(), Context(organization, "account", loserId), configuration);
            Entity winner = methods.FetchMergeWinner(organization.Get("account", loserId), Columns, false);
            Entity loser = organization.Get("account", loserId);
            // The loser is deleted after it is read, so the stamp update on the loser fails inside
            // MergeEntities.
            organization.Delete("account", loserId);

            var error = Assert.Throws<InvalidPluginExecutionException>(() =>
                methods.MergeEntities(ref winner, loser, Preserved, Appended, Address, new string[0], new string[0]));

            // The error message names the loser id, its rank 2 and the winner id.
            Assert.Contains("AutoMerge could not update the loser record " + loserId + " (rank 2) of winner " + winnerId, error.Message);
            // The failing field and its error appear in the message only when the trace setting is
            // given.
            Assert.Equal(trace != null, error.Message.Contains("Field:gnb_automergeexpresstag Error:"));
        }
    }

    /// <summary>An entity with children (one ignored), a many-to-many link, and the secure settings.</summary>
    static AnyEntityMethods AnyEntity(int errorActions, out Organization organization, out Entity winner, out Entity loser, out Guid workflow)
    {
        Guid winnerId, loserId;
        organization = Group("new_item", out winnerId, out loserId);
        organization.AddEntity("new_part", 10002);
        organization.AddEntity("new_note", 10003);
        organization.AddEntity("new_tag", 10004);
        organization.AddOneToMany("new_item_parts", "new_item", "new_part", "new_itemid");
        organization.AddOneToMany("new_item_notes", "new_item", "new_note", "new_itemid");
        organization.AddManyToMany("new_item_tag", "new_item_taglink", "new_item", "new_itemid", "new_tag", "new_tagid");
        organization.Add("new_part", "new_itemid", new EntityReference("new_item", loserId));
        organization.Add("new_note", "new_itemid", new EntityReference("new_item", loserId));
        Guid tag = organization.Add("new_tag");
        organization.Associate("new_item", loserId, new Relationship("new_item_tag"), new EntityReferenceCollection { new EntityReference("new_tag", tag) });
        workflow = Guid.NewGuid();
        // The secure settings give the workflow id, turn relation moves on, ignore the new_note
        // one-to-many relationship, and set the error action under test.
        string secure = "{\"WorkflowId\":\"" + workflow + "\",\"ChangeRelations\":true,\"IgnoredOneToManyRelationships\":\"new_note\",\"ErrorActions\":" + errorActions + "}";
        var methods = new AnyEntityMethods(organization, new Tracing(), Context(organization, "new_item", loserId), secure);
        winner = methods.FetchMergeWinner(organization.Get("new_item", loserId), Columns, false);
        loser = organization.Get("new_item", loserId);
        return methods;
    }

    static Guid Parent(Organization organization, string child)
    {
        return organization.Rows(child).Single().GetAttributeValue<EntityReference>("new_itemid").Id;
    }

    [Fact]
    public void AnyEntityMergeMovesRelationsRequestsTheWorkflowAndDoesNoPlatformMerge()
    {
        Organization organization;
        Entity winner, loser;
        Guid workflow;
        var methods = AnyEntity(2, out organization, out winner, out loser, out workflow);

        // This overload also takes the relationship metadata for new_item, as returned by
        // GetEntityRelationshipsMetadata.
        methods.MergeEntities(ref winner, loser, methods.GetEntityRelationshipsMetadata("new_item"), Preserved, Appended, Address, new string[0], new string[0]);

        // The part moves to the winner, but the note stays on the loser because its relationship
        // is ignored.
        Assert.Equal(winner.Id, Parent(organization, "new_part"));
        Assert.Equal(loser.Id, Parent(organization, "new_note"));
        Assert.Equal(winner.Id, organization.Rows("new_item_taglink").Single()["new_itemid"]);
        // A single workflow job is queued regarding the loser, using the configured workflow id.
        var job = organization.Rows("asyncoperation").Single();
        Assert.Equal(loser.Id, ((EntityReference)job["regardingobjectid"]).Id);
        Assert.Equal(workflow, ((EntityReference)job["workflowactivationid"]).Id);
        var stored = organization.Get("new_item", winner.Id);
        Assert.Equal("555", stored["telephone1"]);
        Assert.Equal("Head office | Second", stored["description"]);
        var stamped = organization.Get("new_item", loser.Id);
        Assert.Equal(winner.Id, ((EntityReference)stamped["gnb_automergewinnerid"]).Id);
        // Unlike the account merge, the loser keeps statecode 0 here and only receives the winner
        // lookup.
        Assert.Equal(0, ((OptionSetValue)stamped["statecode"]).Value);
    }

    [Fact]
    public void ErrorActionsDecideWhetherAFailedMoveThrowsIsTracedOrIsSkipped()
    {
        foreach (int errorActions in new[] { 1, 2, 3 })
        {
            Organization organization;
            Entity winner, loser;
            Guid workflow;
            var methods = AnyEntity(errorActions, out organization, out winner, out loser, out workflow);
            Guid tag = organization.Rows("new_tag").Single().Id;
            // Linking the same tag to the winner first makes moving the loser's link fail.
            organization.Associate("new_item", winner.Id, new Relationship("new_item_tag"), new EntityReferenceCollection { new EntityReference("new_tag", tag) });
            Action merge = () => methods.MergeEntities(ref winner, loser, methods.GetEntityRelationshipsMetadata("new_item"), Preserved, Appended, Address, new string[0], new string[0]);

            // The three values are exercised here: 2 throws with the tag id in the message, 1
            // traces the failure and continues, and 3 continues without a trace line.
            if (errorActions == 2)
            {
                Assert.Contains("Error when updating new_item_tag field on " + tag, Assert.Throws<InvalidPluginExecutionException>(merge).Message);
                continue;
            }
            merge();
            Assert.Equal(errorActions == 1, ((Tracing)methods.TracingService).Lines.Any(l => l.StartsWith("Error when updating new_item_tag")));
            // In the cases that do not throw, the one-to-many move still takes place.
            Assert.Equal(winner.Id, Parent(organization, "new_part"));
        }
    }
}
