namespace IxleVel.Integrations.Graph;

/// <summary>
/// A calendar event, reduced to the facts the matcher may use.
/// </summary>
public sealed record CalendarEvent(
    DateTimeOffset Start,
    DateTimeOffset End,
    string? Subject,
    string? OrganiserDomain,
    IReadOnlyList<string> AttendeeDomains,
    bool IsOnlineMeeting);
