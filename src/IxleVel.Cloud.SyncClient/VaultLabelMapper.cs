using IxleVel.Agent.Core.Labelling;
using IxleVel.LocalStore;
using IxleVel.SharedContracts;

namespace IxleVel.Cloud.SyncClient;

/// <summary>
/// Translates desktop label ids to the companion's name-shaped references and back.
///
/// A desktop project or task label is widened with its parent context (client, and for a
/// task also its project) when named for the vault. The client, project and task maps are
/// loaded once per mapper and kept current as entries are created.
/// </summary>
internal sealed class VaultLabelMapper
{
    private readonly LabelCatalogRepository _catalogue;
    private Dictionary<string, Client>? _clients;
    private Dictionary<string, Project>? _projects;
    private Dictionary<string, TaskItem>? _tasks;

    public VaultLabelMapper(LabelCatalogRepository catalogue)
    {
        _catalogue = catalogue;
    }

    Dictionary<string, Client> Clients => _clients ??= _catalogue.GetClients(true).ToDictionary(c => c.ClientId);
    Dictionary<string, Project> Projects => _projects ??= _catalogue.GetProjects(includeInactive: true).ToDictionary(p => p.ProjectId);
    Dictionary<string, TaskItem> Tasks => _tasks ??= _catalogue.GetTasks(includeInactive: true).ToDictionary(t => t.TaskId);

    /// <summary>Name a desktop assignment the way the vault stores it.</summary>
    public VaultLabel ToVault(EffectiveAssignment effective)
    {
        var label = effective.Label;
        string? client = null, project = null;
        switch (label.Kind)
        {
            case LabelKind.Project when label.ProjectId is not null && Projects.TryGetValue(label.ProjectId, out var p):
                client = ClientName(p.ClientId);
                break;
            case LabelKind.Task when label.TaskId is not null && Tasks.TryGetValue(label.TaskId, out var t):
                if (t.ProjectId is not null && Projects.TryGetValue(t.ProjectId, out var owner))
                {
                    project = owner.Name;
                    client = ClientName(owner.ClientId);
                }
                break;
        }
        return new VaultLabel
        {
            Kind = LabelCatalogRepository.KindToText(label.Kind),
            Name = label.Name,
            Client = client,
            Project = project,
            Provenance = effective.Assignment.Provenance,
        };
    }

    string? ClientName(string? clientId) =>
        clientId is not null && Clients.TryGetValue(clientId, out var c) ? c.Name : null;

    /// <summary>
    /// Resolve a vault name to a label id on this machine, creating it when absent so a
    /// project or client named only on the other device is not lost in the round trip.
    /// Returns null for an unusable reference — an edge this machine cannot reproduce is
    /// dropped rather than guessed at.
    /// </summary>
    public string? Resolve(VaultLabel label)
    {
        if (string.IsNullOrWhiteSpace(label.Name) || label.Name.Length > 300) return null;

        switch (label.Kind)
        {
            case "client":
                return ResolveClient(label.Name).LabelId;

            case "project":
                return ResolveProject(label.Name, label.Client).LabelId;

            case "task":
                // The task's project, when named, is resolved (and created if absent) under
                // the vault's client; a task without a named project stays unparented.
                {
                    string? projectId = label.Project is null ? null : ResolveProject(label.Project, label.Client).ProjectId;
                    var existing = Tasks.Values
                        .Where(t => t.ProjectId == projectId && Same(t.Name, label.Name))
                        .OrderByDescending(t => t.IsActive)
                        .FirstOrDefault();
                    if (existing is null)
                    {
                        existing = _catalogue.CreateTask(label.Name.Trim(), projectId);
                        Tasks[existing.TaskId] = existing;
                    }
                    return existing.LabelId;
                }

            case "activity_type":
            case "billable_status":
            case "productivity":
                LabelKind kind;
                try { kind = LabelCatalogRepository.KindFromText(label.Kind); }
                catch (InvalidOperationException) { return null; }

                return (_catalogue.GetLabels(kind, true).Where(l => Same(l.Name, label.Name))
                        .OrderByDescending(l => l.IsActive)
                        .FirstOrDefault()
                    ?? (kind == LabelKind.ActivityType
                        ? _catalogue.CreateActivityTypeLabel(label.Name.Trim())
                        : _catalogue.CreateCategoryLabel(kind, label.Name.Trim())))
                    .LabelId;

            default:
                // An unrecognised kind is the companion's to introduce; refusing it beats
                // misfiling it under whatever this client was built to know about.
                return null;
        }
    }

    Client ResolveClient(string name)
    {
        var existing = Clients.Values.Where(c => Same(c.Name, name)).OrderByDescending(c => c.IsActive).FirstOrDefault();
        if (existing is null)
        {
            existing = _catalogue.CreateClient(name.Trim());
            Clients[existing.ClientId] = existing;
        }
        return existing;
    }

    Project ResolveProject(string name, string? clientName)
    {
        var clientId = clientName is null ? null : ResolveClient(clientName).ClientId;
        var existing = Projects.Values
            .Where(p => p.ClientId == clientId && Same(p.Name, name))
            .OrderByDescending(p => p.IsActive)
            .FirstOrDefault();
        if (existing is null)
        {
            existing = _catalogue.CreateProject(name.Trim(), clientId);
            Projects[existing.ProjectId] = existing;
        }
        return existing;
    }

    // Companions are interactive and label names are user-typed, so matching tolerates the
    // case and padding that typing two devices carries. Two entries differing only in case
    // would otherwise stay two forever, because neither is ever a byte-for-byte match.
    static bool Same(string a, string b) =>
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
