/*
 * Renders one day of recorded activity as an interactive server-side page, and lets the user label
 * segments. Load fills the private fields (segments, day summary, per-segment labels, label
 * catalog) from the two injected services, and BuildRenderTree draws everything from those fields.
 * Load runs at initialization, on every day change, after each labelling action, and on a
 * 10-second timer loop while today is shown and no segment is targeted for labelling. Clicking an
 * active row in the segment table opens a modal whose choices live in the _modal fields;
 * ApplyLabel or AcceptOffer write through LabellingService and then reload.
 */
using System.Globalization;
using IxleVel.Agent.Core.Browser;
using IxleVel.Agent.Core.Labelling;
using IxleVel.Classification;
using IxleVel.LocalApi.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace IxleVel.LocalApi.Components.Pages;

/// <summary>
/// The page answers at the site root, and the nested attribute declared at the bottom of the class
/// gives it the interactive server render mode.
/// </summary>
[Route("/")]
[Home.InteractiveServerRenderMode]
public class Home : ComponentBase, IDisposable
{
    /// <summary>
    /// Both services are set by component injection before OnInitializedAsync runs; the default!
    /// initializer only silences the nullable warning until then.
    /// </summary>
    [Inject] private LabellingService Labelling { get; set; } = default!;
    [Inject] private TimelineService Timeline { get; set; } = default!;

    /// <summary>
    /// The initial day is taken from the server's local clock when the component is constructed, so
    /// "today" means the host machine's date.
    /// </summary>
    private DateOnly _day = DateOnly.FromDateTime(DateTime.Now);
    /// <summary>
    /// Stays null until the first Load; BuildRenderTree shows the loading text while either this or
    /// _summary is null.
    /// </summary>
    private IReadOnlyList<SegmentDto>? _segments;
    private DaySummaryDto? _summary;
    /// <summary>
    /// Keyed by SegmentId and holding only the shown day's segments; a segment with no entry
    /// renders no label pills (see LabelsFor).
    /// </summary>
    private IReadOnlyDictionary<Guid, IReadOnlyList<SegmentLabelDto>> _labels = new Dictionary<Guid, IReadOnlyList<SegmentLabelDto>>();
    /// <summary>
    /// The full label catalog, used only to fill the modal's grouped label picker.
    /// </summary>
    private IReadOnlyList<Label> _allLabels = [];
    /// <summary>
    /// Disposing this timer in Dispose makes a pending WaitForNextTickAsync return false, which
    /// ends RefreshLoopAsync.
    /// </summary>
    private readonly PeriodicTimer _refresh = new(TimeSpan.FromSeconds(10));

    // Do-it-now modal state.
    private SegmentDto? _labelTarget;
    /// <summary>
    /// Empty means no label is chosen; the Apply button is disabled and ApplyLabel returns early in
    /// that state.
    /// </summary>
    private string _modalLabelId = "";
    /// <summary>
    /// These values must match both the option values of the scope select and the case labels in
    /// ApplyLabel's switch.
    /// </summary>
    private string _modalScope = "single"; // single | bulk_title | rule
    /// <summary>
    /// Prefilled by OpenLabelModal from the window title and used as the TitlePattern for both the
    /// bulk and the rule scope.
    /// </summary>
    private string _modalPattern = "";
    private string? _modalMessage;
    /// <summary>
    /// Set by ApplyLabel from RuleOfferFor; a non-null value shows the "Make this a rule?" panel.
    /// </summary>
    private RuleSuggestion? _modalOffer;

    /// <summary>
    /// The axis starts at the earliest segment hour but never later than 08; a first segment at
    /// 06:40 gives 6, one at 09:15 gives 8, and an empty or unloaded day gives 8.
    /// </summary>
    private int RangeStartHour => _segments is { Count: > 0 }
        ? Math.Min(8, _segments.Min(s => s.StartedAtLocal.Hour))
        : 8;

    /// <summary>
    /// The axis ends one hour past the last end hour, kept between 18 and 23; a last end at 20:30
    /// gives 21, 23:10 gives 24 capped to 23, and 14:00 gives 15 raised to 18.
    /// </summary>
    private int RangeEndHour => _segments is { Count: > 0 }
        ? Math.Max(18, Math.Min(23, _segments.Max(s => s.EndedAtLocal.Hour) + 1))
        : 18;

