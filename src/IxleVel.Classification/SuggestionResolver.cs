using IxleVel.Agent.Core.Labelling;

namespace IxleVel.Classification;

/// <summary>
/// Enforces the manual-priority rule for a single (segment, label) candidate. Stateless and pure: it decides
/// against a snapshot of the segment's existing assignments.
/// </summary>
public static class SuggestionResolver
{
    /// <summary>
    /// Decides what to do with <paramref name="candidate"/> given the segment's <paramref name="existingAssignments"/>
    /// and a lookup from a label id to its <see cref="LabelKind"/>. <see cref="SuggestionAction.NoChange"/>
    /// and <see cref="SuggestionAction.Suppressed"/> both leave the segment alone (they differ only in why).
    /// </summary>
    public static SuggestionDecision Resolve(
        RuleMatch candidate,
        IReadOnlyList<LabelAssignment> existingAssignments,
        Func<string, LabelKind> labelKind)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(existingAssignments);
        ArgumentNullException.ThrowIfNull(labelKind);

        var kind = labelKind(candidate.TargetLabelId);
        var candidateRank = LabelProvenance.Rank(candidate.Provenance);

        LabelAssignment? incumbent = null;
        int incumbentRank = int.MaxValue; // lower rank = stronger provenance

        foreach (var assignment in existingAssignments)
        {
            // Only assignments of the same kind as the candidate compete; an assignment of any
            // other kind never blocks or triggers a change.
            if (labelKind(assignment.LabelId) != kind)
            {
                continue;
            }

            var rank = LabelProvenance.Rank(assignment.Provenance);
            // Strict comparison keeps the first of several equally ranked assignments in list
            // order as the incumbent.
            if (rank < incumbentRank)
            {
                incumbentRank = rank;
                incumbent = assignment;
            }
        }

        if (incumbent is null)
        {
            return new SuggestionDecision(
                SuggestionAction.Apply,
                $"No existing {kind} assignment on this segment; rule '{candidate.RuleId}' applies. {candidate.Explanation}");
        }

        // A strictly stronger incumbent wins, so automation cannot override a manual label.
        if (incumbentRank < candidateRank)
        {
            return new SuggestionDecision(
                SuggestionAction.Suppressed,
                $"An existing '{incumbent.Provenance}' {kind} assignment (label '{incumbent.LabelId}') outranks the '{candidate.Provenance}' suggestion from rule '{candidate.RuleId}'; a manual label always has priority over automation.");
        }

        // Equal rank with the same label id means the segment already carries it.
        if (incumbentRank == candidateRank && string.Equals(incumbent.LabelId, candidate.TargetLabelId, StringComparison.Ordinal))
        {
            return new SuggestionDecision(
                SuggestionAction.NoChange,
                $"Label '{candidate.TargetLabelId}' is already assigned with equal provenance ('{incumbent.Provenance}'); nothing to change.");
        }

        // Here the candidate's rank is less than or equal to the incumbent's, so on an equal-rank
        // tie with a different label the candidate replaces it.
        var verb = incumbentRank == candidateRank
            ? $"replaces the equal-provenance '{incumbent.Provenance}' assignment of label '{incumbent.LabelId}'"
            : $"outranks the existing '{incumbent.Provenance}' assignment of label '{incumbent.LabelId}'";
        return new SuggestionDecision(
            SuggestionAction.Apply,
            $"Rule '{candidate.RuleId}' ('{candidate.Provenance}') {verb}. {candidate.Explanation}");
    }
}
