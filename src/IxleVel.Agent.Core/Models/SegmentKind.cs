namespace IxleVel.Agent.Core.Models;

/// <summary>What a segment records; the names lower-case to the store's <c>kind</c> values.</summary>
public enum SegmentKind
{
    Active,
    Idle,
    Locked,
    Private,
    Excluded,
}
