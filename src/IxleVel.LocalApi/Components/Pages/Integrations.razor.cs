/*
 * Renders a hand-built Blazor page with three panels: Microsoft 365 app IDs and sign-in, Graph
 * sync controls, and a LorraraManager settings form with a catalogue pull. On start it loads the
 * saved Graph IDs and Lorrara settings, asks the agent for its automatic-sync state, and refreshes
 * the signed-in account. Button handlers change private fields and call the injected services, and
 * Blazor re-renders after each handler so the new state shows. The Connect button leaves a device
 * code pending until sign-in finishes, and the Sync button uses that connection. Connect and sync
 * failures share one error field shown in the Connection panel.
 */
using IxleVel.Integrations.Graph;
using IxleVel.Integrations.Lorrara;
using IxleVel.LocalApi.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace IxleVel.LocalApi.Components.Pages;

/// <summary>
/// Owner-configurable integrations surface. Microsoft 365 (Graph) metadata enrichment. The owner registers
/// their own Entra app (so consent/audit stays under their control — see
/// <c>docs/integrations/microsoft365-setup.md</c>), pastes the client/tenant IDs here, and connects. While
/// connected, the agent syncs today every 30 minutes unless automatic sync is switched off on this page;
/// a manual sync is always available here.
/// </summary>
[Route("/integrations")]
[Integrations.InteractiveServerRenderMode]
public class Integrations : ComponentBase
{
    /// <summary>
    /// Auth's IsConnected and AccountUpn are read on every render, so the Connection and Sync
    /// panels follow its state without any copy held here.
    /// </summary>
    [Inject] private GraphAuthService Auth { get; set; } = null!;
    [Inject] private GraphConfigStore ConfigStore { get; set; } = null!;
    [Inject] private GraphSyncService Sync { get; set; } = null!;
    [Inject] private LorraraSettingsStore Lorrara { get; set; } = null!;
    [Inject] private AgentControlClient Agent { get; set; } = null!;
    [Inject] private LorraraCatalogueService LorraraCatalogue { get; set; } = null!;

    /// <summary>
    /// These fields back the LorraraManager form. They are filled in OnInitializedAsync and
    /// persisted only when SaveLorrara runs, so a checkbox or input change alone is not stored.
    /// </summary>
    private bool _lorraraEnabled;
    private string _lorraraUrl = "";
    private string _lorraraApiKey = "";
    private string _lorraraEngineer = "";
    private string? _lorraraMessage;
    /// <summary>
    /// True while a catalogue pull is running. It disables that button so a second pull cannot
    /// start on top of it.
    /// </summary>
    private bool _lorraraSyncing;
    private string? _lorraraSyncMessage;

    private string _clientId = "";
    private string _tenantId = "";
    private string? _configMessage;

    /// <summary>
    /// True for the whole device-code flow. It keeps the Connect button disabled so a second flow
    /// cannot be started.
    /// </summary>
    private bool _connecting;
    /// <summary>
    /// When this is non-null and the account is not connected, the Connection panel shows the
    /// verification link and code instead of the Connect button.
    /// </summary>
    private string? _deviceCode;
    private string? _verificationUrl;
    /// <summary>
    /// Shared by Connect and SyncToday. Each clears it before it starts, so only the latest failure
    /// is shown.
    /// </summary>
    private string? _error;

    private bool _syncing;
    private SyncResult? _syncResult;
    private bool _graphAuto;
    /// <summary>
    /// Starts true so the auto-sync checkbox stays disabled until LoadGraphAuto has heard back from
    /// the agent.
    /// </summary>
    private bool _graphAutoUnavailable = true;

    /// <summary>
    /// Both IDs must contain non-whitespace text. For example, client "abc" with tenant "  " gives
    /// false, which disables Connect and shows the hint.
    /// </summary>
    private bool IsConfigured => !string.IsNullOrWhiteSpace(_clientId) && !string.IsNullOrWhiteSpace(_tenantId);

    /// <summary>
    /// Sequence numbers are fixed constants, unique per call site, and rise in source order. The
    /// diff matches elements by these numbers, so a new element needs an unused number and the
    /// branches below keep separate values.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "IxleVel — integrations")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<h1>Integrations</h1>\n\n");
        builder.OpenComponent<AddressBarPanel>(5);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\n\n");

