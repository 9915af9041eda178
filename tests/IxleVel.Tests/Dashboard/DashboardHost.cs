using System.Runtime.CompilerServices;
using AngleSharp.Dom;
using Bunit;
using IxleVel.Agent.Core;
using IxleVel.Agent.Core.LocalSession;
using IxleVel.Agent.Core.Models;
using IxleVel.LocalStore;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace IxleVel.Tests.Dashboard;

/// <summary>Keeps the whole test process off the real user's data root.</summary>
internal static class TestDataRoot
{
    [ModuleInitializer]
    internal static void Init()
    {
        string root = Path.Combine(Path.GetTempPath(), "ixlevel-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        // Removed once every test is done with it (each test class may still hold its key and stores).
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
        };
    }
}

/// <summary>The one dashboard the tests share (Program.cs holds a per-session mutex), on a real socket.</summary>
public sealed class DashboardHost : WebApplicationFactory<Program>
{
    public DashboardHost()
    {
        UseKestrel();
        StartServer();
        Key = LocalAccessKey.GetOrCreate(new ProductInfo().DataRoot);
        Url = Get<LocalEndpoints>().GetUrl("dashboard")!;
    }

    public string Key { get; }
    public string Url { get; }

    /// <summary>An HTTP client that carries the access-key cookie, as a browser does after its first visit.</summary>
    public HttpClient Browser(HttpMessageHandler? handler = null)
    {
        HttpClient client = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = new Uri(Url) };
        client.DefaultRequestHeaders.Add("Cookie", "ixlevel_key=" + Key);
        return client;
    }

    /// <summary>Renders a page with the app host's own services behind it, in a scope of its own as a circuit has.</summary>
    public IRenderedComponent<T> Render<T>(BunitContext context) where T : IComponent
    {
        context.Services.AddFallbackServiceProvider(Services.CreateScope().ServiceProvider);
        return context.Render<T>();
    }

    /// <summary>Records a segment the way the agent does.</summary>
    public Guid Record(DateTime localStart, int seconds, string process, string? title = null, string? domain = null,
        SegmentKind kind = SegmentKind.Active, string family = "browser", string endReason = "app_change")
    {
        Guid id = Guid.NewGuid();
        DateTimeOffset start = new(localStart, TimeZoneInfo.Local.GetUtcOffset(localStart));
        Get<SegmentRepository>().InsertSegment(new ActivitySegment
        {
            SegmentId = id, Kind = kind, StartedAt = start, EndedAt = start.AddSeconds(seconds),
            ActiveSeconds = kind == SegmentKind.Active ? seconds : 0, IdleSeconds = kind == SegmentKind.Idle ? seconds : 0,
            Context = kind == SegmentKind.Active ? new ForegroundContext { ProcessName = process, ApplicationFamily = family, WindowTitle = title, Domain = domain } : null,
            EndReason = endReason,
        });
        return id;
    }

    /// <summary>A manual label given <paramref name="minutesAgo"/> minutes ago: an earlier labelling occasion.</summary>
    public void Labelled(Guid segmentId, string labelId, int minutesAgo)
    {
        Get<LabelAssignmentRepository>().Assign(segmentId, labelId, "manual", 1.0);
        using SqliteCommand backdate = Get<LocalDatabase>().Connection.CreateCommand();
        backdate.CommandText = "UPDATE label_assignments SET assigned_at = $at WHERE segment_id = $id";
        backdate.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.AddMinutes(-minutesAgo).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"));
        backdate.Parameters.AddWithValue("$id", segmentId.ToString("D"));
        backdate.ExecuteNonQuery();
    }

    public string ActivityType(string name) => Get<LabelCatalogRepository>().CreateActivityTypeLabel(name).LabelId;

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();
}

internal static class Ui
{
    /// <summary>The last element whose text contains <paramref name="text"/>.</summary>
    public static IElement With(this IEnumerable<IElement> elements, string text) => elements.Last(e => e.TextContent.Contains(text));

    public static void Press(this IElement scope, string button) => scope.QuerySelectorAll("button").With(button).Click();

    public static void Press<T>(this IRenderedComponent<T> page, string button) where T : IComponent => page.FindAll("button").With(button).Click();
}

[CollectionDefinition("dashboard")]
public sealed class DashboardCollection : ICollectionFixture<DashboardHost>;
