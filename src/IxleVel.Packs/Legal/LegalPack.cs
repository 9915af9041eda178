using IxleVel.Agent.Core.Labelling;
using IxleVel.LocalStore;

namespace IxleVel.Packs.Legal;

/// <summary>
/// Legal Pack — reconstructing billable time by matter. Seeds law-specific labelling rules
/// (legal research, document drafting, court filing, discovery review, billing admin) at
/// priority 150 from window and resource metadata only.
/// </summary>
public sealed class LegalPack : IIndustryPack
{
    public string Id => "legal";
    public string DisplayName => "Lawyer pack";

    public string Summary =>
        "Reconstruct billable time by matter — draft time entries in 0.1h units with " +
        "privilege-safe narratives, without ever reading a privileged document.";

    public bool ProvidesBillableTime => true;

    private static readonly (string Name, RulePredicate Predicate, string LabelName)[] Rules =
    [
        ("Westlaw legal research", new RulePredicate(DomainPattern: "*westlaw.com"), "legal_research"),
        ("LexisNexis legal research",
            new RulePredicate(DomainPattern: "*lexisnexis.com"), "legal_research"),
        ("Lexis+ legal research", new RulePredicate(DomainPattern: "*.lexis.com"), "legal_research"),
        ("Practical Law research", new RulePredicate(DomainPattern: "*practicallaw.com"), "legal_research"),
        ("HeinOnline research", new RulePredicate(DomainPattern: "*heinonline.org"), "legal_research"),
        // iManage is matched on the document name rather than the resource name.
        ("iManage document work", new RulePredicate(TitlePattern: "*iManage*"), "document_drafting"),
        ("NetDocuments", new RulePredicate(DomainPattern: "*netdocuments.com"), "document_drafting"),
        ("PACER court filing", new RulePredicate(DomainPattern: "*pacer*"), "court_filing"),
        ("US Courts e-filing", new RulePredicate(DomainPattern: "*.uscourts.gov"), "court_filing"),
        ("Relativity e-discovery", new RulePredicate(DomainPattern: "*relativity*"), "discovery_review"),
        ("Everlaw e-discovery", new RulePredicate(DomainPattern: "*everlaw.com"), "discovery_review"),
        ("Clio practice management", new RulePredicate(DomainPattern: "*clio.com"), "billing_admin"),
    ];

    public void Seed(LabelCatalogRepository catalog, RuleRepository rules)
    {
        PackSeeding.SeedRules(catalog, rules, "Legal: ", 150, Rules);
    }
}
