/*
 * Shows the agent's scheduled syncs in a table and refreshes them from the agent every 15 seconds.
 * The first status is fetched during initialization; after that a background loop on a
 * PeriodicTimer re-fetches it and asks for a re-render. A null status means the agent could not be
 * reached. A status without ScheduledSyncs means the agent is too old, and each case gets its own
 * note. Dispose releases the timer, which ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxleVel.LocalApi.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace IxleVel.LocalApi.Components.Pages;

public class ScheduledSyncsPanel : ComponentBase, IDisposable
{
    [Inject] private AgentControlClient Agent { get; set; } = null!;

    private AgentStatus? _status;
    private readonly PeriodicTimer _refresh = new(TimeSpan.FromSeconds(15));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "panel");
        builder.AddMarkupContent(2, "<h3>Automatic sync</h3>");

        // A null list covers two cases, which the note below tells apart: no status at all, or an
        // agent whose status has no schedule data.
        IReadOnlyList<ScheduledSyncStatus>? syncs = _status?.ScheduledSyncs;
        if (syncs is null)
        {
            builder.OpenElement(3, "p");
            builder.AddAttribute(4, "class", "note");
            builder.AddContent(5, _status is null
                ? "The IxleVel agent isn't reachable, so automatic sync isn't running. Is it running (" + PlatformText.AgentIcon + ")?"
                : "The running agent is older than this dashboard — restart IxleVel to sync automatically.");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(6, "<p class=\"note\">\n            The IxleVel agent does these in the background, and only for what you've set up. The buttons\n            on this page still run them straight away.\n        </p>\n        ");
            builder.OpenElement(7, "table");
            builder.AddAttribute(8, "class", "segments");
            builder.AddMarkupContent(9, "<thead><tr><th>What</th><th>How often</th><th>Last run</th><th>Result</th><th>Next</th></tr></thead>\n            ");
            builder.OpenElement(10, "tbody");
            foreach (var sync in syncs)
            {
                builder.OpenElement(11, "tr");

                builder.OpenElement(12, "td");
                builder.AddContent(13, sync.Name);
                builder.CloseElement();
                builder.AddMarkupContent(14, "\n");

                builder.OpenElement(15, "td");
                builder.AddContent(16, sync.Cadence);
                builder.CloseElement();
                builder.AddMarkupContent(17, "\n");

                builder.OpenElement(18, "td");
                // Shows the local clock time of the last run, or a dash if the sync has never run.
                builder.AddContent(19, sync.LastRunAt?.ToLocalTime().ToString("HH:mm") ?? "—");
                builder.CloseElement();
                builder.AddMarkupContent(20, "\n");

                builder.OpenElement(21, "td");
                builder.AddAttribute(22, "class", "note");
                builder.AddContent(23, sync.LastResult);
                builder.CloseElement();
                builder.AddMarkupContent(24, "\n");

                builder.OpenElement(25, "td");
                builder.AddContent(26, Next(sync.NextDueAt));
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        _status = await Agent.GetStatusAsync();
        // The loop is started without being awaited, so initialization finishes after the first
        // fetch and the table renders at once.
        _ = RefreshLoopAsync();
    }

    private async Task RefreshLoopAsync()
    {
        try
        {
            // WaitForNextTickAsync returns false once the timer is disposed, which ends the loop.
            while (await _refresh.WaitForNextTickAsync())
            {
                _status = await Agent.GetStatusAsync();
                // After the awaits, the loop may not be running on the renderer's context, so the
                // re-render request is passed through InvokeAsync.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (ObjectDisposedException)
        {
            // The page went away.
        }
    }

    /// <summary>
    /// Times under an hour away are rounded up to whole minutes; for example, 90 seconds left gives
    /// "in 2 min". Times later the same local day show the clock time, such as "at 14:05". Anything
    /// further off also shows the weekday, such as "Tue 09:30". A time already passed shows "due
    /// now".
    /// </summary>
    private static string Next(DateTimeOffset due)
    {
        var remaining = due - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero) return "due now";
        if (remaining < TimeSpan.FromHours(1))
            return $"in {Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes))} min";
        return due.ToLocalTime().Date == DateTime.Today
            ? $"at {due.ToLocalTime():HH:mm}"
            : $"{due.ToLocalTime():ddd HH:mm}";
    }

    /// <summary>
    /// Disposing the timer stops the refresh loop when the component is removed.
    /// </summary>
    public void Dispose() => _refresh.Dispose();
}
