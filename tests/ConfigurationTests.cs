// Keeping the gnb_automergefieldlist configuration: the pre-create and pre-update steps (stage 20)
// and the publish steps, each through its own Execute.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CrmPlatformStub;
using LanroVik.Plugins;
using Microsoft.Xrm.Sdk;
using Xunit;

/// <summary>
/// Each test builds a fresh organization with Account, runs one configuration plugin through
/// organization.Run and checks the step's Error, the Changes it made, or the gnb_fieldlist stored
/// afterwards.
/// </summary>
public class ConfigurationTests
{
    const string List = "gnb_automergefieldlist";

    /// <summary>
    /// The account table gets the listed String fields, a Memo description, a createdon DateTime
    /// not valid for update and accountnumber as a key; with this set, the tests below expect an
    /// expanded list type 1 to be exactly description,name,telephone1.
    /// </summary>
    static Organization Account()
    {
        var organization = Harness.NewOrganization();
        organization.AddEntity("account", 1);
        foreach (string field in new[] { "name", "telephone1", "accountnumber", "new_street", "new_town", "address1_line1", "address1_city", "address1_addressid", "address2_line1", "gnb_automergetag" })
            organization.AddAttribute("account", field, "String");
        organization.AddAttribute("account", "description", "Memo");
        organization.AddAttribute("account", "createdon", "DateTime", validForUpdate: false);
        organization.AddKey("account", "accountnumber");
        organization.Config(2, "account", "new_street,new_town");
        return organization;
    }

    static Entity Config(int listType, string entityName, string fieldList)
    {
        return Harness.Record(List, Guid.Empty, "gnb_listtype", new OptionSetValue(listType), "gnb_entityname", entityName, "gnb_fieldlist", fieldList);
    }

    static StepResult Create(Organization organization, Entity target)
    {
        return organization.Run<AutoMergeConfiguration_SetFieldList_PreCreate>(new Step { Message = "Create", Stage = 20, Target = target });
    }

    /// <summary>
    /// The target holds only gnb_fieldlist and a PreImage is requested, so list type and entity
    /// name have to come from the stored row, as
    /// PreUpdateCompletesTheTargetFromThePreImageAndExpandsAll checks.
    /// </summary>
    static StepResult Update(Organization organization, Guid id, string fieldList)
    {
        return organization.Run<AutoMergeConfiguration_SetFieldList_PreUpdate>(new Step
        {
            Message = "Update", Stage = 20, Images = new[] { "PreImage" }, Target = Harness.Record(List, id, "gnb_fieldlist", fieldList)
        });
    }

    /// <summary>
    /// Reads the stored row rather than the target, so the asserts see what the step actually
    /// saved.
    /// </summary>
    static string Saved(Organization organization, Guid id)
    {
        return organization.Get(List, id).GetAttributeValue<string>("gnb_fieldlist");
    }

    /// <summary>
    /// Views are found by id in the gnb_Constants web resource: after a list type 7 create, the
    /// saved view and the personal view listed there end with statecode 1, while the unlisted view
    /// keeps 0.
    /// </summary>
    [Fact]
    public void PreCreateDeactivatesTheViewsNamedInTheConstants()
    {
        var organization = Account();
        Guid view = organization.Add("savedquery", "name", "Active Accounts");
        Guid personal = organization.Add("userquery", "name", "My Accounts");
        Guid other = organization.Add("savedquery", "name", "Other");
        var constants = organization.Rows("webresource").Single(r => (string)r["name"] == "gnb_Constants");
        // The web resource content is base64 of UTF-8 XML, so the ids are written in that form and
        // saved with Update before the step runs.
        constants["content"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("<Constants><Views><Id>" + view + "</Id><Id>" + personal + "</Id></Views></Constants>"));
        organization.Update(constants);

        Assert.Null(Create(organization, Config(7, "account", "description")).Error);

        Assert.Equal(new[] { 1, 1, 0 }, new[] { organization.Get("savedquery", view), organization.Get("userquery", personal), organization.Get("savedquery", other) }
            .Select(v => v.GetAttributeValue<OptionSetValue>("statecode").Value));
    }

    /// <summary>
    /// A second list type 1 for account is refused even though its field list differs, and a second
    /// type 5 is refused even though its entity name differs. Empty Changes shows the refused
    /// create wrote nothing. Type 3 for account, which has no row yet, still goes through.
    /// </summary>
    [Fact]
    public void PreCreateRefusesADuplicateAndCreatesNothing()
    {
        var organization = Account();
        organization.Config(1, "account", "name");
        organization.Config(5, "any", "key");

        foreach (var duplicate in new[] { Config(1, "account", "telephone1"), Config(5, "other", "key") })
        {
            var result = Create(organization, duplicate);
            Assert.Equal("Duplicate configuration record found !", result.Error);
            Assert.Empty(result.Changes);
        }
        Assert.Null(Create(organization, Config(3, "account", "address2_line1")).Error);
    }

