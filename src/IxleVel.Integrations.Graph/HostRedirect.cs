using Microsoft.Identity.Client;

namespace IxleVel.Integrations.Graph;

/// <summary>
/// MSAL's HTTP client, with the requests for one host sent to another base URL instead
/// (a sign-in service on this machine, which may be plain http on loopback).
/// </summary>
internal sealed class HostRedirect : DelegatingHandler, IMsalHttpClientFactory
{
    private readonly string _from;
    private readonly string _to;
    private readonly HttpClient _client;

    public HostRedirect(string from, string to) : base(new HttpClientHandler())
    {
        _from = from;
        _to = to.TrimEnd('/');
        _client = new HttpClient(this);
    }

    public HttpClient GetHttpClient() => _client;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var url = request.RequestUri!.AbsoluteUri;
        if (url.StartsWith(_from, StringComparison.OrdinalIgnoreCase))
            request.RequestUri = new Uri(_to + url[_from.Length..]);
        return base.SendAsync(request, cancellationToken);
    }
}
