using System.Collections.Generic;
using System.Linq;
using IxleVel.Agent.Core.Labelling;
using IxleVel.LocalStore;

namespace IxleVel.Packs;

/// <summary>
/// Shared rule-seeding for the shipped packs. Each rule is named with the
/// pack's prefix so pack rules are identifiable without any schema change.
///
/// ONCE-ONLY SEEDING. A pack's rules are installed the first time the pack
/// is applied and recorded as seeded at install time. A rule already
/// recorded as seeded, or already present by name among the enabled
/// rules, is never added again.
/// </summary>
internal static class PackSeeding
{
    public static void SeedRules(
        LabelCatalogRepository catalog,
        RuleRepository rules,
        string namePrefix,
        int priority,
        IReadOnlyList<(string name, RulePredicate predicate, string activity)> ruleSet)
    {
        // Names recorded as seeded keep a rule out even after the customer deletes or disables it.
        var installed = rules.GetSeededPackRuleNames();
        // Only enabled rules count here, and names compare case-sensitively, so "msp: Halo PSA"
        // does not block "MSP: Halo PSA".
        var exists = rules.GetRules(enabledOnly: true)
            .Select(r => r.Name).ToHashSet(System.StringComparer.Ordinal);

        foreach (var (localName, predicate, activity) in ruleSet)
        {
            // The prefixed name is the only identity checked; for example "MSP: " plus "Halo PSA"
            // gives "MSP: Halo PSA".
            var name = namePrefix + localName;
            if (installed.Contains(name) || exists.Contains(name))
            {
                // Already present (previously seeded, or the customer wrote it
                // themselves). Record it so it is never added again.
                rules.MarkPackRuleSeeded(name);
                continue;
            }

            rules.CreateRule(
                name: name,
                predicate: predicate,
                targetLabelId: LabelIdFor(catalog, activity),
                scope: "future_only",
                priority: priority, enabled: true);
            rules.MarkPackRuleSeeded(name);
        }
    }

    // Activity-type catalog rows by name, created on demand so packs can
    // name workflows the default seed lacks ("helpdesk", "remote_support",
    // "network_admin").
    public static string LabelIdFor(LabelCatalogRepository catalog, string activityName) =>
        catalog.GetLabels(LabelKind.ActivityType, true)
               .FirstOrDefault(l => l.Name.Equals(activityName, System.StringComparison.OrdinalIgnoreCase))
            ?.LabelId
        ?? catalog.CreateActivityTypeLabel(activityName).LabelId;
}
