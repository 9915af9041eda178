using IxleVel.Agent.Core.Models;
using IxleVel.LocalStore;

namespace IxleVel.Integrations.Graph;

/// <summary>
/// Joins the cloud to the machine: reads one day's mail and calendar
/// from Microsoft Graph, finds the segments they belong to, and writes
/// the suggested corrections back through
/// <see cref="SegmentRepository.EnrichSegmentContext"/>.
///
/// <para>
/// <see cref="FetchAsync"/> and <see cref="Apply"/> are deliberately
/// separate. The fetch half touches the network; the apply half works
/// only on a day of data already fetched and the segments on disk,
/// which is what makes the correlation logic testable without a
/// network at all.
/// </para>
/// </summary>
public sealed class GraphSyncService
{
    private readonly GraphAuthService _auth;
    private readonly GraphMailClient _mail;
    private readonly SegmentRepository _segments;

    /// <summary>Creates the sync service from its three collaborators.</summary>
    public GraphSyncService(GraphAuthService auth, GraphMailClient mail, SegmentRepository segments)
    {
        _auth = auth;
        _mail = mail;
        _segments = segments;
    }

    /// <summary>
    /// Convenience for the console and for any caller that just wants the
    /// day done: fetch, then apply.
    /// </summary>
    public async Task<SyncResult> SyncAsync(DateOnly day, CancellationToken cancellationToken = default)
    {
        GraphDay fetched = await FetchAsync(day, cancellationToken).ConfigureAwait(false);
        return Apply(fetched);
    }

    /// <summary>
    /// Reads a day's mail and calendar from Graph.
    ///
    /// <para>
    /// The window is the local calendar day: from local midnight to one
    /// day later, with the offset taken from the local time zone at that
    /// midnight.
    /// </para>
    /// </summary>
    public async Task<GraphDay> FetchAsync(DateOnly day, CancellationToken cancellationToken = default)
    {
        TimeSpan localOffset = TimeZoneInfo.Local.GetUtcOffset(day.ToDateTime(TimeOnly.MinValue));
        DateTimeOffset dayStart = new(day.ToDateTime(TimeOnly.MinValue), localOffset);
        DateTimeOffset dayEnd = dayStart.AddDays(1);

        IReadOnlyList<SentMessage> messages = await _mail
            .GetRecentSentMessagesAsync(dayStart, dayEnd, cancellationToken)
            .ConfigureAwait(false);
        IReadOnlyList<CalendarEvent> events = await _mail
            .GetCalendarEventsAsync(dayStart, dayEnd, cancellationToken)
            .ConfigureAwait(false);

        return new GraphDay(day, localOffset, messages, events);
    }

    /// <summary>
    /// The local half: correlate a fetched day against the segments
    /// already on disk and write whatever improves them. No network.
    /// </summary>
    public SyncResult Apply(GraphDay fetched)
    {
        IReadOnlyList<ActivitySegment> segments = _segments.GetSegmentsForDay(fetched.Day, fetched.LocalOffset);
        string? ownDomain = _auth.OwnDomain;

        var enrichments = new List<Enrichment>();
        enrichments.AddRange(MailCorrelator.CorrelateSentMail(segments, fetched.Messages, ownDomain));
        enrichments.AddRange(CalendarCorrelator.CorrelateCalendar(segments, fetched.Events, ownDomain));

        int enriched = 0;
        foreach (Enrichment e in enrichments)
        {
            if (_segments.EnrichSegmentContext(e.SegmentId, e.Domain, e.ResourceName, e.Source, e.Confidence))
            {
                enriched++;
            }
        }

        return new SyncResult(fetched.Messages.Count, fetched.Events.Count, enriched);
    }
}
