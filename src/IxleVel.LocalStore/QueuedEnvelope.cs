namespace IxleVel.LocalStore;

/// <summary>One row of the durable upload queue (<c>upload_queue</c>) — an unsent (or stuck) envelope.</summary>
public sealed record QueuedEnvelope(string QueueId, string SegmentId, string EnvelopeJson, int Attempts);
