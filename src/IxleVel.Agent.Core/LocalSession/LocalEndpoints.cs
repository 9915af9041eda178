using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace IxleVel.Agent.Core.LocalSession;

/// <summary>
/// The endpoint file in the data root through which the agent and the dashboard find each
/// other: each publishes its loopback base URL under its name ("agent", "dashboard").
/// </summary>
public sealed class LocalEndpoints
{
    private readonly string _path;

    public LocalEndpoints(string dataRoot)
    {
        Directory.CreateDirectory(dataRoot);
        _path = Path.Combine(dataRoot, "endpoints.json");
    }

    /// <summary>The base URL (no trailing slash) published under <paramref name="name"/>, or null.</summary>
    public string? GetUrl(string name)
    {
        string? url = null;
        Update(entries => entries.TryGetValue(name, out url));
        return url;
    }

    public void Publish(string name, int port) => Update(entries => entries[name] = $"http://127.0.0.1:{port}");

    public void Withdraw(string name) => Update(entries => entries.Remove(name));

    /// <summary>The first loopback port from <paramref name="preferred"/> on that is free now.</summary>
    public static int ChoosePort(int preferred)
    {
        for (int port = preferred; port < IPEndPoint.MaxPort; port++)
        {
            try
            {
                using TcpListener probe = new(IPAddress.Loopback, port);
                probe.Start();
                return port;
            }
            catch (SocketException)
            {
                // taken: try the next one
            }
        }
        throw new InvalidOperationException($"No free loopback port from {preferred}.");
    }

    // Read, change and write the file under an exclusive lock, since the agent and the
    // dashboard are separate processes.
    private void Update(Action<Dictionary<string, string>> change)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using FileStream file = new(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                Dictionary<string, string> entries = file.Length == 0
                    ? new()
                    : JsonSerializer.Deserialize<Dictionary<string, string>>(file) ?? new();
                change(entries);
                file.SetLength(0);
                JsonSerializer.Serialize(file, entries);
                return;
            }
            catch (IOException) when (attempt < 100)
            {
                Thread.Sleep(20);
            }
        }
    }
}
