using IxleVel.Agent.Core.Labelling;
using Microsoft.VisualBasic.FileIO;

namespace IxleVel.LocalStore;

/// <summary>
/// Imports clients, projects (matters), tasks and activity types from the label-import template:
/// a header row <c>type,name,code,client,project,billable</c>, then one entry per row. A project
/// names its client, and a task its project, by name; entries that already exist are skipped.
/// A bad row is reported in <see cref="LabelImportResult.Errors"/> and the rest still imported.
/// </summary>
public static class LabelCsvImport
{
    private static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;

    public static LabelImportResult Import(LabelCatalogRepository catalog, string csv)
    {
        int clients = 0, projects = 0, tasks = 0, activityTypes = 0, skipped = 0;
        var errors = new List<string>();
        var knownClients = catalog.GetClients(includeInactive: true).ToList();
        var knownProjects = catalog.GetProjects(null, includeInactive: true).ToList();
        var knownTasks = catalog.GetTasks(null, includeInactive: true).ToList();
        var knownActivityTypes = catalog.GetLabels(LabelKind.ActivityType, includeInactive: true)
            .Select(l => l.Name).ToHashSet(Ci);

        using var parser = new TextFieldParser(new StringReader(csv))
        {
            TextFieldType = FieldType.Delimited,
            HasFieldsEnclosedInQuotes = true,
            TrimWhiteSpace = true,
        };
        parser.SetDelimiters(",");

        var columns = new Dictionary<string, int>(Ci);
        var header = parser.EndOfData ? [] : parser.ReadFields() ?? [];
        for (var i = 0; i < header.Length; i++)
        {
            columns.TryAdd(header[i], i);
        }
        if (!columns.ContainsKey("type") || !columns.ContainsKey("name"))
        {
            errors.Add("The first row must be the header: type,name,code,client,project,billable.");
            return new LabelImportResult(0, 0, 0, 0, 0, errors);
        }

        while (!parser.EndOfData)
        {
            var line = parser.LineNumber;
            string[] fields;
            try
            {
                fields = parser.ReadFields() ?? [];
            }
            catch (MalformedLineException ex)
            {
                errors.Add($"Line {ex.LineNumber}: {ex.Message}");
                continue;
            }
            if (fields.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }

            string Field(string column) =>
                columns.TryGetValue(column, out var i) && i < fields.Length ? fields[i].Trim() : "";

            var type = Field("type").ToLowerInvariant();
            var name = Field("name");
            var code = Field("code") is { Length: > 0 } c ? c : null;
            if (name.Length == 0)
            {
                errors.Add($"Line {line}: the name is missing.");
                continue;
            }

            switch (type)
            {
                case "client":
                    if (knownClients.Any(k => Ci.Equals(k.Name, name)))
                    {
                        skipped++;
                        break;
                    }
                    knownClients.Add(catalog.CreateClient(name, code));
                    clients++;
                    break;

                case "project" or "matter":
                    string? clientId = null;
                    if (Field("client") is { Length: > 0 } clientName)
                    {
                        clientId = knownClients.FirstOrDefault(k => Ci.Equals(k.Name, clientName))?.ClientId;
                        if (clientId is null)
                        {
                            errors.Add($"Line {line}: client '{clientName}' is not in the catalogue or earlier in the file.");
                            break;
                        }
                    }
                    if (knownProjects.Any(p => Ci.Equals(p.Name, name) && p.ClientId == clientId))
                    {
                        skipped++;
                        break;
                    }
                    var billable = Field("billable").ToLowerInvariant() is "yes" or "y" or "true" or "1";
                    knownProjects.Add(catalog.CreateProject(name, clientId, code, billable));
                    projects++;
                    break;

                case "task":
                    string? projectId = null;
                    if (Field("project") is { Length: > 0 } projectName)
                    {
                        projectId = knownProjects.FirstOrDefault(p => Ci.Equals(p.Name, projectName))?.ProjectId;
                        if (projectId is null)
                        {
                            errors.Add($"Line {line}: project '{projectName}' is not in the catalogue or earlier in the file.");
                            break;
                        }
                    }
                    if (knownTasks.Any(t => Ci.Equals(t.Name, name) && t.ProjectId == projectId))
                    {
                        skipped++;
                        break;
                    }
                    knownTasks.Add(catalog.CreateTask(name, projectId));
                    tasks++;
                    break;

                case "activity_type":
                    // Activity types are snake_case names, as the Labels page creates them.
                    var activityType = name.ToLowerInvariant().Replace(' ', '_');
                    if (!knownActivityTypes.Add(activityType))
                    {
                        skipped++;
                        break;
                    }
                    catalog.CreateActivityTypeLabel(activityType);
                    activityTypes++;
                    break;

                default:
                    errors.Add($"Line {line}: unknown type '{type}' (expected client, project, matter, task or activity_type).");
                    break;
            }
        }

        return new LabelImportResult(clients, projects, tasks, activityTypes, skipped, errors);
    }
}
