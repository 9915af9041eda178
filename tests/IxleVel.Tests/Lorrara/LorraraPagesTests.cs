using AngleSharp.Dom;
using Bunit;
using IxleVel.Integrations.Lorrara;
using IxleVel.LocalApi.Components.Pages;
using IxleVel.LocalStore;
using IxleVel.Tests.Dashboard;

namespace IxleVel.Tests.Lorrara;

/// <summary>The LorraraManager panel of /integrations against the stand-in, and /time without a licence.</summary>
[Collection("dashboard")]
public sealed class LorraraPagesTests(DashboardHost host) : IDisposable
{
    private readonly BunitContext _browser = new();
    /// <summary>
    /// Each test gets its own folder, because xUnit builds a new instance per test; Dispose removes
    /// it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lorrara-").FullName;

    public void Dispose()
    {
        _browser.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void Integrations_saves_the_settings_and_syncs_the_catalogue_into_labels_once()
    {
        string catalogue = Path.Combine(_folder, "catalogue.json");
        File.WriteAllText(catalogue, """
            {
              "clients": [ { "id": "c-1", "name": "Globex Corporation", "code": "GLBX" }, { "id": "c-2", "name": "Initrode", "code": "INIT" } ],
              "projects": [
                { "id": "p-1", "name": "Server migration", "clientId": "c-1", "code": "GLBX-MIG", "billable": true },
                { "id": "p-2", "name": "Server migration", "clientId": "c-2", "code": "INIT-MIG", "billable": false }
              ],
              "tasks": [ { "id": "t-1", "name": "Cut-over weekend", "projectId": "p-1", "code": "CUT" } ]
            }
            """);
        using StandIn lorrara = new("lorrara", "IxleVel.LorraraStandIn", "--api-key", "key-1", "--catalogue", catalogue,
            "--store", Path.Combine(_folder, "entries.json"));

        var page = host.Render<LocalApi.Components.Pages.Integrations>(_browser);
        // The panel is looked up again on every call, so each step reads it as last rendered
        // rather than through an old element.
        IElement Panel() => page.FindAll(".panel").With("LorraraManager time feed");
        void Save(string apiKey)
        {
            Panel().QuerySelector("input[type=checkbox]")!.Change(true);
            Panel().QuerySelector("input[placeholder^='LorraraManager URL']")!.Change(lorrara.Url);
            Panel().QuerySelector("input[placeholder='API key']")!.Change(apiKey);
            Panel().QuerySelector("input[placeholder^='Engineer']")!.Change("eng@example.com");
            Panel().Press("Save");
        }
        void Sync(string message)
        {
            Panel().Press("Sync catalogue");
            // Sync finishes after the click returns, so the check polls for its message for up to
            // ten seconds.
            page.WaitForAssertion(() => Assert.Contains(message, Panel().TextContent), TimeSpan.FromSeconds(10));
        }

        Save("key-1");
        Assert.Contains("Saved.", Panel().TextContent);
        Assert.Equal(new LorraraSettings { Enabled = true, BaseUrl = lorrara.Url, ApiKey = "key-1", Engineer = "eng@example.com" },
            host.Get<LorraraSettingsStore>().Load());

        // Both projects are named Server migration, so the pills tell them apart by prefixing the
        // client.
        Sync("Imported 2 client(s), 2 project(s), 1 task(s). 0 already present.");
        string[] pills = host.Render<Labels>(_browser).FindAll(".pill").Select(p => p.TextContent).ToArray();
        Assert.Subset(pills.ToHashSet(), new HashSet<string>
            { "Globex Corporation", "Initrode", "Globex Corporation › Server migration", "Initrode › Server migration", "Cut-over weekend" });

        // A second sync finds all five items (2 clients + 2 projects + 1 task) already present and
        // adds none.
        Sync("Imported 0 client(s), 0 project(s), 0 task(s). 5 already present.");
        LabelCatalogRepository catalog = host.Get<LabelCatalogRepository>();
        Assert.Equal([("Globex Corporation", "GLBX"), ("Initrode", "INIT")],
            catalog.GetClients().Where(c => c.Name is "Globex Corporation" or "Initrode").Select(c => (c.Name, c.Code)).OrderBy(c => c.Name));
        Assert.Equal([("GLBX-MIG", true), ("INIT-MIG", false)],
            catalog.GetProjects().Where(p => p.Name == "Server migration").Select(p => (p.Code, p.IsBillableDefault)).OrderBy(p => p.Code));
        // The task stays linked to the project of p-1 (GLBX-MIG), not to the like-named Initrode
        // project.
        Assert.Equal(catalog.GetProjects().Single(p => p.Code == "GLBX-MIG").ProjectId,
            catalog.GetTasks().Single(t => t.Name == "Cut-over weekend").ProjectId);

        Save("key-2");
        Sync("Couldn't reach LorraraManager, or it returned no catalogue. Check the URL and API key.");
    }

    [Fact]
    public void Time_without_a_licence_shows_the_add_on_notice()
    {
        var page = host.Render<Time>(_browser);

        Assert.Contains("Billable time — add-on pack", page.Find(".panel h3").TextContent);
        // Without a licence the page offers no buttons at all.
        Assert.Empty(page.FindAll("button"));
    }
}
