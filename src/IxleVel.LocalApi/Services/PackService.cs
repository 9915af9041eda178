using IxleVel.Agent.Core.Licensing;
using IxleVel.LocalStore;
using IxleVel.Packs;

namespace IxleVel.LocalApi.Services;

/// <summary>The API's view of the pack system: entitlement-gated access to the installed packs, with
/// each pack seeded into the catalog exactly once per process, on first use of any pack surface.</summary>
public sealed class PackService(LicenceService licence, AuditRepository audit, LabelCatalogRepository catalog, RuleRepository rules)
{
    /// <summary>
    /// Pack ids compare ignoring case, so ids differing only in case are seeded once.
    /// </summary>
    private readonly HashSet<string> _seeded = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _seedLock = new();

    /// <summary>
    /// Entitlement is re-evaluated on every call against the current time and the first audit
    /// event, so it can change within a process.
    /// </summary>
    public LicenceState CurrentState() => licence.Evaluate(DateTimeOffset.UtcNow, audit.GetFirstEventAt());

    public bool IsEntitled(string packId) => CurrentState().HasPack(packId);

    /// <summary>True when the machine's plan entitles any pack that produces billable time.</summary>
    public bool HasBillableTimePack() => EntitledPacks().Any(p => p.ProvidesBillableTime);

    /// <summary>The entitled subset of the installed packs, seeded if not already this process.</summary>
    public IReadOnlyList<IIndustryPack> EntitledPacks()
    {
        var state = CurrentState();
        var entitled = PackRegistry.All.Where(p => state.HasPack(p.Id)).ToList();
        SeedNew(entitled);
        return entitled;
    }

    /// <summary>Idempotent startup hook: seeds every entitled pack.</summary>
    public void SeedEntitledPacks() => EntitledPacks();

    private void SeedNew(IEnumerable<IIndustryPack> entitled)
    {
        // The check, the seed and the add all run under one lock, so concurrent first calls can't
        // seed a pack twice.
        using var _ = _seedLock.EnterScope();
        foreach (var pack in entitled)
        {
            if (!_seeded.Contains(pack.Id))
            {
                pack.Seed(catalog, rules);
                // The id is added only after Seed returns. If Seed throws, the pack stays unseeded
                // and the next call retries it.
                _seeded.Add(pack.Id);
            }
        }
    }
}
