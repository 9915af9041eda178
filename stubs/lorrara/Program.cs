// Stands in for LorraraManager, the web app the dashboard's time feed talks to: its catalogue of clients,
// projects and tasks, and its time-feed import, both behind the API key it was started with. Start:
//   dotnet run --project stubs/lorrara -- --port 5191 --api-key demo-key --catalogue stubs/lorrara/sample-catalogue.json --store lorrara-entries.json
// then enter http://127.0.0.1:5191 and demo-key on the Integrations page.

using System.Net;
using System.Text.Json;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
int port = builder.Configuration.GetValue<int?>("port") ?? throw new ArgumentException("--port is required");
string apiKey = builder.Configuration["api-key"] ?? throw new ArgumentException("--api-key is required");
string cataloguePath = builder.Configuration["catalogue"] ?? throw new ArgumentException("--catalogue is required");
string storePath = builder.Configuration["store"] ?? throw new ArgumentException("--store is required");
builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));

WebApplication app = builder.Build();
JsonSerializerOptions json = new(JsonSerializerDefaults.Web) { WriteIndented = true, ReadCommentHandling = JsonCommentHandling.Skip };
Lock storeLock = new();

// Every call carries the API key.
app.Use(async (HttpContext ctx, RequestDelegate next) =>
{
    if (ctx.Request.Headers["X-Api-Key"] != apiKey)
    {
        ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next(ctx);
});

// The catalogue file is read on each call, so rows added to it show up on the next sync.
app.MapGet("/api/catalogue", () =>
    JsonSerializer.Deserialize<Catalogue>(File.ReadAllText(cataloguePath), json)
    ?? throw new InvalidDataException(cataloguePath + " holds no catalogue"));

// Each engineer's entry is kept once: one with a start already stored for that engineer is skipped.
app.MapPost("/api/timefeed/import", (FeedRequest request) =>
{
    using var _ = storeLock.EnterScope();
    List<StoredEntry> stored = File.Exists(storePath)
        ? JsonSerializer.Deserialize<List<StoredEntry>>(File.ReadAllText(storePath), json) ?? []
        : [];
    int imported = 0, skipped = 0;
    foreach (FeedEntry entry in request.Entries)
    {
        if (stored.Any(s => s.Engineer == request.Engineer && s.Entry.StartedAt == entry.StartedAt)) { skipped++; continue; }
        stored.Add(new StoredEntry(request.Engineer, request.RecordingDate, request.Source, entry));
        imported++;
    }
    File.WriteAllText(storePath, JsonSerializer.Serialize(stored, json));
    return new { imported, skipped };
});

app.Run();

internal sealed record Catalogue(List<CatalogueClient> Clients, List<CatalogueProject> Projects, List<CatalogueTask> Tasks);
internal sealed record CatalogueClient(string Id, string Name, string Code);
internal sealed record CatalogueProject(string Id, string Name, string ClientId, string Code, bool Billable);
internal sealed record CatalogueTask(string Id, string Name, string ProjectId, string Code);

internal sealed record FeedRequest(string Engineer, string RecordingDate, string Source, List<FeedEntry> Entries);
internal sealed record FeedEntry(string StartedAt, int DurationMinutes, string Description, int? BmsTicketId, string? Matter, bool Billable);
internal sealed record StoredEntry(string Engineer, string RecordingDate, string Source, FeedEntry Entry);
