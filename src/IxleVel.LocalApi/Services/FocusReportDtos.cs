namespace IxleVel.LocalApi.Services;

/// <summary>
/// One unbroken run of attention.
/// </summary>
public sealed record FocusBlockDto(
    DateTimeOffset StartLocal,
    DateTimeOffset EndLocal,
    string ProcessName,
    string Family,
    int ActiveSeconds,
    int SegmentCount);

/// <summary>
/// How often the user left a process and came back to it.
/// </summary>
public sealed record ReturnToTaskDto(
    string ProcessName,
    int Departures,
    int Returns,
    int MedianAwaySeconds);

/// <summary>
/// Focus summary for one Date. All durations are whole seconds, and Blocks and Returns use the
/// per-run and per-process records above.
/// </summary>
public sealed record FocusReportDto(
    DateOnly Date,
    int ContextSwitches,
    int RapidSwitches,
    int LongestFocusSeconds,
    int MedianFocusSeconds,
    IReadOnlyList<FocusBlockDto> Blocks,
    IReadOnlyList<ReturnToTaskDto> Returns,
    IReadOnlyList<string> TopInterruptors);
