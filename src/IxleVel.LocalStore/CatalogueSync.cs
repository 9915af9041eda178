using System;
using System.Collections.Generic;
using System.Linq;

namespace IxleVel.LocalStore;

/// <summary>
/// Folds a cloud catalogue sync payload (<c>clients[].id</c>, <c>projects[].client_id</c>,
/// <c>tasks[].project_id</c>) into the local catalogue. The payload is flat, so the client, project
/// and task passes run one after another.
/// </summary>
public static class CatalogueSync
{
    private static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;

    public static LabelImportResult Sync(
        LabelCatalogRepository catalog,
        IReadOnlyList<CatalogueClient> clients,
        IReadOnlyList<CatalogueProject> projects,
        IReadOnlyList<CatalogueTask> tasks)
    {
        var clientsAdded = 0; var projectsAdded = 0; var tasksAdded = 0; var unchanged = 0;

        var clientIndex = catalog.GetClients(includeInactive: true).ToList();
        var projectIndex = catalog.GetProjects(null, includeInactive: true).ToList();
        var taskIndex = catalog.GetTasks(null, includeInactive: true).ToList();
        var clientIds = new Dictionary<string, string>(StringComparer.Ordinal);
        var projectIds = new Dictionary<string, string>(StringComparer.Ordinal);

        // Clients: payload id → local client_id. Match by code first (a client made from a previously
        // synced payload), then by name.
        foreach (var client in clients)
        {
            if (string.IsNullOrWhiteSpace(client.Name)) continue;
            var existing = clientIndex.FirstOrDefault(c => !string.IsNullOrEmpty(c.Code) && Ci.Equals(c.Code, client.Code))
                ?? clientIndex.FirstOrDefault(c => Ci.Equals(c.Name, client.Name));
            if (existing is not null) { clientIds[client.Id] = existing.ClientId; unchanged++; continue; }
            var created = catalog.CreateClient(client.Name, client.Code);
            clientIndex.Add(created);
            clientIds[client.Id] = created.ClientId;
            clientsAdded++;
        }

        // Projects (may be unscoped — ClientId null — when no synced client maps).
        foreach (var project in projects)
        {
            if (string.IsNullOrWhiteSpace(project.Name)) continue;
            var mappedClient = project.ClientId is not null && clientIds.TryGetValue(project.ClientId, out var cid) ? cid : null;
            var existing = projectIndex.FirstOrDefault(p => !string.IsNullOrEmpty(p.Code) && Ci.Equals(p.Code, project.Code))
                ?? projectIndex.FirstOrDefault(p => Ci.Equals(p.Name, project.Name) && p.ClientId == mappedClient);
            if (existing is not null) { projectIds[project.Id] = existing.ProjectId; unchanged++; continue; }
            var created = catalog.CreateProject(project.Name, mappedClient, project.Code, project.Billable);
            projectIndex.Add(created);
            projectIds[project.Id] = created.ProjectId;
            projectsAdded++;
        }

        // Tasks: skip any already known by external_ref; also match by name under the project.
        foreach (var task in tasks)
        {
            if (string.IsNullOrWhiteSpace(task.Name)) continue;
            var mappedProject = task.ProjectId is not null && projectIds.TryGetValue(task.ProjectId, out var pid) ? pid : null;
            var known = taskIndex.FirstOrDefault(t => t.ExternalRef is not null && Ci.Equals(t.ExternalRef, task.Id))
                ?? taskIndex.FirstOrDefault(t => Ci.Equals(t.Name, task.Name) && t.ProjectId == mappedProject);
            if (known is not null) { unchanged++; continue; }
            var created = catalog.CreateTask(task.Name, mappedProject, task.Id);
            taskIndex.Add(created);
            tasksAdded++;
        }

        return new LabelImportResult(clientsAdded, projectsAdded, tasksAdded, 0, unchanged,
            Array.Empty<string>());
    }
}
