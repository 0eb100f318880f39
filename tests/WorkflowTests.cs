// The custom workflow steps of 002 and 003, each run through its own Execute by the workflow host.
using System;
using System.Activities;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using AutomergeCWActivities.General;
using AutomergeCWActivities.Request;
using CrmPlatformStub;
using CustomerWorkflows.General;
using Microsoft.Xrm.Sdk;
using Xunit;

/// <summary>
/// Runs custom workflow activities through WorkflowHost against a stub organization and checks
/// their outputs, errors and stored rows. The request trigger counts the rows its FetchXML returns
/// since a stored last-trigger date. When that count reaches the threshold, it starts a request on
/// a local RequestService with the organization name and template id, then stamps a new date. The
/// pass-on helper copies its input to its output. The option set removal action lists or clears
/// option values that the attribute metadata does not define.
/// </summary>
public class RequestTriggerTests : IDisposable
{
    const string Config = "bririrel_automergefieldlist";
    const string Stamp = "bririrel_lastrequesttriggerdate";
    const string Fetch = "<fetch><entity name='account'><attribute name='name'/><filter><condition attribute='createdon' operator='ge' value='@LastRequestTriggerDate'/></filter></entity></fetch>";
    readonly Organization organization = Harness.NewOrganization();
    readonly RequestService service;
    readonly Guid config;
    readonly DateTime lastTrigger = DateTime.UtcNow.AddHours(-1);
    readonly string requestId = Guid.NewGuid().ToString();

    /// <summary>
    /// xUnit builds the class once per test and calls Dispose after it, so each test gets a fresh
    /// organization and service.
    /// </summary>
    public RequestTriggerTests()
    {
        // Binding to port 0 lets the operating system pick a free port, which is released and then
        // handed to RequestService.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        service = new RequestService(port);
        service.Start();
        // The config row's stamp starts an hour back: Old predates it, while A and B, created now,
        // fall after it.
        config = organization.Add(Config, Stamp, lastTrigger);
        organization.Add("account", "name", "Old", "createdon", lastTrigger.AddDays(-1));
        organization.Add("account", "name", "A");
        organization.Add("account", "name", "B");
    }

    public void Dispose()
    {
        service.Stop();
    }

    StepResult Trigger(int threshold, string template = null, string organizationName = "AutoMergeOrg")
    {
        // TemplateRequestId must parse as a Guid, because the started request is recorded as one;
        // the organization name goes to the host and reaches the service.
        var inputs = new Dictionary<string, object>
        {
            { "TemplateRequestId", template ?? requestId }, { "FetchXML", Fetch }, { "TriggerThresholdNumber", threshold }, { "ApiURL", service.Url }
        };
        return WorkflowHost.Run(organization, typeof(AMRequestTrigger), new EntityReference(Config, config), inputs, organizationName);
    }

    DateTime Stamped()
    {
        return organization.Get(Config, config).GetAttributeValue<DateTime>(Stamp);
    }

    [Fact]
    public void EnoughRowsSinceTheLastTriggerStartTheRequestAndStampTheDate()
    {
        var result = Trigger(2);

        Assert.Null(result.Error);
        // Two rows since the last trigger meet a threshold of 2, so exactly one start is recorded
        // and the stamp moves forward.
        Assert.Equal(new[] { new KeyValuePair<string, Guid>("AutoMergeOrg", new Guid(requestId)) }, service.Started);
        Assert.True(Stamped() > lastTrigger);
    }

    [Fact]
    public void TooFewRowsPassWithNoCallAndNoStamp()
    {
        // The row created half an hour before the last trigger must stay out of the count even
        // with a user time zone bias set, leaving 2 rows against a threshold of 3.
        organization.Add("usersettings", "systemuserid", Step.DefaultUser, "timezonebias", -120);
        organization.Add("account", "name", "Before", "createdon", lastTrigger.AddMinutes(-30));

        Assert.Null(Trigger(3).Error);
        Assert.Empty(service.Started);
        Assert.Equal(lastTrigger, Stamped());
    }

