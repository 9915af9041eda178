/*
 * Reads sent-mail metadata and calendar events from the Graph v1.0 REST API and reduces them to
 * SentMessage and CalendarEvent records. Each public call builds a query URL and passes it to
 * GetAsync, which gets a token from GraphAuthService and sends an authenticated GET. The JSON body
 * then goes to a static parser together with the auth service's OwnDomain. The parsers keep only
 * domains that differ from that own domain, drop duplicates, and skip items whose dates cannot be
 * read. The parsers need neither an HttpClient nor a token, so a payload string can be parsed
 * directly.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;

namespace IxleVel.Integrations.Graph;

/// <summary>Thin Microsoft Graph client — two read-only GETs, no write methods at all.</summary>
public sealed class GraphMailClient
{
    private readonly string _baseUrl;
    private readonly GraphAuthService _auth;
    private readonly HttpClient _http;

    /// <param name="graphUrl">Where Graph is reached instead of the Microsoft Graph host, e.g. a service on this machine; null for the Microsoft host.</param>
    public GraphMailClient(GraphAuthService auth, HttpClient? http = null, string? graphUrl = null)
    {
        _auth = auth;
        _http = http ?? new HttpClient();
        _baseUrl = (graphUrl ?? "https://graph.microsoft.com").TrimEnd('/') + "/v1.0";
    }

    /// <summary>Recent sent messages from the owner's own mailbox — subject and recipient domains, never the body.</summary>
    public async Task<IReadOnlyList<SentMessage>> GetRecentSentMessagesAsync(
        DateTimeOffset since,
        DateTimeOffset until,
        CancellationToken cancellationToken = default)
    {
        // Both bounds are formatted as UTC with a literal Z and invariant culture, so the local
        // offset and culture cannot alter the filter. The window is half-open: since is inclusive
        // (ge) and until is exclusive (lt).
        var filter = $"sentDateTime ge {since.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)}" +
                     $" and sentDateTime lt {until.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)}";
        // The whole filter is escaped as one query value. $top=50 and a single request mean at
        // most 50 messages come back.
        var url = $"{_baseUrl}/me/mailFolders/SentItems/messages" +
                  $"?$select=sentDateTime,subject,toRecipients,ccRecipients&$top=50&$filter={Uri.EscapeDataString(filter)}";
        // Arguments are evaluated left to right, so GetAsync's token call refreshes AccountUpn
        // before OwnDomain is read.
        return ParseSentMessages(await GetAsync(url, cancellationToken).ConfigureAwait(false), _auth.OwnDomain);
    }

    /// <summary>
    /// Calendar events overlapping the window. Asked for UTC ("Prefer: outlook.timezone")
    /// so the tz-unaware dateTime strings are safe to parse as UTC.
    /// </summary>
    public async Task<IReadOnlyList<CalendarEvent>> GetCalendarEventsAsync(
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken cancellationToken = default)
    {
        // Each window bound is escaped as its own parameter. $select asks only for the fields
        // ParseCalendarEvents reads.
        var url = $"{_baseUrl}/me/calendarView" +
                  $"?startDateTime={Uri.EscapeDataString(from.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))}" +
                  $"&endDateTime={Uri.EscapeDataString(to.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))}" +
                  "&$select=subject,start,end,organizer,attendees,isOnlineMeeting&$top=50";
        // preferUtc adds the Prefer header that TryGetGraphDateTime depends on when it treats
        // offset-less dateTime values as UTC.
        return ParseCalendarEvents(await GetAsync(url, cancellationToken, preferUtc: true).ConfigureAwait(false), _auth.OwnDomain);
    }

    private async Task<string> GetAsync(string url, CancellationToken cancellationToken, bool preferUtc = false)
    {
        // A null token becomes an exception, so no request is sent without a bearer header. This
        // happens when the config is incomplete, no account is cached, or interaction is required.
        var token = await _auth.GetTokenSilentAsync(cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException(
                        "Not connected to Microsoft 365 — connect on the Integrations page first.");

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The zone name must be quoted inside the header value, giving outlook.timezone="UTC".
        if (preferUtc)
            request.Headers.Add("Prefer", "outlook.timezone=\"UTC\"");

        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // The body is read but left out of the error. The message carries only the numeric and
        // named status, e.g. "Graph request failed (401 Unauthorized)".
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Graph request failed ({(int)response.StatusCode} {response.StatusCode}).");
        return body;
    }

    /// <summary>Parses a <c>/me/messages</c> list payload into reduced, metadata-only rows.</summary>
    internal static IReadOnlyList<SentMessage> ParseSentMessages(string json, string? ownDomain)
    {
        // Malformed JSON makes Parse throw. The document is disposed on return, once every needed
        // value has been copied into the result records.
        using var doc = JsonDocument.Parse(json);
        var messages = new List<SentMessage>();
        // A payload without a "value" property gives an empty list rather than an error.
        if (!doc.RootElement.TryGetProperty("value", out var value))
            return messages;

        foreach (var item in value.EnumerateArray())
        {
            // Messages without a parseable sentDateTime are dropped, and a missing or non-string
            // subject becomes "".
            if (!TryGetDateTimeOffset(item, "sentDateTime", out var sentAt))
                continue;
            var subject = GetString(item, "subject") ?? "";
            var domains = new List<string>();
            AddRecipientDomains(item, "toRecipients", ownDomain, domains);
            // To and cc share one list, so a domain in both appears once, in first-seen order.
            AddRecipientDomains(item, "ccRecipients", ownDomain, domains);
            messages.Add(new SentMessage(sentAt, subject, domains));
        }

        return messages;
    }

    /// <summary>Parses a <c>/me/calendarView</c> payload (UTC "Prefer" dates).</summary>
    internal static IReadOnlyList<CalendarEvent> ParseCalendarEvents(string json, string? ownDomain)
    {
        using var doc = JsonDocument.Parse(json);
        var events = new List<CalendarEvent>();
        if (!doc.RootElement.TryGetProperty("value", out var value))
            return events;

        foreach (var item in value.EnumerateArray())
        {
            // An event is kept only if both start and end parse.
            if (!TryGetGraphDateTime(item, "start", out var start) ||
                !TryGetGraphDateTime(item, "end", out var end))
                continue;

            var subject = GetString(item, "subject") ?? "";
            // Only a JSON true counts. A missing, false or non-boolean value gives false.
            var isOnlineMeeting = item.TryGetProperty("isOnlineMeeting", out var online) &&
                                  online.ValueKind == JsonValueKind.True;

            string? organiserDomain = null;
            if (item.TryGetProperty("organizer", out var organizer))
                organiserDomain = ExternalDomain(EmailDomain(organizer), ownDomain);

            var attendeeDomains = new List<string>();
            if (item.TryGetProperty("attendees", out var attendees) && attendees.ValueKind == JsonValueKind.Array)
            {
                foreach (var attendee in attendees.EnumerateArray())
                {
                    var domain = ExternalDomain(EmailDomain(attendee), ownDomain);
                    // Duplicates collapse after lowercasing, so attendees at Example.com and
                    // example.com yield one entry.
                    if (domain is not null && !attendeeDomains.Contains(domain))
                        attendeeDomains.Add(domain);
                }
            }

            events.Add(new CalendarEvent(start, end, subject, organiserDomain, attendeeDomains, isOnlineMeeting));
        }

        return events;
    }

    private static void AddRecipientDomains(JsonElement item, string property, string? ownDomain, List<string> domains)
    {
        if (!item.TryGetProperty(property, out var recipients) || recipients.ValueKind != JsonValueKind.Array)
            return;
        foreach (var recipient in recipients.EnumerateArray())
        {
            var domain = ExternalDomain(EmailDomain(recipient), ownDomain);
            if (domain is not null && !domains.Contains(domain))
                domains.Add(domain);
        }
    }

    /// <summary>The lowercase domain part of a Graph <c>{ emailAddress: { address } }</c> wrapper.</summary>
    private static string? EmailDomain(JsonElement wrapper)
    {
        if (!wrapper.TryGetProperty("emailAddress", out var emailAddress))
            return null;
        var address = GetString(emailAddress, "address");
        var at = address?.IndexOf('@') ?? -1;
        return at < 0 ? null : address![(at + 1)..].ToLowerInvariant();
    }

    /// <summary>
    /// The comparison ignores case. A null ownDomain matches nothing, so every domain is returned.
    /// </summary>
    private static string? ExternalDomain(string? domain, string? ownDomain) =>
        domain is null || domain.Equals(ownDomain, StringComparison.OrdinalIgnoreCase) ? null : domain;

    /// <summary>
    /// Absent properties and non-string values, such as a JSON null subject, both give null.
    /// </summary>
    private static string? GetString(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static bool TryGetDateTimeOffset(JsonElement element, string property, out DateTimeOffset value)
    {
        value = default;
        var text = GetString(element, property);
        // AssumeUniversal applies only to text without an offset. A value ending in Z or carrying
        // an offset keeps it.
        return text is not null &&
               DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out value);
    }

    /// <summary>
    /// Parses Graph's nested { dateTime, timeZone } shape. The dateTime carries
    /// seven-decimal fractions and no offset — it is UTC by construction.
    /// </summary>
    private static bool TryGetGraphDateTime(JsonElement element, string property, out DateTimeOffset value)
    {
        value = default;
        if (!element.TryGetProperty(property, out var wrapper))
            return false;
        var dateTime = GetString(wrapper, "dateTime");
        // The wrapper's timeZone field is never read. AdjustToUniversal returns a Utc-kind
        // DateTime, and the seven-digit fraction parses without a custom format.
        if (dateTime is null ||
            !DateTime.TryParse(
                dateTime,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var parsed))
            return false;
        // A Utc-kind DateTime gives this DateTimeOffset a zero offset rather than the machine's
        // local offset.
        value = new DateTimeOffset(parsed);
        return true;
    }
}
