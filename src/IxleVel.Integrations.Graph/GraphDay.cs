namespace IxleVel.Integrations.Graph;

/// <summary>
/// A fetched day of Graph data: the day it is for, its local offset,
/// the messages the user sent and the calendar events fetched for it.
/// </summary>
public sealed record GraphDay(
    DateOnly Day,
    TimeSpan LocalOffset,
    IReadOnlyList<SentMessage> Messages,
    IReadOnlyList<CalendarEvent> Events);
