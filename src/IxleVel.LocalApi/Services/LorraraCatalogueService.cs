using IxleVel.Integrations.Lorrara;
using IxleVel.LocalStore;

namespace IxleVel.LocalApi.Services;

/// <summary>
/// The result of a catalogue sync: whether it worked, a human message for the UI banner, and (on
/// success) the import counts.
/// </summary>
public sealed record CatalogueSyncOutcome(bool Ok, string Message, LabelImportResult? Result);

/// <summary>
/// Pulls the LorraraManager catalogue (clients, projects, tasks) and imports it into the local
/// catalogue.
/// </summary>
public sealed class LorraraCatalogueService
{
    private readonly LorraraFeedClient _client;
    private readonly LorraraSettingsStore _settingsStore;
    private readonly LabelCatalogRepository _catalog;

    public LorraraCatalogueService(LorraraFeedClient client, LorraraSettingsStore settingsStore,
        LabelCatalogRepository catalog)
    {
        _client = client;
        _settingsStore = settingsStore;
        _catalog = catalog;
    }

    public async Task<CatalogueSyncOutcome> SyncAsync(CancellationToken ct = default)
    {
        var settings = _settingsStore.Load();
        // Stop before any network call when settings are incomplete; the message tells the user
        // what to do, and Result stays null.
        if (!settings.IsComplete)
            return new CatalogueSyncOutcome(false,
                "Configure and enable the LorraraManager feed first, then save.", null);

        // A null catalogue counts as failure, so nothing is imported and the local catalogue is
        // left unchanged.
        var catalogue = await _client.FetchCatalogueAsync(settings, ct);
        if (catalogue is null)
            return new CatalogueSyncOutcome(false,
                "Couldn't reach LorraraManager, or it returned no catalogue. Check the URL and API key.", null);

        // Map the feed's records onto catalogue types. The counts split new items from those
        // skipped as already present.
        var result = CatalogueSync.Sync(_catalog,
            new List<CatalogueClient>(catalogue.Clients.Select(c => new CatalogueClient(c.Id, c.Name, c.Code))),
            new List<CatalogueProject>(catalogue.Projects.Select(p => new CatalogueProject(p.Id, p.Name, p.ClientId, p.Code, p.Billable))),
            new List<CatalogueTask>(catalogue.Tasks.Select(t => new CatalogueTask(t.Id, t.Name, t.ProjectId, t.Code))));

        return new CatalogueSyncOutcome(true,
            $"Imported {result.Clients} client(s), {result.Projects} project(s), {result.Tasks} task(s). {result.Skipped} already present.",
            result);
    }
}
