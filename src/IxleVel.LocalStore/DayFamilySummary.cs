namespace IxleVel.LocalStore;

/// <summary>One application family's active and idle seconds over a day.</summary>
public sealed record DayFamilySummary(string Family, long ActiveSeconds, long IdleSeconds);
