// The example that does the host's part: reads one scenario (metadata, records, one step), loads
// the solution's web resources into the platform stand-in, runs the step and prints the outcome.
// A step whose class is a workflow step (a code activity) runs on the record named by entity and
// id, with inputs as its arguments. Usage: mono Host.exe scenario.json
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using CrmPlatformStub;
using Microsoft.Xrm.Sdk;

static class Program
{
    /// <summary>
    /// Builds the organization in a fixed order (web resources, then metadata, then records), finds
    /// the step class, and runs it either as a workflow activity or through the plug-in pipeline.
    /// The exit code comes from Report: 0 when the step raised no error, 1 when it did.
    /// </summary>
    static int Main(string[] args)
    {
        // args[0] must name the scenario file. JavaScriptSerializer gives JSON objects as
        // Dictionary<string, object>, arrays as object[] and small whole numbers as int, which the
        // casts here and in the helpers below rely on.
        var scenario = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(args[0]));
        var organization = new Organization();
        string folder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        organization.ImportWebResources(Path.Combine(folder, "WebResources"));
        // Metadata goes in before records because Create looks up an entity's attributes to decide
        // whether a new row gets merged = false.
        foreach (Dictionary<string, object> entity in List(scenario, "metadata"))
            AddMetadata(organization, entity);
        foreach (Dictionary<string, object> record in List(scenario, "records"))
            organization.Create(ToEntity(record));
        // Clearing the log here keeps the seeded records out of Report, which then shows only what
        // the step itself wrote.
        organization.Changes.Clear();

        var step = (Dictionary<string, object>)scenario["step"];
        // Every DLL beside the executable is loaded, and the first one that defines the named
        // class wins; First throws when none does.
        Type type = Directory.GetFiles(folder, "*.dll").Select(Assembly.LoadFrom)
            .Select(a => a.GetType((string)step["class"])).First(t => t != null);
        // A code activity needs entity, id and inputs in the step. Inputs pass through Value, so
        // they take the same typed forms as record attributes.
        if (typeof(System.Activities.CodeActivity).IsAssignableFrom(type))
            return Report(organization, WorkflowHost.Run(organization, type, new EntityReference(Text(step, "entity"), new Guid(Text(step, "id"))),
                ((Dictionary<string, object>)step["inputs"]).ToDictionary(i => i.Key, i => Value(i.Value)), Text(step, "organization") ?? "AutoMergeOrg"));
        // Absent keys fall back to the values Step itself defaults to (stage 40, depth 1). Stage
        // and depth must be whole JSON numbers, because they are cast to int.
        var run = new Step
        {
            Message = Text(step, "message"),
            Stage = step.ContainsKey("stage") ? (int)step["stage"] : 40,
            Depth = step.ContainsKey("depth") ? (int)step["depth"] : 1,
            Images = List(step, "images").Cast<string>().ToArray(),
            Unsecure = Text(step, "unsecure"),
            Secure = Text(step, "secure"),
            Target = step.ContainsKey("target") ? Value(step["target"]) : null,
        };
        if (step.ContainsKey("organization")) run.OrganizationName = (string)step["organization"];
        if (step.ContainsKey("parameters"))
            foreach (var parameter in (Dictionary<string, object>)step["parameters"])
                run.Parameters[parameter.Key] = Value(parameter.Value);