        // Microsoft 365
        builder.AddMarkupContent(7, "<h2>Microsoft 365</h2>\n");
        builder.AddMarkupContent(8, "<p class=\"note\">Uses mail and calendar <strong>metadata</strong> to improve classification. All data stays on this machine.</p>\n\n");
        builder.AddMarkupContent(9, "<div class=\"panel\"><h3>Exactly what this integration reads</h3>\n    <p class=\"note\">\n        With your consent, IxleVel requests two read-only Microsoft Graph permissions and nothing more:\n    </p>\n    <ul class=\"note\"><li><span class=\"pill\">Mail.ReadBasic</span> Sent-items metadata only: sent time, subject and recipient addresses\n            (reduced to domains). This permission <strong>cannot return message bodies</strong> — the limitation is\n            enforced by Microsoft at the token level, not merely by IxleVel's code.</li>\n        <li><span class=\"pill\">Calendars.Read</span> Calendar metadata: start/end time, subject, organiser and attendee\n            domains, and whether it is an online meeting. Event descriptions are never requested.</li></ul>\n    <p class=\"note\">\n        Every request selects exactly the fields listed above, results are reduced to domains and subjects immediately,\n        and matches are written only to your local database. Nothing leaves this machine. Your own domain is never\n        treated as a client. Sign-in tokens are stored encrypted (Windows DPAPI, this user account only).\n    </p></div>\n\n");

