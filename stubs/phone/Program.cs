// Stands in for the IxleVel phone app: it takes the pairing text the desktop's Cloud page shows, enrols
// with the cloud using the bundle's code, says hello to the desktop and sends the manual time entries it
// has logged, sealed with the pairing key; then it prints each timeline digest and catalogue the desktop
// sends it, until stopped. Start, with the pairing text:
//   dotnet run --project stubs/phone -- --pairing "ixlevel-pair:…" --name "Pixel 8" --log "Client call" --minutes 30
// --log adds one entry of that activity type ending now (with --note); --state keeps the phone's enrolment
// and log in a file, so a later start is the same phone resending its log; --enrolment-code is used when
// the pairing text carries none.

using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using IxleVel.SharedContracts;

Dictionary<string, string> options = new();
for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
if (!PairingBundle.TryDecode(options.GetValueOrDefault("pairing"), out PairingBundle? bundle) || bundle is null)
{
    Console.Error.WriteLine("--pairing needs the pairing text the desktop's Cloud page shows.");
    return 1;
}

string name = options.GetValueOrDefault("name") ?? "Phone";
string identityUrl = bundle.IdentityUrl ?? bundle.RelayUrl;
byte[] key = Convert.FromBase64String(bundle.KeyBase64);
JsonSerializerOptions json = new(JsonSerializerDefaults.Web);
using HttpClient http = new();

string? statePath = options.GetValueOrDefault("state");
PhoneState state = statePath is not null && File.Exists(statePath)
    ? JsonSerializer.Deserialize<PhoneState>(File.ReadAllText(statePath), json)!
    : new PhoneState(null, null, []);
if (state.DeviceId is null)
{
    HttpResponseMessage enrol = await http.PostAsJsonAsync(identityUrl + "/v1/devices/enrol", new
    {
        enrolmentCode = options.GetValueOrDefault("enrolment-code") ?? bundle.EnrolmentCode,
        deviceName = name,
        deviceCohort = "phone",
    }, json);
    if (!enrol.IsSuccessStatusCode)
    {
        Console.Error.WriteLine($"Enrolment refused ({(int)enrol.StatusCode}): check the enrolment code.");
        return 2;
    }
    Enrolled enrolled = (await enrol.Content.ReadFromJsonAsync<Enrolled>(json))!;
    state = state with { DeviceId = enrolled.DeviceId, DeviceSecret = enrolled.DeviceSecret };
}
if (options.TryGetValue("log", out string? activityType))
{
    DateTimeOffset end = DateTimeOffset.UtcNow;
    state = state with
    {
        Entries = [.. state.Entries, new ManualTimeEntry
        {
            EntryId = Guid.NewGuid(),
            StartedAt = end.AddMinutes(-int.Parse(options.GetValueOrDefault("minutes") ?? "30")),
            EndedAt = end,
            ActivityType = activityType,
            Note = options.GetValueOrDefault("note"),
            UpdatedAt = end,
        }],
    };
}
if (statePath is not null) File.WriteAllText(statePath, JsonSerializer.Serialize(state, json));
Guid me = Guid.Parse(state.DeviceId!);

await SendAsync(CompanionMessageKinds.PairingHello, new PairingHello { PhoneName = name, SentAt = DateTimeOffset.UtcNow });
if (state.Entries.Count > 0)
    await SendAsync(CompanionMessageKinds.ManualEntries, new ManualEntriesMessage { Entries = state.Entries });
Console.WriteLine($"Sent pairing_hello and {state.Entries.Count} manual entries to {bundle.DesktopName ?? "the desktop"}.");

long after = 0;
while (true)
{
    HttpResponseMessage received = await CallAsync(HttpMethod.Get,
        $"{bundle.RelayUrl}/v1/companion/messages?after={after}&limit=100", null);
    Inbox inbox = (await received.Content.ReadFromJsonAsync<Inbox>(json))!;
    foreach (Relayed message in inbox.Messages)
    {
        after = message.Seq;
        byte[] aad = CompanionCrypto.AssociatedData(bundle.TenantId, message.SenderDeviceId, me, message.Kind);
        Console.WriteLine(message.SenderDeviceId == bundle.DesktopDeviceId
                          && CompanionCrypto.TryOpen(key, message.SealedPayload, aad, out byte[] plaintext)
            ? message.Kind + " " + Encoding.UTF8.GetString(plaintext)
            : $"unreadable {message.Kind} from {message.SenderDeviceId}");
    }
    if (inbox.Messages.Count > 0) await CallAsync(HttpMethod.Post, bundle.RelayUrl + "/v1/companion/messages/ack", new { upToSeq = after });
    if (!inbox.HasMore) await Task.Delay(TimeSpan.FromSeconds(1));
}

async Task SendAsync<T>(string kind, T value)
{
    byte[] aad = CompanionCrypto.AssociatedData(bundle.TenantId, me, bundle.DesktopDeviceId, kind);
    await CallAsync(HttpMethod.Post, bundle.RelayUrl + "/v1/companion/messages", new
    {
        recipientDeviceId = bundle.DesktopDeviceId,
        messageId = Guid.NewGuid(),
        kind,
        sealedPayload = CompanionCrypto.SealJson(key, value, aad),
    });
}

// A call with the phone's bearer token, fetched again when it has run out.
async Task<HttpResponseMessage> CallAsync(HttpMethod method, string url, object? body)
{
    for (int attempt = 0; ; attempt++)
    {
        using HttpRequestMessage request = new(method, url);
        if (body is not null) request.Content = JsonContent.Create(body, options: json);
        HttpResponseMessage response = await http.SendAsync(request);
        if (response.StatusCode != HttpStatusCode.Unauthorized || attempt > 0) return response.EnsureSuccessStatusCode();

        HttpResponseMessage token = await http.PostAsJsonAsync(identityUrl + "/v1/devices/token",
            new { deviceId = state.DeviceId, deviceSecret = state.DeviceSecret }, json);
        Token issued = (await token.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<Token>(json))!;
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", issued.AccessToken);
    }
}

internal sealed record PhoneState(string? DeviceId, string? DeviceSecret, IReadOnlyList<ManualTimeEntry> Entries);
internal sealed record Enrolled(string DeviceId, string DeviceSecret);
internal sealed record Token(string AccessToken);
internal sealed record Inbox(IReadOnlyList<Relayed> Messages, bool HasMore);
internal sealed record Relayed(long Seq, Guid SenderDeviceId, string Kind, byte[] SealedPayload);
