/*
 * Lets the user review one day's reconstructed time drafts and edit their hours, billable flag and
 * narrative, then export them as CSV or push them to the Lorrara feed. Load pulls the day from
 * BillableTimeService into mutable EntryVm copies plus the gap list. Every edit goes through
 * SetHours, SetBillable or the narrative handler, and hour and billable edits then call Recompute
 * to refresh the two totals. Export and send both read the in-memory copies, so edits reach the
 * outputs without being stored. Without the billable-time pack, initialisation loads nothing and
 * the page shows only the add-on notice.
 */
using System.Globalization;
using IxleVel.Integrations.Lorrara;
using IxleVel.LocalApi.Services;
using IxleVel.Packs.Legal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace IxleVel.LocalApi.Components.Pages;

// Review/edit surface for reconstructed billable time. Edits are kept in memory for the
// selected day and the totals are recomputed live.
[Route("/time")]
[Time.InteractiveServerMode]
public class Time : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private LorraraFeedClient Feed { get; set; } = null!;
    [Inject] private LorraraSettingsStore Lorrara { get; set; } = null!;
    [Inject] private BillableTimeService Billable { get; set; } = null!;
    [Inject] private PackService Packs { get; set; } = null!;

    /// <summary>
    /// Starts at today's local date; changing it through OnDate reloads the list and discards edits
    /// made for the previous day.
    /// </summary>
    private DateOnly _date = DateOnly.FromDateTime(DateTime.Now);
    private double _billableTotal;
    private double _total;
    /// <summary>
    /// Load clears and refills this list, so edits last only until the next load.
    /// </summary>
    private readonly List<EntryVm> _entries = [];
    private IReadOnlyList<TimeGap> _gaps = [];
    /// <summary>
    /// Read once at initialisation; the send button appears only when the stored settings report
    /// complete.
    /// </summary>
    private bool _lorraraConfigured;
    private bool _sending;
    private string? _pushMessage;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Time — IxleVel")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<h1>Billable time</h1>");

        // Checked in the render as well as in OnInitialized, so a missing pack shows the notice
        // instead of an empty table.
        if (!Packs.HasBillableTimePack())
        {
            builder.AddMarkupContent(5,
                "<div class=\"panel\"><h3>Billable time — add-on pack</h3>\n" +
                "        <p class=\"note\">\n" +
                "            Reconstruct your day into draft time entries by client/matter/ticket — in 0.1-hour units\n" +
                "            with editable narratives, without reading any document content. This is an add-on pack\n" +
                "            (Lawyer or MSP); enable it on your subscription to unlock this page.\n" +
                "        </p></div>");
            return;
        }

        RenderToolbar(builder);

        if (_entries.Count == 0)
            builder.AddMarkupContent(42, "<div class=\"panel\"><p class=\"empty\">No activity to bill for this day.</p></div>");
        else
            RenderEntries(builder);

        if (_gaps.Count > 0)
            RenderGaps(builder);
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "panel");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "form-row");

        builder.OpenElement(10, "label");
        builder.AddMarkupContent(11, "Day\n                ");
        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "type", "date");
        // A date input takes its value as yyyy-MM-dd regardless of culture.
        builder.AddAttribute(14, "value", _date.ToString("yyyy-MM-dd"));
        builder.AddAttribute(15, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnDate(e.Value?.ToString())));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(16, "\n            ");
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "pill");
        // Totals come from Recompute and are formatted to one decimal in the current culture.
        builder.AddContent(19, "Billable " + _billableTotal.ToString("0.0") + "h");
        builder.CloseElement();

        builder.AddMarkupContent(22, "\n            ");
        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", "pill");
        builder.AddContent(25, "Total " + _total.ToString("0.0") + "h");
        builder.CloseElement();

        builder.AddMarkupContent(28, "\n            ");
        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportCsv));
        builder.AddAttribute(31, "disabled", _entries.Count == 0);
        builder.AddContent(32, "Export CSV");
        builder.CloseElement();

        if (_lorraraConfigured)
        {
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendToLorrara));
            // Disabled while a send is in flight, so a second click cannot push the same day
            // twice.
            builder.AddAttribute(35, "disabled", _entries.Count == 0 || _sending);
            builder.AddContent(36, _sending ? "Sending…" : "Send to LorraraManager");
            builder.CloseElement();
        }

        if (_pushMessage != null)
        {
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "note");
            builder.AddContent(39, _pushMessage);
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.AddMarkupContent(40, "\n        ");
        builder.AddMarkupContent(41,
            "<p class=\"note\">Drafts are reconstructed from your activity. Edit the narrative, hours and\n" +
            "            billable flag before you export — nothing here is derived from document content.</p>");
        builder.CloseElement();
    }

    private void RenderEntries(RenderTreeBuilder builder)
    {
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "panel");
        builder.OpenElement(45, "table");
        builder.AddAttribute(46, "class", "segments");
        builder.AddMarkupContent(47,
            "<thead><tr><th>Matter</th><th>Activity</th><th>Time</th><th>Hours</th><th>Bill?</th><th>Narrative</th></tr></thead>\n                ");
        builder.OpenElement(48, "tbody");

        // Each row's handlers capture their own entry, so an edit lands on that row's view model.
        foreach (var entry in _entries)
        {
            builder.OpenElement(49, "tr");
            // Non-billable rows are dimmed but still count towards the total.
            builder.AddAttribute(50, "class", entry.Billable ? "" : "muted-row");

            builder.OpenElement(51, "td");
            builder.AddContent(52, entry.MatterId ?? "(unassigned)");
            builder.CloseElement();

            builder.OpenElement(54, "td");
            builder.AddContent(55, entry.Activity);
            builder.CloseElement();

            builder.OpenElement(57, "td");
            builder.AddContent(58, entry.Start.ToString("HH:mm"));
            builder.AddMarkupContent(59, "–");
            builder.AddContent(60, entry.End.ToString("HH:mm"));
            builder.CloseElement();

            builder.OpenElement(62, "td");
            builder.OpenElement(63, "input");
            builder.AddAttribute(64, "type", "number");
            builder.AddAttribute(65, "step", "0.1");
            builder.AddAttribute(66, "min", "0");
            builder.AddAttribute(67, "style", "width:5rem");
            // Invariant culture gives the decimal point the number input expects, e.g. 1.5 rather
            // than 1,5, and matches the invariant parse in SetHours.
            builder.AddAttribute(68, "value", entry.Hours.ToString(CultureInfo.InvariantCulture));
            builder.AddAttribute(69, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetHours(entry, e.Value?.ToString())));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(71, "td");
            builder.OpenElement(72, "input");
            builder.AddAttribute(73, "type", "checkbox");
            builder.AddAttribute(74, "checked", entry.Billable);
            // For a checkbox change event e.Value carries a bool; a null value counts as
            // unchecked.
            builder.AddAttribute(75, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetBillable(entry, (bool)(e.Value ?? false))));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(77, "td");
            builder.OpenElement(78, "input");
            builder.AddAttribute(79, "type", "text");
            builder.AddAttribute(80, "style", "width:100%");
            builder.AddAttribute(81, "value", entry.Narrative);
            // A null value keeps the old narrative, while an empty string replaces it. Recompute
            // is not called because narratives do not affect the totals.
            builder.AddAttribute(82, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => entry.Narrative = e.Value?.ToString() ?? entry.Narrative));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderGaps(RenderTreeBuilder builder)
    {
        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "panel");
        builder.AddMarkupContent(85, "<h3>Unaccounted time</h3>\n            ");
        builder.AddMarkupContent(86,
            "<p class=\"note\">Time between entries with no captured activity — assign it to a matter if it was billable.</p>\n            ");
        builder.OpenElement(87, "table");
        builder.AddAttribute(88, "class", "segments");
        builder.OpenElement(89, "tbody");

        foreach (var gap in _gaps)
        {
            builder.OpenElement(90, "tr");

            builder.OpenElement(91, "td");
            builder.AddContent(92, gap.Start.ToString("HH:mm"));
            builder.AddMarkupContent(93, "–");
            builder.AddContent(94, gap.End.ToString("HH:mm"));
            builder.CloseElement();

            builder.OpenElement(95, "td");
            builder.AddContent(96, gap.Minutes + " min");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Without the pack nothing is loaded, leaving entries and gaps empty and the send button
        // hidden.
        if (!Packs.HasBillableTimePack()) return;
        _lorraraConfigured = Lorrara.Load().IsComplete;
        Load();
    }

    // Pushes the reviewed day to LorraraManager's queue for the engineer to
    // confirm there. Sends the current in-memory data, not merely the persisted drafts.
    private async Task SendToLorrara()
    {
        // Blazor renders at the handler's first incomplete await, so the disabled button and
        // "Sending…" text show while PushAsync runs; the final message renders when the handler
        // completes.
        _sending = true;
        _pushMessage = "Sending…";
        var settings = Lorrara.Load();
        var entries = _entries.Select(e => new LorraraTimeEntry(
            StartedAt: e.Start.ToString("o"),
            DurationMinutes: (int)Math.Round(e.Hours * 60),
            Description: e.Narrative,
            BmsTicketId: int.TryParse(e.MatterId, out var tid) ? tid : null,
            Matter: e.MatterId,
            Billable: e.Billable)).ToList();
        // The day goes out as yyyy-MM-dd, with the engineer taken from the same settings object
        // passed to PushAsync.
        var request = new LorraraFeedRequest(settings.Engineer, _date.ToString("yyyy-MM-dd"), "ixlevel", entries);
        var result = await Feed.PushAsync(settings, request);
        // Example: one imported entry reads "Sent 1 entry"; any other count uses "entries".
        _pushMessage = result.Succeeded
            ? $"Sent {result.Imported} entr{(result.Imported == 1 ? "y" : "ies")} to LorraraManager ({result.Skipped} skipped) — review and confirm them there."
            : "Send failed: " + result.Error;
        _sending = false;
    }

    private void OnDate(string? value)
    {
        // Unparseable or empty input is ignored, and the current day stays loaded.
        if (!DateOnly.TryParse(value, out var d)) return;
        _date = d;
        Load();
    }

    private void Load()
    {
        // Replaces the whole list, so unsaved edits for the previous day are lost.
        var result = Billable.GetDay(_date);
        _entries.Clear();
        _entries.AddRange(result.Entries.Select(e => new EntryVm
        {
            MatterId = e.MatterId,
            Activity = e.ActivityType,
            Start = e.Start,
            End = e.End,
            Hours = e.Hours,
            Billable = e.Billable,
            Narrative = e.Narrative,
        }));
        _gaps = result.Gaps;
        Recompute();
    }

    private void SetHours(EntryVm entry, string? value)
    {
        // Non-numeric or negative input leaves the entry unchanged; accepted values round to one
        // decimal, e.g. 0.26 becomes 0.3.
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var hours) || hours < 0) return;
        entry.Hours = Math.Round(hours, 1);
        Recompute();
    }

    private void SetBillable(EntryVm entry, bool billable)
    {
        entry.Billable = billable;
        Recompute();
    }

    private void Recompute()
    {
        // Example: entries of 1.2 h billable and 0.5 h non-billable give Billable 1.2 and Total
        // 1.7.
        _billableTotal = _entries.Where(e => e.Billable).Sum(e => e.Hours);
        _total = _entries.Sum(e => e.Hours);
    }

    private async Task ExportCsv()
    {
        // The edited hours, billable flag and narrative drive the CSV. The fifth argument is
        // passed as 0 and the last as an empty collection, whatever the loaded draft held.
        var exportable = _entries.Select(e => new DraftTimeEntry(
            e.MatterId, e.Activity, e.Start, e.End, 0, e.Hours, e.Narrative, e.Billable, [])).ToList();
        var csv = BillableTimeService.ToCsv(_date, exportable);
        // Hands the CSV text to a page-level JavaScript function named downloadCsv, with a file
        // name of the form ixlevel-time-yyyy-MM-dd.csv.
        await JS.InvokeVoidAsync("downloadCsv", $"ixlevel-time-{_date:yyyy-MM-dd}.csv", csv);
    }

    /// <summary>
    /// Editable per-row copy of a draft entry: Start and End are display-only, while Hours,
    /// Billable and Narrative change through the row inputs.
    /// </summary>
    private sealed class EntryVm
    {
        public string? MatterId { get; set; }
        public string Activity { get; set; } = "";
        public DateTimeOffset Start { get; set; }
        public DateTimeOffset End { get; set; }
        public double Hours { get; set; }
        public bool Billable { get; set; }
        public string Narrative { get; set; } = "";
    }

    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
