// Stands in for the IxleVel cloud's vault service: one vault per tenant, holding the signed membership
// links (appended only on top of the current head), the epoch key wraps, the sealed records (each write
// under a new, larger sequence number), the link requests (until they expire) and the recovery entry.
// It stores what it is given and reads none of it: the devices seal and verify. Held in memory while it runs.

using IxleVel.SharedContracts;

namespace IxleVel.CloudStandIn;

public static class VaultEndpoints
{
    public static void MapVault(this WebApplication app, CloudState cloud)
    {
        VaultStore store = new(TimeSpan.FromHours(1));
        static Caller Caller(HttpContext ctx) => (Caller)ctx.Items[typeof(Caller)]!;
        static IResult Problem(int status, string detail) => Results.Problem(detail: detail, statusCode: status);

        app.MapPost("/v1/vault", (HttpContext ctx, CreateVaultRequest body) =>
        {
            Caller caller = Caller(ctx);
            VaultLinkBody? genesis = body.Genesis?.TryReadBody();
            if (body.Genesis is null || genesis is null || genesis.Seq != 0 || genesis.Prev is not null || genesis.Action != VaultActions.Genesis
                || genesis.TenantId != caller.TenantId || genesis.Member?.DeviceId != caller.DeviceId || string.IsNullOrEmpty(body.RecoveryLookupId))
                return Problem(StatusCodes.Status400BadRequest, "The vault's first link is not a genesis from this device.");
            TenantVault vault = new(genesis.VaultId, body.RecoveryLookupId, body.RecoveryBlob ?? "");
            vault.Append(body.Genesis, genesis, body.SeedWraps ?? []);
            return store.Vaults.TryAdd(caller.TenantId, vault)
                ? Results.Created("/v1/vault", null)
                : Problem(StatusCodes.Status409Conflict, "You already have a vault.");
        });

        app.MapGet("/v1/vault", (HttpContext ctx) =>
        {
            Caller caller = Caller(ctx);
            if (!store.Vaults.TryGetValue(caller.TenantId, out TenantVault? vault)) return Results.NotFound();
            lock (vault)
                return Results.Ok(new
                {
                    vaultId = vault.VaultId, removed = vault.Removed.Contains(caller.DeviceId), epoch = vault.Epoch,
                    links = vault.Links.ToList(), wraps = vault.Wraps.ToList(),
                });
        });

        app.MapDelete("/v1/vault", (HttpContext ctx) =>
        {
            Caller caller = Caller(ctx);
            store.Vaults.TryRemove(caller.TenantId, out _);
            foreach (var request in store.Requests.Where(r => r.Value.Request.TenantId == caller.TenantId))
                store.Requests.TryRemove(request.Key, out _);
            return Results.NoContent();
        });

        app.MapPost("/v1/vault/links", (HttpContext ctx, AppendLinkRequest body) =>
        {
            if (!store.Vaults.TryGetValue(Caller(ctx).TenantId, out TenantVault? vault)) return Results.NotFound();
            VaultLinkBody? link = body.Link?.TryReadBody();
            if (body.Link is null || link is null || link.VaultId != vault.VaultId)
                return Problem(StatusCodes.Status400BadRequest, "The link is unreadable or for another vault.");
            lock (vault)
            {
                // Appended only on top of the head the writer saw.
                if (link.Seq != vault.Links.Count || link.Prev != vault.Links[^1].Hash())
                    return Problem(StatusCodes.Status409Conflict, "Your vault changed meanwhile. Try again.");
                vault.Append(body.Link, link, body.Wraps ?? []);
            }
            return Results.NoContent();
        });

        app.MapPost("/v1/vault/records", (HttpContext ctx, PutRecordsRequest body) =>
        {
            Caller caller = Caller(ctx);
            if (!store.Vaults.TryGetValue(caller.TenantId, out TenantVault? vault)) return Results.NotFound();
            lock (vault)
                foreach (RecordIn record in body.Records ?? [])
                {
                    // One record per author, kind and id: a rewrite replaces it under a new sequence number.
                    vault.Records.RemoveAll(r => r.AuthorDeviceId == caller.DeviceId && r.Kind == record.Kind && r.RecordId == record.RecordId);
                    vault.Records.Add(new RecordOut(++vault.LastSeq, caller.DeviceId, record.Epoch, record.Kind, record.RecordId,
                        record.Payload, DateTimeOffset.UtcNow));
                }
            return Results.NoContent();
        });

        app.MapGet("/v1/vault/records", (HttpContext ctx, long after, int limit) =>
        {
            if (!store.Vaults.TryGetValue(Caller(ctx).TenantId, out TenantVault? vault)) return Results.NotFound();
            lock (vault)
            {
                var newer = vault.Records.Where(r => r.Seq > after).OrderBy(r => r.Seq).ToList();
                return Results.Ok(new { records = newer.Take(Math.Max(limit, 1)).ToList(), hasMore = newer.Count > Math.Max(limit, 1) });
            }
        });

        app.MapPost("/v1/vault/link-requests", (HttpContext ctx, LinkRequestBody body) =>
        {
            Caller caller = Caller(ctx);
            if (body.Request is not { } request || request.TenantId != caller.TenantId || request.Member.DeviceId != caller.DeviceId)
                return Problem(StatusCodes.Status400BadRequest, "A link request names the device that sends it.");
            store.Requests[request.RequestId] = (request, DateTimeOffset.UtcNow + store.RequestLifetime);
            return Results.NoContent();
        });

        app.MapGet("/v1/vault/link-requests/{requestId:guid}", (HttpContext ctx, Guid requestId) =>
            store.Requests.TryGetValue(requestId, out var entry) && entry.Request.TenantId == Caller(ctx).TenantId
            && entry.Expires > DateTimeOffset.UtcNow && cloud.IsDevice(entry.Request.TenantId, entry.Request.Member.DeviceId)
                ? Results.Ok(new { request = entry.Request })
                : Results.NotFound());

        app.MapGet("/v1/vault/recovery/{lookupId}", (HttpContext ctx, string lookupId) =>
        {
            if (!store.Vaults.TryGetValue(Caller(ctx).TenantId, out TenantVault? vault) || vault.RecoveryLookupId != lookupId)
                return Results.NotFound();
            lock (vault)
                return Results.Ok(new
                {
                    vaultId = vault.VaultId, recoveryBlob = vault.RecoveryBlob, links = vault.Links.ToList(), wraps = vault.Wraps.ToList(),
                });
        });
    }

