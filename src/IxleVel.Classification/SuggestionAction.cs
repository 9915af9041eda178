namespace IxleVel.Classification;

/// <summary>The decision reached for one suggestion.</summary>
public enum SuggestionAction
{
    /// <summary>The suggestion is applied.</summary>
    Apply,

    /// <summary>The suggestion is suppressed.</summary>
    Suppressed,

    /// <summary>Nothing changes.</summary>
    NoChange,
}
