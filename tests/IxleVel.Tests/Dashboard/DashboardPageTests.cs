using AngleSharp.Dom;
using Bunit;
using IxleVel.Agent.Core.Models;
using IxleVel.LocalApi.Components.Pages;
using IxleVel.LocalStore;

namespace IxleVel.Tests.Dashboard;

/// <summary>Each page rendered over the app host's services, clicked as the user does.</summary>
[Collection("dashboard")]
public sealed class DashboardPageTests(DashboardHost host) : IDisposable
{
    private readonly BunitContext _browser = new();

    public void Dispose() => _browser.Dispose();

    [Fact]
    public void Timeline_shows_a_day_and_labels_a_segment_similar_titles_or_by_rule_with_a_rule_offer()
    {
        DateTime day = DateTime.Today.AddDays(-1);
        string wiki = host.ActivityType("wiki_reading"), planning = host.ActivityType("planning");
        host.Labelled(host.Record(day.AddDays(-19), 60, "firefox", "Old - Wiki", "wiki.example.org"), wiki, 20);
        host.Labelled(host.Record(day.AddDays(-19).AddMinutes(5), 60, "firefox", "Older - Wiki", "wiki.example.org"), wiki, 10);
        host.Record(day.AddHours(9), 600, "firefox", "Plan A - Wiki", "wiki.example.org");
        host.Record(day.AddHours(9).AddMinutes(10), 300, "firefox", "Plan B - Wiki", "wiki.example.org");
        host.Record(day.AddHours(9).AddMinutes(15), 300, "firefox", "Budget - Sheets");
        host.Record(day.AddHours(9).AddMinutes(20), 60, "firefox", "Budget v2 - Sheets");
        host.Record(day.AddHours(9).AddMinutes(21), 120, "firefox", "Standup notes - Docs");
        host.Record(day.AddHours(9).AddMinutes(23), 120, "firefox", "Standup agenda - Docs");
        host.Record(day.AddHours(9).AddMinutes(25), 120, "", kind: SegmentKind.Idle);

        var page = host.Render<Home>(_browser);
        // One press moves the page from today to the day before.
        page.Press("◀");

        Assert.Equal(day.ToString("dddd d MMMM yyyy"), page.Find(".daynav strong").TextContent);
        // Active time is 600 + 300 + 300 + 60 + 120 + 120 = 1500 s, or 25m; idle is 120 s; 10m
        // matches the 600-second Plan A segment.
        Assert.Equal(["25m 0s", "2m 0s", "10m 0s"], page.FindAll(".tile .value").Take(3).Select(v => v.TextContent));
        // Six active segments plus the idle one; the labelled segments from 19 days earlier fall
        // outside the day.
        Assert.Equal(7, page.FindAll(".timeline .segment").Count);
        Assert.Equal("browser", page.Find(".family-name").TextContent);
        Assert.Equal(7, page.FindAll("table.segments tbody tr").Count);

        // One segment; the labelling tips into a rule offer, which labels its neighbour.
        Label("Plan A", wiki);
        Assert.Contains("Labelled.", page.Find(".modal").TextContent);
        page.Press("Create rule: wiki_reading");
        Assert.Contains("Rule created; 1 past segment(s) labelled.", page.Find(".modal").TextContent);
        // Plan B was labelled by the rule just created, so its pill shows the user_rule source.
        Assert.Equal("pill user_rule", Row("Plan B").QuerySelector(".pill")!.ClassName);

        Label("Budget v2", planning, "bulk_title", "*Budget*");
        // The bulk title scope with *Budget* takes both Budget segments.
        Assert.Contains("Labelled 2 segment(s).", page.Find(".modal").TextContent);

        Label("Standup agenda", planning, "rule", "*Standup*");
        // The *Standup* rule labels both standup segments.
        Assert.Contains("Rule created; 2 historical segment(s) labelled.", page.Find(".modal").TextContent);

        IElement Row(string title) => page.FindAll("table.segments tbody tr").With(title);

        void Label(string title, string labelId, string scope = "single", string? pattern = null)
        {
            Row(title).Click();
            page.FindAll(".modal select")[1].Change(scope);
            if (pattern is not null) page.Find(".modal input").Change(pattern);
            page.FindAll(".modal select")[0].Change(labelId);
            page.Press("Apply");
        }
    }

