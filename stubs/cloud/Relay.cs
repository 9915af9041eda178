// Stands in for the IxleVel cloud's companion relay: a mailbox per recipient device holding sealed
// messages it cannot open, each with its sender and the recipient's next sequence number.

namespace IxleVel.CloudStandIn;

public sealed class RelayState
{
    public sealed record Message(long Seq, Guid SenderDeviceId, Guid MessageId, string Kind, byte[] SealedPayload, DateTimeOffset CreatedAt);

    private sealed class Mailbox
    {
        public long LastSeq;
        public readonly List<Message> Messages = [];
    }

    private readonly Dictionary<Guid, Mailbox> _mailboxes = new();

    /// <summary>Adds a message to the recipient's mailbox; a message id the sender already sent there is kept once.</summary>
    public void Send(Guid sender, Guid recipient, Guid messageId, string kind, byte[] sealedPayload)
    {
        lock (_mailboxes)
        {
            if (!_mailboxes.TryGetValue(recipient, out Mailbox? mailbox)) _mailboxes[recipient] = mailbox = new Mailbox();
            if (mailbox.Messages.Any(m => m.MessageId == messageId && m.SenderDeviceId == sender)) return;
            mailbox.Messages.Add(new Message(++mailbox.LastSeq, sender, messageId, kind, sealedPayload, DateTimeOffset.UtcNow));
        }
    }

    /// <summary>The recipient's messages after <paramref name="after"/>, in order, and whether more follow.</summary>
    public (IReadOnlyList<Message> Messages, bool HasMore) Receive(Guid recipient, long after, int limit)
    {
        lock (_mailboxes)
        {
            if (!_mailboxes.TryGetValue(recipient, out Mailbox? mailbox)) return ([], false);
            List<Message> waiting = mailbox.Messages.Where(m => m.Seq > after).ToList();
            return (waiting.Take(limit).ToList(), waiting.Count > limit);
        }
    }

    /// <summary>Drops the recipient's messages up to and including <paramref name="upToSeq"/>.</summary>
    public void Acknowledge(Guid recipient, long upToSeq)
    {
        lock (_mailboxes)
        {
            if (_mailboxes.TryGetValue(recipient, out Mailbox? mailbox)) mailbox.Messages.RemoveAll(m => m.Seq <= upToSeq);
        }
    }
}

public static class RelayEndpoints
{
    public static void MapRelay(this WebApplication app, CloudState cloud, RelayState relay)
    {
        app.MapPost("/v1/companion/messages", (HttpContext ctx, SendRequest body) =>
        {
            Caller caller = (Caller)ctx.Items[typeof(Caller)]!;
            if (!cloud.IsDevice(caller.TenantId, body.RecipientDeviceId))
                return Results.Problem(title: "The recipient is not a device of this tenant.", statusCode: StatusCodes.Status404NotFound);
            if (string.IsNullOrEmpty(body.Kind) || body.SealedPayload is not { Length: > 0 })
                return Results.Problem(title: "A message needs a kind and a sealed payload.", statusCode: StatusCodes.Status400BadRequest);
            relay.Send(caller.DeviceId, body.RecipientDeviceId, body.MessageId, body.Kind, body.SealedPayload);
            return Results.Accepted();
        });

        app.MapGet("/v1/companion/messages", (HttpContext ctx, long? after, int? limit) =>
        {
            var (messages, hasMore) = relay.Receive(((Caller)ctx.Items[typeof(Caller)]!).DeviceId, after ?? 0, Math.Clamp(limit ?? 100, 1, 500));
            return Results.Ok(new { messages, hasMore });
        });

        app.MapPost("/v1/companion/messages/ack", (HttpContext ctx, AckRequest body) =>
        {
            relay.Acknowledge(((Caller)ctx.Items[typeof(Caller)]!).DeviceId, body.UpToSeq);
            return Results.NoContent();
        });
    }
}

public sealed record SendRequest(Guid RecipientDeviceId, Guid MessageId, string? Kind, byte[]? SealedPayload);

public sealed record AckRequest(long UpToSeq);
