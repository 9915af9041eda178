namespace IxleVel.SharedContracts;

/// <summary>
/// Wire-level discriminator constants for <see cref="CompanionEnvelope.Kind"/>
/// per ADR-companion-protocol-01 §3.2. Stable strings; never re-purposed
/// after publication.
/// </summary>
public static class CompanionMessageKinds
{
    /// <summary>Desktop -> Companion: pre-computed timeline digest (ADR-companion-protocol-01 §3.3).</summary>
    public const string TimelineDigest = "timeline_digest";

    /// <summary>Companion -> Desktop: phone-side manual entries (ADR-companion-protocol-01 §3.4).</summary>
    public const string ManualEntries = "manual_entries";

    /// <summary>Desktop -> Companion: visible category catalogue (ADR-companion-protocol-03 §3.4).</summary>
    public const string Catalogue = "catalogue";

    /// <summary>Bidirectional: pairing handshake (ADR-companion-protocol-01 §3.5).</summary>
    public const string PairingHello = "pairing_hello";

    /// <summary>
    /// True iff the supplied name is one of the defined message kinds.
    /// Used by peers to silently drop messages with future-reserved kinds
    /// per ADR-companion-protocol-01 §3.2.
    /// </summary>
    public static bool IsKnown(string kind) => kind is TimelineDigest or ManualEntries or Catalogue or PairingHello;
}