        // App registration
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "panel");
        builder.AddMarkupContent(12, "<h3>App registration</h3>\n    ");
        builder.AddMarkupContent(13, "<p class=\"note\">\n        IxleVel ships no app registration: you create one in your own Microsoft Entra tenant so consent and audit stay\n        under your control. Follow <code>docs/integrations/microsoft365-setup.md</code>, then paste the two IDs here.\n    </p>\n    ");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "form-row");
        builder.AddMarkupContent(16, "<label>Client ID</label>");
        builder.OpenElement(17, "input");
        builder.AddAttribute(18, "placeholder", "Application (client) ID");
        // The value attribute, the CreateBinder callback and SetUpdatesAttributeName("value") make
        // a two-way binding. The field is updated on the input's change event, not on each
        // keystroke.
        builder.AddAttribute(19, "value", BindConverter.FormatValue(_clientId));
        builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, value => _clientId = value, _clientId));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n    ");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "form-row");
        builder.AddMarkupContent(24, "<label>Tenant ID</label>");
        builder.OpenElement(25, "input");
        builder.AddAttribute(26, "placeholder", "Directory (tenant) ID");
        builder.AddAttribute(27, "value", BindConverter.FormatValue(_tenantId));
        builder.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder(this, value => _tenantId = value, _tenantId));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n    ");
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "form-row");
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveConfig));
        builder.AddContent(34, "Save");
        builder.CloseElement();
        builder.CloseElement();
        // Once set by SaveConfig, the message stays visible for the life of the component, because
        // nothing clears it.
        if (_configMessage != null)
        {
            builder.OpenElement(35, "p");
            builder.AddAttribute(36, "class", "note");
            builder.AddContent(37, _configMessage);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n\n");

        // Connection
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "panel");
        builder.AddMarkupContent(41, "<h3>Connection</h3>");
        // Three states in priority order: connected shows the account and Disconnect, a pending
        // device code shows sign-in instructions, and otherwise the Connect button appears.
        if (Auth.IsConnected)
        {
            builder.OpenElement(42, "p");
            builder.AddContent(43, "Connected as ");
            builder.OpenElement(44, "span");
            builder.AddAttribute(45, "class", "pill manual");
            builder.AddContent(46, Auth.AccountUpn);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n        ");
            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "class", "secondary");
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Disconnect));
            builder.AddContent(51, "Disconnect");
            builder.CloseElement();
            builder.AddMarkupContent(52, "\n        ");
            builder.AddMarkupContent(53, "<p class=\"note\">Disconnecting removes the locally cached sign-in tokens.</p>");
        }
        else if (_deviceCode != null)
        {
            builder.OpenElement(54, "p");
            builder.AddMarkupContent(55, "\n            To finish connecting, open\n            ");
            builder.OpenElement(56, "a");
            // Opens the verification page in a new tab with noopener, so the page and any pending
            // device-code flow stay in place.
            builder.AddAttribute(57, "href", _verificationUrl);
            builder.AddAttribute(58, "target", "_blank");
            builder.AddAttribute(59, "rel", "noopener");
            builder.AddContent(60, _verificationUrl);
            builder.CloseElement();
            builder.AddMarkupContent(61, "\n            and enter the code ");
            builder.OpenElement(62, "strong");
            builder.AddContent(63, _deviceCode);
            builder.CloseElement();
            builder.AddMarkupContent(64, ", then sign in with your Microsoft 365 account.\n        ");
            builder.CloseElement();
            builder.AddMarkupContent(65, "\n        ");
            builder.AddMarkupContent(66, "<p class=\"note\">Waiting for you to complete sign-in… this page updates automatically.</p>");
        }
        else
        {
            builder.OpenElement(67, "button");
            builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Connect));
            // Disabled when the IDs are incomplete or a device-code flow is already in progress.
            builder.AddAttribute(69, "disabled", !IsConfigured || _connecting);
            builder.AddContent(70, "Connect");
            builder.CloseElement();
            if (!IsConfigured)
            {
                builder.AddMarkupContent(71, "<p class=\"note\">Save a client ID and tenant ID first.</p>");
            }
        }
        // Rendered in the Connection panel even when the failure came from SyncToday.
        if (_error != null)
        {
            builder.OpenElement(72, "p");
            builder.AddAttribute(73, "class", "note validation-message");
            builder.AddContent(74, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(75, "\n\n");

        // Sync
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "panel");
        builder.AddMarkupContent(78, "<h3>Sync</h3>\n    ");
        builder.AddMarkupContent(79, "<p class=\"note\">\n        While connected, the IxleVel agent syncs today every 30 minutes (and yesterday once, after\n        midnight) — or switch that off to sync only when you press the button. Matches enrich today's\n        email, meeting and communication segments with counterparty domain and subject.\n    </p>\n    ");
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "form-row");
        builder.OpenElement(82, "label");
        builder.OpenElement(83, "input");
        builder.AddAttribute(84, "type", "checkbox");
        // Shows the value last reported by the agent, not the user's last click. SetGraphAuto
        // reloads it after each change.
        builder.AddAttribute(85, "checked", _graphAuto);
        builder.AddAttribute(86, "disabled", _graphAutoUnavailable);
        // A null event value is read as unchecked. A non-null value is cast directly to bool.
        builder.AddAttribute(87, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetGraphAuto((bool)(e.Value ?? false))));
        builder.CloseElement();
        builder.AddMarkupContent(88, "\n            Sync automatically every 30 minutes\n        ");
        builder.CloseElement();
        builder.AddMarkupContent(89, "\n        ");
        builder.OpenElement(90, "button");
        builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SyncToday));
        // Needs a connected account, and is blocked while a sync runs. Blazor re-renders at the
        // handler's first await, so "Syncing…" appears during the call.
        builder.AddAttribute(92, "disabled", !Auth.IsConnected || _syncing);
        builder.AddContent(93, _syncing ? "Syncing…" : "Sync today");
        builder.CloseElement();
        builder.CloseElement();
        if (_graphAutoUnavailable)
        {
            builder.AddMarkupContent(94, "<p class=\"note\">The IxleVel agent isn't reachable (or is older than this dashboard), so automatic sync can't be changed right now.</p>");
        }
        // Holds the counts from the last successful manual sync. Disconnect resets it to null.
        if (_syncResult != null)
        {
            builder.OpenElement(95, "p");
            builder.AddAttribute(96, "class", "note");
            builder.AddMarkupContent(97, "\n            Saw ");
            builder.OpenElement(98, "strong");
            builder.AddContent(99, _syncResult.MessagesSeen);
            builder.CloseElement();
            builder.AddMarkupContent(100, " sent message(s) and\n            ");
            builder.OpenElement(101, "strong");
            builder.AddContent(102, _syncResult.EventsSeen);
            builder.CloseElement();
            builder.AddMarkupContent(103, " calendar event(s);\n            enriched ");
            builder.OpenElement(104, "strong");
            builder.AddContent(105, _syncResult.SegmentsEnriched);
            builder.CloseElement();
            builder.AddMarkupContent(106, " segment(s).\n        ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(107, "\n\n");

        // LorraraManager time feed
        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "panel");
        builder.AddMarkupContent(110, "<h3>LorraraManager time feed</h3>\n    ");
        builder.AddMarkupContent(111, "<p class=\"note\">\n        Optionally push your reconstructed draft time entries (from the Time page) to LorraraManager,\n        where you review and confirm them. IxleVel only sends drafts to the endpoint below; it never\n        reads or changes anything in that system. Entries carry the BMS ticket id when detected.\n    </p>\n    ");
        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "form-row");
        builder.OpenElement(114, "label");
        builder.OpenElement(115, "input");
        builder.AddAttribute(116, "type", "checkbox");
        builder.AddAttribute(117, "checked", _lorraraEnabled);
        // Only updates the field. The feed is enabled or disabled in storage only after Save is
        // pressed.
        builder.AddAttribute(118, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _lorraraEnabled = (bool)(e.Value ?? false)));
        builder.CloseElement();
        builder.AddMarkupContent(119, "\n            Enable the feed");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(120, "\n    ");
        builder.OpenElement(121, "div");
        builder.AddAttribute(122, "class", "form-row");
        builder.OpenElement(123, "input");
        builder.AddAttribute(124, "placeholder", "LorraraManager URL (https://lorrara.example)");
        builder.AddAttribute(125, "size", "45");
        builder.AddAttribute(126, "value", BindConverter.FormatValue(_lorraraUrl));
        builder.AddAttribute(127, "onchange", EventCallback.Factory.CreateBinder(this, value => _lorraraUrl = value, _lorraraUrl));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(128, "\n    ");
        builder.OpenElement(129, "div");
        builder.AddAttribute(130, "class", "form-row");
        builder.OpenElement(131, "input");
        builder.AddAttribute(132, "placeholder", "API key");
        // The password type masks the key on screen, but the stored key is still loaded into the
        // field and bound back.
        builder.AddAttribute(133, "type", "password");
        builder.AddAttribute(134, "size", "30");
        builder.AddAttribute(135, "value", BindConverter.FormatValue(_lorraraApiKey));
        builder.AddAttribute(136, "onchange", EventCallback.Factory.CreateBinder(this, value => _lorraraApiKey = value, _lorraraApiKey));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(137, "\n        ");
        builder.OpenElement(138, "input");
        builder.AddAttribute(139, "placeholder", "Engineer (your email)");
        builder.AddAttribute(140, "size", "28");
        builder.AddAttribute(141, "value", BindConverter.FormatValue(_lorraraEngineer));
        builder.AddAttribute(142, "onchange", EventCallback.Factory.CreateBinder(this, value => _lorraraEngineer = value, _lorraraEngineer));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(143, "\n    ");
        builder.OpenElement(144, "div");
        builder.AddAttribute(145, "class", "form-row");
        builder.OpenElement(146, "button");
        builder.AddAttribute(147, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveLorrara));
        builder.AddContent(148, "Save");
        builder.CloseElement();
        if (_lorraraMessage != null)
        {
            builder.OpenElement(149, "span");
            builder.AddAttribute(150, "class", "note");
            builder.AddContent(151, _lorraraMessage);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(152, "\n    <hr>\n    ");
        builder.AddMarkupContent(153, "<p class=\"note\">\n        Pull your clients, projects and tasks from LorraraManager so they're available as labels here\n        (the same catalogue the CSV import fills). Read-only: IxleVel only reads the catalogue, and\n        existing entries are matched, never duplicated.\n    </p>\n    ");
        builder.OpenElement(154, "div");
        builder.AddAttribute(155, "class", "form-row");
        builder.OpenElement(156, "button");
        builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SyncCatalogue));
        // The button is disabled only while SyncCatalogue is running.
        builder.AddAttribute(158, "disabled", _lorraraSyncing);
        builder.AddContent(159, _lorraraSyncing ? "Syncing…" : "Sync catalogue from LorraraManager");
        builder.CloseElement();
        if (_lorraraSyncMessage != null)
        {
            builder.OpenElement(160, "span");
            builder.AddAttribute(161, "class", "note");
            builder.AddContent(162, _lorraraSyncMessage);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs before the first interactive render. Fields are filled from the local stores first,
    /// then the two awaited calls fetch the agent status and account state.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // A null config (nothing saved yet) leaves both IDs empty, so IsConfigured is false and
        // Connect starts disabled.
        var config = ConfigStore.Load();
        _clientId = config?.ClientId ?? "";
        _tenantId = config?.TenantId ?? "";
        var lorraraSettings = Lorrara.Load();
        _lorraraEnabled = lorraraSettings.Enabled;
        _lorraraUrl = lorraraSettings.BaseUrl;
        _lorraraApiKey = lorraraSettings.ApiKey;
        _lorraraEngineer = lorraraSettings.Engineer;
        // LoadGraphAuto runs before the account refresh. If the agent status comes back null, the
        // checkbox stays disabled and the refresh still runs.
        await LoadGraphAuto();
        await Auth.RefreshAccountAsync();
    }

    /// <summary>
    /// Stores trimmed copies of the inputs. The on-screen fields keep whatever the user typed.
    /// </summary>
    private void SaveLorrara()
    {
        Lorrara.Save(new LorraraSettings
        {
            Enabled = _lorraraEnabled,
            BaseUrl = _lorraraUrl.Trim(),
            ApiKey = _lorraraApiKey.Trim(),
            Engineer = _lorraraEngineer.Trim()
        });
        _lorraraMessage = "Saved.";
    }

    /// <summary>
    /// The flag is set before the await so the disabled button renders during the pull. The finally
    /// resets it whether or not SyncAsync throws. There is no catch, so a thrown exception leaves
    /// the handler.
    /// </summary>
    private async Task SyncCatalogue()
    {
        _lorraraSyncing = true;
        _lorraraSyncMessage = null;
        try
        {
            // The outcome's message is shown as is, whether the pull matched entries, added them,
            // or reported a problem.
            var outcome = await LorraraCatalogue.SyncAsync();
            _lorraraSyncMessage = outcome.Message;
        }
        finally { _lorraraSyncing = false; }
    }

    /// <summary>
    /// A null status (agent unreachable) or a status without ScheduledSyncs marks the setting
    /// unavailable. Example: a null status gives unavailable true and auto false.
    /// </summary>
    private async Task LoadGraphAuto()
    {
        var status = await Agent.GetStatusAsync();
        _graphAutoUnavailable = status?.ScheduledSyncs is null;
        _graphAuto = status?.GraphAutoSync ?? false;
    }

    /// <summary>
    /// Reloads from the agent instead of trusting the requested value. If the agent does not apply
    /// the change, the checkbox reverts to the agent's real state.
    /// </summary>
    private async Task SetGraphAuto(bool enabled)
    {
        await Agent.SetGraphAutoSyncAsync(enabled);
        await LoadGraphAuto();
    }

    /// <summary>
    /// Trims before saving and writes the trimmed values back to the fields, so the inputs and
    /// IsConfigured match what was stored. For example, " abc " is saved and shown as "abc".
    /// </summary>
    private void SaveConfig()
    {
        ConfigStore.Save(new GraphConfig { ClientId = _clientId.Trim(), TenantId = _tenantId.Trim() });
        _clientId = _clientId.Trim();
        _tenantId = _tenantId.Trim();
        _configMessage = "Saved. The IDs are stored locally in graph-config.json; they are identifiers, not secrets.";
    }

    /// <summary>
    /// Awaits the whole device-code flow, which ends when sign-in completes or fails. During that
    /// time only the callback updates the UI with the code and link.
    /// </summary>
    private async Task Connect()
    {
        _connecting = true;
        _error = null;
        try
        {
            await Auth.StartDeviceCodeAsync((code, url) =>
            {
                _deviceCode = code;
                _verificationUrl = url;
                // The callback may run outside the renderer's synchronization context. InvokeAsync
                // marshals StateHasChanged back onto it so the code shows while the outer await is
                // still pending.
                InvokeAsync(StateHasChanged);
            });
        }
        catch (Exception ex)
        {
            _error = "Connection failed: " + ex.Message;
        }
        finally
        {
            // Clears the pending code on success and on failure. The panel then falls back to the
            // connected view, or to the Connect button with the error.
            _deviceCode = null;
            _verificationUrl = null;
            _connecting = false;
        }
    }

    /// <summary>
    /// Also drops the last sync counts so they are not shown against a signed-out account.
    /// </summary>
    private void Disconnect()
    {
        Auth.SignOut();
        _syncResult = null;
    }

    // Manual sync, e.g. right after connecting or if the background schedule is off and you want results
    // without waiting for the next interval.
    private async Task SyncToday()
    {
        // Clears any earlier connect or sync error before the new attempt, so a success leaves no
        // stale message.
        _syncing = true;
        _error = null;
        try
        {
            // Uses the local-clock date. A sync just after local midnight targets the new day.
            _syncResult = await Sync.SyncAsync(DateOnly.FromDateTime(DateTime.Now));
        }
        catch (Exception ex)
        {
            _error = "Sync failed: " + ex.Message;
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>
    /// A nested attribute that makes the class-level annotation select the interactive server
    /// render mode, which gives this page live event handlers.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
