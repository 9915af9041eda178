/*
 * Renders a settings panel that switches the agent's address-bar fallback on or off and shows what
 * the agent reports about it. On initialisation it fetches the agent status once, then starts a
 * background loop that re-fetches it every five seconds and re-renders through InvokeAsync.
 * Disposing the component disposes the timer, which ends that loop. A checkbox change sends the
 * new value to the agent, then re-reads the status, so the checkbox always shows what the agent
 * holds rather than what was clicked. The panel treats a null status as an unreachable agent, and
 * a status without a fallback section as an agent that lacks the setting.
 */
using System.Threading;
using IxleVel.LocalApi.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace IxleVel.LocalApi.Components.Pages;

/// <summary>
/// The address bar fallback: websites read from the browser's own address bar when the
/// extension isn't reporting. A switch, off by default — set on the agent, because the
/// thing reading the address bar is the agent.
/// </summary>
public class AddressBarPanel : ComponentBase, IDisposable
{
    [Inject] private AgentControlClient Agent { get; set; } = null!;

    /// <summary>
    /// Null until the first fetch completes, and again whenever a fetch yields null; either way the
    /// render shows the unreachable message.
    /// </summary>
    private AgentStatus? _status;
    /// <summary>
    /// True while a change is in flight, which disables the checkbox so a second toggle can't be
    /// sent before the first change and its status re-read finish.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Kept across the periodic refreshes; only the next toggle replaces it.
    /// </summary>
    private string? _message;

    // Its own poll, so the read counts the agent accumulates while the fallback is on stay current.
    private readonly PeriodicTimer _refresh = new(TimeSpan.FromSeconds(5));

    /// <summary>
    /// The sequence numbers are fixed literals because Blazor matches elements between renders by
    /// them, so each must stay unique and unchanged even inside branches that are not taken.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "panel");
        builder.AddAttribute(2, "id", "address-bar");
        builder.AddMarkupContent(3, "<h3>Websites without the browser extension</h3>\n    ");

        builder.OpenElement(4, "p");
        builder.AddAttribute(5, "class", "note");
        builder.AddMarkupContent(6, "\n        The IxleVel extension tells IxleVel which website you're on, after you allow it in the\n        browser. Where it isn't installed — a Terminal Services session, say");
        // Safari is named only on macOS, where the agent reads Safari through Automation.
        builder.AddContent(7, PlatformText.IsMac ? ", or Safari" : "");
        builder.AddMarkupContent(8, " —\n        IxleVel can instead read the website from ");
        builder.OpenElement(9, "strong");
        builder.AddContent(10, PlatformText.AddressBarBrowsers);
        builder.AddContent(11, "'s address bar");
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n        on this computer. That gives browser time its website and BMS ticket numbers, so Review, rules,\n        learning and billable time work as they do with the extension.\n    ");
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n    ");

        builder.OpenElement(14, "ul");
        builder.AddAttribute(15, "class", "note");
        if (PlatformText.IsMac)
        {
            builder.AddMarkupContent(16, "<li><strong>Off unless you switch it on</strong>, on this Mac only. macOS then asks you once per\n                browser to let IxleVel read it (Privacy &amp; Security → Automation); it only ever reads the address.</li>");
        }
        else
        {
            builder.AddMarkupContent(17, "<li><strong>Off unless you switch it on</strong>, on this computer only. The browser doesn't ask\n                before this happens, which is why it's your choice here.</li>");
        }
        builder.OpenElement(18, "li");
        builder.AddContent(19, "Only while ");
        builder.AddContent(20, PlatformText.AddressBarBrowsers);
        builder.AddMarkupContent(21, " is in front, and only in a browser where the extension\n            hasn't reported for 5 minutes. It never runs alongside the extension.");
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n        ");
        builder.OpenElement(23, "li");
        builder.AddContent(24, "It reads the page's address and nothing else on the page");
        builder.AddContent(25, PlatformText.IsMac ? "" : ", and skips while you're typing in the address bar");
        builder.AddContent(26, ".");
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n        ");
        builder.AddMarkupContent(28, "<li>The address is cleaned immediately by the same rules as the extension — search terms, query\n            strings and identifiers removed (a Kaseya BMS ticket number is kept) — and stays on this computer.</li>");
        builder.CloseElement();

