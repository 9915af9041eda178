namespace IxleVel.Agent.Core.Exclusions;

/// <summary>What an exclusion pattern is matched against.</summary>
public enum ExclusionKind
{
    Application,
    WindowTitle,
    Domain,
    UrlPattern,
    Path,
}

/// <summary>One privacy exclusion: activity it matches is recorded as excluded time only.</summary>
public sealed class ExclusionRule
{
    public ExclusionKind Kind { get; init; }
    public string Pattern { get; init; } = "";

    /// <summary>'default', 'user' or 'tenant'.</summary>
    public string Source { get; init; } = "user";

    public bool Enabled { get; init; } = true;
}

/// <summary>The exclusions every new store starts with.</summary>
public static class ExclusionMatcher
{
    public static IReadOnlyList<ExclusionRule> DefaultRules { get; } =
    [
        new() { Kind = ExclusionKind.Application, Pattern = "*1password*", Source = "default" },
        new() { Kind = ExclusionKind.Application, Pattern = "*keepass*", Source = "default" },
        new() { Kind = ExclusionKind.Application, Pattern = "*bitwarden*", Source = "default" },
        new() { Kind = ExclusionKind.WindowTitle, Pattern = "*InPrivate*", Source = "default" },
        new() { Kind = ExclusionKind.WindowTitle, Pattern = "*Incognito*", Source = "default" },
        new() { Kind = ExclusionKind.WindowTitle, Pattern = "*Private Browsing*", Source = "default" },
    ];
}
