namespace IxleVel.Classification.Reporting;

/// <summary>
/// One Seconds-bearing row tagged with client / project / activity (each nullable, meaning unlabelled) and
/// source.
/// </summary>
public sealed record ReportItem(
    DateOnly Day,
    int Seconds,
    string? Client,
    string? Project,
    string? Activity,
    string? Source);

/// <summary>
/// One named bucket of a breakdown.
/// </summary>
public sealed record ReportBreakdown(string Name, bool IsUnlabelled, int Seconds);

/// <summary>
/// One day's total.
/// </summary>
public sealed record ReportDay(DateOnly Day, int Seconds);
