// Logging deletions and stamping gnb_automergemodifiedon, each run by the pipeline as registered.
using System;
using System.Collections.Generic;
using System.Linq;
using CrmPlatformStub;
using LanroVik.Plugins;
using Microsoft.Xrm.Sdk;
using Xunit;

/// <summary>
/// Runs each delete-log and timestamp plug-in through the stub organization's pipeline, then reads
/// the stored rows back to check the outcome. organization.Config names the watched entity and its
/// fields. In these tests, only a configured entity is stamped with gnb_automergemodifiedon, and on
/// update only when a configured field changes; the qualify-lead step stamps the lead without any
/// configuration.
/// </summary>
public class StampTests
{
    const string Stamp = "gnb_automergemodifiedon";

    [Fact]
    public void PostDeleteLogsTheDeletedRecordWithItsTypeCode()
    {
        var organization = Harness.NewOrganization();
        // Registers account with type code 1, which the log row must carry in gnb_entitytypecode.
        organization.AddEntity("account", 1);
        Guid id = organization.Add("account", "name", "Contoso");

        // The post-delete step writes one gnb_automergedelete row holding the entity name, the
        // type code and the Id as a string, and the account itself is gone afterwards.
        var result = organization.Run<All_InsertIntoAutoMergeDeleteEntity_PostDelete>(new Step { Message = "Delete", Target = new EntityReference("account", id) });

        Assert.Null(result.Error);
        var log = organization.Rows("gnb_automergedelete").Single();
        Assert.Equal("account", log["gnb_entityname"]);
        Assert.Equal(1, log["gnb_entitytypecode"]);
        Assert.Equal(id.ToString(), log["gnb_guid"]);
        Assert.Empty(organization.Rows("account"));
    }

    [Fact]
    public void PreCreateStampsCreatedOnOnlyForAWatchedEntity()
    {
        var organization = Harness.NewOrganization();
        organization.Config(4, "account", "name");
        // Account is configured and contact is not, so the account's stamp must equal its own
        // createdon while contact must have no stamp at all.
        foreach (string entity in new[] { "account", "contact" })
        {
            var target = new Entity(entity);
            var result = organization.Run<All_SetAutoMergeLastModifiedOn_PreCreate>(new Step { Message = "Create", Stage = 20, Target = target });
            Assert.Null(result.Error);
            var stored = organization.Get(entity, target.Id);
            Assert.Equal(entity == "account" ? (object)stored["createdon"] : null, stored.Contains(Stamp) ? stored[Stamp] : null);
        }
    }

    [Fact]
    public void PreUpdateStampsModifiedOnWhenAWatchedFieldChanges()
    {
        var organization = Harness.NewOrganization();
        organization.Config(4, "account", "name, telephone1");
        Guid id = organization.Add("account", "name", "Contoso", "telephone1", "1");
        // The first update sets name to the value it already holds, so the pre-image shows no
        // change and no stamp is written. The second changes it, and the stamp must then equal
        // modifiedon.
        foreach (var change in new[] { Tuple.Create("Contoso", false), Tuple.Create("Fabrikam", true) })
        {
            var target = Harness.Record("account", id, "name", change.Item1);
            var result = organization.Run<All_SetAutoMergeLastModifiedOn_PreUpdate>(new Step { Message = "Update", Stage = 20, Images = new[] { "PreImage" }, Target = target });
            Assert.Null(result.Error);
            var stored = organization.Get("account", id);
            Assert.Equal(change.Item2, stored.Contains(Stamp));
            if (change.Item2) Assert.Equal(stored["modifiedon"], stored[Stamp]);
        }
    }

    [Fact]
    public void PostSetStateStampsTheWatchedEntityFromThePostImage()
    {
        var organization = Harness.NewOrganization();
        organization.Config(4, "account", "name");
        Guid account = organization.Add("account", "name", "Contoso");
        Guid contact = organization.Add("contact", "lastname", "Smith");
        // Both SetState plug-ins run against both entities; the state must change in every case,
        // but only the configured account is stamped.
        var plugins = new[] { typeof(All_SetAutoMergeLastModifiedOn_PostSetState), typeof(All_SetAutoMergeLastModifiedOn_PostSetStateDynamicEntity) };
        foreach (Type plugin in plugins)
        {
            foreach (var record in new[] { new EntityReference("account", account), new EntityReference("contact", contact) })
            {
                var result = new Pipeline(organization).Run(plugin, new Step
                {
                    Message = "SetState", Images = new[] { "PostImage" },
                    Parameters = new Dictionary<string, object> { { "EntityMoniker", record }, { "State", new OptionSetValue(1) }, { "Status", new OptionSetValue(2) } }
                });
                Assert.Null(result.Error);
                var stored = organization.Get(record.LogicalName, record.Id);
                Assert.Equal(1, stored.GetAttributeValue<OptionSetValue>("statecode").Value);
                Assert.Equal(record.LogicalName == "account", stored.GetAttributeValue<DateTime?>(Stamp).HasValue);
            }
            // Clearing both stamps between plug-ins keeps the second plug-in's check from passing
            // on a stamp left by the first.
            organization.Update(Harness.Record("account", account, Stamp, null));
            organization.Update(Harness.Record("contact", contact, Stamp, null));
        }
    }

    [Fact]
    public void PostQualifyLeadStampsTheLead()
    {
        var organization = Harness.NewOrganization();
        // No Config call is made, yet the stamp must be set, so this step stamps leads without any
        // field-list configuration.
        Guid lead = organization.Add("lead", "lastname", "Smith");

        var result = organization.Run<Lead_SetAutoMergeLastModifiedOn_PostQualifyLead>(new Step
        {
            Message = "QualifyLead", Parameters = new Dictionary<string, object> { { "LeadId", new EntityReference("lead", lead) } }
        });

        Assert.Null(result.Error);
        var stored = organization.Get("lead", lead);
        Assert.NotNull(stored[Stamp]);
    }
}