    /// <summary>
    /// Load is synchronous, so the data is in place before the first render, and the refresh loop
    /// is started without awaiting so initialization can finish.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Load();
        // The discarded task keeps running for the life of the component and only ends when the
        // timer is disposed.
        _ = RefreshLoopAsync();
        await Task.CompletedTask;
    }

    // ---- Markup -----------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals tied to their place in this method and the Render
        // helpers, so the renderer can diff frames; loops reuse the same numbers on every
        // iteration.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "IxleVel — daily timeline")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        RenderHeader(builder);

        // Both fields are set together in Load, so this branch is only taken before the first
        // load.
        if (_summary is null || _segments is null)
        {
            builder.AddMarkupContent(25, "<p>Loading…</p>");
        }
        else
        {
            RenderTiles(builder, _summary);
            RenderTimeline(builder, _segments);
            RenderFamilies(builder, _summary);
            RenderSegmentTable(builder, _segments);
        }

        // The modal is drawn last, after the page content, whenever a segment is targeted.
        if (_labelTarget is not null)
        {
            RenderLabelModal(builder, _labelTarget);
        }
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "header");
        builder.AddMarkupContent(6, "<h1>Daily timeline</h1>\n    ");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "daynav");

        builder.OpenElement(9, "button");
        // Going back has no lower bound; any past day can be reached one step at a time.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeDay(-1)));
        builder.AddMarkupContent(11, "◀");
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n        ");

        builder.OpenElement(13, "strong");
        builder.AddContent(14, _day.ToString("dddd d MMMM yyyy"));
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n        ");

        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeDay(1)));
        // Next is disabled on today (or any later date), so the user cannot move into the future,
        // though Today always jumps back.
        builder.AddAttribute(18, "disabled", _day >= DateOnly.FromDateTime(DateTime.Now));
        builder.AddMarkupContent(19, "▶");
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n        ");

        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "class", "today");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDay(DateOnly.FromDateTime(DateTime.Now))));
        builder.AddContent(24, "Today");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private static void RenderTiles(RenderTreeBuilder builder, DaySummaryDto summary)
    {
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "tiles");
        // Every Tile call reuses sequence numbers 28 to 32 and 37 inside the shared "tiles"
        // element.
        Tile(FormatDuration(summary.TotalActiveSeconds), "active");
        builder.AddMarkupContent(33, "\n        ");
        Tile(FormatDuration(summary.TotalIdleSeconds), "idle");
        builder.AddMarkupContent(34, "\n        ");
        Tile(FormatDuration(summary.LongestFocusSeconds), "longest focus block");
        builder.AddMarkupContent(35, "\n        ");
        // Context switches are a plain count, so they bypass FormatDuration.
        Tile(summary.ContextSwitches.ToString(), "context switches");
        builder.AddMarkupContent(36, "\n        ");
        Tile(FormatDuration(summary.PrivateOrExcludedSeconds), "private / excluded");
        builder.CloseElement();

        void Tile(string value, string label)
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "tile");
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "value");
            builder.AddContent(32, value);
            builder.CloseElement();
            // The label is appended as markup rather than escaped text, so the literal strings
            // passed by the calls above are rendered as written.
            builder.AddMarkupContent(37, "<span class=\"label\">" + label + "</span>");
            builder.CloseElement();
        }
    }

    private void RenderTimeline(RenderTreeBuilder builder, IReadOnlyList<SegmentDto> segments)
    {
        builder.AddMarkupContent(62, "<h2>Timeline</h2>");

        // With no segments, the hour axis, bars and legend are all skipped, and a hint about the
        // agent is shown instead.
        if (segments.Count == 0)
        {
            builder.OpenElement(63, "p");
            builder.AddAttribute(64, "class", "empty");
            builder.AddContent(65, "No activity recorded for this day. Is the IxleVel agent running (");
            builder.AddContent(66, PlatformText.AgentIcon);
            builder.AddContent(67, ")?");
            builder.CloseElement();
            return;
        }

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "timeline-hours");
        // Hour labels run inclusively from start to end hour; with a range of 8 to 18, 11 labels
        // are placed, 08 at 0% and 18 at 10/11 of the width, about 90.9%, leaving the final hour
        // as an unlabelled slot.
        for (var hour = RangeStartHour; hour <= RangeEndHour; hour++)
        {
            builder.OpenElement(70, "span");
            // InvariantCulture keeps a dot as the decimal separator in the CSS value whatever the
            // server culture is.
            builder.AddAttribute(71, "style", "left:" + HourPercent(hour).ToString(CultureInfo.InvariantCulture) + "%");
            builder.AddContent(72, $"{hour:00}");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(73, "\n        ");

        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "timeline");
        foreach (var segment in segments)
        {
            builder.OpenElement(76, "div");
            // The segment's Kind becomes a CSS class, which is how bars pick up the colours shown
            // by the legend swatches.
            builder.AddAttribute(77, "class", "segment " + segment.Kind);
            builder.AddAttribute(78, "style",
                "left:" + Percent(segment.StartedAtLocal).ToString(CultureInfo.InvariantCulture) +
                "%; width:" + WidthPercent(segment).ToString(CultureInfo.InvariantCulture) + "%");
            builder.AddAttribute(79, "title", TooltipFor(segment));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(80, "\n        ");

        builder.AddMarkupContent(81,
            "<div class=\"legend\"><span><i class=\"swatch active\"></i> active</span>\n" +
            "            <span><i class=\"swatch idle\"></i> idle</span>\n" +
            "            <span><i class=\"swatch locked\"></i> locked</span>\n" +
            "            <span><i class=\"swatch private\"></i> private</span>\n" +
            "            <span><i class=\"swatch excluded\"></i> excluded</span>\n" +
            "            <span><i class=\"swatch manual\"></i> logged on phone</span></div>");
    }

    private static void RenderFamilies(RenderTreeBuilder builder, DaySummaryDto summary)
    {
        builder.AddMarkupContent(82, "<h2>Applications</h2>");

        if (summary.Families.Count == 0)
        {
            return;
        }

        // Bars are scaled against the largest family, floored at 1 to avoid dividing by zero;
        // families of 3600 and 900 seconds get widths of 100% and 25%.
        var longest = Math.Max(1, summary.Families.Max(f => f.ActiveSeconds));

        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "families");
        foreach (var family in summary.Families)
        {
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "family-row");

            builder.OpenElement(87, "span");
            builder.AddAttribute(88, "class", "family-name");
            // Family identifiers are shown with underscores turned into spaces.
            builder.AddContent(89, family.Family.Replace('_', ' '));
            builder.CloseElement();
            builder.AddMarkupContent(90, "\n                    ");

            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "family-bar-track");
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "family-bar");
            builder.AddAttribute(95, "style", "width:" + (100d * family.ActiveSeconds / longest).ToString(CultureInfo.InvariantCulture) + "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(96, "\n                    ");

            builder.OpenElement(97, "span");
            builder.AddAttribute(98, "class", "family-time");
            builder.AddContent(99, FormatDuration(family.ActiveSeconds));
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderSegmentTable(RenderTreeBuilder builder, IReadOnlyList<SegmentDto> segments)
    {
        builder.AddMarkupContent(100, "<h2>Segments — click a row to label it</h2>\n    ");
        builder.OpenElement(101, "table");
        builder.AddAttribute(102, "class", "segments");
        builder.AddMarkupContent(103,
            "<thead><tr><th>Start</th><th>End</th><th>Kind</th><th>Application</th><th>Domain</th>" +
            "<th>Working on</th><th>Window title (local only)</th><th>Labels</th><th>Active</th><th>Keys</th></tr></thead>\n        ");
        builder.OpenElement(104, "tbody");

        // The table lists newest segments first, while the timeline bars keep the order returned
        // by the service.
        foreach (var s in segments.OrderByDescending(x => x.StartedAtLocal))
        {
            builder.OpenElement(105, "tr");
            // Every row gets a click handler, but only active rows are marked selectable, matching
            // the check in OpenLabelModal.
            builder.AddAttribute(106, "class", s.Kind + " " + (s.Kind == "active" ? "selectable" : ""));
            // Each foreach iteration has its own s, so every row's lambda opens the modal for that
            // row's segment.
            builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenLabelModal(s)));

            Cell(108, null, s.StartedAtLocal.ToString("HH:mm:ss"));
            Cell(111, null, s.EndedAtLocal.ToString("HH:mm:ss"));
            Cell(114, null, s.Kind);

            builder.OpenElement(117, "td");
            builder.AddContent(118, s.ProcessName ?? "—");
            // The device name is shown only for segments that carry one.
            if (s.Device is not null)
            {
                builder.OpenElement(119, "span");
                builder.AddAttribute(120, "class", "pill device");
                builder.AddAttribute(121, "title", "Recorded on another of your devices");
                builder.AddContent(122, s.Device);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(123, "\n                    ");

            Cell(124, "domain", s.Domain ?? "");
            Cell(128, "domain", s.ResourceName ?? "");
            // Non-active segments show a placeholder here instead of any window title (see
            // ContextDisplay).
            Cell(132, "title", ContextDisplay(s));

            builder.OpenElement(136, "td");
            foreach (var label in LabelsFor(s))
            {
                builder.OpenElement(137, "span");
                builder.AddAttribute(138, "class", "pill " + label.Provenance);
                builder.AddAttribute(139, "title", label.Provenance);
                builder.AddContent(140, label.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(141, "\n                    ");

            Cell(142, null, FormatDuration(s.ActiveSeconds));
            Cell(145, null, s.KeyEvents.ToString());

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // Cell writes the td at sequence, the optional class at sequence + 1, the text at sequence
        // + 2 and the trailing whitespace at sequence + 3.
        void Cell(int sequence, string? cssClass, string text)
        {
            builder.OpenElement(sequence, "td");
            if (cssClass is not null)
            {
                builder.AddAttribute(sequence + 1, "class", cssClass);
            }
            builder.AddContent(sequence + 2, text);
            builder.CloseElement();
            builder.AddMarkupContent(sequence + 3, "\n                    ");
        }
    }

    private void RenderLabelModal(RenderTreeBuilder builder, SegmentDto target)
    {
        builder.OpenElement(147, "div");
        builder.AddAttribute(148, "class", "modal-backdrop");
        // Clicking the backdrop closes the modal.
        builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));

        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "modal");
        // Clicks inside the dialog stop here, so they do not reach the backdrop and close it.
        builder.AddEventStopPropagationAttribute(152, "onclick", true);
        builder.AddMarkupContent(153, "<h3>Label this activity</h3>\n            ");

        builder.OpenElement(154, "p");
        builder.AddAttribute(155, "class", "note");
        builder.AddContent(156, target.StartedAtLocal.ToString("HH:mm"));
        builder.AddMarkupContent(157, "–");
        builder.AddContent(158, target.EndedAtLocal.ToString("HH:mm"));
        builder.AddMarkupContent(159, "\n                · ");
        builder.AddContent(160, target.ProcessName);
        builder.AddMarkupContent(161, " · ");
        // The window title is preferred, falling back to the domain and then to an empty string.
        builder.AddContent(162, target.WindowTitle ?? target.Domain ?? "");
        builder.CloseElement();
        builder.AddMarkupContent(163, "\n            ");

        // Label picker, grouped by label kind.
        builder.OpenElement(164, "div");
        builder.AddAttribute(165, "class", "form-row");
        builder.AddMarkupContent(166, "<label>Label</label>\n                ");
        builder.OpenElement(167, "select");
        // This pairs a formatted value, an onchange binder that writes _modalLabelId, and
        // SetUpdatesAttributeName, so the browser-side value and the field stay in sync.
        builder.AddAttribute(168, "value", BindConverter.FormatValue(_modalLabelId));
        builder.AddAttribute(169, "onchange", EventCallback.Factory.CreateBinder(this, value => _modalLabelId = value, _modalLabelId));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(170, "option");
        // The placeholder has an empty value, so picking it resets _modalLabelId to "" and
        // disables Apply again.
        builder.AddAttribute(171, "value");
        builder.AddMarkupContent(172, "choose…");
        builder.CloseElement();
        // Groups follow the order in which each Kind first appears in the catalog, and each
        // optgroup is titled with the Kind's ToString.
        foreach (var group in _allLabels.GroupBy(l => l.Kind))
        {
            builder.OpenElement(173, "optgroup");
            builder.AddAttribute(174, "label", group.Key.ToString());
            foreach (var label in group)
            {
                builder.OpenElement(175, "option");
                builder.AddAttribute(176, "value", label.LabelId);
                builder.AddContent(177, label.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(178, "\n            ");

        // Scope picker.
        builder.OpenElement(179, "div");
        builder.AddAttribute(180, "class", "form-row");
        builder.AddMarkupContent(181, "<label>Apply to</label>\n                ");
        builder.OpenElement(182, "select");
        builder.AddAttribute(183, "value", BindConverter.FormatValue(_modalScope));
        builder.AddAttribute(184, "onchange", EventCallback.Factory.CreateBinder(this, value => _modalScope = value, _modalScope));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(185, "option");
        builder.AddAttribute(186, "value", "single");
        builder.AddContent(187, "this segment only");
        builder.CloseElement();
        builder.AddMarkupContent(188, "\n                    ");
        builder.OpenElement(189, "option");
        builder.AddAttribute(190, "value", "bulk_title");
        builder.AddContent(191, "all of today's segments with a similar title");
        builder.CloseElement();
        builder.AddMarkupContent(192, "\n                    ");
        builder.OpenElement(193, "option");
        builder.AddAttribute(194, "value", "rule");
        builder.AddContent(195, "create a rule (future + history)");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The pattern field only appears for the bulk and rule scopes; changing the scope
        // re-renders the modal and shows or hides it.
        if (_modalScope != "single")
        {
            builder.OpenElement(196, "div");
            builder.AddAttribute(197, "class", "form-row");
            builder.AddMarkupContent(198, "<label>Title pattern</label>\n                    ");
            builder.OpenElement(199, "input");
            builder.AddAttribute(200, "value", BindConverter.FormatValue(_modalPattern));
            builder.AddAttribute(201, "onchange", EventCallback.Factory.CreateBinder(this, value => _modalPattern = value, _modalPattern));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Actions.
        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "form-row");
        builder.OpenElement(204, "button");
        builder.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyLabel));
        // This mirrors the guard in ApplyLabel, so a click cannot happen without a chosen label.
        builder.AddAttribute(206, "disabled", _modalLabelId.Length == 0);
        builder.AddContent(207, "Apply");
        builder.CloseElement();
        builder.AddMarkupContent(208, "\n                ");
        builder.OpenElement(209, "button");
        builder.AddAttribute(210, "class", "secondary");
        builder.AddAttribute(211, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        builder.AddContent(212, "Cancel");
        builder.CloseElement();
        if (_modalMessage is not null)
        {
            builder.OpenElement(213, "span");
            builder.AddAttribute(214, "class", "note");
            builder.AddContent(215, _modalMessage);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The offer panel sits inside the modal and stays until it is accepted, dismissed, or the
        // modal is reopened.
        if (_modalOffer is not null)
        {
            builder.OpenElement(216, "div");
            builder.AddAttribute(217, "class", "offer");
            builder.AddMarkupContent(218, "<strong>Make this a rule?</strong>\n                    ");
            builder.OpenElement(219, "p");
            builder.AddAttribute(220, "class", "note");
            builder.AddContent(221, _modalOffer.Explanation);
            builder.AddContent(222, " A rule would label it automatically from now on, and label past activity too.");
            builder.CloseElement();
            builder.AddMarkupContent(223, "\n                    ");
            builder.OpenElement(224, "div");
            builder.AddAttribute(225, "class", "form-row");
            builder.OpenElement(226, "button");
            builder.AddAttribute(227, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptOffer));
            builder.AddContent(228, "Create rule: ");
            builder.AddContent(229, _modalOffer.Name);
            builder.CloseElement();
            builder.AddMarkupContent(230, "\n                        ");
            builder.OpenElement(231, "button");
            builder.AddAttribute(232, "class", "secondary");
            // "Not now" clears only the offer; the modal and its message stay open.
            builder.AddAttribute(233, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _modalOffer = null));
            builder.AddContent(234, "Not now");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    // Poll while the page is open — but never on a past day (it cannot change), and never underneath
    // an open labelling modal (the list would reorder and move the click target). A reload after the
    // modal closes picks the refresh loop back up.
    private async Task RefreshLoopAsync()
    {
        try
        {
            while (await _refresh.WaitForNextTickAsync())
            {
                if (_day != DateOnly.FromDateTime(DateTime.Now) || _labelTarget is not null)
                {
                    // Skipping still waits for the next tick, so polling resumes by itself once
                    // the conditions clear.
                    continue;
                }

                Load();
                // Timer ticks are not UI events and do not re-render the component by themselves,
                // so StateHasChanged is sent through InvokeAsync to run on the renderer's
                // dispatcher.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Load()
    {
        Labelling.ApplyRulesToDay(_day); // rules apply retroactively as data arrives
        _segments = Timeline.GetDay(_day);
        _summary = Timeline.GetDaySummary(_day);
        // Labels are fetched only for the ids of the segments just loaded, so the map always
        // matches _segments.
        _labels = Labelling.GetLabelsFor(_segments.Select(s => s.SegmentId));
        _allLabels = Labelling.Catalog.GetLabels();
    }

    /// <summary>
    /// Segments with no stored labels get an empty list, so the table cell simply stays empty.
    /// </summary>
    private IReadOnlyList<SegmentLabelDto> LabelsFor(SegmentDto s) =>
        _labels.TryGetValue(s.SegmentId, out var labels) ? labels : [];

    private string ContextDisplay(SegmentDto s) => s.Kind == "active"
        ? (s.WindowTitle ?? "")
        : "(no detail stored)";

    private void OpenLabelModal(SegmentDto s)
    {
        // Only active segments can be labelled; clicks on other rows do nothing.
        if (s.Kind != "active")
        {
            return;
        }

        // Setting a target both shows the modal and pauses the refresh loop, and every modal field
        // is reset so choices from an earlier segment do not carry over.
        _labelTarget = s;
        _modalLabelId = "";
        _modalScope = "single";
        // The title is passed through BrowserWindowTitle.Clean, cut at its last " - " by Trimmed,
        // and wrapped in asterisks; a cleaned title of "Pull Request #12 - GitHub" becomes "*Pull
        // Request #12*". A null title leaves the pattern empty.
        _modalPattern = s.WindowTitle is null ? "" : "*" + Trimmed(BrowserWindowTitle.Clean(s.WindowTitle)) + "*";
        _modalMessage = null;
        _modalOffer = null;
    }

    // Accept an ambient offer: the rule is created and applied to past segments.
    private void AcceptOffer()
    {
        if (_modalOffer is null)
        {
            return;
        }

        // The returned count of past segments labelled by the new rule feeds the message.
        var labelled = Labelling.AcceptRuleSuggestion(_modalOffer);
        _modalMessage = $"Rule created; {labelled} past segment(s) labelled.";
        _modalOffer = null;
        // The modal stays open because _labelTarget is kept, and the reload shows the rule's
        // labels in the table.
        Load();
    }

    // Trailing page names are noise: "Pull Request #12 - GitHub" should bulk on "…#12".
    private static string Trimmed(string title)
    {
        // The last separator is used and one at index 0 is not cut; "Docs - Part 2 - Wiki" gives
        // "Docs - Part 2", and a title without " - " is returned unchanged.
        var dash = title.LastIndexOf(" - ", StringComparison.Ordinal);
        return dash > 0 ? title.Substring(0, dash) : title;
    }

    private void ApplyLabel()
    {
        if (_labelTarget is null || _modalLabelId.Length == 0)
        {
            return;
        }

        // A scope value matching no case assigns nothing and leaves the message untouched, but the
        // offer is still computed below.
        switch (_modalScope)
        {
            case "single":
                Labelling.AssignManual(_labelTarget.SegmentId, _modalLabelId);
                _modalMessage = "Labelled.";
                break;

            case "bulk_title":
                // The bulk assignment is limited to the currently shown day, matching the "today's
                // segments" wording of the option.
                var n = Labelling.AssignBulk(_day, new RulePredicate(TitlePattern: _modalPattern), _modalLabelId);
                _modalMessage = $"Labelled {n} segment(s).";
                break;

            case "rule":
                // The rule is named from its pattern and applied to history; the first tuple
                // element is discarded and only the retroactive count is reported.
                var (_, retroactive) = Labelling.CreateRule($"Auto: {_modalPattern}", new RulePredicate(TitlePattern: _modalPattern), _modalLabelId, applyToHistory: true);
                _modalMessage = $"Rule created; {retroactive} historical segment(s) labelled.";
                break;
        }

        // A single manual label can tip into "make this a rule"; a rule/bulk choice already did so.
        _modalOffer = _modalScope == "rule" ? null : Labelling.RuleOfferFor(_day, _labelTarget.SegmentId, _modalLabelId);

        // The reload runs after the assignment so that the label pills and summary reflect it,
        // while the modal stays open to show the message and any offer.
        Load();
    }

    private void CloseModal()
    {
        // Clearing the target hides the modal and lets the refresh loop load again; the other
        // modal fields are left as they are until the next OpenLabelModal resets them.
        _labelTarget = null;
        StateHasChanged();
    }

    private void ChangeDay(int delta) => SetDay(_day.AddDays(delta));

    private void SetDay(DateOnly day)
    {
        // Changing the day reloads at once but leaves any modal target as it is.
        _day = day;
        Load();
    }

    // ---- Timeline geometry ------------------------------------------------

    private double Percent(DateTimeOffset t)
    {
        // Only the time of day is used, mapped onto the span from the start hour to the end of the
        // last hour and clamped to 0 to 100; with a range of 8 to 18 the span is 28800 to 68400
        // seconds, so 13:00:00 (46800) lands at 18000/39600, about 45.45%.
        var start = RangeStartHour * 3600.0;
        var end = (RangeEndHour + 1) * 3600.0;
        var sec = t.Hour * 3600 + t.Minute * 60 + t.Second;
        return Math.Clamp((sec - start) / (end - start) * 100.0, 0, 100);
    }

    private double HourPercent(int hour)
    {
        var start = RangeStartHour * 3600.0;
        var end = (RangeEndHour + 1) * 3600.0;
        // Unlike Percent this is not clamped, but RenderTimeline only passes hours inside the
        // range.
        return (hour * 3600.0 - start) / (end - start) * 100.0;
    }

    /// <summary>
    /// A minimum width keeps very short segments visible; 30 seconds in an 11-hour range is about
    /// 0.076%, which is raised to 0.15%.
    /// </summary>
    private double WidthPercent(SegmentDto s) => Math.Max(0.15, Percent(s.EndedAtLocal) - Percent(s.StartedAtLocal));

    /// <summary>
    /// The tooltip puts the window title on a second line, and the domain part is left out when
    /// there is no domain.
    /// </summary>
    private static string TooltipFor(SegmentDto s) =>
        $"{s.StartedAtLocal:HH:mm:ss}–{s.EndedAtLocal:HH:mm:ss}  {s.Kind}  {s.ProcessName}" +
        (s.Domain is null ? "" : "  ·  " + s.Domain) + "\n" + s.WindowTitle;

    /// <summary>
    /// Only the two largest units are shown: 3725 gives "1h 2m" (seconds dropped), 125 gives "2m
    /// 5s", and 45 gives "45s".
    /// </summary>
    private static string FormatDuration(int seconds)
    {
        if (seconds >= 3600)
        {
            return $"{seconds / 3600}h {seconds % 3600 / 60}m";
        }

        if (seconds >= 60)
        {
            return $"{seconds / 60}m {seconds % 60}s";
        }

        return $"{seconds}s";
    }

    /// <summary>
    /// Disposing the timer is what ends the background refresh loop when the page goes away.
    /// </summary>
    public void Dispose() => _refresh.Dispose();

    /// <summary>
    /// A private nested attribute can still be applied to its containing class, which is how Home
    /// receives the interactive server render mode.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