    [Fact]
    public void ASecondOpenWorkflowJobOnTheRecordRefuses()
    {
        // Starting another workflow on the same record leaves an open async job, and the step
        // refuses while it exists; once that job's state is changed, the step runs again.
        var other = (Guid)organization.Execute(new Microsoft.Crm.Sdk.Messages.ExecuteWorkflowRequest { EntityId = config, WorkflowId = Guid.NewGuid() })["Id"];

        Assert.Equal("There is another workflow job running on this record.", Trigger(2).Error);
        Assert.Empty(service.Started);

        organization.SetState(new EntityReference("asyncoperation", other), 3, 30);
        Assert.Null(Trigger(2).Error);
        Assert.Single(service.Started);
    }

    [Fact]
    public void ARefusalFromTheServiceOrABadTemplateIdFailsTheStep()
    {
        // An empty organization name fails the step with this message, and a template id that is
        // not a Guid throws FormatException; neither records a start nor moves the stamp.
        Assert.Equal("The organization name is empty.", Trigger(2, organizationName: "").Error);
        Assert.IsType<FormatException>(Trigger(2, template: "not a guid").Exception);
        Assert.Empty(service.Started);
        Assert.Equal(lastTrigger, Stamped());
    }
}

public class PassOnTests
{
    [Fact]
    public void TheOutputEqualsTheInputAndMissingExtensionsStopTheStep()
    {
        var organization = Harness.NewOrganization();
        var record = new EntityReference("account", organization.Add("account"));
        var inputs = new Dictionary<string, object> { { "InputValue", " a, b " } };

        // The input string comes back unchanged, surrounding spaces and commas included.
        Assert.Equal(" a, b ", WorkflowHost.Run(organization, typeof(AutoMergeFieldPreservationHelper), record, inputs).Outputs["OutputValue"]);

        // Invoking directly with a workflow context but no tracing service, and then with tracing
        // but no context, shows that each missing extension stops the step with its own message.
        var context = new WorkflowContext();
        Assert.Equal("Failed to retrieve tracing service.", Assert.Throws<InvalidPluginExecutionException>(() =>
            WorkflowInvoker.Invoke(new AutoMergeFieldPreservationHelper(), inputs, context, organization)).Message);
        Assert.Equal("Failed to retrieve workflow context.", Assert.Throws<InvalidPluginExecutionException>(() =>
            WorkflowInvoker.Invoke(new AutoMergeFieldPreservationHelper(), inputs, new Tracing(), organization)).Message);
    }
}

public class OptionSetRemovalTests
{
    readonly Organization organization = Harness.NewOrganization();
    readonly Guid tagged, untagged, legal, inactive;

    /// <summary>
    /// Industry defines 1 and 2, so tagged (7), untagged (8) and inactive (9) hold values outside
    /// it while legal holds 2. Untagged also has statuscode 5, outside 1 and 2, and tagged's
    /// new_fixedcode of 9 sits on a field marked not customizable.
    /// </summary>
    public OptionSetRemovalTests()
    {
        organization.AddEntity("account", 1);
        organization.AddAttribute("account", "industrycode", "Picklist", "Industry", options: new Dictionary<int, string> { { 1, "Retail" }, { 2, "Banking" } });
        organization.AddAttribute("account", "new_fixedcode", "Picklist", "Fixed", customizable: false, options: new Dictionary<int, string> { { 1, "One" } });
        organization.AddAttribute("account", "statecode", "State", "Status", options: new Dictionary<int, string> { { 0, "Active" }, { 1, "Inactive" } });
        organization.AddAttribute("account", "statuscode", "Status", "Status Reason", options: new Dictionary<int, string> { { 1, "Active" }, { 2, "Inactive" } });
        tagged = organization.Add("account", "industrycode", new OptionSetValue(7), "gnb_automergetag", "T1", "new_fixedcode", new OptionSetValue(9));
        untagged = organization.Add("account", "industrycode", new OptionSetValue(8), "statuscode", new OptionSetValue(5));
        legal = organization.Add("account", "industrycode", new OptionSetValue(2));
        inactive = organization.Add("account", "industrycode", new OptionSetValue(9), "statecode", new OptionSetValue(1), "statuscode", new OptionSetValue(2));
    }

