/*
 * Describes an industry pack for managed service providers. It supplies an id, display text and a
 * flag saying the pack provides billable time. Its rule table pairs each rule name with a
 * RulePredicate wildcard pattern on one field and an activity-type name such as "helpdesk" or
 * "remote_support". Seed passes the whole table to PackSeeding.SeedRules, which looks up or
 * creates a catalog label for each activity and adds each rule once, enabled, with the
 * "future_only" scope. Calling Seed again adds nothing for names that are already recorded as
 * seeded or already present among the enabled rules.
 */
using IxleVel.Agent.Core.Labelling;
using IxleVel.LocalStore;

namespace IxleVel.Packs.Msp;

/// <summary>
/// The MSP pack: remote support, PSA / ticketing, RMM, documentation,
/// cloud, security and backup tools an MSP runs, mapped to activity types
/// for reconstructing billable time.
/// </summary>
public sealed class MspPack : IIndustryPack
{
    /// <summary>
    /// PackRegistry.Find matches ids with OrdinalIgnoreCase, so "MSP" also finds this pack, and
    /// this id must stay distinct, ignoring case, from every other registered pack's id.
    /// </summary>
    public string Id => "msp";
    public string DisplayName => "MSP pack";

    public string Summary =>
        "Reconstruct billable time by client and ticket — remote sessions, helpdesk, patching and project work turned into draft time entries, straight from your day.";

    public bool ProvidesBillableTime => true;

    /// <summary>
    /// Each stored name is the prefix plus the table's name, so "TeamViewer session" is stored as
    /// "MSP: TeamViewer session". Seeding matches rules only by this full name. If a table entry is
    /// renamed, the rule under the old name is left in place and a second rule is created under the
    /// new name. Every rule this pack creates gets priority 150. A rule that already exists under
    /// the same name keeps its own predicate and priority, and is only recorded as seeded.
    /// </summary>
    public void Seed(LabelCatalogRepository catalog, RuleRepository rules) =>
        PackSeeding.SeedRules(catalog, rules, "MSP: ", priority: 150, Rules);

    // Activity types missing from the catalog are created on demand.
    private static readonly (string name, RulePredicate predicate, string activity)[] Rules =
    {
        // Remote support: ConnectWise Control (ScreenConnect), TeamViewer,
        // AnyDesk, Splashtop, Remote Desktop.
        ("ConnectWise Control session",     new(null, null, "*screenconnect*", null, null), "remote_support"),
        ("TeamViewer session",              new("*teamviewer*", null, null, null, null),     "remote_support"),
        ("AnyDesk session",                 new("*anydesk*", null, null, null, null),        "remote_support"),
        ("Splashtop session",               new("*splashtop*", null, null, null, null),      "remote_support"),
        ("Remote Desktop session",          new("*mstsc*", null, null, null, null),          "remote_support"),

        // PSA / ticketing (helpdesk): Kaseya BMS, ConnectWise Manage,
        // Autotask, Halo PSA, Syncro, Freshservice, ServiceNow, Zendesk.
        ("Kaseya BMS (PSA, all regions)",   new(null, null, "*bms*.kaseya.com", null, null), "helpdesk"),
        ("Kaseya BMS window",               new(null, "*Kaseya BMS*", null, null, null),      "helpdesk"),
        ("ConnectWise Manage (PSA)",        new(null, null, "*myconnectwise.net", null, null), "helpdesk"),
        ("Autotask (PSA)",                  new(null, null, "*autotask.net", null, null),     "helpdesk"),
        ("Halo PSA",                        new(null, null, "*halopsa.com", null, null),      "helpdesk"),
        ("Syncro (PSA)",                    new(null, null, "*syncromsp.com", null, null),    "helpdesk"),
        ("Freshservice",                    new(null, null, "*freshservice.com", null, null), "helpdesk"),
        ("ServiceNow",                      new(null, null, "*service-now.com", null, null),  "helpdesk"),
        ("Zendesk",                         new(null, null, "*zendesk.com", null, null),      "helpdesk"),

        // RMM / monitoring: Datto RMM, NinjaOne, Atera, PRTG, Auvik.
        ("Datto RMM",                       new(null, null, "*rmm.datto.com", null, null),   "monitoring"),
        ("NinjaOne RMM",                    new(null, null, "*ninjarmm.com", null, null),    "monitoring"),
        ("Atera RMM",                       new(null, null, "*atera.com", null, null),       "monitoring"),
        ("PRTG monitoring",                 new(null, "*PRTG*", null, null, null),           "monitoring"),
        ("Auvik network monitoring",        new(null, null, "*auvik.com", null, null),       "network_admin"),

        // Documentation: IT Glue, Hudu.
        ("IT Glue documentation",           new(null, null, "*itglue.com", null, null),      "documentation"),
        ("Hudu documentation",              new(null, "*Hudu*", null, null, null),           "documentation"),

        // Cloud / identity administration.
        ("Microsoft 365 admin",             new(null, null, "*admin.microsoft.com", null, null), "cloud_admin"),
        ("Azure portal",                    new(null, null, "*portal.azure.com", null, null),    "cloud_admin"),
        ("Intune / Endpoint Manager",       new(null, null, "*endpoint.microsoft.com", null, null), "cloud_admin"),
        ("Exchange admin",                  new(null, null, "*admin.exchange.microsoft.com", null, null), "cloud_admin"),

        // Security administration: Defender, SentinelOne, Huntress.
        ("Microsoft Defender",              new(null, null, "*security.microsoft.com", null, null), "security_admin"),
        ("SentinelOne",                     new(null, null, "*sentinelone.net", null, null), "security_admin"),
        ("Huntress",                        new(null, null, "*huntress.io", null, null), "security_admin"),

        // Backup.
        ("Veeam backup",                    new(null, "*Veeam*", null, null, null),          "backup_admin"),
    };
}
