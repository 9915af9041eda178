// Stands in for the configured user's mailbox as Microsoft Graph serves it: the sent mail and the
// calendar events come from a JSON file named on the command line (--mailbox).

using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IxleVel.MicrosoftStandIn;

/// <summary>
/// The sent items and the calendar view, filtered by the query sent with them ($filter on
/// sentDateTime, the calendar window, $select, $top). The file is read again on every request.
/// </summary>
public sealed partial class Mailbox
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private readonly string? _path;

    public Mailbox(string? path)
    {
        _path = path is null ? null : Path.GetFullPath(path);
    }

    /// <summary>The sent messages, newest first, or null when the query can't be answered.</summary>
    public List<Dictionary<string, object?>>? SentItems(IQueryCollection query)
    {
        var clauses = new List<(string Operator, DateTimeOffset Value)>();
        foreach (string clause in query["$filter"].ToString().Split(" and ", StringSplitOptions.RemoveEmptyEntries))
        {
            Match match = SentFilter().Match(clause.Trim());
            if (!match.Success || !TryTime(match.Groups[2].Value, out DateTimeOffset value)) return null;
            clauses.Add((match.Groups[1].Value, value));
        }

        IEnumerable<Message> messages = Read().SentItems.Where(m => clauses.All(c => c.Operator switch
        {
            "ge" => Time(m.SentAt) >= c.Value,
            "gt" => Time(m.SentAt) > c.Value,
            "le" => Time(m.SentAt) <= c.Value,
            "lt" => Time(m.SentAt) < c.Value,
            _ => Time(m.SentAt) == c.Value,
        }));
        return Page(messages.OrderByDescending(m => Time(m.SentAt)).Select(m => new Dictionary<string, object?>
        {
            ["sentDateTime"] = Time(m.SentAt).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            ["subject"] = m.Subject,
            ["toRecipients"] = m.To.Select(Address).ToList(),
            ["ccRecipients"] = (m.Cc ?? []).Select(Address).ToList(),
        }), query);
    }

    /// <summary>The events overlapping the window, earliest first, in UTC; null without a window.</summary>
    public List<Dictionary<string, object?>>? CalendarView(IQueryCollection query)
    {
        if (!TryTime(query["startDateTime"].ToString(), out DateTimeOffset from) || !TryTime(query["endDateTime"].ToString(), out DateTimeOffset to))
            return null;
        IEnumerable<Event> events = Read().Events.Where(e => Time(e.Start) < to && Time(e.End) > from);
        return Page(events.OrderBy(e => Time(e.Start)).Select(e => new Dictionary<string, object?>
        {
            ["subject"] = e.Subject,
            ["start"] = DateTimeTimeZone(Time(e.Start)),
            ["end"] = DateTimeTimeZone(Time(e.End)),
            ["organizer"] = e.Organizer is null ? null : Address(e.Organizer),
            ["attendees"] = (e.Attendees ?? []).Select(a => new { type = "required", emailAddress = new { name = a, address = a } }).ToList(),
            ["isOnlineMeeting"] = e.Online,
        }), query);
    }

    // $top, then $select (the properties asked for, in the order they are held).
    private static List<Dictionary<string, object?>> Page(IEnumerable<Dictionary<string, object?>> items, IQueryCollection query)
    {
        if (int.TryParse(query["$top"], out int top)) items = items.Take(top);
        string[] select = query["$select"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return select.Length == 0
            ? items.ToList()
            : items.Select(i => i.Where(p => select.Contains(p.Key, StringComparer.OrdinalIgnoreCase)).ToDictionary()).ToList();
    }

    private Contents Read() => _path is null ? new Contents([], []) : JsonSerializer.Deserialize<Contents>(File.ReadAllText(_path), Json)!;

    private static object Address(string address) => new { emailAddress = new { name = address, address } };

    private static object DateTimeTimeZone(DateTimeOffset time) =>
        new { dateTime = time.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture), timeZone = "UTC" };

    private static bool TryTime(string text, out DateTimeOffset value) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out value);

    // A full ISO 8601 time, or a time of day for today (local time either way when no offset is given).
    private static DateTimeOffset Time(string text) =>
        DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);

    [GeneratedRegex(@"^sentDateTime (ge|gt|le|lt|eq) (\S+)$")]
    private static partial Regex SentFilter();

    private sealed record Contents(List<Message> SentItems, List<Event> Events);

    private sealed record Message(string SentAt, string? Subject, List<string> To, List<string>? Cc);

    private sealed record Event(string Start, string End, string? Subject, string? Organizer, List<string>? Attendees, bool Online);
}