        if (_status is null)
        {
            builder.OpenElement(29, "p");
            builder.AddAttribute(30, "class", "msg");
            builder.AddContent(31, "The IxleVel agent isn't reachable, so this setting can't be changed right now. Is it running (");
            builder.AddContent(32, PlatformText.AgentIcon);
            builder.AddContent(33, ")?");
            builder.CloseElement();
        }
        else
        {
            // Null here means the agent answered but its status has no fallback section.
            var b = _status.AddressBarFallback;
            if (b is null)
            {
                builder.AddMarkupContent(34, "<p class=\"msg\">The running agent is older than this dashboard — restart IxleVel to use this setting.</p>");
            }
            else
            {
                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "form-row");
                builder.OpenElement(37, "label");
                builder.OpenElement(38, "input");
                builder.AddAttribute(39, "type", "checkbox");
                // Bound to the agent's reported state, so after a failed change the box flips back
                // to what the agent still holds.
                builder.AddAttribute(40, "checked", b.Enabled);
                builder.AddAttribute(41, "disabled", _busy);
                builder.AddAttribute(42, "onchange",
                    EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set((bool)(e.Value ?? false))));
                builder.CloseElement();
                builder.AddMarkupContent(43, "\n                Read the website from the address bar when the extension isn't there\n            ");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(44, "\n        ");

                builder.OpenElement(45, "p");
                builder.AddAttribute(46, "class", "note");
                builder.AddMarkupContent(47, "\n            Status: ");
                // When the fallback is on, the agent's own LastResult text is shown; otherwise
                // just "off".
                builder.AddContent(48, b.Enabled ? b.LastResult : "off");
                if (b.Enabled)
                {
                    builder.AddMarkupContent(49, " · ");
                    builder.AddContent(50, b.Reads);
                    builder.AddContent(51, " page");
                    // Pluralises by exact count: 1 gives "1 page read", 0 gives "0 pages read".
                    builder.AddContent(52, b.Reads == 1 ? "" : "s");
                    builder.AddContent(53, " read since IxleVel started");
                }
                // Shown whether or not the fallback is on, but only once the extension has sent at
                // least one update.
                if (_status.BrowserEvents > 0)
                {
                    builder.AddMarkupContent(54, " · the extension has sent ");
                    builder.AddContent(55, _status.BrowserEvents);
                    builder.AddContent(56, " update");
                    builder.AddContent(57, _status.BrowserEvents == 1 ? "" : "s");
                }
                builder.CloseElement();
            }
        }

        if (_message != null)
        {
            builder.OpenElement(58, "p");
            builder.AddAttribute(59, "class", "note");
            builder.AddContent(60, _message);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Blazor renders once before this await completes, so the panel briefly shows the
        // unreachable message until the first status arrives.
        _status = await Agent.GetStatusAsync();
        // The loop's task is deliberately not awaited; it runs for the component's lifetime and
        // stops when the timer is disposed.
        _ = RefreshLoopAsync();
    }

    private async Task RefreshLoopAsync()
    {
        try
        {
            // Returns false once the timer is disposed, which ends the loop; the catch below
            // quietly absorbs a disposal that surfaces as an exception instead.
            while (await _refresh.WaitForNextTickAsync())
            {
                _status = await Agent.GetStatusAsync();
                // The loop continues off the renderer's context, so the re-render has to be
                // marshalled back through InvokeAsync.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// No explicit StateHasChanged is needed here because the EventCallback re-renders after the
    /// first await and again when this task completes.
    /// </summary>
    private async Task Set(bool enabled)
    {
        _busy = true;
        var ok = await Agent.SetAddressBarFallbackAsync(enabled);
        // Re-read even when the change failed, so the checkbox and status line reflect the agent's
        // actual setting.
        _status = await Agent.GetStatusAsync();
        _message = ok
            ? enabled ? "On. Websites will be read from the address bar where the extension isn't reporting."
                      : "Off."
            : "The setting couldn't be changed — is the IxleVel agent running?";
        // Cleared before the final render that follows this handler, so that render shows the
        // checkbox enabled again.
        _busy = false;
    }

    /// <summary>
    /// Disposing the timer is what stops RefreshLoopAsync.
    /// </summary>
    public void Dispose() => _refresh.Dispose();
}