        return Report(organization, new Pipeline(organization).Run(type, run));
    }

    /// <summary>
    /// Changes are grouped by record id, and the last change for each record decides how it prints.
    /// A record whose last change is a delete prints as deleted. Any other record is read back from
    /// the organization so its final state shows, labelled with its first change's kind. Example: a
    /// record created and then updated prints as created, with the updated values.
    /// </summary>
    static int Report(Organization organization, StepResult result)
    {
        result.Trace.ForEach(line => Console.WriteLine("trace: " + line));
        Console.WriteLine(result.Error == null ? "OK" : "Error: " + result.Error);
        if (result.Target is Entity) Print("target", (Entity)result.Target);
        foreach (var output in result.Outputs)
            Console.WriteLine("output " + output.Key + " = " + Show(output.Value));
        foreach (var change in result.Changes.GroupBy(c => c.Record.Id).Select(g => g.Last()))
        {
            if (change.Kind == "deleted")
                Console.WriteLine("deleted " + change.Record.LogicalName + " " + change.Record.Id);
            else
                Print(result.Changes.First(c => c.Record.Id == change.Record.Id).Kind, organization.Retrieve(change.Record.LogicalName, change.Record.Id, new Microsoft.Xrm.Sdk.Query.ColumnSet(true)));
        }
        return result.Error == null ? 0 : 1;
    }

    static IEnumerable List(Dictionary<string, object> map, string key)
    {
        // An absent key gives an empty sequence, so optional arrays can be looped over without a
        // check.
        return map.ContainsKey(key) ? (IEnumerable)map[key] : new object[0];
    }

    static string Text(Dictionary<string, object> map, string key)
    {
        return map.ContainsKey(key) ? (string)map[key] : null;
    }

    static void Print(string kind, Entity entity)
    {
        Console.WriteLine(kind + " " + entity.LogicalName + " " + entity.Id);
        foreach (var attribute in entity.Attributes.OrderBy(a => a.Key))
            Console.WriteLine("  " + attribute.Key + " = " + Show(attribute.Value));
    }

    static string Show(object value)
    {
        if (value is OptionSetValue) return "option " + ((OptionSetValue)value).Value;
        if (value is EntityReference) return ((EntityReference)value).LogicalName + " " + ((EntityReference)value).Id;
        if (value is Money) return "money " + ((Money)value).Value;
        if (value is DateTime) return ((DateTime)value).ToString("o");
        return value == null ? "null" : value.ToString();
    }

    static Entity ToEntity(Dictionary<string, object> record)
    {
        var entity = new Entity((string)record["@entity"]);
        if (record.ContainsKey("@id")) entity.Id = new Guid((string)record["@id"]);
        foreach (var attribute in record.Where(a => !a.Key.StartsWith("@")))
            entity[attribute.Key] = Value(attribute.Value);
        return entity;
    }

    static object Value(object value)
    {
        var map = value as Dictionary<string, object>;
        if (map == null) return value;
        if (map.ContainsKey("@entity")) return ToEntity(map);
        if (map.ContainsKey("option")) return new OptionSetValue((int)map["option"]);
        if (map.ContainsKey("entity")) return new EntityReference((string)map["entity"], new Guid((string)map["id"]));
        if (map.ContainsKey("money")) return new Money(Convert.ToDecimal(map["money"]));
        if (map.ContainsKey("date")) return DateTime.Parse((string)map["date"], null, System.Globalization.DateTimeStyles.AdjustToUniversal);
        return new Guid((string)map["guid"]);
    }

    /// <summary>
    /// validForUpdate and customizable default to true when absent. Option keys arrive as JSON
    /// strings and are parsed, so {"1": "Active"} gives value 1 labelled Active. The described
    /// entity is the referenced side of each oneToMany entry and entity1 of each manyToMany entry.
    /// </summary>
    static void AddMetadata(Organization organization, Dictionary<string, object> entity)
    {
        string name = (string)entity["entity"];
        organization.AddEntity(name, entity.ContainsKey("typecode") ? (int?)entity["typecode"] : null);
        foreach (Dictionary<string, object> a in List(entity, "attributes"))
            organization.AddAttribute(name, (string)a["name"], (string)a["type"], Text(a, "label"),
                !a.ContainsKey("validForUpdate") || (bool)a["validForUpdate"], !a.ContainsKey("customizable") || (bool)a["customizable"],
                a.ContainsKey("maxLength") ? (int?)a["maxLength"] : null,
                a.ContainsKey("options") ? ((Dictionary<string, object>)a["options"]).ToDictionary(o => int.Parse(o.Key), o => (string)o.Value) : null);
        foreach (object[] key in List(entity, "keys"))
            organization.AddKey(name, key.Cast<string>().ToArray());
        foreach (Dictionary<string, object> r in List(entity, "oneToMany"))
            organization.AddOneToMany((string)r["schema"], name, (string)r["entity"], (string)r["attribute"]);
        foreach (Dictionary<string, object> r in List(entity, "manyToMany"))
            organization.AddManyToMany((string)r["schema"], (string)r["intersect"], name, (string)r["attribute1"], (string)r["entity2"], (string)r["attribute2"]);
    }
}
