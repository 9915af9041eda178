using IxleVel.Agent.Core.Models;

namespace IxleVel.Classification;

/// <summary>
/// The outcome of evaluating the heuristic activity-type rules against one segment.
/// </summary>
/// <param name="ActivityTypeName">The controlled-vocabulary activity type that should become the
/// label's type name: a built-in work type such as <c>development</c>, <c>email</c>,
/// <c>reading</c>, <c>communication</c> or <c>document_drafting</c>.</param>
/// <param name="Explanation">Why the rule fired, in plain words. Always set: a heuristic
/// classification is never shown without one (Agent Guide §7).</param>
public sealed record ActivityTypeSuggestion(string ActivityTypeName, string Explanation);

/// <summary>
/// The first-version activity-type heuristics (Agent Guide §6.1.9).
/// </summary>
/// <remarks>
/// This class is presently an application-foreground heuristic over what a 'focused window'
/// observation yields — which on the first desktop surface (window titles) is what lets the
/// predicate of a suggestion be refined in a later version. Real typing or scrolling-depth
/// measurement is a later extension (Agent Guide §6.2.1): these rules use only the named rates
/// on <see cref="ActivitySegment.Input"/>, the engaged-versus-active split on the segment, and
/// the detected application family on <see cref="ActivityContext"/>.
/// </remarks>
public static class ActivityTypeHeuristics
{
    /// <summary>Printable-key rate (per active minute) at or above which sustained typing in a
    /// word processor is read as document drafting.</summary>
    internal const double HighTypingPrintableKeysPerActiveMinute = 30.0;

    /// <summary>Printable-key rate (per active minute) below which scrolling reads as reading
    /// rather than sustained typing.</summary>
    internal const double LowTypingPrintableKeysPerActiveMinute = 10.0;

    /// <summary>Scroll rate (per active minute) at or above which browsing reads as reading, when
    /// there is little typing.</summary>
    internal const double HeavyScrollEventsPerActiveMinute = 5.0;

    /// <summary>Applies the first-version heuristics to one segment and returns the suggestion,
    /// or <c>null</c> when no rule fires.</summary>
    /// <remarks>
    /// Only an activity segment with a resolved detected application family yields a suggestion:
    /// a moment to moment label is too specific to carry an activity type, and a segment the
    /// detector could not classify has nothing descriptive to infer from. Rules are evaluated in
    /// order and the first match wins; a segment that offers more than one satisfied condition is
    /// not reclassified by the later rule.
    /// </remarks>
    public static ActivityTypeSuggestion? Suggest(ActivitySegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);

        if (segment.Kind != SegmentKind.Active || segment.Context is null)
        {
            return null;
        }

        // A segment without active time yields zero rates rather than a division by zero.
        double activeMinutes = segment.ActiveSeconds / 60.0;
        double typingRate = activeMinutes > 0
            ? segment.Input.PrintableKeyEvents / activeMinutes
            : 0.0;
        double scrollRate = activeMinutes > 0
            ? segment.Input.ScrollEvents / activeMinutes
            : 0.0;

        return segment.Context.ApplicationFamily switch
        {
            "word_processor" when typingRate >= HighTypingPrintableKeysPerActiveMinute =>
                new ActivityTypeSuggestion(
                    "document_drafting",
                    $"Sustained typing in a word processor ({typingRate:0} printable keys per " +
                    "active minute) resembles document drafting."),

            "browser" when scrollRate >= HeavyScrollEventsPerActiveMinute &&
                           typingRate < LowTypingPrintableKeysPerActiveMinute =>
                new ActivityTypeSuggestion(
                    "reading",
                    $"Repeated scrolling with little typing in a browser ({scrollRate:0} scroll " +
                    "events per active minute) resembles reading."),

            "email" => new ActivityTypeSuggestion(
                "email",
                "The foreground application is an email client."),

            "ide" => new ActivityTypeSuggestion(
                "development",
                "The foreground application is a development environment."),

            "terminal" => new ActivityTypeSuggestion(
                "development",
                "The foreground application is a terminal, which usually indicates development work."),

            "meeting" or "communication" => new ActivityTypeSuggestion(
                "communication",
                "The foreground application is a communication or meeting tool."),

            _ => null
        };
    }
}
