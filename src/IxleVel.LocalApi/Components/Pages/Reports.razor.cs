/*
 * Builds a report for a chosen date range and grouping through ReportService, and keeps the range,
 * period kind and expanded rows as page state. The page opens on the week containing today.
 * SetPeriod, SetCustom, Move and GoToCurrent each rewrite _from and _to and then call Load, which
 * rebuilds both _report and _items. ExportCsv passes the current items to a browser-side
 * "downloadCsv" function, and the label helpers format durations given in seconds.
 */
using IxleVel.Classification;
using IxleVel.Classification.Reporting;
using IxleVel.LocalApi.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace IxleVel.LocalApi.Components.Pages;

public partial class Reports : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ReportService ReportData { get; set; } = null!;

    private string _period = "week";
    private DateOnly _from, _to;
    private ReportDimension _by;
    private ReportDimension? _thenBy = ReportDimension.Activity;
    private LabelReport? _report;
    private IReadOnlyList<ReportItem> _items = Array.Empty<ReportItem>();
    private readonly HashSet<string> _expanded = new();

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    protected override void OnInitialized()
    {
        (_from, _to) = PeriodContaining(Today);
        Load();
    }

    /// <summary>
    /// A month view is compared with the whole previous month.
    /// </summary>
    private void Load()
    {
        // For March 1–31 the comparison runs February 1 to the last day of February. Other periods
        // pass null for both ends.
        DateOnly? previousFrom = _period == "month" ? _from.AddMonths(-1) : null;
        DateOnly? previousTo = _period == "month" ? _from.AddDays(-1) : null;

        (_report, _items) = ReportData.Build(_from, _to, _by, _thenBy, previousFrom, previousTo);
    }

    /// <summary>
    /// The period containing a day. A week starts on Monday.
    /// </summary>
    private (DateOnly From, DateOnly To) PeriodContaining(DateOnly day) => _period switch
    {
        "day" => (day, day),
        "month" => (new DateOnly(day.Year, day.Month, 1),
                    new DateOnly(day.Year, day.Month, 1).AddMonths(1).AddDays(-1)),
        _ => (day.AddDays(-((int)day.DayOfWeek + 6) % 7),
              day.AddDays(-((int)day.DayOfWeek + 6) % 7 + 6)),
    };

    private void SetPeriod(string? period)
    {
        _period = period ?? "week";

        // Custom keeps whatever dates are there.
        if (_period != "custom")
        {
            // The end date anchors the new period, clamped to today. A week ending on a future day
            // therefore switches to the month containing today.
            DateOnly anchor = _to > Today ? Today : _to;
            (_from, _to) = PeriodContaining(anchor);
        }

        _expanded.Clear();
        Load();
    }

    private void SetCustom(string? from, string? to)
    {
        if (DateOnly.TryParse(from, out DateOnly f)) _from = f;
        if (DateOnly.TryParse(to, out DateOnly t)) _to = t;
        // A date that fails to parse keeps its old value, so the swap keeps the range ordered
        // after a partial edit.
        if (_to < _from) (_from, _to) = (_to, _from);
        Load();
    }

    /// <summary>Previous / next: a whole period, or the whole span when custom.</summary>
    private void Move(int direction)
    {
        // Inclusive length, so a week gives 7. Custom ranges shift by exactly this span.
        int days = _to.DayNumber - _from.DayNumber + 1;

        (_from, _to) = _period switch
        {
            "month" => PeriodContaining(_from.AddMonths(direction)),
            "custom" => (_from.AddDays(direction * days), _to.AddDays(direction * days)),
            _ => PeriodContaining(_from.AddDays(direction * days)),
        };

        _expanded.Clear();
        Load();
    }

    private void GoToCurrent()
    {
        if (_period == "custom") _period = "week";
        (_from, _to) = PeriodContaining(Today);
        _expanded.Clear();
        Load();
    }

    private void Toggle(string name)
    {
        // Remove returns false when the name is absent, so the name is added instead.
        if (!_expanded.Remove(name)) _expanded.Add(name);
    }

    private async Task ExportCsv()
        => await JS.InvokeVoidAsync("downloadCsv",
            $"ixlevel-report-{_from:yyyy-MM-dd}-to-{_to:yyyy-MM-dd}.csv",
            LabelReportBuilder.ToCsv(_items));

    // ---- labels; rendering only ----

    private string PeriodLabel => _period switch
    {
        "day" => _from.ToString("dddd d MMMM yyyy"),
        "month" => _from.ToString("MMMM yyyy"),
        _ => $"{_from:d MMM} – {_to:d MMM yyyy}",
    };

    private string CurrentLabel => _period switch
    {
        "day" => "Today",
        "month" => "This month",
        _ => "This week",
    };

    /// <summary>
    /// Custom ranges fall to the default text.
    /// </summary>
    private string PreviousLabel => _period switch
    {
        "day" => "day before",
        "week" => "week before",
        "month" => "previous month",
        _ => "same number of days before",
    };

    /// <summary>
    /// For example, 3725 seconds gives "1:02". Below one minute the result is "0:00".
    /// </summary>
    private static string Hours(int seconds) => seconds >= 60
        ? $"{seconds / 3600}:{seconds % 3600 / 60:00}" : "0:00";

    private static string Percent(int part, int whole) =>
        whole > 0 ? $"{Math.Round(100.0 * part / whole)}%" : "—";

    private static string Change(int now, int before)
    {
        // A zero baseline cannot give a difference, so the result is "new" or a dash. Otherwise
        // 5400 against 3600 gives "+0:30".
        if (before == 0) return now == 0 ? "—" : "new";
        int diff = now - before;
        string sign = diff >= 0 ? "+" : "−";
        int abs = Math.Abs(diff);
        return $"{sign}{abs / 3600}:{abs % 3600 / 60:00}";
    }
}
