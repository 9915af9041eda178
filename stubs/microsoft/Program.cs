// Stands in for the Microsoft sign-in service and Microsoft Graph, on one loopback port: the device
// code flow for one configured user (approved on this stand-in's own page), and that user's sent mail
// and calendar view from a mailbox file. Start:
//   dotnet run --project stubs/microsoft -- --port 5192 --user alice@contoso.example --mailbox stubs/microsoft/sample-mailbox.json
// and the dashboard and the agent with IxleVel__MicrosoftLoginUrl and IxleVel__MicrosoftGraphUrl set to http://127.0.0.1:5192.

using System.Net;
using System.Text.Encodings.Web;
using IxleVel.MicrosoftStandIn;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
int port = builder.Configuration.GetValue<int?>("port") ?? throw new ArgumentException("--port is required");
string user = builder.Configuration["user"] ?? throw new ArgumentException("--user is required");
builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));

WebApplication app = builder.Build();
SignIn signIn = new(user);
Mailbox mailbox = new(builder.Configuration["mailbox"]);

// --- Sign-in ---

// Instance discovery: the public cloud's host names, of which this stand-in is the one reached.
app.MapGet("/{tenant}/discovery/instance", (HttpRequest request) => Results.Ok(new Dictionary<string, object>
{
    ["tenant_discovery_endpoint"] = $"https://login.microsoftonline.com/{request.RouteValues["tenant"]}/v2.0/.well-known/openid-configuration",
    ["api-version"] = "1.1",
    ["metadata"] = new[]
    {
        new Dictionary<string, object>
        {
            ["preferred_network"] = "login.microsoftonline.com",
            ["preferred_cache"] = "login.windows.net",
            ["aliases"] = new[] { "login.microsoftonline.com", "login.windows.net", "login.microsoft.com", "sts.windows.net" },
        },
    },
}));

app.MapPost("/{tenant}/oauth2/v2.0/devicecode", async (string tenant, HttpRequest request) =>
{
    IFormCollection form = await request.ReadFormAsync();
    if (string.IsNullOrEmpty(form["client_id"])) return OAuthError("invalid_request");
    SignIn.DeviceCode code = signIn.StartDeviceCode(form["client_id"]!, tenant);
    string verification = $"{request.Scheme}://{request.Host}/devicelogin";
    return Results.Ok(new Dictionary<string, object>
    {
        ["user_code"] = code.User,
        ["device_code"] = code.Device,
        ["verification_uri"] = verification,
        ["expires_in"] = (int)(code.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds,
        ["interval"] = 1,
        ["message"] = $"To sign in, open {verification} and enter the code {code.User} to authenticate.",
    });
});

app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpRequest request) =>
{
    var (tokens, error) = signIn.Redeem(await request.ReadFormAsync());
    return tokens is not null ? Results.Ok(tokens) : OAuthError(error!);
});

// The page the user opens to enter the code: approving signs in the configured user.
app.MapGet("/devicelogin", () => Page(
    $"""<form method="post"><p>Enter the code shown by the application to sign in as <strong>{Html(user)}</strong>.</p><input name="code" autofocus> <button>Sign in</button></form>"""));
app.MapPost("/devicelogin", async (HttpRequest request) =>
    signIn.Approve((await request.ReadFormAsync())["code"].ToString())
        ? Page($"<p>You're signed in as <strong>{Html(user)}</strong>. You can close this window.</p>")
        : Page("""<p>That code isn't recognised or has expired.</p><p><a href="/devicelogin">Try again</a></p>""", StatusCodes.Status400BadRequest));

// --- Graph ---

RouteGroupBuilder graph = app.MapGroup("/v1.0/me");
graph.AddEndpointFilter(async (context, next) => signIn.Authenticates(context.HttpContext.Request)
    ? await next(context)
    : GraphError(StatusCodes.Status401Unauthorized, "InvalidAuthenticationToken", "Access token is missing, unknown or expired."));
graph.MapGet("/mailFolders/SentItems/messages", (HttpRequest request) =>
    mailbox.SentItems(request.Query) is { } messages
        ? Results.Ok(new { value = messages })
        : GraphError(StatusCodes.Status400BadRequest, "BadRequest", "Invalid filter clause."));
graph.MapGet("/calendarView", (HttpRequest request) =>
    mailbox.CalendarView(request.Query) is { } events
        ? Results.Ok(new { value = events })
        : GraphError(StatusCodes.Status400BadRequest, "ErrorInvalidParameter", "This request requires a time window specified by the query string parameters StartDateTime and EndDateTime."));

app.Run();

static IResult OAuthError(string error) =>
    Results.Json(new { error, error_description = error.Replace('_', ' ') }, statusCode: StatusCodes.Status400BadRequest);

static IResult GraphError(int status, string code, string message) =>
    Results.Json(new { error = new { code, message } }, statusCode: status);

static IResult Page(string body, int status = StatusCodes.Status200OK) =>
    Results.Content($"<!DOCTYPE html><html><head><title>Sign in</title></head><body>{body}</body></html>", "text/html; charset=utf-8", statusCode: status);

static string Html(string text) => HtmlEncoder.Default.Encode(text);
