using IxleVel.Agent.Core.Models;
using IxleVel.Integrations.Graph;

namespace IxleVel.Tests.Graph;

public class CorrelatorTests
{
    private static readonly DateTimeOffset Nine = new(2025, 1, 6, 9, 0, 0, TimeSpan.Zero);

    private static ActivitySegment Segment(
        string family, int fromMinute, int toMinute, SegmentKind kind = SegmentKind.Active) => new()
    {
        SegmentId = Guid.NewGuid(), Kind = kind,
        StartedAt = Nine.AddMinutes(fromMinute), EndedAt = Nine.AddMinutes(toMinute),
        Context = new ForegroundContext { ProcessName = family, ApplicationFamily = family },
    };

    [Fact]
    public void Sent_mail_enriches_only_email_segments_in_the_twenty_minutes_before_the_send()
    {
        var drafting = Segment("email", 0, 10);
        // The older email segment ends 45 minutes before the send, outside the window, and the
        // browser one is no email, so only the drafting segment, ending five minutes before the
        // send, may match.
        ActivitySegment[] segments = [drafting, Segment("email", -60, -30), Segment("browser", 5, 14)];
        // The expected resource is "Lease" with the reply and forward prefixes gone, and the
        // expected domain is the recipient domain other than the own "acme.com".
        SentMessage[] sent = [new(Nine.AddMinutes(15), "RE: FW: Lease", ["acme.com", "client.com"])];

        var enrichment = Assert.Single(MailCorrelator.CorrelateSentMail(segments, sent, "acme.com"));

        Assert.Equal((drafting.SegmentId, "client.com", "Lease"),
            (enrichment.SegmentId, enrichment.Domain, enrichment.ResourceName));
    }

    [Fact]
    public void A_calendar_event_enriches_only_active_meeting_segments_it_mostly_overlaps()
    {
        var meeting = Segment("meeting", 70, 100);
        // Only the first is an active meeting inside the event: the communication one merely
        // touches its start, the word processor one is no meeting, and the last is idle.
        ActivitySegment[] segments =
        [
            meeting, Segment("communication", 50, 70), Segment("word_processor", 60, 90),
            Segment("meeting", 60, 90, SegmentKind.Idle),
        ];
        CalendarEvent[] events =
            [new(Nine.AddMinutes(60), Nine.AddMinutes(120), "Budget review", "partner.org", ["acme.com"], true)];

        var enrichment = Assert.Single(CalendarCorrelator.CorrelateCalendar(segments, events, "acme.com"));

        Assert.Equal((meeting.SegmentId, "partner.org", "Budget review"),
            (enrichment.SegmentId, enrichment.Domain, enrichment.ResourceName));
    }
}
