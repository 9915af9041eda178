namespace IxleVel.LocalStore;

// Named TaskItem (not Task) to avoid colliding with System.Threading.Tasks in
// files that import both.
public sealed record TaskItem(
    string TaskId,
    string? ProjectId,
    string Name,
    string? ExternalRef,
    bool IsActive,
    string? LabelId);
