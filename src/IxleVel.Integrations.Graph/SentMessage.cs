namespace IxleVel.Integrations.Graph;

/// <summary>
/// A message the user sent, reduced to what correlation needs: when it
/// was sent, its subject, and the domains of its recipients.
/// </summary>
public sealed record SentMessage(
    DateTimeOffset SentAt,
    string? Subject,
    IReadOnlyList<string> RecipientDomains);
