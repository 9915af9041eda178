using System.Text.RegularExpressions;
using IxleVel.Agent.Core.Models;

namespace IxleVel.Integrations.Graph;

/// <summary>
/// Turns the user's own sent mail into correction candidates for the
/// work segments they sit beside. Pure: no Graph, no IO, so the
/// decision is testable on its own instead of through a whole sync.
/// </summary>
public static partial class MailCorrelator
{
    /// <summary>The <c>source</c> tag written on every correction this produces.</summary>
    public const string Source = "graph_sent_mail";

    /// <summary>
    /// Fixed confidence for a sent-mail correction: "you wrote this
    /// person while you were working on this" is strong, but it is still
    /// corroboration and not proof.
    /// </summary>
    public const double Confidence = 0.7;

    /// <summary>
    /// The window a sent message is matched against: the twenty minutes
    /// before it, so writing a message about work that is still on
    /// screen counts as working on that work.
    /// </summary>
    private static readonly TimeSpan ComposeWindow = TimeSpan.FromMinutes(20);

    /// <summary>
    /// One enrichment per email work segment that the compose window of
    /// a sent message overlaps. Picks the send nearest the segment and
    /// reports its first recipient domain other than the user's own,
    /// together with its normalised subject.
    /// </summary>
    public static IReadOnlyList<Enrichment> CorrelateSentMail(
        IReadOnlyList<ActivitySegment> segments,
        IReadOnlyList<SentMessage> sentMessages,
        string? ownDomain)
    {
        var enrichments = new List<Enrichment>();

        foreach (ActivitySegment segment in segments)
        {
            if (segment.Kind != SegmentKind.Active)
            {
                continue;
            }

            // Only email-application segments: a send during a
            // non-email segment (e.g. Teams, browser) is outside scope.
            if (segment.Context?.ApplicationFamily != "email")
            {
                continue;
            }

            SentMessage? nearest = null;
            TimeSpan nearestDistance = TimeSpan.MaxValue;

            foreach (SentMessage message in sentMessages)
            {
                DateTimeOffset windowStart = message.SentAt - ComposeWindow;
                DateTimeOffset windowEnd = message.SentAt;
                if (segment.StartedAt >= windowEnd || segment.EndedAt <= windowStart)
                {
                    continue;
                }

                TimeSpan distance = DistanceToSegment(segment, message.SentAt);
                if (nearest is null || distance < nearestDistance)
                {
                    nearest = message;
                    nearestDistance = distance;
                }
            }

            if (nearest is null)
            {
                continue;
            }

            // The domain is what is suggested: the first recipient domain
            // that is not the operator's own.
            string? domain = nearest.RecipientDomains
                .FirstOrDefault(d =>
                    !d.Equals(ownDomain, StringComparison.OrdinalIgnoreCase));

            // Subject normalisation: the "(RE|FW|FWD|AW|SV):" prefixes are
            // removed so the same conversation groups under one key.
            string? resourceName = NormaliseSubject(nearest.Subject);

            if (domain is not null || resourceName is not null)
            {
                enrichments.Add(new Enrichment(
                    segment.SegmentId,
                    domain,
                    resourceName,
                    Source,
                    Confidence));
            }
        }

        return enrichments;
    }

    /// <summary>
    /// Distance from a send to a segment's span: zero when the send is
    /// inside it, otherwise the gap to whichever end it lies beyond.
    /// </summary>
    private static TimeSpan DistanceToSegment(ActivitySegment segment, DateTimeOffset sentAt)
    {
        if (sentAt >= segment.StartedAt && sentAt <= segment.EndedAt)
        {
            return TimeSpan.Zero;
        }
        return sentAt < segment.StartedAt
            ? segment.StartedAt - sentAt
            : sentAt - segment.EndedAt;
    }

    /// <summary>
    /// Matches one reply or forward prefix (RE:, FW:, FWD:, AW:, SV:) and
    /// captures the rest of the subject after it.
    /// </summary>
    [GeneratedRegex(@"^(?:RE|FW|FWD|AW|SV)\s*:\s*(.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex ReplyPrefix();

    /// <summary>
    /// Strips the reply/forward prefixes until none remain; the
    /// surviving string is the thread's subject. An empty subject
    /// becomes null so the caller writes no label at all rather than
    /// overwriting the existing one with an empty string.
    /// </summary>
    internal static string? NormaliseSubject(string? subject)
    {
        string result = subject?.Trim() ?? string.Empty;
        while (true)
        {
            Match match = ReplyPrefix().Match(result);
            if (!match.Success)
            {
                return result.Length > 0 ? result : null;
            }
            result = match.Groups[1].Value.Trim();
        }
    }
}
