namespace IxleVel.Agent.Core.Browser;

/// <summary>
/// A browser window title taken apart: "Pull Request #12 - GitHub - Google Chrome" is the page
/// "Pull Request #12" of the site "GitHub".
/// </summary>
public sealed record BrowserWindowTitle(string Page, string? Site)
{
    // What browsers append to a page's title.
    private static readonly string[] BrowserSuffixes =
    [
        " - Google Chrome", " - Microsoft\u200b Edge", " - Microsoft Edge", " — Mozilla Firefox",
        " - Mozilla Firefox", " - Brave", " - Opera", " - Chromium", " - Safari",
    ];

    private static readonly string[] SiteSeparators = [" - ", " — ", " | "];

    /// <summary>The parts of a browser title, or null when the title is not a browser's.</summary>
    public static BrowserWindowTitle? Parse(string? windowTitle)
    {
        if (string.IsNullOrWhiteSpace(windowTitle)) return null;
        string page = Clean(windowTitle);
        if (page.Length == windowTitle.Length) return null;

        foreach (string separator in SiteSeparators)
        {
            int at = page.LastIndexOf(separator, StringComparison.Ordinal);
            if (at > 0)
            {
                string site = page[(at + separator.Length)..].Trim();
                return new BrowserWindowTitle(page[..at].Trim(), site.Length == 0 ? null : site);
            }
        }
        return new BrowserWindowTitle(page, null);
    }

    /// <summary>The title without the browser's own name; other titles come back unchanged.</summary>
    public static string Clean(string windowTitle)
    {
        foreach (string suffix in BrowserSuffixes)
        {
            if (windowTitle.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return windowTitle[..^suffix.Length].TrimEnd();
        }
        return windowTitle;
    }
}
