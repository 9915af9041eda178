/*
 * Drives an interactive page for cloud sync. From it the user can enrol this machine with a sync
 * server, switch uploads on or off, send queued envelopes, refresh the licence and shared model,
 * pair a phone companion by QR code, and inspect up to five pending payloads. Page state lives in
 * private fields that BuildRenderTree reads, and Load refills them from the injected repository
 * and services. The five async handlers set _busy and a progress _message, await a service call,
 * write a result message, clear _busy and end with Load. The synchronous handlers, except
 * BeginPairing's early return, also end with Load. QR image state is derived only through SetQr,
 * so it changes only when the pairing text does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using IxleVel.Agent.Core.Licensing;
using IxleVel.Cloud.SyncClient;
using IxleVel.LocalApi.Services;
using IxleVel.LocalStore;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using QRCoder;

namespace IxleVel.LocalApi.Components.Pages;

/// <summary>
/// Served at /cloud. The nested attribute on the next line gives this page interactive server
/// rendering, which the onclick and onchange handlers need in order to run.
/// </summary>
[Microsoft.AspNetCore.Components.Route("/cloud")]
[Cloud.__PrivateComponentRenderModeAttribute]
public class Cloud : ComponentBase
{
    /// <summary>
    /// Total queued envelopes as reported by the repository at the last Load. This can exceed the
    /// number of payloads shown in the preview, which is capped at five.
    /// </summary>
    private int _pending;
    /// <summary>
    /// Count of already-uploaded envelopes, read from the repository on every Load and shown beside
    /// the pending count.
    /// </summary>
    private int _uploaded;
    /// <summary>
    /// A single status line shared by both the enrolled and unenrolled layouts. Each handler
    /// overwrites it, and while it is null the status span is not rendered at all.
    /// </summary>
    private string? _message;
    /// <summary>
    /// True while an async handler is awaiting a service call. Most buttons include it in their
    /// disabled expression, which stops a second click from starting an overlapping call.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Flipped by the Advanced button. It controls only whether the ingestion URL field is shown,
    /// not whether its value is used.
    /// </summary>
    private bool _showAdvanced;
    /// <summary>
    /// Snapshot of Companion.CurrentPairing taken at the last Load. Null means no pairing exists,
    /// IsComplete false means the page is waiting for the phone, and IsComplete true shows the
    /// paired details.
    /// </summary>
    private CompanionPairing? _pairing;
    /// <summary>
    /// The pairing text last passed to SetQr. Load treats a non-null value as "QR already built"
    /// and skips asking the companion service again.
    /// </summary>
    private string? _qrText;
    /// <summary>
    /// PNG of the pairing QR as a base64 data URI, so the img tag needs no separate endpoint. It is
    /// null whenever _qrText is null.
    /// </summary>
    private string? _qrDataUri;

    /// <summary>
    /// The first numeric argument to each builder call is a Blazor sequence number used to diff
    /// successive renders. Each number is fixed per call site, so a call site inside the foreach
    /// further down reuses the same numbers for every item.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", new Microsoft.AspNetCore.Components.RenderFragment(__builder2 => {
            __builder2.AddMarkupContent(2, "IxleVel — cloud sync");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.AddMarkupContent(4, "<h1>Cloud synchronisation</h1>\n");
        __builder.AddMarkupContent(5, "<p class=\"note\">\n    Cloud sync is <strong>off by default</strong> and entirely optional. When enabled, IxleVel\n    uploads only <em>derived, pseudonymised behavioural features</em> — never window titles, URLs,\n    file names, keystrokes or document contents. You can inspect exactly what is queued below\n    before anything leaves this computer.\n</p>\n\n");
        __builder.OpenComponent<ScheduledSyncsPanel>(6);
        __builder.CloseComponent();
        // Splits the whole page on enrolment. Unenrolled shows only the connection form, while
        // enrolled shows status, the companion panel, the shared model panel and the queue
        // preview.
        if (!_settings.IsEnrolled)
        {
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "panel");
            __builder.AddMarkupContent(9, "<h3>Connect this device</h3>\n        ");
            __builder.AddMarkupContent(10, "<p class=\"note\">Ask your administrator for the server URL and an enrolment code, then connect below.</p>\n        ");
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "form-row");
            __builder.AddMarkupContent(13, "<label>Server URL</label>");
            __builder.OpenElement(14, "input");
            __builder.AddAttribute(15, "size", "40");
            __builder.AddAttribute(16, "placeholder", "https://sync.example");
            // Two-way binding: the value is formatted from the field, and the onchange binder
            // writes the edited text back. The field therefore updates when the input commits its
            // change, not on every keystroke.
            __builder.AddAttribute(17, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_serverUrl));
            __builder.AddAttribute(18, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => _serverUrl = __value, _serverUrl), _serverUrl));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(19, "\n        ");
            __builder.OpenElement(20, "div");
            __builder.AddAttribute(21, "class", "form-row");
            __builder.AddMarkupContent(22, "<label>Enrolment code</label>");
            __builder.OpenElement(23, "input");
            __builder.AddAttribute(24, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_code));
            __builder.AddAttribute(25, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => _code = __value, _code), _code));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(26, "\n        ");
            __builder.OpenElement(27, "div");
            __builder.AddAttribute(28, "class", "form-row");
            __builder.AddMarkupContent(29, "<label>Device name</label>");
            __builder.OpenElement(30, "input");
            __builder.AddAttribute(31, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_deviceName));
            __builder.AddAttribute(32, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => _deviceName = __value, _deviceName), _deviceName));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(33, "\n        ");
            __builder.OpenElement(34, "div");
            __builder.AddAttribute(35, "class", "form-row");
            __builder.OpenElement(36, "button");
            __builder.AddAttribute(37, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Enrol));
            // Connect stays disabled until both the code and the server URL hold non-whitespace
            // text. Device name and ingestion override may be blank; Enrol substitutes the server
            // URL for a blank override.
            __builder.AddAttribute(38, "disabled", _busy || string.IsNullOrWhiteSpace(_code) || string.IsNullOrWhiteSpace(_serverUrl));
            __builder.AddContent(39, "Connect");
            __builder.CloseElement();
            __builder.AddMarkupContent(40, "\n            ");
            __builder.OpenElement(41, "button");
            __builder.AddAttribute(42, "class", "secondary");
            // The lambda only flips the flag; Blazor re-renders after the event callback, which
            // shows or hides the advanced block.
            __builder.AddAttribute(43, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _showAdvanced = !_showAdvanced));
            __builder.AddContent(44, "Advanced");
            __builder.CloseElement();
            if (_message is not null)
            {
                __builder.OpenElement(45, "span");
                __builder.AddAttribute(46, "class", "note");
                __builder.AddContent(47, _message);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // Hiding this block does not clear _ingestionOverride. A value typed earlier is still
            // sent by Enrol after Advanced is collapsed again.
            if (_showAdvanced)
            {
                __builder.AddMarkupContent(48, "<p class=\"note\">Only needed if identity and ingestion are hosted on separate URLs. Leave blank to use the server URL above for both.</p>\n            ");
                __builder.OpenElement(49, "div");
                __builder.AddAttribute(50, "class", "form-row");
                __builder.AddMarkupContent(51, "<label>Ingestion URL</label>");
                __builder.OpenElement(52, "input");
                __builder.AddAttribute(53, "size", "40");
                __builder.AddAttribute(54, "placeholder", "(same as server URL)");
                __builder.AddAttribute(55, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_ingestionOverride));
                __builder.AddAttribute(56, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => _ingestionOverride = __value, _ingestionOverride), _ingestionOverride));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(57, "div");
            __builder.AddAttribute(58, "class", "panel");
            __builder.AddMarkupContent(59, "<h3>Connected</h3>\n        ");
            __builder.OpenElement(60, "table");
            __builder.AddAttribute(61, "class", "segments");
            __builder.OpenElement(62, "tbody");
            __builder.OpenElement(63, "tr");
            __builder.AddMarkupContent(64, "<td>Tenant</td>");
            __builder.OpenElement(65, "td");
            __builder.AddContent(66, _settings.TenantId);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(67, "\n                ");
            __builder.OpenElement(68, "tr");
            __builder.AddMarkupContent(69, "<td>Device</td>");
            __builder.OpenElement(70, "td");
            __builder.AddContent(71, _settings.DeviceId);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(72, "\n                ");
            __builder.OpenElement(73, "tr");
            __builder.AddMarkupContent(74, "<td>Ingestion endpoint</td>");
            __builder.OpenElement(75, "td");
            __builder.AddContent(76, _settings.IngestionBaseUrl);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(77, "\n                ");
            __builder.OpenElement(78, "tr");
            __builder.AddMarkupContent(79, "<td>Enrolled</td>");
            __builder.OpenElement(80, "td");
            // A null EnrolledAt renders an empty cell, whereas a null LastUploadAt on the next row
            // falls back to the text "never".
            __builder.AddContent(81, _settings.EnrolledAt?.ToLocalTime().ToString("g"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(82, "\n                ");
            __builder.OpenElement(83, "tr");
            __builder.AddMarkupContent(84, "<td>Last upload</td>");
            __builder.OpenElement(85, "td");
            __builder.AddContent(86, _settings.LastUploadAt?.ToLocalTime().ToString("g") ?? "never");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(87, "\n\n        ");
            __builder.OpenElement(88, "div");
            __builder.AddAttribute(89, "class", "form-row");
            __builder.AddAttribute(90, "style", "margin-top:12px");
            __builder.OpenElement(91, "label");
            __builder.OpenElement(92, "input");
            __builder.AddAttribute(93, "type", "checkbox");
            // The checkbox is not two-way bound. Its checked state always comes from _settings,
            // and ToggleSync persists the change and reloads, so the box reflects stored settings
            // rather than the click itself.
            __builder.AddAttribute(94, "checked", _settings.SyncEnabled);
            __builder.AddAttribute(95, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, ToggleSync));
            __builder.CloseElement();
            __builder.AddMarkupContent(96, "\n                Upload derived activity features to the cloud");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(97, "\n        ");
            __builder.OpenElement(98, "div");
            __builder.AddAttribute(99, "class", "form-row");
            __builder.OpenElement(100, "span");
            __builder.AddAttribute(101, "class", "pill");
            __builder.AddContent(102, _pending);
            __builder.AddContent(103, " pending");
            __builder.CloseElement();
            __builder.AddMarkupContent(104, "\n            ");
            __builder.OpenElement(105, "span");
            __builder.AddAttribute(106, "class", "pill");
            __builder.AddContent(107, _uploaded);
            __builder.AddContent(108, " uploaded");
            __builder.CloseElement();
            __builder.AddMarkupContent(109, "\n            ");
            __builder.OpenElement(110, "button");
            __builder.AddAttribute(111, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, UploadNow));
            // Manual upload needs both an idle page and uploads enabled. With sync off the button
            // is disabled even if envelopes are pending.
            __builder.AddAttribute(112, "disabled", _busy || !_settings.SyncEnabled);
            __builder.AddContent(113, "Upload now");
            __builder.CloseElement();
            __builder.AddMarkupContent(114, "\n            ");
            __builder.OpenElement(115, "button");
            __builder.AddAttribute(116, "class", "secondary");
            __builder.AddAttribute(117, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RefreshLicence));
            __builder.AddAttribute(118, "disabled", _busy);
            __builder.AddContent(119, "Refresh licence from server");
            __builder.CloseElement();
            __builder.AddMarkupContent(120, "\n            ");
            __builder.OpenElement(121, "button");
            __builder.AddAttribute(122, "class", "secondary");
            __builder.AddAttribute(123, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Disconnect));
            __builder.AddAttribute(124, "disabled", _busy);
            __builder.AddContent(125, "Disconnect");
            __builder.CloseElement();
            if (_message is not null)
            {
                __builder.OpenElement(126, "span");
                __builder.AddAttribute(127, "class", "note");
                __builder.AddContent(128, _message);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(129, "div");
            __builder.AddAttribute(130, "class", "panel");
            __builder.AddMarkupContent(131, "<h3>Phone companion</h3>\n        ");
            __builder.AddMarkupContent(132, "<p class=\"note\">\n            Pair the IxleVel phone app to review your day and log time away from the keyboard —\n            calls, meetings, travel. Everything between the phone and this computer is\n            <strong>end-to-end encrypted</strong> with a key only the two devices hold; the cloud\n            relays sealed messages it cannot read.\n        </p>");
            // Three companion states follow: no pairing offers to start one, an incomplete pairing
            // shows the QR and waits, and a complete pairing shows the phone details and options.
            if (_pairing is null)
            {
                __builder.OpenElement(133, "div");
                __builder.AddAttribute(134, "class", "form-row");
                __builder.AddMarkupContent(135, "<label>Enrolment code (optional)</label>\n                ");
                __builder.OpenElement(136, "input");
                __builder.AddAttribute(137, "placeholder", "lets the phone enrol from the same scan");
                __builder.AddAttribute(138, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_pairEnrolmentCode));
                __builder.AddAttribute(139, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => _pairEnrolmentCode = __value, _pairEnrolmentCode), _pairEnrolmentCode));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(140, "\n            ");
                __builder.OpenElement(141, "div");
                __builder.AddAttribute(142, "class", "form-row");
                __builder.OpenElement(143, "button");
                __builder.AddAttribute(144, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, BeginPairing));
                __builder.AddAttribute(145, "disabled", _busy);
                __builder.AddContent(146, "Pair a phone");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (!_pairing.IsComplete)
            {
                __builder.AddMarkupContent(147, "<p class=\"note\">Scan this code with the IxleVel app. Waiting for the phone…</p>");
                // The image appears only once SetQr has produced a data URI. The details block
                // below shows the raw pairing text as a fallback for manual entry.
                if (_qrDataUri is not null)
                {
                    __builder.OpenElement(148, "img");
                    __builder.AddAttribute(149, "class", "qr");
                    __builder.AddAttribute(150, "src", _qrDataUri);
                    __builder.AddAttribute(151, "alt", "Pairing QR code");
                    __builder.AddAttribute(152, "width", "260");
                    __builder.AddAttribute(153, "height", "260");
                    __builder.CloseElement();
                }
                __builder.OpenElement(154, "details");
                __builder.AddMarkupContent(155, "<summary class=\"note\">Can\'t scan? Show the pairing text</summary>\n                ");
                __builder.OpenElement(156, "pre");
                __builder.AddAttribute(157, "class", "envelope");
                __builder.AddContent(158, _qrText);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(159, "\n            ");
                __builder.OpenElement(160, "div");
                __builder.AddAttribute(161, "class", "form-row");
                __builder.OpenElement(162, "button");
                // "Check now" and the later "Sync now" both call SyncCompanion. While waiting, the
                // sync is what detects the phone's reply and completes the pairing.
                __builder.AddAttribute(163, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SyncCompanion));
                __builder.AddAttribute(164, "disabled", _busy);
                __builder.AddContent(165, "Check now");
                __builder.CloseElement();
                __builder.AddMarkupContent(166, "\n                ");
                __builder.OpenElement(167, "button");
                __builder.AddAttribute(168, "class", "secondary");
                __builder.AddAttribute(169, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Unpair));
                __builder.AddAttribute(170, "disabled", _busy);
                __builder.AddContent(171, "Cancel pairing");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(172, "table");
                __builder.AddAttribute(173, "class", "segments");
                __builder.OpenElement(174, "tbody");
                __builder.OpenElement(175, "tr");
                __builder.AddMarkupContent(176, "<td>Phone</td>");
                __builder.OpenElement(177, "td");
                // Falls back to the word "phone" when the phone reported no name; the device id is
                // shown beside it in either case.
                __builder.AddContent(178, _pairing.PhoneName ?? "phone");
                __builder.AddContent(179, " ");
                __builder.OpenElement(180, "span");
                __builder.AddAttribute(181, "class", "note");
                __builder.AddContent(182, "(");
                __builder.AddContent(183, _pairing.PhoneDeviceId);
                __builder.AddContent(184, ")");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(185, "\n                ");
                __builder.OpenElement(186, "tr");
                __builder.AddMarkupContent(187, "<td>Last sync</td>");
                __builder.OpenElement(188, "td");
                __builder.AddContent(189, _pairing.LastSyncAt?.ToLocalTime().ToString("g") ?? "never");
                __builder.CloseElement();
                __builder.CloseElement();
                // The error row is rendered only when the pairing holds a last error, so a
                // successful sync that clears it removes the row after Load.
                if (_pairing.LastError is not null)
                {
                    __builder.OpenElement(190, "tr");
                    __builder.AddMarkupContent(191, "<td>Last error</td>");
                    __builder.OpenElement(192, "td");
                    __builder.AddContent(193, _pairing.LastError);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(194, "\n            ");
                __builder.OpenElement(195, "div");
                __builder.AddAttribute(196, "class", "form-row");
                __builder.OpenElement(197, "label");
                __builder.OpenElement(198, "input");
                __builder.AddAttribute(199, "type", "checkbox");
                // Shows the title-sharing preference stored on the pairing. ToggleTitles writes it
                // through the companion service and reloads, so the box tracks the stored value.
                __builder.AddAttribute(200, "checked", _pairing.IncludeTitles);
                __builder.AddAttribute(201, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, ToggleTitles));
                __builder.CloseElement();
                __builder.AddMarkupContent(202, "\n                    Include window titles in the phone\'s timeline (off by default)");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(203, "\n            ");
                __builder.OpenElement(204, "div");
                __builder.AddAttribute(205, "class", "form-row");
                __builder.OpenElement(206, "button");
                __builder.AddAttribute(207, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SyncCompanion));
                __builder.AddAttribute(208, "disabled", _busy);
                __builder.AddContent(209, "Sync now");
                __builder.CloseElement();
                __builder.AddMarkupContent(210, "\n                ");
                __builder.OpenElement(211, "button");
                __builder.AddAttribute(212, "class", "secondary");
                __builder.AddAttribute(213, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Unpair));
                __builder.AddAttribute(214, "disabled", _busy);
                __builder.AddContent(215, "Unpair");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.OpenElement(216, "div");
            __builder.AddAttribute(217, "class", "panel");
            __builder.AddMarkupContent(218, "<h3>Shared activity model</h3>\n        ");
            __builder.AddMarkupContent(219, "<p class=\"note\">\n            An optional, generic model learned across IxleVel customers that helps suggest what you\n            were working on. It downloads only when uploads are enabled, is\n            <strong>signature-verified before use</strong>, and contributes only the lowest-priority\n            suggestion — your manual labels and rules always take precedence.\n        </p>\n        ");
            __builder.OpenElement(220, "table");
            __builder.AddAttribute(221, "class", "segments");
            __builder.OpenElement(222, "tbody");
            __builder.OpenElement(223, "tr");
            __builder.AddMarkupContent(224, "<td>Current model</td>");
            __builder.OpenElement(225, "td");
            // CurrentVersion is null until a model has been loaded, shown here as "none
            // downloaded".
            __builder.AddContent(226, SharedModel.CurrentVersion ?? "none downloaded");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(227, "\n        ");
            __builder.OpenElement(228, "div");
            __builder.AddAttribute(229, "class", "form-row");
            __builder.OpenElement(230, "button");
            __builder.AddAttribute(231, "class", "secondary");
            __builder.AddAttribute(232, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RefreshSharedModel));
            // Fetching the shared model is disabled while uploads are off, matching the panel text
            // that it downloads only when uploads are enabled.
            __builder.AddAttribute(233, "disabled", _busy || !_settings.SyncEnabled);
            __builder.AddContent(234, "Get latest shared model");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(235, "\n\n        ");
            __builder.AddMarkupContent(236, "<h3 style=\"margin-top:16px\">How your data is handled</h3>\n        ");
            __builder.AddMarkupContent(237, "<p class=\"note\">We use these terms precisely — not everything here is \"anonymous\":</p>\n        ");
            __builder.AddMarkupContent(238, "<ul class=\"note\"><li><strong>Local-only</strong> — window titles, filenames, URLs and your keystroke counts never leave this machine.</li>\n            <li><strong>Pseudonymised</strong> — when you upload, your tenant is an opaque token; it is not your name, but it is not anonymous either.</li>\n            <li><strong>Aggregated</strong> — the shared model is built from many customers\' features combined, with per-customer contribution limits.</li>\n            <li><strong>De-identified</strong> — only generic, closed-vocabulary features and activity types enter the shared model; single-customer patterns are suppressed.</li>\n            <li><strong>Differentially private</strong> — <em>not currently applied</em> (no privacy budget is in force); we won\'t claim it until it is.</li></ul>");
            __builder.CloseElement();
            __builder.OpenElement(239, "div");
            __builder.AddAttribute(240, "class", "panel");
            __builder.AddMarkupContent(241, "<h3>Exactly what is queued to upload</h3>\n        ");
            __builder.AddMarkupContent(242, "<p class=\"note\">These are the complete, verbatim payloads that would be sent — derived features only.</p>");
            // The preview holds at most five payloads (see Load), so a large queue still shows
            // only those five while the pill shows the full count.
            if (_preview.Count == 0)
            {
                __builder.AddMarkupContent(243, "<p class=\"empty\">Nothing queued. Envelopes are produced as you work (when sync is on).</p>");
            }
            else
            {
                // Each queued envelope string is pretty-printed for display. A payload that fails
                // to parse is shown verbatim rather than breaking the render.
                foreach (var e in _preview)
                {
                    __builder.OpenElement(244, "pre");
                    __builder.AddAttribute(245, "class", "envelope");
                    __builder.AddContent(246, Pretty(e));
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Runs once before the first render, after injected services are set, so the fields hold real
    /// data when BuildRenderTree first runs.
    /// </summary>
    protected override void OnInitialized()
    {
        Load();
    }

    /// <summary>
    /// Re-reads every displayed value from the services and replaces the fields wholesale. Handlers
    /// call it last so the page reflects what was actually stored, not what the handler assumed.
    /// </summary>
    private void Load()
    {
        _settings = CloudRepo.GetSettings();
        _pending = CloudRepo.PendingCount();
        _uploaded = CloudRepo.UploadedCount();
        // Takes up to five pending entries and keeps only their envelope JSON for the preview.
        _preview = CloudRepo.GetPending(5).Select(p => p.EnvelopeJson).ToList();
        _pairing = Companion.CurrentPairing;
        // Matches only a non-null pairing that is not yet complete. If the page opens fresh while
        // a pairing is already under way, _qrText is null, so the pending pairing text is fetched
        // and the QR rebuilt.
        if (_pairing is { IsComplete: false })
        {
            if (_qrText is null)
            {
                // Passes no enrolment code here, since the user's optional code is only known when
                // BeginPairing is called from this page.
                SetQr(Companion.GetPendingPairingText(null, Environment.MachineName));
            }
        }
        else
        {
            // Either no pairing or a completed one: the QR is no longer needed, so both its text
            // and its image are dropped.
            SetQr(null);
        }
    }

    /// <summary>
    /// A null result from BeginPairing is treated as "not enrolled" and returns without reloading.
    /// On success SetQr runs before Load, so Load sees _qrText already set and keeps this exact
    /// text instead of fetching it again.
    /// </summary>
    private void BeginPairing()
    {
        var text = Companion.BeginPairing(_pairEnrolmentCode, Environment.MachineName);
        if (text is null)
        {
            _message = "Connect this device to the cloud first.";
            return;
        }
        SetQr(text);
        _message = "Scan the code with the IxleVel phone app.";
        Load();
    }

    /// <summary>
    /// Rebuilds the QR image from the text, or clears both fields when the text is null. The PNG is
    /// produced in memory on each call.
    /// </summary>
    private void SetQr(string? text)
    {
        _qrText = text;
        if (text is null)
        {
            _qrDataUri = null;
            return;
        }
        using var generator = new QRCodeGenerator();
        // Error-correction level M lets a scanner recover from roughly fifteen percent of damaged
        // modules, trading some capacity for tolerance of glare on a screen.
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // Six pixels per module, with the quiet-zone border drawn. For example, a 33-module code
        // plus four modules of quiet zone on each side is 41 × 6 = 246 pixels, which the img tag
        // then scales to 260.
        var png = new PngByteQRCode(data).GetGraphic(6, true);
        _qrDataUri = "data:image/png;base64," + Convert.ToBase64String(png);
    }

    /// <summary>
    /// Serves both "Check now" while waiting and "Sync now" once paired. The message prefers the
    /// error, then a completed pairing, then counts of received entries and sent digests.
    /// </summary>
    private async Task SyncCompanion()
    {
        _busy = true;
        _message = "Syncing with the phone…";
        var outcome = await Companion.SyncAsync(default);
        _message = outcome.Error
            ?? (outcome.PairingCompleted
                ? "Paired with " + (Companion.CurrentPairing?.PhoneName ?? "the phone") + "."
                : $"Synced — {outcome.EntriesApplied} entries received, {outcome.DigestsSent} digest(s) sent.");
        _busy = false;
        Load();
    }

    /// <summary>
    /// Clears the QR explicitly as well as through Load, so _qrText is null and a later pairing
    /// gets a fresh code.
    /// </summary>
    private void Unpair()
    {
        Companion.Unpair();
        SetQr(null);
        _message = "Phone unpaired. Time already logged from it stays on this computer.";
        Load();
    }

    private void ToggleTitles(ChangeEventArgs e)
    {
        // A null event value is treated as false, turning titles off. The new value is stored
        // through the companion service before Load re-reads the pairing.
        Companion.SetIncludeTitles((bool)(e.Value ?? false));
        Load();
    }

    /// <summary>
    /// Normalises the inputs before enrolling. Trim removes surrounding spaces, and TrimEnd removes
    /// every trailing slash, so a URL ending in "//" loses both slashes.
    /// </summary>
    private async Task Enrol()
    {
        _busy = true;
        _message = "Connecting…";
        var serverUrl = _serverUrl.Trim().TrimEnd('/');
        // A blank or whitespace override makes ingestion use the normalised server URL, so
        // single-host setups need only the one field.
        var ingestionUrl = string.IsNullOrWhiteSpace(_ingestionOverride) ? serverUrl : _ingestionOverride.Trim().TrimEnd('/');
        var ok = await Coordinator.EnrolAsync(serverUrl, ingestionUrl, _code.Trim(), _deviceName.Trim(), default);
        // The coordinator reports success as a bool. On success Load re-reads settings, and the
        // page switches to the enrolled layout once they report enrolment.
        _message = ok ? "Connected. Enable uploads below when ready." : "Enrolment failed — check the code and URL.";
        _busy = false;
        Load();
    }

    /// <summary>
    /// Reads the stored settings afresh rather than using _settings. The with-expression copies
    /// them and changes only SyncEnabled, so other fields written since the last Load are
    /// preserved.
    /// </summary>
    private void ToggleSync(ChangeEventArgs e)
    {
        var enabled = (bool)(e.Value ?? false);
        CloudRepo.SaveSettings(CloudRepo.GetSettings() with { SyncEnabled = enabled });
        _message = enabled ? "Uploads enabled." : "Uploads paused. Nothing will be sent.";
        Load();
    }

    /// <summary>
    /// Uploads whatever the coordinator treats as pending. An error message from the outcome wins
    /// over the uploaded count, and Load then refreshes both pills and the preview.
    /// </summary>
    private async Task UploadNow()
    {
        _busy = true;
        _message = "Uploading…";
        var outcome = await Coordinator.UploadPendingAsync(default);
        _message = outcome.Error ?? $"Uploaded {outcome.Uploaded} envelope(s).";
        _busy = false;
        Load();
    }

    /// <summary>
    /// Reload runs even when no version came back, so the displayed CurrentVersion always matches
    /// whatever the model service now holds.
    /// </summary>
    private async Task RefreshSharedModel()
    {
        _busy = true;
        _message = "Fetching shared model…";
        var version = await Coordinator.RefreshSharedModelAsync(default);
        SharedModel.Reload();
        _message = version is null ? "No shared model available yet (or uploads are off)." : "Shared model updated to " + version + ".";
        _busy = false;
        Load();
    }

    /// <summary>
    /// Three outcomes are possible: the server has no licence, the returned key installs, or it
    /// fails to install. Packs are read only after a successful install, so the list reflects the
    /// new licence.
    /// </summary>
    private async Task RefreshLicence()
    {
        _busy = true;
        _message = "Contacting licence server…";
        var key = await Coordinator.RefreshLicenceAsync(default);
        if (key is null)
        {
            _message = "No licence available from the server.";
        }
        else if (Licence.InstallKey(key))
        {
            var packs = Packs.EntitledPacks();
            _message = "Licence refreshed from server and applied."
                + (packs.Count > 0
                    ? " Packs: " + string.Join(", ", packs.Select(p => p.DisplayName)) + " — reload the page to see them in the menu."
                    : "");
        }
        else
        {
            _message = "Server returned a licence but it could not be applied.";
        }
        _busy = false;
        Load();
    }

    /// <summary>
    /// Overwrites stored settings with the defaults and empties the upload queue, so Load then
    /// shows zero pending and an empty preview.
    /// </summary>
    private void Disconnect()
    {
        CloudRepo.SaveSettings(CloudSettings.Default);
        CloudRepo.ClearQueue();
        _message = "Disconnected. Queue cleared.";
        Load();
    }

    /// <summary>
    /// Parses and re-serialises with indentation for readability. Any exception, including invalid
    /// JSON, returns the input unchanged.
    /// </summary>
    private static string Pretty(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true });
        }
        catch
        {
            return json;
        }
    }

    /// <summary>
    /// Injected by the container before OnInitialized runs. The default! initialiser only silences
    /// nullable warnings and is never read as a value.
    /// </summary>
    [Inject]
    private PackService Packs { get; set; } = default!;

    [Inject]
    private CompanionSyncService Companion { get; set; } = default!;

    [Inject]
    private SharedModelService SharedModel { get; set; } = default!;

    [Inject]
    private LicenceService Licence { get; set; } = default!;

    [Inject]
    private CloudSyncCoordinator Coordinator { get; set; } = default!;

    [Inject]
    private CloudSyncRepository CloudRepo { get; set; } = default!;

    /// <summary>
    /// Starts at the defaults so the first render, and any render before Load, never dereferences
    /// null settings.
    /// </summary>
    private CloudSettings _settings = CloudSettings.Default;
    /// <summary>
    /// Empty until Load, which makes the preview show its "Nothing queued" text.
    /// </summary>
    private IReadOnlyList<string> _preview = Array.Empty<string>();
    /// <summary>
    /// Starts non-empty, so the URL half of Connect's disabled check already passes and only the
    /// enrolment code gates the button.
    /// </summary>
    private string _serverUrl = "https://sync.example";
    private string _ingestionOverride = "";
    private string _code = "";
    /// <summary>
    /// Prefilled with this machine's name; Enrol sends it trimmed.
    /// </summary>
    private string _deviceName = Environment.MachineName;
    private string _pairEnrolmentCode = "";

    /// <summary>
    /// Supplies the render-mode attribute used on the class. Its Mode always returns
    /// InteractiveServer.
    /// </summary>
    private sealed class __PrivateComponentRenderModeAttribute : RenderModeAttribute
    {
        private static IComponentRenderMode ModeImpl => RenderMode.InteractiveServer;

        public override IComponentRenderMode Mode => ModeImpl;
    }
}
