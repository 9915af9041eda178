using System.Text.Json.Serialization;

namespace IxleVel.Integrations.Lorrara;

/// <summary>
/// Where to find the LorraraManager web app, the API key it issued, and which engineer the pushes are
/// attributed to.
/// </summary>
public sealed record LorraraSettings
{
    /// <summary>Whether pushes are sent to LorraraManager at all.</summary>
    public bool Enabled { get; init; }

    /// <summary>The app's base URL.</summary>
    public string BaseUrl { get; init; } = "";

    /// <summary>The API key sent with every call.</summary>
    public string ApiKey { get; init; } = "";

    /// <summary>The engineer name the pushes are attributed to.</summary>
    public string Engineer { get; init; } = "";

    /// <summary>True once the feed is switched on and has a URL and key to call with.</summary>
    [JsonIgnore]
    public bool IsComplete => Enabled && !string.IsNullOrWhiteSpace(BaseUrl) && !string.IsNullOrWhiteSpace(ApiKey);

    /// <summary>The API URL for a path such as <c>/api/timefeed/import</c> or <c>/api/catalogue</c>.</summary>
    public string UrlFor(string path) => BaseUrl.TrimEnd('/') + path;
}
