/*
 * Matches each active "meeting" or "communication" segment to the calendar event it overlaps most,
 * and emits one enrichment holding that event's external domain and trimmed subject. For every
 * segment, all events are scanned. Overlap measures the shared time of the two intervals, and
 * ExternalDomain picks the organiser's domain before any attendee's. Both helpers are pure and
 * hold no state.
 */
using IxleVel.Agent.Core.Models;

namespace IxleVel.Integrations.Graph;

/// <summary>
/// Correlates focus segments against the user's own calendar: if the user was in a
/// messaging/communication app during a meeting, that meeting is the context — and its
/// organiser or primary attendee, if external, is the person being contacted.
/// </summary>
public static class CalendarCorrelator
{
    public const string Source = "graph_calendar";
    public const double Confidence = 0.75;

    private static readonly string[] Families = { "meeting", "communication" };

    public static IReadOnlyList<Enrichment> CorrelateCalendar(
        IReadOnlyList<ActivitySegment> segments,
        IReadOnlyList<CalendarEvent> events,
        string? ownDomain)
    {
        var found = new List<Enrichment>();

        foreach (var segment in segments)
        {
            if (segment.Kind != SegmentKind.Active || segment.Context is null)
                continue;
            // Array Contains uses ordinal string equality, so "Meeting" would not match.
            if (!Families.Contains(segment.Context.ApplicationFamily))
                continue;

            var span = segment.EndedAt - segment.StartedAt;
            // Skipping empty or reversed spans also avoids a zero or negative half-overlap
            // threshold.
            if (span <= TimeSpan.Zero)
                continue;

            CalendarEvent? best = null;
            var bestOverlap = TimeSpan.Zero;
            foreach (var calendarEvent in events)
            {
                var overlap = Overlap(segment, calendarEvent);
                // Overlap must be strictly more than half the segment. For a 10-minute segment, 6
                // minutes qualifies but exactly 5 does not.
                if (overlap <= 0.5 * span)
                    continue;
                // Only a strictly larger overlap replaces the current best, so on ties the event
                // listed first is kept.
                if (best is null || overlap > bestOverlap)
                {
                    best = calendarEvent;
                    bestOverlap = overlap;
                }
            }

            if (best is null)
                continue;

            var domain = ExternalDomain(best, ownDomain);
            var title = string.IsNullOrWhiteSpace(best.Subject) ? null : best.Subject.Trim();
            // An internal meeting with a blank subject yields no enrichment.
            if (domain is null && title is null)
                continue;

            found.Add(new Enrichment(segment.SegmentId, domain, title, Source, Confidence));
        }

        return found;
    }

    private static TimeSpan Overlap(ActivitySegment segment, CalendarEvent calendarEvent)
    {
        var start = segment.StartedAt > calendarEvent.Start ? segment.StartedAt : calendarEvent.Start;
        var end = segment.EndedAt < calendarEvent.End ? segment.EndedAt : calendarEvent.End;
        return end > start ? end - start : TimeSpan.Zero;
    }

    private static string? ExternalDomain(CalendarEvent calendarEvent, string? ownDomain)
    {
        var organiser = calendarEvent.OrganiserDomain;
        // A null ownDomain never equals a domain, so any organiser domain then counts as external.
        if (organiser is not null &&
            !organiser.Equals(ownDomain, StringComparison.OrdinalIgnoreCase))
            return organiser;
        // When the organiser is missing or internal, this falls back to the first attendee domain
        // unlike ownDomain, or null when there is none.
        return calendarEvent.AttendeeDomains.FirstOrDefault(
            d => !d.Equals(ownDomain, StringComparison.OrdinalIgnoreCase));
    }
}
