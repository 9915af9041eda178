namespace IxleVel.LocalStore;

/// <summary>
/// Immutable record with value equality: instances with equal fields compare equal.
/// </summary>
public sealed record Client(
    string ClientId,
    string Name,
    string? Code,
    bool IsActive,
    string LabelId);
