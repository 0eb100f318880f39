// Test helpers: an organization loaded as the solution leaves it, configuration rows and records.
using System;
using System.IO;
using CrmPlatformStub;
using Microsoft.Xrm.Sdk;

static class Harness
{
    /// <summary>
    /// Each test gets a fresh organization. Web resources are read from a WebResources folder
    /// beside the test assembly, so that folder must be copied to the build output.
    /// </summary>
    public static Organization NewOrganization()
    {
        var organization = new Organization();
        organization.ImportWebResources(Path.Combine(Path.GetDirectoryName(typeof(Harness).Assembly.Location), "WebResources"));
        return organization;
    }

    /// <summary>
    /// The kind of list a configuration row holds is given only by listType, which is stored as an
    /// option set value.
    /// </summary>
    public static Guid Config(this Organization organization, int listType, string entityName, string fieldList)
    {
        var row = new Entity("gnb_automergefieldlist");
        row["gnb_listtype"] = new OptionSetValue(listType);
        row["gnb_entityname"] = entityName;
        row["gnb_fieldlist"] = fieldList;
        return organization.Create(row);
    }

    /// <summary>Creates a record from name/value pairs and returns its id.</summary>
    public static Guid Add(this Organization organization, string logicalName, params object[] pairs)
    {
        // The record is built with an empty id, and the id that Create returns is passed back to
        // the caller.
        return organization.Create(Record(logicalName, Guid.Empty, pairs));
    }

    public static Entity Record(string logicalName, Guid id, params object[] pairs)
    {
        var entity = new Entity(logicalName, id);
        // pairs must have even length, with a name at each even index and its value after it. A
        // null value is stored as an attribute holding null.
        for (int i = 0; i < pairs.Length; i += 2)
            entity[(string)pairs[i]] = pairs[i + 1];
        return entity;
    }

    public static Entity Get(this Organization organization, string logicalName, Guid id)
    {
        // ColumnSet(true) retrieves every column, so tests can read any attribute of the stored
        // record.
        return organization.Retrieve(logicalName, id, new Microsoft.Xrm.Sdk.Query.ColumnSet(true));
    }

    public static StepResult Run<TPlugin>(this Organization organization, Step step)
    {
        // Runs a plug-in type known at compile time through a new pipeline over the same
        // organization.
        return new Pipeline(organization).Run(typeof(TPlugin), step);
    }
}
