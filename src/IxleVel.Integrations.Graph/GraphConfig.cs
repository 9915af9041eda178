using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxleVel.Integrations.Graph;

/// <summary>
/// The App Registration the user supplies (bring-your-own-registration). Both fields
/// are public GUIDs — not secrets — and the app is a public client (device code, no
/// client secret).
/// </summary>
public sealed record GraphConfig
{
    /// <summary>The app (client) ID GUID of the user's App Registration.</summary>
    public string ClientId { get; init; } = "";

    /// <summary>The tenant ID GUID (or the literal "organizations" for any work account).</summary>
    public string TenantId { get; init; } = "";

    /// <summary>True once both GUIDs are present — the "connect" form can submit.</summary>
    [JsonIgnore]
    public bool IsComplete => !string.IsNullOrWhiteSpace(ClientId) &&
                              !string.IsNullOrWhiteSpace(TenantId);
}

/// <summary>Reads and persists the config JSON in the local data root (non-secret data).</summary>
public sealed class GraphConfigStore
{
    /// <summary>
    /// Names are written camelCase but read case-insensitively, so hand-edited files with other
    /// casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    public GraphConfigStore(string dataRoot)
    {
        DataRoot = dataRoot;
        ConfigPath = Path.Combine(dataRoot, "graph-config.json");
    }

    public string DataRoot { get; }
    public string ConfigPath { get; }

    /// <summary>
    /// Null means there is no usable config: the file is absent or its JSON is malformed. Other
    /// read errors still throw.
    /// </summary>
    public GraphConfig? Load()
    {
        if (!File.Exists(ConfigPath))
            return null;
        try
        {
            return JsonSerializer.Deserialize<GraphConfig>(File.ReadAllText(ConfigPath), SerializerOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Save(GraphConfig config)
    {
        // The data root is created first so the first save succeeds; the file is then replaced
        // whole.
        Directory.CreateDirectory(DataRoot);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config, SerializerOptions));
    }
}
