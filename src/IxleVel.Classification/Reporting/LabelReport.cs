using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace IxleVel.Classification.Reporting;

/// <summary>What time is grouped by.</summary>
public enum ReportDimension
{
    /// <summary>The client named in the suggestion.</summary>
    Client,

    /// <summary>The project named in the suggestion.</summary>
    Project,

    /// <summary>The activity named in the suggestion.</summary>
    Activity,
}

/// <summary>One top-level bucket of <see cref="LabelReport"/>: a client, project or activity.</summary>
/// <param name="Name">The bucket's value, or the "unlabelled" placeholder last.</param>
/// <param name="IsUnlabelled">Rendered as a distinct, dashed bucket rather than as a plain value.</param>
/// <param name="Seconds">Time attributed to this bucket in the selected range.</param>
/// <param name="PreviousSeconds">The same bucket's time over the equally-long previous range, so a
/// trend reads next to each total without a second round trip.</param>
/// <param name="Breakdown">The second-dimension buckets, already ordered like their parent.</param>
/// <param name="Days">This bucket's own per-day series.</param>
public sealed record ReportRow(
    string Name, bool IsUnlabelled, int Seconds, int PreviousSeconds,
    IReadOnlyList<ReportBreakdown> Breakdown, IReadOnlyList<ReportDay> Days);

/// <summary>The period's time grouped by one dimension of a suggestion.</summary>
/// <param name="From">First day of the range, inclusive.</param>
/// <param name="To">Last day of the range, inclusive.</param>
/// <param name="By">The top-level grouping.</param>
/// <param name="ThenBy">An optional second level under each top-level row. <c>null</c> means flat.</param>
/// <param name="TotalSeconds">All time in range, labelled and not, so a reader can see how much of
/// the working period this view accounts for at all.</param>
/// <param name="PreviousTotalSeconds">All time over the equally-long period immediately before the
/// range.</param>
/// <param name="LabelledSeconds">Time attributed to a real value along <b>this</b> dimension.</param>
/// <param name="Rows">Buckets grouped by <see cref="By"/>, busiest first, the unlabelled bucket last
/// even when it is not the busiest.</param>
public sealed record LabelReport(
    DateOnly From, DateOnly To, ReportDimension By, ReportDimension? ThenBy,
    int TotalSeconds, int PreviousTotalSeconds, int LabelledSeconds, IReadOnlyList<ReportRow> Rows);

/// <summary>Builds the label report from what the store already returned.
/// No IO here, so every rule — grouping, ordering, the unlabelled bucket, the CSV shape — can be
/// tested without a database or an HTTP server.</summary>
public static class LabelReportBuilder
{
    /// <param name="items">The items in range.</param>
    /// <param name="previous">The items over the equally-long range before <paramref name="from"/>,
    /// grouped by the same <paramref name="by"/> to supply each row's previous-period figure.</param>
    public static LabelReport Build(
        IReadOnlyList<ReportItem> items, IReadOnlyList<ReportItem> previous,
        DateOnly from, DateOnly to, ReportDimension by, ReportDimension? thenBy)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(previous);

        // same dimension twice is a flat list, not a nested one
        if (thenBy == by)
        {
            // Clearing it here also makes the returned report record no second level.
            thenBy = null;
        }

        // Keyed with the same trimming and case-insensitive grouping as the rows below, so a row's
        // prior figure lines up even when the spelling changed between periods.
        Dictionary<string, int> previousByName = previous
            .GroupBy(i => ValueOf(i, by) ?? "", StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(i => i.Seconds), StringComparer.OrdinalIgnoreCase);

