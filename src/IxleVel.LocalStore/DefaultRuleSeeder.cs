using IxleVel.Agent.Core.Labelling;

namespace IxleVel.LocalStore;

/// <summary>
/// Seeds the out-of-the-box activity-type rules. Seeding only happens while
/// the rule table is empty, so it runs once.
/// </summary>
/// <remarks>
/// Defaults sit at priority 200. The wildcard domain rows below are
/// fallbacks for unlisted subdomains.
/// </remarks>
public static class DefaultRuleSeeder
{
    /// <summary>Priority given to every default rule.</summary>
    private const int DefaultPriority = 200;

    /// <summary>
    /// Structural-family → activity-type rules. One per family value, so every
    /// fact that classifies into a family also lands an activity type.
    /// </summary>
    private static readonly IReadOnlyList<(string Family, string ActivityType)> FamilyRules =
    [
        ("email",          "email"),
        ("ide",            "development"),
        ("terminal",       "development"),
        ("word_processor", "document_drafting"),
        ("presentation",   "document_drafting"),
        ("spreadsheet",    "analysis"),
        ("meeting",        "meeting"),
        ("communication",  "communication"),
        ("pdf_reader",     "reading"),
    ];

    /// <summary>
    /// Domain → activity-type rules. Wildcard rows (<c>*.github.com</c>) are
    /// fallbacks for unlisted subdomains.
    /// </summary>
    private static readonly IReadOnlyList<(string Domain, string ActivityType)> DomainRules =
    [
        ("github.com",         "development"),
        ("*.github.com",       "development"),
        ("stackoverflow.com",  "development"),
        ("*.stackoverflow.com","development"),
        ("learn.microsoft.com","research"),
        ("*.wikipedia.org",    "research"),
    ];

    /// <summary>
    /// Seeds every default rule when no rules exist yet. Returns the number
    /// of rules created.
    /// </summary>
    public static int SeedDefaults(LabelCatalogRepository catalog, RuleRepository rules)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(rules);

        if (rules.GetRules(false).Count > 0)
            return 0; // a user kept their ruleset — don't write rows they'd be surprised by

        // Index existing activity-type labels by name, case-insensitively, so
        // a default name that already exists is reused rather than duplicated.
        var labelsByName = catalog.GetLabels(kind: LabelKind.ActivityType, includeInactive: false)
            .ToDictionary(l => l.Name, StringComparer.OrdinalIgnoreCase);

        var seeded = 0;
        foreach (var (family, activityType) in FamilyRules)
        {
            rules.CreateRule(
                name: $"Default: {family}",
                predicate: new RulePredicate(ApplicationFamily: family),
                targetLabelId: EnsureActivityTypeLabel(activityType),
                scope: "future_only",
                priority: DefaultPriority,
                enabled: true);
            seeded++;
        }

        foreach (var (domain, activityType) in DomainRules)
        {
            rules.CreateRule(
                name: $"Default: {domain}",
                predicate: new RulePredicate(DomainPattern: domain),
                targetLabelId: EnsureActivityTypeLabel(activityType),
                scope: "future_only",
                priority: DefaultPriority,
                enabled: true);
            seeded++;
        }

        return seeded;

        // Reuses the activity-type label with this name, creating it if missing.
        string EnsureActivityTypeLabel(string activityType)
        {
            if (labelsByName.TryGetValue(activityType, out var existing))
                return existing.LabelId;

            var created = catalog.CreateActivityTypeLabel(activityType);
            labelsByName[activityType] = created;
            return created.LabelId;
        }
    }
}
