using System.Net.Http.Json;
using IxleVel.Agent.Core;
using IxleVel.Agent.Core.LocalSession;

namespace IxleVel.LocalApi.Services;

/// <summary>
/// Reads capture-agent status and sends bounded controls to its local-only
/// control endpoint. Intentionally returns null/false rather than throwing
/// when the agent isn't running: an unreachable agent is a normal,
/// non-error state to display, not a failure.
/// </summary>
public sealed class AgentControlClient
{
    private LocalEndpoints _endpoints;
    private readonly HttpClient _http;

    public AgentControlClient(LocalEndpoints endpoints, ProductInfo product)
    {
        _endpoints = endpoints;
        _http = CreateClient(product);
    }

    // Every control request carries the control marker header, plus the
    // local access key when one is required.
    private static HttpClient CreateClient(ProductInfo product)
    {
        // Short timeout so a stopped agent fails fast instead of holding up the page for the
        // default 100 seconds.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        client.DefaultRequestHeaders.Add("X-IxleVel-Control", "1");
        if (LocalAccessKey.Required)
        {
            client.DefaultRequestHeaders.Add(
                "X-IxleVel-Key", LocalAccessKey.GetOrCreate(product.DataRoot));
        }
        return client;
    }

    /// <summary>
    /// Looked up on every call rather than cached at construction; null means no agent endpoint is
    /// known.
    /// </summary>
    private string? BaseUrl => _endpoints.GetUrl("agent");

    public async Task<AgentStatus?> GetStatusAsync()
    {
        if (BaseUrl is null) return null;
        // Connection errors, timeouts, non-success codes and bad JSON all come back as null.
        try { return await _http.GetFromJsonAsync<AgentStatus>($"{BaseUrl}/control/status"); }
        catch { return null; } // agent not running right now
    }

    /// <summary>
    /// A null minutes sends no query value, leaving the duration to the agent.
    /// </summary>
    public Task<bool> PauseAsync(int? minutes) =>
        PostAsync(minutes is null ? "/control/pause" : $"/control/pause?minutes={minutes}");

    public Task<bool> ResumeAsync() => PostAsync("/control/resume");

    public Task<bool> PrivateAsync() => PostAsync("/control/private");

    public Task<bool> SetGraphAutoSyncAsync(bool enabled) =>
        PostAsync("/control/graph-auto-sync?enabled=" + (enabled ? "true" : "false"));

    public Task<bool> SetAddressBarFallbackAsync(bool enabled) =>
        PostAsync("/control/address-bar?enabled=" + (enabled ? "true" : "false"));

    private async Task<bool> PostAsync(string path)
    {
        if (BaseUrl is null) return false;
        try
        {
            var response = await _http.PostAsync($"{BaseUrl}{path}", content: null);
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }
}
