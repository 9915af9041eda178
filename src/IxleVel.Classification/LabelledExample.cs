using System.Runtime.CompilerServices;
using IxleVel.Agent.Core.Browser;
using IxleVel.Agent.Core.Labelling;

namespace IxleVel.Classification;

/// <summary>
/// A label the user has actually applied, as the suggestion engine sees it: the
/// <see cref="ActivitySegment"/>'s contextual fields paired with the chosen <see cref="Label"/> and,
/// when the user supplied it, the work item it points at. Nothing here is inferred, typed or
/// suggested — it's the ground truth every suggestion is computed from.
/// </summary>
/// <remarks>
/// <para>
/// A user-supplied <c>(work item, label)</c> pair is
/// just a <see cref="LabelledExample"/> whose <see cref="WorkItem"/> is set, and a
/// user-supplied <c>(resource, label)</c> pair just one whose <see cref="WorkItem"/> is empty.
/// </para>
/// </remarks>
public sealed record LabelledExample(
    string ResourceName,
    string? Domain,
    string? ProcessName,
    string? ApplicationFamily,
    string LabelId,
    LabelKind Kind,
    string LabelName,
    string Provenance,
    DateTimeOffset AssignedAt,
    string? WindowTitle = null,
    string? WorkItem = null)
{
    /// <summary>
    /// The example's field combinations, built on first use.
    /// </summary>
    private static readonly ConditionalWeakTable<LabelledExample, ExampleKeys> KeysByExample = new();
    internal ExampleKeys Keys => KeysByExample.GetValue(this, e => new ExampleKeys(e));

    /// <summary>The context key this example contributes to.</summary>
    public string ContextKey => Keys.Context;
}

/// <summary>
/// The example's <see cref="SegmentGrouper.KeyFor"/>-derived context plus its pre-normalised
/// component tokens. Normalising each example's fields once here, rather than once per
/// <em>query</em> that touches it, saves repeating the same work for every (query, example) pair.
/// </summary>
internal sealed class ExampleKeys
{
    public ExampleKeys(LabelledExample e)
    {
        Context = SegmentGrouper.KeyFor(e.Domain, e.ResourceName, e.ProcessName, e.WindowTitle, e.WorkItem);
        WorkItem = SuggestionEngine.Normalise(e.WorkItem);
        Resource = SuggestionEngine.Normalise(e.ResourceName);
        Domain = SuggestionEngine.Normalise(e.Domain);
        ProgramTitle = SuggestionEngine.ProgramTitleKey(e.ProcessName, e.WindowTitle);
        Process = SuggestionEngine.Normalise(e.ProcessName);
        Site = SuggestionEngine.Normalise(BrowserWindowTitle.Parse(e.WindowTitle)?.Site);
    }

    public string Context { get; }
    public string? WorkItem { get; }
    public string? Resource { get; }
    public string? Domain { get; }
    public string? ProgramTitle { get; }
    public string? Process { get; }
    public string? Site { get; }
}