    /// <summary>
    /// Traced expansions: type 1 with " ALL " (spaces and capitals) gives the three account fields
    /// in alphabetical order. Type 2 on contact gives the three address1 fields in line, city,
    /// postal code order, dropping address1_addressid and lastname. Type 7 keeps "All" as written.
    /// </summary>
    [Fact]
    public void PreCreateExpandsAllForPreservationAndAddressBlocks()
    {
        var organization = Account();
        var preservation = Config(1, "account", " ALL ");
        var address = Config(2, "contact", "All");
        // The contact table is added after its target is built but before any step runs, which is
        // early enough for the expansion.
        organization.AddEntity("contact", 2);
        foreach (string field in new[] { "address1_city", "address1_postalcode", "address1_line1", "address1_addressid", "lastname" })
            organization.AddAttribute("contact", field, "String");
        var append = Config(7, "account", "All");

        foreach (var target in new[] { preservation, address, append })
            Assert.Null(Create(organization, target).Error);

        Assert.Equal("description,name,telephone1", Saved(organization, preservation.Id));
        Assert.Equal("address1_line1,address1_city,address1_postalcode", Saved(organization, address.Id));
        Assert.Equal("All", Saved(organization, append.Id));
    }

    /// <summary>
    /// accountnumber is the key that Account adds, so the step fails with the key error and no list
    /// type 1 row is stored at all.
    /// </summary>
    [Fact]
    public void AnExplicitListNamingAnAlternateKeyIsRefused()
    {
        var organization = Account();
        var result = Create(organization, Config(1, "account", "name,accountnumber"));
        Assert.Equal("accountnumber is not allowed because it was created as an Alternative Key.", result.Error);
        Assert.DoesNotContain(organization.Rows(List), r => r.GetAttributeValue<OptionSetValue>("gnb_listtype").Value == 1);
    }

    [Fact]
    public void PreUpdateCompletesTheTargetFromThePreImageAndExpandsAll()
    {
        var organization = Account();
        Guid id = organization.Config(1, "account", "name");

        // Only a lowercase "all" is sent, and the step still expands it to the same three fields
        // as a create.
        Assert.Null(Update(organization, id, "all").Error);

        Assert.Equal("description,name,telephone1", Saved(organization, id));
    }

    [Fact]
    public void PreUpdateOfAnExclusionListFillsThePreservationRecordAndRefusesUnknownFields()
    {
        var organization = Account();
        Guid preservation = organization.Config(1, "account", "All");
        Guid exclusion = organization.Config(10, "account", "name");

        // Traced: with the type 10 exclusion set to telephone1, the preservation row becomes
        // description,name,telephone1 minus telephone1, which is description,name.
        Assert.Null(Update(organization, exclusion, "telephone1").Error);
        Assert.Equal("description,name", Saved(organization, preservation));

        // An unknown field fails the update, and the exclusion row keeps telephone1 from the
        // previous update.
        var result = Update(organization, exclusion, "telephone1,fax");
        Assert.Equal("The field: fax was not found on the account table", result.Error);
        Assert.Equal("telephone1", Saved(organization, exclusion));

        // Saving the preservation row itself with "All" keeps "All", unlike the previous test,
        // where a type 1 update expanded "all".
        Assert.Null(Update(organization, preservation, "All").Error);
        Assert.Equal("All", Saved(organization, preservation));

        // An exclusion row with no field list for contact excludes nothing, so the contact
        // preservation row is refilled with both contact String fields, firstname,lastname.
        Guid empty = organization.Config(10, "contact", null);
        Guid contactPreservation = organization.Config(1, "contact", "lastname");
        organization.AddEntity("contact", 2);
        organization.AddAttribute("contact", "lastname", "String");
        organization.AddAttribute("contact", "firstname", "String");
        Assert.Null(Update(organization, empty, null).Error);
        Assert.Equal("firstname,lastname", Saved(organization, contactPreservation));
    }

    /// <summary>
    /// Publish takes its entity names from ParameterXml and PublishAll covers every entity; each
    /// plugin makes no change when its step runs under the other message.
    /// </summary>
    [Fact]
    public void PublishAndPublishAllSaveTheExclusionListsAgain()
    {
        var organization = Account();
        Guid account = organization.Config(10, "account", "name");
        Guid contact = organization.Config(10, "contact", "lastname");
        organization.Config(1, "account", "name");
        var xml = new Dictionary<string, object> { { "ParameterXml", "<importexportxml><entities><entity>account</entity></entities></importexportxml>" } };

        var publish = organization.Run<AutoMergeConfiguration_SetFieldList_Publish>(new Step { Message = "Publish", Parameters = xml });
        // Only the account exclusion row changes; the contact exclusion row and the account type 1
        // row are left alone.
        Assert.Equal(new[] { account }, publish.Changes.Select(c => c.Record.Id));
        var all = organization.Run<AutoMergeConfiguration_SetFieldList_PublishAll>(new Step { Message = "PublishAll" });
        // OrderBy on i == contact sorts false first, so the account id leads whatever order the
        // changes came in.
        Assert.Equal(new[] { account, contact }, all.Changes.Select(c => c.Record.Id).OrderBy(i => i == contact));
        Assert.Empty(organization.Run<AutoMergeConfiguration_SetFieldList_Publish>(new Step { Message = "PublishAll", Parameters = xml }).Changes);
        Assert.Empty(organization.Run<AutoMergeConfiguration_SetFieldList_PublishAll>(new Step { Message = "Publish" }).Changes);
    }
}
