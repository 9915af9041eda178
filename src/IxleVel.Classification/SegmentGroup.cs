/*
 * Holds a keyed group of activity segments with their active seconds, where an optional base key
 * ties a page group to its site.
 */
using IxleVel.Agent.Core.Models;

namespace IxleVel.Classification;

public sealed record SegmentGroup(
    string Key,
    string DisplayName,
    string ProcessName,
    string? ApplicationFamily,
    IReadOnlyList<ActivitySegment> Segments,
    int TotalActiveSeconds,
    string? BaseKey = null,
    int DistinctPages = 1)
{
    /// <summary>
    /// With no base key, a group is its own site.
    /// </summary>
    public string SiteKey => BaseKey ?? Key;

    /// <summary>
    /// A base key equal to Key counts as a site, not a page.
    /// </summary>
    public bool IsPage => BaseKey is not null && BaseKey != Key;
}
