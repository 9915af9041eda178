using IxleVel.Classification.Reporting;

namespace IxleVel.Tests.Classification;

public class LabelReportTests
{
    private static readonly DateOnly Day = new(2025, 1, 6);

    [Fact]
    public void Rows_group_by_name_busiest_first_with_the_unlabelled_last_and_previous_totals()
    {
        // "acme " differs from "Acme" only by case and a trailing space, so its 1200 s must fold
        // into the same client row.
        ReportItem[] items =
        [
            new(Day, 600, "Acme", "Lease", null, "desktop"),
            new(Day.AddDays(1), 1200, "acme ", null, null, "phone"),
            new(Day, 3000, null, null, null, "desktop"),
            new(Day, 900, "Globex", null, null, "desktop"),
        ];

        // The previous-period item keys as "ACME" and must still land on the Acme row.
        var report = LabelReportBuilder.Build(items, [new(Day.AddDays(-7), 100, "ACME", null, null, "desktop")],
            Day, Day.AddDays(1), ReportDimension.Client, ReportDimension.Project);

        // 600+1200+3000+900 = 5700 in total; labelled is 5700 less the 3000 with no client, so
        // 2700.
        Assert.Equal((5700, 100, 2700), (report.TotalSeconds, report.PreviousTotalSeconds, report.LabelledSeconds));
        Assert.Equal([("Acme", 1800, 100), ("Globex", 900, 0), ("No client", 3000, 0)],
            report.Rows.Select(r => (r.Name, r.Seconds, r.PreviousSeconds)));
        // The breakdown is by the second dimension, and a missing project gets its own named row
        // rather than being dropped.
        Assert.Equal([("Lease", 600), ("No project", 1200)], report.Rows[0].Breakdown.Select(b => (b.Name, b.Seconds)));
        Assert.Equal(2, report.Rows[0].Days.Count);
    }

    [Fact]
    public void Csv_escapes_formulas_and_quotes_fields()
    {
        // A leading = or @ gets an apostrophe so a spreadsheet reads it as text, and 5400 s prints
        // as 1.50 hours.
        var csv = LabelReportBuilder.ToCsv([new(Day, 5400, "=HYPERLINK(\"x\")", "Smith, J", "@cmd", "desktop")]);

        Assert.Equal("date,client,project,activity,source,hours\r\n"
            + "2025-01-06,\"'=HYPERLINK(\"\"x\"\")\",\"Smith, J\",'@cmd,desktop,1.50\r\n", csv);
    }
}