    private sealed record CreateVaultRequest(SignedVaultLink? Genesis, List<EpochKeyWrap>? SeedWraps, string? RecoveryLookupId, string? RecoveryBlob);
    private sealed record AppendLinkRequest(SignedVaultLink? Link, List<EpochKeyWrap>? Wraps);
    private sealed record RecordIn(string RecordId, string Kind, int Epoch, string Payload);
    private sealed record PutRecordsRequest(List<RecordIn>? Records);
    private sealed record LinkRequestBody(VaultLinkRequest? Request);
    private sealed record RecordOut(long Seq, Guid AuthorDeviceId, int Epoch, string Kind, string RecordId, string Payload, DateTimeOffset CreatedAt);

    /// <summary>The vaults by tenant and the link requests by id, with their expiry.</summary>
    private sealed class VaultStore(TimeSpan requestLifetime)
    {
        public TimeSpan RequestLifetime { get; } = requestLifetime;
        public System.Collections.Concurrent.ConcurrentDictionary<Guid, TenantVault> Vaults { get; } = new();
        public System.Collections.Concurrent.ConcurrentDictionary<Guid, (VaultLinkRequest Request, DateTimeOffset Expires)> Requests { get; } = new();
    }

    private sealed class TenantVault(Guid vaultId, string recoveryLookupId, string recoveryBlob)
    {
        public Guid VaultId { get; } = vaultId;
        public string RecoveryLookupId { get; } = recoveryLookupId;
        public string RecoveryBlob { get; } = recoveryBlob;
        public int Epoch { get; private set; } = 1;
        public long LastSeq { get; set; }
        public List<SignedVaultLink> Links { get; } = [];
        public List<EpochKeyWrap> Wraps { get; } = [];
        public List<RecordOut> Records { get; } = [];
        public HashSet<Guid> Removed { get; } = [];

        public void Append(SignedVaultLink signed, VaultLinkBody body, IEnumerable<EpochKeyWrap> wraps)
        {
            Links.Add(signed);
            Wraps.AddRange(wraps);
            Epoch = Math.Max(Epoch, body.Epoch);
            if (body.Action == VaultActions.Remove && body.RemovedDeviceId is { } removed) Removed.Add(removed);
        }
    }
}
