/*
 * Shows the capture agent's state as a badge with buttons to pause, resume or switch to private
 * mode, and re-reads the agent's status after every action and every five seconds. RefreshAsync is
 * the only code that sets _state and _pausedUntil. OnInitializedAsync calls it once and then
 * starts a background loop on the shared PeriodicTimer; Dispose ends that loop by disposing the
 * timer. A null state means no status came back, and the badge then reads offline.
 */
using IxleVel.LocalApi.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace IxleVel.LocalApi.Components.Layout;

// Light capture controls for the dashboard shell: pause, resume, private mode,
// and a live state badge. Polls the agent so external changes show up as well --
// the agent stays authoritative.
[AgentControls.InteractiveServerModeAttribute]
public class AgentControls : ComponentBase, IDisposable
{
    [Inject] private AgentControlClient Agent { get; set; } = null!;

    /// <summary>
    /// Raw state string from the agent; it is null when GetStatusAsync returns no status or no
    /// state, and the render treats that as offline.
    /// </summary>
    private string? _state;
    private DateTimeOffset? _pausedUntil;
    private readonly PeriodicTimer _poll = new(TimeSpan.FromSeconds(5));

    /// <summary>
    /// Any state other than paused or private, including running and unknown values, reads as
    /// recording. Example: paused with PausedUntil at 14:30 UTC, viewed at UTC+1, shows "paused
    /// until 15:30".
    /// </summary>
    private string StateText => _state switch
    {
        "paused" => _pausedUntil is { } until ? $"paused until {until.ToLocalTime():HH:mm}" : "paused",
        "private" => "private mode",
        _ => "recording"
    };

    /// <summary>
    /// Sequence numbers are fixed per source position so Blazor can diff renders. The offline
    /// branch (2-5) and the connected branch (6-22) use separate ranges, and they need to stay
    /// separate.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "agent-controls");

        if (_state == null)
        {
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "agent-state offline");
            builder.AddAttribute(4, "title", "The IxleVel agent is not reachable — " + PlatformText.StartAgent + ".");
            builder.AddContent(5, "agent offline");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(6, "span");
            // The raw state becomes a CSS class, so styling keys off the agent's own state names.
            builder.AddAttribute(7, "class", "agent-state " + _state);
            builder.AddContent(8, StateText);
            builder.CloseElement();

            // Only the running state offers pause and private mode; every other connected state,
            // paused or private included, offers just Resume.
            if (_state == "running")
            {
                builder.OpenElement(9, "button");
                // An EventCallback bound to this component re-renders it once the handler
                // finishes, so the refreshed state appears without an explicit StateHasChanged.
                builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PauseAsync(15)));
                builder.AddContent(11, "Pause 15m");
                builder.CloseElement();

                builder.AddMarkupContent(12, "\n            ");
                builder.OpenElement(13, "button");
                builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PauseAsync(null)));
                builder.AddContent(15, "Pause");
                builder.CloseElement();

                builder.AddMarkupContent(16, "\n            ");
                builder.OpenElement(17, "button");
                builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrivateAsync));
                builder.AddContent(19, "Private");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(20, "button");
                builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResumeAsync));
                builder.AddContent(22, "Resume");
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        await RefreshAsync();
        // Not awaited, so initialisation completes and the first render happens while the loop
        // keeps running.
        _ = PollLoopAsync();
    }

    private async Task PollLoopAsync()
    {
        try
        {
            // WaitForNextTickAsync returns false once the timer is disposed, which ends the loop.
            while (await _poll.WaitForNextTickAsync())
            {
                await RefreshAsync();
                // The loop runs outside any event handler, so nothing else triggers a render;
                // InvokeAsync dispatches StateHasChanged on the component's renderer context.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task RefreshAsync()
    {
        var status = await Agent.GetStatusAsync();
        _state = status?.State;
        _pausedUntil = status?.PausedUntil;
    }

    /// <summary>
    /// The buttons pass 15 or null straight to the agent; the refresh afterwards picks up whatever
    /// state and end time the agent then reports.
    /// </summary>
    private async Task PauseAsync(int? minutes)
    {
        await Agent.PauseAsync(minutes);
        await RefreshAsync();
    }

    private async Task ResumeAsync()
    {
        await Agent.ResumeAsync();
        await RefreshAsync();
    }

    private async Task PrivateAsync()
    {
        await Agent.PrivateAsync();
        await RefreshAsync();
    }

    public void Dispose() => _poll.Dispose();

    /// <summary>
    /// Declares interactive server rendering through an attribute, so the click handlers and the
    /// poll loop run on the server circuit.
    /// </summary>
    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
