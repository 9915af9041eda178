using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxleVel.Integrations.Lorrara;

/// <summary>
/// Reads and writes <see cref="LorraraSettings"/> as the single JSON document <c>lorrara-feed.json</c> in the host
/// data root.
/// </summary>
public sealed class LorraraSettingsStore
{
    /// <summary>
    /// Names are written in camel case, but reading ignores case so hand-edited PascalCase keys
    /// still load.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private readonly string _path;

    /// <summary>Creates a store rooted at a host-provided <paramref name="dataRoot"/>.</summary>
    public LorraraSettingsStore(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        _path = Path.Combine(dataRoot, "lorrara-feed.json");
    }

    /// <summary>Loads the saved settings, falling back to a disabled, empty set on any read or parse fault.</summary>
    public LorraraSettings Load()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, so it falls back to
            // disabled defaults just like a missing file.
            return !File.Exists(_path)
                ? new LorraraSettings()
                : JsonSerializer.Deserialize<LorraraSettings>(File.ReadAllText(_path), SerializerOptions)
                    ?? new LorraraSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return new LorraraSettings();
        }
    }

    /// <summary>Persists the supplied settings document to disk as pretty-printed JSON.</summary>
    public void Save(LorraraSettings settings)
    {
        // The data root always precedes the file name, so the directory part is present; an
        // existing directory is left as is.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, SerializerOptions));
    }
}
