using System.Security.Cryptography;
using System.Text;

namespace IxleVel.Agent.Core.LocalSession;

/// <summary>
/// The per-user key that local callers present to the dashboard and the agent where the
/// operating system cannot tell which user a loopback connection belongs to (everywhere but
/// Windows, whose session guard does). Kept in the data root, readable by this user only.
/// </summary>
public static class LocalAccessKey
{
    private const string KeyFileName = "access.key";

    public static bool Required => !OperatingSystem.IsWindows();

    public static string GetOrCreate(string dataRoot)
    {
        string path = Path.Combine(dataRoot, KeyFileName);
        if (File.Exists(path)) return File.ReadAllText(path).Trim();

        Directory.CreateDirectory(dataRoot);
        string key = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        File.WriteAllText(path, key);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return key;
    }

    public static bool Matches(string? presented, string expected) =>
        presented is not null
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(presented), Encoding.UTF8.GetBytes(expected));

    /// <summary>The URL that opens the dashboard, carrying the key once when one is required.</summary>
    public static string DashboardUrl(string baseUrl, string dataRoot) =>
        Required ? $"{baseUrl}/?key={Uri.EscapeDataString(GetOrCreate(dataRoot))}" : baseUrl;
}
