namespace IxleVel.Agent.Core.Labelling;

/// <summary>The kinds of label, in the store's order.</summary>
public enum LabelKind
{
    Client,
    Project,
    Task,
    ActivityType,
    BillableStatus,
    Productivity,
}

/// <summary>One label of the catalogue; client, project and task labels point at their rows.</summary>
public sealed record Label(
    string LabelId,
    LabelKind Kind,
    string Name,
    string? ClientId,
    string? ProjectId,
    string? TaskId,
    bool IsActive);

/// <summary>A label given to a segment, and how it was given.</summary>
public sealed record LabelAssignment(string AssignmentId, string LabelId, string Provenance);

/// <summary>Ranks where an assignment came from: a lower rank is stronger.</summary>
public static class LabelProvenance
{
    // The store's provenance order: the user's own hand first, inference last.
    private static readonly string[] Order =
    [
        "manual", "manual_bulk", "user_rule", "tenant_rule",
        "local_model", "cloud_model", "calendar_inference", "integration_inference",
    ];

    public static int Rank(string provenance)
    {
        int rank = Array.IndexOf(Order, provenance);
        return rank < 0 ? Order.Length : rank;
    }
}