        List<ReportRow> rows = items
            .GroupBy(i => ValueOf(i, by) ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // An empty key can only come from a missing value, because ValueOf never returns
                // an empty or blank string.
                bool unlabelled = g.Key.Length == 0;
                // Grouping ignores case, so "Acme" and "acme" share one row; the row shows the
                // trimmed spelling of whichever item comes first in the group.
                string name = unlabelled ? NoneLabel(by) : ValueOf(g.First(), by)!;
                int seconds = g.Sum(i => i.Seconds);
                // A value with no time in the previous range reads as 0 rather than failing.
                int prior = previousByName.GetValueOrDefault(g.Key);
                IReadOnlyList<ReportBreakdown> breakdown = thenBy is { } second
                    ? Breakdown(g, second)
                    : System.Array.Empty<ReportBreakdown>();
                // Days appear in ascending order, and only days that have time in this bucket are
                // listed.
                IReadOnlyList<ReportDay> days = g.GroupBy(i => i.Day)
                    .OrderBy(d => d.Key)
                    .Select(d => new ReportDay(d.Key, d.Sum(i => i.Seconds)))
                    .ToList();
                return new ReportRow(name, unlabelled, seconds, prior, breakdown, days);
            })
            // the unlabelled bucket is last of its level no matter how busy it is
            .OrderBy(r => r.IsUnlabelled).ThenByDescending(r => r.Seconds).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new LabelReport(
            from, to, by, thenBy,
            items.Sum(i => i.Seconds),
            previous.Sum(i => i.Seconds),
            items.Where(i => ValueOf(i, by) is not null).Sum(i => i.Seconds),
            rows);
    }

    /// <summary>CSV for a range: one row per day, client, project, activity and source, with the
    /// hours spent.</summary>
    public static string ToCsv(IEnumerable<ReportItem> items)
    {
        // Each record ends in CRLF, the header included.
        StringBuilder sb = new("date,client,project,activity,source,hours\r\n");
        // Unlike Build, this groups on the raw strings, so "Acme" and "acme " stay separate CSV
        // rows. Rows that differ only by source keep their input order.
        foreach (var group in items
            .GroupBy(i => (i.Day, i.Client, i.Project, i.Activity, i.Source))
            .OrderBy(g => g.Key.Day).ThenBy(g => g.Key.Client)
            .ThenBy(g => g.Key.Project)
            .ThenBy(g => g.Key.Activity))
        {
            // Hours are kept to two decimals with a dot; for example 5400 seconds gives 1.50.
            string hours = (group.Sum(i => i.Seconds) / 3600.0).ToString("0.00", CultureInfo.InvariantCulture);
            sb.Append(group.Key.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append(',')
                .Append(Field(group.Key.Client)).Append(',')
                .Append(Field(group.Key.Project)).Append(',')
                .Append(Field(group.Key.Activity)).Append(',')
                .Append(group.Key.Source).Append(',')
                .Append(hours).Append("\r\n");
        }

        return sb.ToString();
    }

    /// <summary>The placeholder for a dimension nobody has named. Never a made-up value:
    /// a missing dimension stays visibly missing rather than borrowing another label's name.</summary>
    public static string NoneLabel(ReportDimension dimension) => dimension switch
    {
        ReportDimension.Client => "No client",
        ReportDimension.Project => "No project",
        _ => "No activity",
    };

    private static IReadOnlyList<ReportBreakdown> Breakdown(IEnumerable<ReportItem> items, ReportDimension by)
    {
        return items
            .GroupBy(i => ValueOf(i, by) ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Key.Length == 0
                ? new ReportBreakdown(NoneLabel(by), true, g.Sum(i => i.Seconds))
                : new ReportBreakdown(ValueOf(g.First(), by)!, false, g.Sum(i => i.Seconds)))
            .OrderBy(b => b.IsUnlabelled).ThenByDescending(b => b.Seconds)
            .ToList();
    }

    private static string? ValueOf(ReportItem item, ReportDimension by)
    {
        string? raw = by switch
        {
            ReportDimension.Client => item.Client,
            ReportDimension.Project => item.Project,
            _ => item.Activity,
        };
        // Blank or whitespace-only values count as missing, and trimming makes " Acme" and "Acme"
        // one value.
        return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
    }

    private static string Field(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            // A null or empty value becomes an empty field, not a placeholder label.
            return "";
        }

        // spreadsheets interpret a leading =, +, - or @ as a formula — OWASP-style sanitising
        string safe = value[0] is '=' or '+' or '-' or '@' ? "'" + value : value;
        // A field with a comma, quote, CR or LF is wrapped in quotes with inner quotes doubled;
        // for example a"b becomes "a""b".
        return safe.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? safe : "\"" + safe.Replace("\"", "\"\"") + "\"";
    }
}
