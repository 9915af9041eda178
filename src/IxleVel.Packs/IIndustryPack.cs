using IxleVel.LocalStore;

namespace IxleVel.Packs;

/// <summary>
/// An industry pack: a catalog overlay that seeds its own labelling rules to refine the
/// labels of the segments it covers.
/// </summary>
public interface IIndustryPack
{
    /// <summary>Stable identifier of the pack.</summary>
    string Id { get; }

    /// <summary>
    /// Name shown to users, separate from the stable Id.
    /// </summary>
    string DisplayName { get; }

    /// <summary>One-line summary for the pack-selection card: what it unlocks.</summary>
    string Summary { get; }

    /// <summary>Whether this pack supplies billable time.</summary>
    bool ProvidesBillableTime { get; }

    /// <summary>
    /// Adds this pack's labels to the catalog and its labelling rules to the rule repository, both
    /// supplied by the caller.
    /// </summary>
    void Seed(LabelCatalogRepository catalog, RuleRepository rules);
}