    [Fact]
    public void Focus_reports_blocks_switches_returns_and_interruptions_of_a_day()
    {
        DateTime at = DateTime.Today.AddDays(-2).AddHours(10);
        // Each segment starts where the last ended, so vim runs are split by two 20-second slack
        // segments.
        foreach ((string process, int seconds) in new[] { ("vim", 1200), ("slack", 20), ("vim", 600), ("slack", 20), ("vim", 300) })
        {
            host.Record(at, seconds, process, family: "ide");
            at = at.AddSeconds(seconds);
        }

        var page = host.Render<Focus>(_browser);
        page.Press("◀");
        // Two presses go back two days.
        page.Press("◀");

        Assert.Equal(DateTime.Today.AddDays(-2).ToString("dddd d MMMM yyyy"), page.Find(".daynav strong").TextContent);
        // 20m 0s is the 1200-second vim run, the longest block.
        Assert.Equal(["20m 0s", "5m 0s", "5", "2"], page.FindAll(".tile .value").Select(v => v.TextContent));
        Assert.Equal(["vim", "vim", "vim"], page.FindAll("table.segments")[0].QuerySelectorAll("tbody tr td:nth-child(3)").Select(c => c.TextContent));
        Assert.Equal("slack 2 1 10m 0s", string.Join(" ", page.FindAll("table.segments")[1].QuerySelectorAll("tbody tr").With("slack").QuerySelectorAll("td").Select(c => c.TextContent)));
        Assert.Equal("slack (2×)", page.Find(".interruptors li").TextContent);
    }

    [Fact]
    public void Review_groups_explain_suggestions_and_accept_label_dismiss_split_and_offer_a_rule()
    {
        DateTime day = DateTime.Today.AddDays(-3).AddHours(10);
        string reviewing = host.ActivityType("reviewing"), notes = host.ActivityType("note_taking");
        // Two past labels per domain, so each group's suggestion rests on 2 of 2 earlier choices.
        foreach ((string domain, string label, int minutesAgo) in new[] { ("review.example.org", reviewing, 40), ("review.example.org", reviewing, 30), ("notes.example.org", notes, 40), ("notes.example.org", notes, 30) })
            host.Labelled(host.Record(day.AddDays(-20).AddMinutes(minutesAgo), 60, "firefox", "Earlier - Site", domain), label, minutesAgo);
        host.Record(day, 900, "firefox", "Page One - Review", "review.example.org");
        host.Record(day.AddMinutes(15), 800, "firefox", "Page Two - Review", "review.example.org");
        host.Record(day.AddMinutes(30), 700, "firefox", "Scratch - Notes", "notes.example.org");

        var page = host.Render<Review>(_browser);
        IElement Group(string name) => page.FindAll(".panel").Last(p => p.QuerySelector("h3")?.TextContent.StartsWith(name) == true);

        Assert.Contains("reviewing (ActivityType)", Group("review.example.org").TextContent);
        Assert.Contains("You labelled activity on 'review.example.org' as reviewing 2 of 2 times.", Group("review.example.org").QuerySelector("details")!.TextContent);

        Group("review.example.org").Press("Separate its 2 pages");
        Group("Page Two — review.example.org").Press("Group pages together");
        // Separating the pages and grouping them again leaves no per-page group.
        Assert.DoesNotContain(page.FindAll("h3"), h => h.TextContent.StartsWith("Page"));

        Group("review.example.org").Press("reviewing");
        Assert.Contains("Labelled 2 segment(s) as reviewing.", page.Markup);
        page.Press("Create rule: reviewing");
        Assert.Contains("Rule created: reviewing — activity on review.example.org.", page.Markup);

        Group("notes.example.org").Press("Dismiss suggestions");
        Assert.Contains("You turned down note_taking for this 1 time, so it ranks lower.", Group("notes.example.org").TextContent);
        Group("notes.example.org").QuerySelector("select")!.Change(notes);
        Group("notes.example.org").Press("Apply to group");
        Assert.Contains("Labelled 1 segment(s).", page.Markup);
        // Once labelled, neither domain's group remains on the page.
        Assert.DoesNotContain(page.FindAll("h3"), h => h.TextContent.StartsWith("review.example.org") || h.TextContent.StartsWith("notes.example.org"));
    }

