// Stands in for the IxleVel cloud's identity service: the tenant its enrolment code maps to, the enrolled
// devices (a hash of each secret) and the bearer tokens it issues, held in memory while it runs.

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace IxleVel.CloudStandIn;

/// <summary>The device a bearer token was issued to.</summary>
public sealed record Caller(Guid TenantId, Guid DeviceId);

public sealed class CloudState(string enrolmentCode)
{
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

    private sealed record Device(Guid TenantId, byte[] SecretHash);

    // One person's codes map to one tenant: this stand-in is started with one code.
    private readonly Guid _tenantId = Guid.NewGuid();
    private readonly ConcurrentDictionary<Guid, Device> _devices = new();
    private readonly ConcurrentDictionary<string, (Caller Caller, DateTimeOffset Expires)> _tokens = new();

    /// <summary>Enrols a device when the code is the one this stand-in was started with.</summary>
    public (Guid TenantId, Guid DeviceId, string Secret)? Enrol(string? code)
    {
        if (code is null || !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(code.Trim()), Encoding.UTF8.GetBytes(enrolmentCode)))
            return null;
        Guid deviceId = Guid.NewGuid();
        string secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        _devices[deviceId] = new Device(_tenantId, SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
        return (_tenantId, deviceId, secret);
    }

    /// <summary>Issues a bearer token for a device whose secret matches.</summary>
    public string? IssueToken(Guid deviceId, string? secret)
    {
        if (secret is null || !_devices.TryGetValue(deviceId, out Device? device)
            || !CryptographicOperations.FixedTimeEquals(device.SecretHash, SHA256.HashData(Encoding.UTF8.GetBytes(secret))))
            return null;
        string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        _tokens[token] = (new Caller(device.TenantId, deviceId), DateTimeOffset.UtcNow + TokenLifetime);
        return token;
    }

    /// <summary>The device behind the request's bearer token, or null when it has none that is current.</summary>
    public Caller? Authenticate(HttpRequest request)
    {
        string header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal)
               && _tokens.TryGetValue(header["Bearer ".Length..].Trim(), out var entry)
               && entry.Expires > DateTimeOffset.UtcNow
            ? entry.Caller
            : null;
    }

    /// <summary>Whether a device is enrolled in the tenant.</summary>
    public bool IsDevice(Guid tenantId, Guid deviceId)
        => _devices.TryGetValue(deviceId, out Device? device) && device.TenantId == tenantId;
}
