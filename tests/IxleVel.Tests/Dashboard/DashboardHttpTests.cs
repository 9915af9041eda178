using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text.Json;

namespace IxleVel.Tests.Dashboard;

// Linux: the data root under XDG_DATA_HOME, the access key, /proc socket owners, xdg-open.
[Collection("dashboard"), SupportedOSPlatform("linux")]
public sealed class DashboardHttpTests(DashboardHost host)
{
    [Fact]
    public async Task Api_answers_segments_summary_status_and_focus_for_a_day()
    {
        // Fifteen days back is a day apart from those the other dashboard tests record on, so only
        // these segments fall on it.
        DateTime day = DateTime.Today.AddDays(-15);
        host.Record(day.AddHours(9), 600, "api-editor", "notes.txt", family: "ide");
        host.Record(day.AddHours(9).AddMinutes(10), 120, "api-chat", endReason: "title_change");
        host.Record(day.AddHours(9).AddMinutes(12), 300, "", kind: IxleVel.Agent.Core.Models.SegmentKind.Idle);
        // A segment from a few minutes ago, so today's count is at least one.
        host.Record(DateTime.Now.AddMinutes(-5), 60, "api-now");
        using HttpClient http = host.Browser();
        string date = $"?date={day:yyyy-MM-dd}";

        JsonElement segments = await Json(http, "/api/v1/segments" + date);
        Assert.Equal(["active", "active", "idle"], segments.EnumerateArray().Select(s => s.GetProperty("kind").GetString()));
        Assert.Equal("api-editor", segments[0].GetProperty("processName").GetString());

        JsonElement summary = await Json(http, "/api/v1/summary" + date);
        // Active seconds are 600 + 120 = 720; the single idle segment gives 300.
        Assert.Equal(720, summary.GetProperty("totalActiveSeconds").GetInt32());
        Assert.Equal(300, summary.GetProperty("totalIdleSeconds").GetInt32());
        Assert.Equal(2, summary.GetProperty("contextSwitches").GetInt32());
        Assert.Equal("ide", summary.GetProperty("families")[0].GetProperty("family").GetString());

        JsonElement status = await Json(http, "/api/v1/status");
        Assert.True(status.GetProperty("segmentsToday").GetInt32() >= 1);
        Assert.Equal("ok", status.GetProperty("schemaState").GetString());

        JsonElement focus = await Json(http, "/api/v1/focus" + date);
        // The longest focus block is the 600-second api-editor segment.
        Assert.Equal(600, focus.GetProperty("longestFocusSeconds").GetInt32());
        Assert.Equal(1, focus.GetProperty("contextSwitches").GetInt32());
        Assert.Equal("api-editor", focus.GetProperty("blocks")[0].GetProperty("processName").GetString());
    }

    [Fact]
    public async Task Every_page_is_interactive_and_shows_the_licence_banner()
    {
        using HttpClient http = host.Browser();
        foreach (string page in new[] { "/", "/focus", "/review", "/reports", "/labels", "/rules" })
        {
            string html = await http.GetStringAsync(page);
            // Splitting on the marker yields one more piece than there are markers; three
            // interactive server roots per page.
            Assert.Equal(3, html.Split("<!--Blazor:{\"type\":\"server\"").Length - 1); // agent controls, banner, page
            Assert.Contains("class=\"licence-banner", html);
            Assert.Contains("Evaluation", html, StringComparison.OrdinalIgnoreCase);
        }
    }

    [Fact]
    public async Task Access_key_gate_refuses_without_the_key_and_trades_a_query_key_for_a_cookie()
    {
        using HttpClient bare = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = new Uri(host.Url) };

        Assert.Equal(HttpStatusCode.Forbidden, (await bare.GetAsync("/api/v1/status")).StatusCode);

        HttpResponseMessage keyed = await bare.GetAsync("/api/v1/summary?date=2026-01-02&key=" + host.Key);
        Assert.Equal(HttpStatusCode.Redirect, keyed.StatusCode);
        // The key is dropped from the redirect target while the rest of the query is kept.
        Assert.Equal("/api/v1/summary?date=2026-01-02", keyed.Headers.Location!.OriginalString);
        Assert.Contains(keyed.Headers.GetValues("Set-Cookie"), c => c.StartsWith("ixlevel_key=" + host.Key));
    }

    [Fact]
    public async Task A_request_from_outside_the_session_guard_is_refused()
    {
        // A connection from this machine's network address instead of loopback: it is not this session's.
        IPAddress outside = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
            .First(a => a.AddressFamily == AddressFamily.InterNetwork);
        SocketsHttpHandler fromOutside = new()
        {
            UseCookies = false,
            ConnectCallback = async (context, token) =>
            {
                Socket socket = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Binding to that address makes the server see a non-loopback remote end.
                socket.Bind(new IPEndPoint(outside, 0));
                await socket.ConnectAsync(context.DnsEndPoint, token);
                return new NetworkStream(socket, ownsSocket: true);
            },
        };
        using HttpClient inside = host.Browser(), outsider = host.Browser(fromOutside);

        Assert.Equal(HttpStatusCode.OK, (await inside.GetAsync("/api/v1/status")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await outsider.GetAsync("/api/v1/status")).StatusCode);
    }

    [Fact]
    public async Task A_second_launch_with_launch_browser_opens_the_running_dashboard_and_exits()
    {
        // The child finds the browser opener on PATH: a stand-in that records the URL it is given.
        string bin = Directory.CreateTempSubdirectory("ixlevel-open-").FullName, opened = Path.Combine(bin, "opened");
        string opener = Path.Combine(bin, "xdg-open");
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        ProcessStartInfo start = new("dotnet", [Path.Combine(AppContext.BaseDirectory, "IxleVel.LocalApi.dll"), "--launch-browser"]);
        // The directory goes first on PATH, so the recording xdg-open is found before any other.
        start.Environment["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH");

        using Process second = Process.Start(start)!;
        // The second launch must exit within 60 s while the host instance keeps running.
        Assert.True(second.WaitForExit(60_000), "the second launch kept running");
        // The opener may write its file shortly after; polls for up to 10 s.
        for (int i = 0; i < 100 && !File.Exists(opened); i++) await Task.Delay(100);

        // The opened URL carries the access key in its query, the form the key gate trades for a
        // cookie.
        Assert.Equal($"{host.Url}/?key={host.Key}", File.ReadAllText(opened).Trim());
        Directory.Delete(bin, recursive: true);
    }

    private static async Task<JsonElement> Json(HttpClient http, string path) =>
        JsonDocument.Parse(await http.GetStringAsync(path)).RootElement;
}
