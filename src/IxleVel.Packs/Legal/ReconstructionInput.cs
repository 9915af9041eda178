using System;

namespace IxleVel.Packs.Legal;

/// <summary>One attributed segment, decomposed for merging.</summary>
public sealed record ReconstructionInput(
    Guid SegmentId, DateTimeOffset Start, DateTimeOffset End,
    int ActiveSeconds, string? MatterId, string? ActivityType, string? AppFamily);
