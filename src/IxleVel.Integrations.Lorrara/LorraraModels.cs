/*
 * Immutable records describe a batch of time entries for one engineer and recording date, and a
 * result made of counts and an optional error.
 */
using System.Collections.Generic;

namespace IxleVel.Integrations.Lorrara;

public sealed record LorraraTimeEntry(
    string  StartedAt,
    int     DurationMinutes,
    string  Description,
    int?    BmsTicketId,
    string? Matter,
    bool    Billable);

public sealed record LorraraFeedRequest(
    string                          Engineer,
    string                          RecordingDate,
    string                          Source,
    IReadOnlyList<LorraraTimeEntry> Entries);

public sealed record LorraraFeedResult(int Imported, int Skipped, string? Error)
{
    /// <summary>
    /// Success depends only on Error being null, whatever value Skipped holds.
    /// </summary>
    public bool Succeeded => Error is null;
}
