namespace IxleVel.LocalStore;

/// <summary>One append-only audit row. <paramref name="DetailJson"/> is nullable; the column stores SQL NULL when absent.</summary>
public sealed record AuditEvent(
    string EventType,
    string? DetailJson,
    DateTimeOffset OccurredAt);
