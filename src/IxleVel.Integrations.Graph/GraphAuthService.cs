using Microsoft.Identity.Client;

namespace IxleVel.Integrations.Graph;

/// <summary>
/// Device-code OAuth against the Microsoft identity platform. Delegated scopes exactly;
/// no application permissions, admin consent, or own redirect URI. The token cache is
/// serialised and DPAPI-wrapped into a file under the config store's data root.
/// </summary>
public sealed class GraphAuthService
{
    /// <summary>The ONLY delegated scopes this service ever requests.</summary>
    public static readonly string[] Scopes = ["Mail.ReadBasic", "Calendars.Read"];

    private const string LoginHost = "https://login.microsoftonline.com";

    private readonly GraphConfigStore _configStore;
    private readonly string _cachePath;
    private readonly string? _loginUrl;
    private readonly object _appLock = new();
    private IPublicClientApplication? _app;
    private string? _appKey;

    /// <param name="loginUrl">Where the sign-in requests go instead of the Microsoft sign-in host, e.g. a sign-in service on this machine; null for the Microsoft host.</param>
    public GraphAuthService(GraphConfigStore configStore, string? cachePath = null, string? loginUrl = null)
    {
        _configStore = configStore;
        _cachePath = cachePath ?? Path.Combine(configStore.DataRoot, "graph-token.bin");
        _loginUrl = loginUrl;
    }

    public bool IsConnected => AccountUpn is not null;

    /// <summary>The connected account's UPN, or null when disconnected.</summary>
    public string? AccountUpn { get; private set; }

    /// <summary>The tenant (email domain) part of <see cref="AccountUpn"/>.</summary>
    public string? OwnDomain
    {
        get
        {
            var at = AccountUpn?.IndexOf('@') ?? -1;
            return at < 0 ? null : AccountUpn![(at + 1)..].ToLowerInvariant();
        }
    }

    /// <summary>Re-reads the cached account from the MSAL cache (detection only).</summary>
    public async Task RefreshAccountAsync()
    {
        var app = GetApplication();
        if (app is null)
        {
            AccountUpn = null;
            return;
        }

        var accounts = await app.GetAccountsAsync().ConfigureAwait(false);
        AccountUpn = accounts.FirstOrDefault()?.Username;
    }

    /// <summary>
    /// Starts a device-code sign-in. <paramref name="prompt"/> receives the short user
    /// code and the verification URL, and the call then waits for the user to
    /// authenticate in a browser. Returns the connected UPN.
    /// </summary>
    public async Task<string> StartDeviceCodeAsync(
        Action<string, string> prompt,
        CancellationToken cancellationToken = default)
    {
        var app = GetApplication()
                  ?? throw new InvalidOperationException(
                      "Client ID and tenant ID must be configured before connecting.");

        var result = await app.AcquireTokenWithDeviceCode(Scopes, deviceCode =>
            {
                prompt(deviceCode.UserCode, deviceCode.VerificationUrl);
                return Task.CompletedTask;
            })
            .ExecuteAsync(cancellationToken)
            .ConfigureAwait(false);

        AccountUpn = result.Account.Username;
        return result.Account.Username;
    }

    /// <summary>Silently acquires an access token, or null when signed out.</summary>
    public async Task<string?> GetTokenSilentAsync(CancellationToken cancellationToken = default)
    {
        var app = GetApplication();
        if (app is null)
            return null;

        var accounts = await app.GetAccountsAsync().ConfigureAwait(false);
        var account = accounts.FirstOrDefault();
        if (account is null)
        {
            AccountUpn = null;
            return null;
        }

        try
        {
            var result = await app.AcquireTokenSilent(Scopes, account)
                .ExecuteAsync(cancellationToken)
                .ConfigureAwait(false);
            AccountUpn = result.Account.Username;
            return result.AccessToken;
        }
        catch (MsalUiRequiredException)
        {
            return null;
        }
    }

    /// <summary>Removes all accounts and deletes the protected token cache file.</summary>
    public void SignOut()
    {
        var app = GetApplication();
        if (app is not null)
        {
            foreach (var account in app.GetAccountsAsync().GetAwaiter().GetResult())
                app.RemoveAsync(account).GetAwaiter().GetResult();
        }

        if (File.Exists(_cachePath))
            File.Delete(_cachePath);

        AccountUpn = null;
    }

    /// <summary>Builds (lazily, rebuilding when the credentials change) the MSAL app.</summary>
    private IPublicClientApplication? GetApplication()
    {
        var config = _configStore.Load();
        if (config is null || !config.IsComplete)
            return null;

        lock (_appLock)
        {
            var key = config.ClientId + "|" + config.TenantId;
            if (_app is null || _appKey != key)
            {
                var builder = PublicClientApplicationBuilder
                    .Create(config.ClientId)
                    .WithAuthority($"{LoginHost}/{config.TenantId}", true);
                // MSAL takes only an https authority, so another sign-in service is reached by sending the requests there.
                if (_loginUrl is not null)
                    builder = builder.WithHttpClientFactory(new HostRedirect(LoginHost, _loginUrl));
                _app = builder.Build();
                _appKey = key;
                AttachProtectedCache(_app.UserTokenCache);
            }

            return _app;
        }
    }

    /// <summary>
    /// Persists the MSAL cache DPAPI-wrapped in a file.
    /// </summary>
    private void AttachProtectedCache(ITokenCache cache)
    {
        cache.SetBeforeAccess(args =>
        {
            if (!File.Exists(_cachePath))
            {
                // Signed out, here or by another process sharing the file (the agent): nothing is cached.
                args.TokenCache.DeserializeMsalV3(null, shouldClearExistingCache: true);
                return;
            }
            try
            {
                args.TokenCache.DeserializeMsalV3(Dpapi.Unprotect(File.ReadAllBytes(_cachePath)));
            }
            catch (Exception)
            {
                // Unreadable cache (wrong DPAPI entropy, truncated file): start fresh.
                File.Delete(_cachePath);
            }
        });

        cache.SetAfterAccess(args =>
        {
            if (!args.HasStateChanged)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            File.WriteAllBytes(_cachePath, Dpapi.Protect(args.TokenCache.SerializeMsalV3()));
        });
    }
}
