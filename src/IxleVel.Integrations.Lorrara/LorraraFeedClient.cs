using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxleVel.Integrations.Lorrara;

/// <summary>
/// Talks to a LorraraManager web app: it pushes timesheet batches and loads the employee/project/task catalogue
/// the operation page matches against.
/// </summary>
public sealed class LorraraFeedClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;

    /// <summary>Creates the client over the host-supplied <paramref name="http"/> instance.</summary>
    public LorraraFeedClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// <c>GET {baseUrl}/api/catalogue</c> with <c>X-Api-Key</c> — the employees/clients/projects/tasks the import page
    /// matches the amounts against. <c>null</c> when it isn't configured or can't be read.
    /// </summary>
    public async Task<LorraraCatalogue?> FetchCatalogueAsync(LorraraSettings settings, CancellationToken ct = default)
    {
        if (!settings.IsComplete)
        {
            return null;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, settings.UrlFor("/api/catalogue"));
            request.Headers.TryAddWithoutValidation("X-Api-Key", settings.ApiKey);

            using var response = await _http.SendAsync(request, ct);
            return response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<LorraraCatalogue>(Json, ct)
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
            or InvalidOperationException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// <c>POST {baseUrl}/api/timefeed/import</c> with <c>X-Api-Key</c> and { engineer, entries }. Returns whatever the
    /// endpoint said, plus a message for the UI when the call couldn't be made at all.
    /// </summary>
    public async Task<LorraraFeedResult> PushAsync(
        LorraraSettings settings, LorraraFeedRequest request, CancellationToken ct = default)
    {
        if (!settings.IsComplete)
        {
            return new LorraraFeedResult(0, 0, "The LorraraManager feed isn't configured.");
        }

        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, settings.UrlFor("/api/timefeed/import"))
            {
                Content = JsonContent.Create(request, options: Json)
            };
            message.Headers.TryAddWithoutValidation("X-Api-Key", settings.ApiKey);

            using var response = await _http.SendAsync(message, ct);
            if (!response.IsSuccessStatusCode)
            {
                return new LorraraFeedResult(0, 0, $"The endpoint returned HTTP {(int)response.StatusCode}.");
            }

            var body = await response.Content.ReadFromJsonAsync<Response>(Json, ct);
            return new LorraraFeedResult(body?.Imported ?? request.Entries.Count, body?.Skipped ?? 0, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
            or InvalidOperationException or NotSupportedException)
        {
            return new LorraraFeedResult(0, 0, ex.Message);
        }
    }

    private sealed record Response(int Imported, int Skipped);
}
