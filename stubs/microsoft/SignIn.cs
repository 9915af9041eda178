// Stands in for the Microsoft sign-in service's device code flow: device codes approved on this
// stand-in's own page, then tokens for the one configured user, refreshed with a refresh token.

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxleVel.MicrosoftStandIn;

/// <summary>
/// Device codes waiting for approval, and the access and refresh tokens issued. Every token is
/// for the configured user; access tokens last an hour.
/// </summary>
public sealed class SignIn
{
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(15);

    private readonly object _gate = new();
    private readonly Dictionary<string, DeviceCode> _deviceCodes = [];
    private readonly Dictionary<string, DateTimeOffset> _accessTokens = [];
    private readonly Dictionary<string, Grant> _refreshTokens = [];

    public SignIn(string user)
    {
        User = user;
        ObjectId = NameGuid("user:" + user);
    }

    public string User { get; }
    public Guid ObjectId { get; }

    public DeviceCode StartDeviceCode(string clientId, string tenant)
    {
        DeviceCode code = new(Token(), RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 9),
            clientId, tenant, DateTimeOffset.UtcNow + CodeLifetime);
        lock (_gate) _deviceCodes[code.Device] = code;
        return code;
    }

    /// <summary>Approves the waiting device code with this user code; false when there is none.</summary>
    public bool Approve(string userCode)
    {
        lock (_gate)
        {
            DeviceCode? code = _deviceCodes.Values.FirstOrDefault(c =>
                c.User.Equals(userCode.Trim(), StringComparison.OrdinalIgnoreCase) && c.ExpiresAt > DateTimeOffset.UtcNow);
            if (code is null) return false;
            code.Approved = true;
            return true;
        }
    }

    /// <summary>The token response for a device code (once approved) or a refresh token, else the OAuth error.</summary>
    public (object? Tokens, string? Error) Redeem(IFormCollection form)
    {
        lock (_gate)
        {
            switch (form["grant_type"].ToString())
            {
                case "device_code":
                    if (!_deviceCodes.TryGetValue(form["device_code"].ToString(), out DeviceCode? code) || code.ClientId != form["client_id"])
                        return (null, "invalid_grant");
                    if (code.ExpiresAt <= DateTimeOffset.UtcNow)
                    {
                        _deviceCodes.Remove(code.Device);
                        return (null, "expired_token");
                    }
                    if (!code.Approved) return (null, "authorization_pending");
                    _deviceCodes.Remove(code.Device);
                    return (Issue(new Grant(code.ClientId, code.Tenant), form["scope"].ToString()), null);
                case "refresh_token":
                    if (!_refreshTokens.Remove(form["refresh_token"].ToString(), out Grant? grant) || grant.ClientId != form["client_id"])
                        return (null, "invalid_grant");
                    return (Issue(grant, form["scope"].ToString()), null);
                default:
                    return (null, "unsupported_grant_type");
            }
        }
    }

    /// <summary>Whether the request carries an unexpired access token issued here.</summary>
    public bool Authenticates(HttpRequest request)
    {
        string header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
        lock (_gate) return _accessTokens.TryGetValue(header["Bearer ".Length..], out DateTimeOffset expires) && expires > DateTimeOffset.UtcNow;
    }

    private object Issue(Grant grant, string scope)
    {
        string access = Token(), refresh = Token();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        _accessTokens[access] = now + TokenLifetime;
        _refreshTokens[refresh] = grant;

        // The tenant named in the sign-in when it is one, else the user's domain's own.
        Guid tenantId = Guid.TryParse(grant.Tenant, out Guid named) ? named : NameGuid("tenant:" + User[(User.IndexOf('@') + 1)..]);
        var claims = new Dictionary<string, object>
        {
            ["aud"] = grant.ClientId, ["iss"] = $"https://login.microsoftonline.com/{tenantId}/v2.0",
            ["iat"] = now.ToUnixTimeSeconds(), ["nbf"] = now.ToUnixTimeSeconds(), ["exp"] = (now + TokenLifetime).ToUnixTimeSeconds(),
            ["name"] = User, ["oid"] = ObjectId, ["preferred_username"] = User, ["sub"] = ObjectId, ["tid"] = tenantId, ["ver"] = "2.0",
        };
        return new Dictionary<string, object>
        {
            ["token_type"] = "Bearer",
            ["scope"] = string.Join(' ', scope.Split(' ', StringSplitOptions.RemoveEmptyEntries).Except(["openid", "profile", "offline_access"])),
            ["expires_in"] = (int)TokenLifetime.TotalSeconds,
            ["ext_expires_in"] = (int)TokenLifetime.TotalSeconds,
            ["access_token"] = access,
            ["refresh_token"] = refresh,
            // Unsigned: the client reads the account from it and checks no signature.
            ["id_token"] = Base64Url(new { alg = "none", typ = "JWT" }) + "." + Base64Url(claims) + ".",
            ["client_info"] = Base64Url(new { uid = ObjectId, utid = tenantId }),
        };
    }

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    private static string Base64Url(object value) =>
        Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(value)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static Guid NameGuid(string name) => new(MD5.HashData(Encoding.UTF8.GetBytes(name)));

    /// <summary>A device code: <c>Device</c> is what the client polls with, <c>User</c> what the user enters.</summary>
    public sealed record DeviceCode(string Device, string User, string ClientId, string Tenant, DateTimeOffset ExpiresAt)
    {
        public bool Approved { get; set; }
    }

    private sealed record Grant(string ClientId, string Tenant);
}
