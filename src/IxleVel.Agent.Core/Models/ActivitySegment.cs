namespace IxleVel.Agent.Core.Models;

/// <summary>One closed segment of the user's activity, as the sessioniser records it.</summary>
public sealed record ActivitySegment
{
    public Guid SegmentId { get; init; }
    public SegmentKind Kind { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset EndedAt { get; init; }
    public int ActiveSeconds { get; init; }
    public int IdleSeconds { get; init; }

    /// <summary>The foreground application; null for idle, locked, private and excluded time.</summary>
    public ForegroundContext? Context { get; init; }

    public string? PreviousProcessName { get; init; }
    public string EndReason { get; init; } = "";
    public int SessioniserVersion { get; init; }
    public InputCounts Input { get; init; }

    /// <summary>The vault device the segment came from; null when it was recorded here.</summary>
    public Guid? OriginDeviceId { get; init; }

    public bool IsRemote => OriginDeviceId is not null;
}

/// <summary>What was in the foreground during an active segment.</summary>
public sealed record ForegroundContext
{
    public required string ProcessName { get; init; }
    public string? ApplicationName { get; init; }
    public string ApplicationFamily { get; init; } = ApplicationFamilies.Unknown;
    public string? WindowTitle { get; init; }
    public string? Domain { get; init; }
    public string? NormalisedUrl { get; init; }
    public string? ResourceName { get; init; }
    public string ContextSource { get; init; } = "window_title";
    public double? ContextConfidence { get; init; }
}

/// <summary>Input counters of a segment: counts only, never what was typed.</summary>
public readonly record struct InputCounts
{
    public int KeyEvents { get; init; }
    public int PrintableKeyEvents { get; init; }
    public int BackspaceEvents { get; init; }
    public int NavigationKeyEvents { get; init; }
    public int ModifierKeyEvents { get; init; }
    public int ShortcutEvents { get; init; }
    public int ClickEvents { get; init; }
    public int ScrollEvents { get; init; }
    public int PointerDistanceBucket { get; init; }
}
