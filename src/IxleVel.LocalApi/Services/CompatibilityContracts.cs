/*
 * Immutable positional records describe recorded activity segments, per-family totals, daily
 * summaries and a status snapshot, with value equality and deconstruction supplied by the
 * language.
 */
namespace IxleVel.LocalApi.Services;

/// <summary>
/// Device is the only optional parameter and defaults to null when callers omit it.
/// </summary>
public sealed record SegmentDto(
    Guid SegmentId,
    DateTimeOffset StartedAtLocal,
    DateTimeOffset EndedAtLocal,
    string Kind,
    string ProcessName,
    string ApplicationFamily,
    string WindowTitle,
    string Domain,
    string ResourceName,
    int ActiveSeconds,
    int IdleSeconds,
    int KeyEvents,
    int ClickEvents,
    int ScrollEvents,
    string EndReason,
    string? Device = null);

public sealed record FamilyTotalDto(string Family, int ActiveSeconds, int IdleSeconds);

/// <summary>
/// Families is exposed as a read-only list.
/// </summary>
public sealed record DaySummaryDto(
    DateOnly Date,
    int TotalActiveSeconds,
    int TotalIdleSeconds,
    int PrivateOrExcludedSeconds,
    int ContextSwitches,
    int LongestFocusSeconds,
    IReadOnlyList<FamilyTotalDto> Families);

/// <summary>
/// LastActivityAt is nullable, so a status can carry no last-activity time.
/// </summary>
public sealed record StatusDto(int SegmentsToday, DateTimeOffset? LastActivityAt, string SchemaState);
