using System.Globalization;
using System.Net;

namespace IxleVel.Agent.Core.LocalSession;

/// <summary>
/// Keeps the dashboard to the user who runs it: a connection must come from this machine, and
/// where the kernel lists socket owners (/proc/net/tcp) from a process of the same user.
/// </summary>
public static class SessionGuard
{
    public static bool IsSameSession(IPAddress? remoteIp, int remotePort, int localPort)
    {
        if (remoteIp is null) return true; // in-process request, no socket
        if (!IPAddress.IsLoopback(remoteIp)) return false;

        string? owner = SocketOwner("/proc/net/tcp", remotePort, localPort) ?? SocketOwner("/proc/net/tcp6", remotePort, localPort);
        return owner is null || owner == CurrentUid();
    }

    // The uid owning the socket whose local port is the caller's and remote port is ours.
    private static string? SocketOwner(string table, int callerPort, int ourPort)
    {
        if (!File.Exists(table)) return null;
        string local = ":" + callerPort.ToString("X4", CultureInfo.InvariantCulture);
        string remote = ":" + ourPort.ToString("X4", CultureInfo.InvariantCulture);
        foreach (string line in File.ReadLines(table).Skip(1))
        {
            string[] fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length > 7 && fields[1].EndsWith(local, StringComparison.Ordinal) && fields[2].EndsWith(remote, StringComparison.Ordinal))
                return fields[7];
        }
        return null;
    }

    private static string? CurrentUid() =>
        File.ReadLines("/proc/self/status").FirstOrDefault(l => l.StartsWith("Uid:", StringComparison.Ordinal))
            ?.Split('\t', StringSplitOptions.RemoveEmptyEntries)[1];
}
