using System.Text.RegularExpressions;
using IxleVel.Agent.Core.Models;

namespace IxleVel.Packs.Legal;

/// <summary>
/// Resolves the MATTER a segment's window was working on, as an issue/ticket/case
/// REFERENCE extracted from the segment's URL, window title or resource name — never a
/// case name or a party. Built-in patterns cover ITSM references (`INC0012345`, `SR…`,
/// `RITM…`), `XXX-YYYY-NNNN` style tickets and Kaseya ticket URLs; callers may supply their
/// own pattern sets instead.
/// </summary>
public sealed class MatterResolver
{
    /// <summary>Built-in fallback reference patterns.</summary>
    public static IReadOnlyList<string> DefaultPatterns { get; } =
    [
        @"\b(?:INC|SR|RITM|REQ|CHG|TASK)\d{5,10}\b",
        @"\b[A-Za-z]{2,6}[-/]\d{4}[-/]\d{1,5}\b",
        @"\b\d{4,6}[.\-/]\d{2,5}\b",
        @"#(\d{3,7})",
        @"(?i)\b(?:matter|ticket|ref|case)(?![A-Za-z])[ #:\-]*(?=[A-Za-z.\-/]{0,19}\d)([A-Za-z0-9.\-/]{3,20})",
    ];

    /// <summary>Built-in URL-shape conventions (Kaseya service desk ticket URLs).</summary>
    public static IReadOnlyList<string> DefaultUrlPatterns { get; } =
    [
        @"kaseya\.com/[^\s]*servicedesk/tickets/(\d+)",
    ];

    private static readonly Regex DateLike =
        new(@"^(?:19|20)\d{2}[.\-/](?:0[1-9]|1[0-2])$", RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100));

    private readonly IReadOnlyList<Regex> _patterns;
    private readonly IReadOnlyList<Regex> _urlPatterns;

    public MatterResolver(IEnumerable<string>? patterns = null, IEnumerable<string>? urlPatterns = null)
    {
        // Supplied patterns replace the built-in defaults; a missing or empty set falls back to them.
        var text = patterns?.ToList();
        _patterns = Compile(text is { Count: > 0 } ? text : [.. DefaultPatterns]);
        var url = urlPatterns?.ToList();
        _urlPatterns = Compile(url is { Count: > 0 } ? url : [.. DefaultUrlPatterns]);
    }

    private static IReadOnlyList<Regex> Compile(IEnumerable<string> patterns) =>
        patterns
            .Select(p => new Regex(p, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
            .ToList();

    /// <summary>
    /// Resolves the reference from the segment's foreground context, or null when it has none.
    /// </summary>
    public string? Resolve(ActivitySegment segment)
    {
        var ctx = segment.Context;
        if (ctx is null) return null;
        return Resolve(ctx.NormalisedUrl, ctx.WindowTitle, ctx.ResourceName);
    }

    /// <summary>First reference wins: the URL, then the window title, then the resource name.</summary>
    public string? Resolve(string? normalisedUrl, string? windowTitle, string? resourceName) =>
        ResolveFromUrl(normalisedUrl) ?? ResolveFromText(windowTitle) ?? ResolveFromText(resourceName);

    public string? ResolveFromUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        foreach (var re in _urlPatterns)
        {
            Match m;
            try { m = re.Match(url); }
            catch (RegexMatchTimeoutException) { continue; }
            if (m.Success)
                return (m.Groups.Count > 1 && m.Groups[1].Success ? m.Groups[1].Value : m.Value).Trim();
        }

        return null;
    }

    public string? ResolveFromText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        foreach (var re in _patterns)
        {
            try
            {
                for (var m = re.Match(text); m.Success; m = m.NextMatch())
                {
                    var candidate = (m.Groups.Count > 1 && m.Groups[1].Success
                        ? m.Groups[1].Value
                        : m.Value).Trim();
                    if (DateLike.IsMatch(candidate)) continue; // year/month date, not a reference
                    return candidate;
                }
            }
            catch (RegexMatchTimeoutException)
            {
                // A pathological title must not wedge the agent's hot path — try the next.
            }
        }

        return null;
    }
}
