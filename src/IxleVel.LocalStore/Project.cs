/*
 * Immutable project record; client, code and label may be null.
 */
namespace IxleVel.LocalStore;

public sealed record Project(
    string ProjectId,
    string? ClientId,
    string Name,
    string? Code,
    bool IsBillableDefault,
    bool IsActive,
    string? LabelId);