    [Fact]
    public void Reports_group_compare_expand_and_export_any_period()
    {
        DateOnly day = DateOnly.FromDateTime(DateTime.Today.AddDays(-10));
        DateTime at = day.ToDateTime(new TimeOnly(11, 0));
        LabelCatalogRepository catalog = host.Get<LabelCatalogRepository>();
        LabelAssignmentRepository labels = host.Get<LabelAssignmentRepository>();
        string apollo = catalog.CreateProject("Apollo", catalog.CreateClient("Globex").ClientId).LabelId!;
        Guid brief = host.Record(at, 3600, "writer", "Brief");
        labels.Assign(brief, apollo, "manual");
        labels.Assign(brief, host.ActivityType("drafting"), "manual");
        labels.Assign(host.Record(at.AddDays(-2), 1800, "writer", "Brief"), apollo, "manual");
        host.Record(at.AddHours(2), 1800, "writer", "Misc");
        // The export's JavaScript call is stubbed so it is recorded instead of failing.
        _browser.JSInterop.SetupVoid("downloadCsv", _ => true);

        var page = host.Render<Reports>(_browser);
        // (DayOfWeek + 6) % 7 is the number of days since Monday: Sunday (0) gives 6, Wednesday
        // (3) gives 2.
        DateOnly monday = DateOnly.FromDateTime(DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7)));
        Assert.Equal($"{monday:d MMM} – {monday.AddDays(6):d MMM yyyy}", page.Find(".daynav strong").TextContent);
        page.FindAll("select")[0].Change("custom");
        page.FindAll("input[type=date]")[0].Change(day.AddDays(-1).ToString("yyyy-MM-dd"));
        page.FindAll("input[type=date]")[1].Change(day.ToString("yyyy-MM-dd"));

        // The custom period holds 1:00 of Brief and 0:30 of Misc; the previous two days hold the
        // 0:30 Brief, so the total is up by 1:00.
        Assert.Equal("tracked · +1:00", page.Find(".tile .label").TextContent.Trim());
        // Globex has 60 of 90 minutes, 67%, up from the earlier 0:30.
        Assert.Equal(["1:00", "67%", "+0:30"], Cells("Globex"));
        Assert.Equal(["0:30", "33%", "new"], Cells("No client"));
        page.FindAll("tbody tr").With("Globex").Click();
        Assert.Contains("drafting 1:00", page.Find(".report-detail").TextContent);

        page.FindAll("select")[1].Change("Project");
        Assert.Equal(["1:00", "67%", "+0:30"], Cells("Apollo"));

        page.Press("Export CSV");
        var csv = _browser.JSInterop.VerifyInvoke("downloadCsv").Arguments;
        Assert.Equal($"ixlevel-report-{day.AddDays(-1):yyyy-MM-dd}-to-{day:yyyy-MM-dd}.csv", csv[0]);
        // The hour column is in decimal hours, 60 minutes giving 1.00.
        Assert.Contains($"{day:yyyy-MM-dd},Globex,Apollo,drafting,desktop,1.00", (string)csv[1]!);

        page.FindAll("select")[0].Change("day");
        Assert.Equal(day.ToString("dddd d MMMM yyyy"), page.Find(".daynav strong").TextContent);
        // The day before holds nothing, so a single day shows Apollo as new.
        Assert.Equal(["1:00", "67%", "new"], Cells("Apollo"));
        page.FindAll("select")[0].Change("month");
        Assert.Equal(day.ToString("MMMM yyyy"), page.Find(".daynav strong").TextContent);

        string[] Cells(string row) => page.FindAll("tbody tr").With(row).QuerySelectorAll("td.num").Select(c => c.TextContent).ToArray();
    }

    [Fact]
    public async Task Labels_adds_each_kind_and_imports_the_template_reporting_a_bad_row()
    {
        var page = host.Render<Labels>(_browser);
        void Add(int panel, string name, string button, string? option = null)
        {
            IElement Form() => page.FindAll(".panel")[panel];
            Form().QuerySelector("input")!.Change(name);
            if (option is not null) Form().QuerySelector("select")!.Change(Form().QuerySelectorAll("option").With(option).GetAttribute("value"));
            Form().Press(button);
        }

        Add(0, "Initech", "Add client");
        page.FindAll(".panel")[1].QuerySelector("input[type=checkbox]")!.Change(true);
        Add(1, "Billing", "Add project", "Initech");
        Add(2, "Invoice run", "Add task", "Billing");
        Add(3, "Deep Work", "Add activity type");

        // Each pill is looked for in the panel whose index matches its position in this list.
        Assert.All(new[] { "Initech", "Initech › Billing", "Invoice run", "deep_work" }.Select((pill, i) => (pill, i)),
            x => Assert.Contains(x.pill, page.FindAll(".panel")[x.i].QuerySelectorAll(".pill").Select(p => p.TextContent)));
        Project billing = host.Get<LabelCatalogRepository>().GetProjects().Single(p => p.Name == "Billing");
        Assert.True(billing.IsBillableDefault);
        Assert.Equal(billing.ProjectId, host.Get<LabelCatalogRepository>().GetTasks().Single(t => t.Name == "Invoice run").ProjectId);

        // The template the page links to, with a bad row added.
        using HttpClient http = host.Browser();
        string template = await http.GetStringAsync(page.Find("a[href$='.csv']").GetAttribute("href"));
        page.FindComponent<Microsoft.AspNetCore.Components.Forms.InputFile>().UploadFiles(InputFileContent.CreateFromText(template + "planet,Mars,,,,\n", "labels.csv"));

        page.WaitForAssertion(() => Assert.Equal("Imported 4 entries (1 clients, 1 projects, 1 tasks, 1 activity types); 0 already existed.", page.Find(".panel strong").TextContent));
        Assert.Equal("Line 6: unknown type 'planet' (expected client, project, matter, task or activity_type).", page.Find(".panel ul.note li").TextContent);
    }

    [Fact]
    public void Rules_are_created_toggled_deleted_and_suggested_rules_accepted_or_dismissed()
    {
        DateTime day = DateTime.Today.AddDays(-25).AddHours(14);
        string filing = host.ActivityType("filing"), sorting = host.ActivityType("sorting");
        // Three labels per domain, 25 days back, inside the 30-day window the suggestions look at.
        for (int i = 0; i < 3; i++)
        {
            host.Labelled(host.Record(day.AddMinutes(i), 60, "firefox", "Form - Filing", "filing.example.net"), filing, 50 + i);
            host.Labelled(host.Record(day.AddMinutes(5 + i), 60, "firefox", "Pile - Sorting", "sorting.example.net"), sorting, 50 + i);
        }
        host.Record(day.AddMinutes(10), 60, "firefox", "New form - Filing", "filing.example.net");
        host.Record(day.AddMinutes(11), 60, "firefox", "Quarterly report - Docs");

        var page = host.Render<Rules>(_browser);
        IElement Row(string text) => page.FindAll("tr").With(text);

        // "New form - Filing" is the only unlabelled segment on that domain.
        Assert.Contains("1 unlabelled segment(s) from the last 30 days", Row("domain filing.example.net").TextContent);
        Row("domain filing.example.net").Press("Create rule");
        Assert.Contains("Rule created: filing — activity on filing.example.net. It labelled 1 past segment(s).", page.Markup);
        Row("domain sorting.example.net").Press("Dismiss");
        Assert.Contains("Suggestion dismissed", page.Markup);
        // Both the accepted and the dismissed suggestion leave the offer table.
        Assert.DoesNotContain(page.FindAll(".offer tr"), r => r.TextContent.Contains("example.net"));

        IElement Form() => page.FindAll(".panel").With("New rule");
        Form().QuerySelectorAll("input")[0].Change("Quarterly");
        Form().QuerySelectorAll("input")[2].Change("*Quarterly*");
        Form().QuerySelector("select")!.Change(sorting);
        Form().Press("Create rule");
        // "Quarterly report - Docs" is the one past segment matching *Quarterly*.
        Assert.Contains("Rule created and applied to 1 historical segment(s).", page.Markup);
        Assert.Contains("title *Quarterly*", Row("Quarterly").TextContent);

        Row("Quarterly").Press("Disable");
        Assert.False(host.Get<RuleRepository>().GetRules().Single(r => r.Name == "Quarterly").Enabled);
        Row("Quarterly").Press("Delete");
        Assert.DoesNotContain(page.FindAll("td"), c => c.TextContent == "Quarterly");
    }
}
