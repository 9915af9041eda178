namespace IxleVel.LocalApi;

/// <summary>Platform-conditioned wording surfaced by the API: the agent runs in the macOS menu bar or
/// the Windows tray, so user-facing instructions must match the host OS.</summary>
public static class PlatformText
{
    /// <summary>
    /// Every host that isn't macOS gets the Windows wording below; there is no third branch, so any
    /// other OS reads as Windows.
    /// </summary>
    public static bool IsMac => OperatingSystem.IsMacOS();

    /// <summary>Where the running agent lives, for "look for the … icon" health messages.</summary>
    public static string AgentIcon => IsMac ? "menu-bar icon" : "tray icon";

    /// <summary>How to start the agent when it isn't running.</summary>
    public static string StartAgent => IsMac ? "open IxleVel from Applications" : "start it from the Start menu";

    /// <summary>The browsers URL capture drivers ship for, as named in an install health check.</summary>
    public static string AddressBarBrowsers => IsMac
        ? "Safari, Chrome, Edge or Brave"
        : "Edge or Chrome";
}