    /// <summary>
    /// Type 1 lists and type 2 clears; the JSON reply is decoded and its Messages array returned as
    /// strings.
    /// </summary>
    List<string> Run(int type, bool taggedOnly = false)
    {
        var input = "{\"Type\":" + type + ",\"EntityName\":\"account\",\"RunForAMTagPopulatedOnly\":" + (taggedOnly ? "true" : "false") + "}";
        var result = WorkflowHost.Run(organization, typeof(OptionSetRemovalAction), new EntityReference("account", legal), new Dictionary<string, object> { { "JSOnInput", input } });
        Assert.Null(result.Error);
        var output = new JavaScriptSerializer().Deserialize<Dictionary<string, object[]>>((string)result.Outputs["JSONOutput"]);
        return output["Messages"].Cast<string>().ToList();
    }

    object Value(Guid id, string field)
    {
        var record = organization.Get("account", id);
        return record.Contains(field) && record[field] != null ? (object)((OptionSetValue)record[field]).Value : null;
    }

    [Fact]
    public void ListCountsActiveRecordsWithValuesOutsideTheOptions()
    {
        // Only active records count: inactive's 9 is ignored, and the non-customizable field is
        // not reported. Industry therefore has tagged and untagged, Status Reason has untagged,
        // and the tag filter leaves just tagged. Listing leaves the values in place.
        Assert.Equal(new[] { "List of optionsets and total number of records which has illegal values", "Industry - 2", "Status Reason - 1" }, Run(1));
        Assert.Equal(new[] { "List of optionsets and total number of records which has illegal values", "Industry - 1" }, Run(1, taggedOnly: true));
        Assert.Equal(7, Value(tagged, "industrycode"));
    }

    [Fact]
    public void ClearBlanksExactlyTheIllegalValues()
    {
        Assert.Equal(new[] { "Illegal Values Cleared", "List of optionsets and total number of records which had illegal values", "Industry - 1" }, Run(2, taggedOnly: true));
        Assert.Null(Value(tagged, "industrycode"));
        Assert.Equal(8, Value(untagged, "industrycode"));

        // With a page size of 1 the action must page through results, and the extra record is
        // cleared only if every page is processed.
        organization.PageSize = 1;
        Guid second = organization.Add("account", "industrycode", new OptionSetValue(6));
        Assert.Equal(new[] { "Illegal Values Cleared", "List of optionsets and total number of records which had illegal values", "Industry - 2", "Status Reason - 1" }, Run(2));
        // Untagged's and second's industry and untagged's status reason are cleared, while legal's
        // 2, the inactive record's values and the non-customizable field are kept.
        Assert.Equal(new object[] { null, null, null, 2, 9, 9, 2 }, new[] { Value(untagged, "industrycode"), Value(second, "industrycode"), Value(untagged, "statuscode"), Value(legal, "industrycode"),
            Value(inactive, "industrycode"), Value(tagged, "new_fixedcode"), Value(inactive, "statuscode") });
        // Once every illegal value on active records is cleared, listing reports nothing.
        Assert.Equal(new[] { "There is no record to list" }, Run(1));
    }

    [Fact]
    public void AnEmptyInputLeavesTheOutputUnset()
    {
        // An empty input gives no error and no JSONOutput at all, rather than an empty reply.
        var result = WorkflowHost.Run(organization, typeof(OptionSetRemovalAction), new EntityReference("account", legal), new Dictionary<string, object> { { "JSOnInput", "" } });
        Assert.Null(result.Error);
        Assert.False(result.Outputs.ContainsKey("JSONOutput"));
    }
}
