using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace IxleVel.Tests;

/// <summary>A stand-in from stubs/ run as its own process on a free loopback port (<c>--port</c>), killed on dispose.</summary>
public sealed class StandIn : IDisposable
{
    private readonly Process _process;

    /// <param name="folder">The folder under stubs/, e.g. "cloud".</param>
    /// <param name="assembly">The stand-in's assembly name, e.g. "IxleVel.CloudStandIn".</param>
    /// <param name="args">Its command line after the port.</param>
    public StandIn(string folder, string assembly, params string[] args) : this(folder, assembly, new Dictionary<string, string>(), args) { }

    /// <param name="environment">Variables set for its process, e.g. XDG_DATA_HOME for a data root of its own.</param>
    public StandIn(string folder, string assembly, IReadOnlyDictionary<string, string> environment, params string[] args)
    {
        int port = FreePort();
        Url = "http://127.0.0.1:" + port;
        string dll = Dll(folder, assembly);
        ProcessStartInfo info = new(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { dll, "--port", port.ToString() },
            WorkingDirectory = Path.GetDirectoryName(dll)!,
        };
        foreach (string arg in args) info.ArgumentList.Add(arg);
        foreach (var (name, value) in environment) info.Environment[name] = value;
        _process = Process.Start(info)!;

        for (int i = 0; i < 600; i++)
        {
            try
            {
                using TcpClient client = new();
                client.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) { Thread.Sleep(100); }
        }
        Dispose();
        throw new TimeoutException($"stubs/{folder} did not listen on {Url}");
    }

    /// <summary>A loopback port that was free a moment ago.</summary>
    public static int FreePort()
    {
        using TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>A stand-in's build output beside this one's: &lt;root&gt;/stubs/&lt;folder&gt;/bin/&lt;configuration&gt;/&lt;framework&gt;.</summary>
    public static string Dll(string folder, string assembly)
    {
        DirectoryInfo bin = new(AppContext.BaseDirectory);
        return Path.GetFullPath(Path.Combine(bin.FullName, "../../../../../stubs", folder, "bin",
            bin.Parent!.Name, bin.Name, assembly + ".dll"));
    }
    public string Url { get; }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
