/*
 * Builds and checks a vault's append-only membership log, where each link is canonical JSON signed
 * by a device key. Genesis, Add and Remove take their sequence number, previous hash and epoch
 * from a VaultChainState, so an existing chain must first be replayed through Verify to get that
 * state. Verify walks the links from index 0, checking sequence, tenant, hash linkage, the
 * signer's current membership and the rules for each action. It grows the state as it goes and
 * returns either the final state or the first error.
 */
using System.Text.Json;

namespace IxleVel.SharedContracts;

/// <summary>
/// The vault's membership chain. Every signer is resolved from the chain itself.
/// </summary>
public static class VaultChain
{
    public static SignedVaultLink Genesis(Guid vaultId, Guid tenantId, VaultMemberKeys founder, VaultDeviceKeys founderKeys, VaultMemberKeys recovery, DateTimeOffset now)
    {
        // An empty device id is how Signer and WrapperFor recognise the recovery key, and Verify
        // rejects a genesis whose recovery id is not empty.
        if (recovery.DeviceId != Guid.Empty) throw new ArgumentException("The recovery identity's device id must be empty.", nameof(recovery));
        return Sign(new VaultLinkBody
        {
            VaultId = vaultId, TenantId = tenantId, Seq = 0, Prev = null,
            Action = VaultActions.Genesis, Member = founder, Recovery = recovery,
            Epoch = 1, SignerDeviceId = founder.DeviceId, CreatedAt = now,
        }, founderKeys);
    }

    public static SignedVaultLink Add(VaultChainState state, VaultMemberKeys member, Guid signerDeviceId, VaultDeviceKeys signerKeys, DateTimeOffset now)
    {
        // No membership or duplicate checks are made here. Verify enforces them, so a link built
        // from stale state or for a former member fails on replay. Seq equals Length, so the new
        // link's index equals the current chain length.
        return Sign(new VaultLinkBody
        {
            VaultId = state.VaultId, TenantId = state.TenantId, Seq = state.Length, Prev = state.HeadHash,
            Action = VaultActions.Add, Member = member, Epoch = state.Epoch,
            SignerDeviceId = signerDeviceId, CreatedAt = now,
        }, signerKeys);
    }

    public static SignedVaultLink Remove(VaultChainState state, Guid deviceId, Guid signerDeviceId, VaultDeviceKeys signerKeys, DateTimeOffset now)
    {
        // A removal always moves the epoch forward by exactly one, which is the only epoch Verify
        // accepts for a remove.
        return Sign(new VaultLinkBody
        {
            VaultId = state.VaultId, TenantId = state.TenantId, Seq = state.Length, Prev = state.HeadHash,
            Action = VaultActions.Remove, RemovedDeviceId = deviceId, Epoch = state.Epoch + 1,
            SignerDeviceId = signerDeviceId, CreatedAt = now,
        }, signerKeys);
    }

    public static VaultChainResult Verify(IReadOnlyList<SignedVaultLink> links, Guid tenantId, Guid? expectedVaultId = null)
    {
        if (links.Count == 0) return Fail("The chain is empty.");
        VaultChainState? state = null;
        for (var i = 0; i < links.Count; i++)
        {
            var signed = links[i];
            var body = signed.TryReadBody();
            // A body that cannot be read and a body with a different schema version are both
            // reported as unreadable.
            if (body is null || body.Version != VaultSchema.Version) return Fail($"Link {i} is unreadable.");
            if (body.Seq != i || body.TenantId != tenantId) return Fail($"Link {i} is out of sequence or belongs to another organisation.");
            byte[] canonical;
            byte[] signature;
            try
            {
                // The signature is checked over these exact decoded bytes, not over a
                // re-serialization of the parsed body.
                canonical = Convert.FromBase64String(signed.Body);
                signature = Convert.FromBase64String(signed.Signature);
            }
            catch (FormatException)
            {
                return Fail($"Link {i} is malformed.");
            }
            if (i == 0)
            {
                // The genesis must be self-signed by its founding member, start at epoch 1, have
                // no previous hash, and carry a non-empty member id and an empty recovery id.
                if (body.Action != VaultActions.Genesis || body.Prev is not null || body.Epoch != 1
                    || body.Member is null || body.Member.DeviceId == Guid.Empty
                    || body.Recovery is null || body.Recovery.DeviceId != Guid.Empty
                    || body.SignerDeviceId != body.Member.DeviceId
                    || (expectedVaultId is not null && body.VaultId != expectedVaultId))
                    return Fail("The first link is not a valid genesis.");
                if (!VaultCrypto.Verify(body.Member.SigningKey, canonical, signature))
                    return Fail("The genesis signature is invalid.");
                state = new VaultChainState(body.VaultId, tenantId, body.Recovery);
                state.AddMember(body.Member);
            }
            else
            {
                // The state is always set here, because a bad link 0 returns before reaching the
                // else branch.
                if (body.VaultId != state!.VaultId || body.Prev != state.HeadHash)
                    return Fail($"Link {i} does not follow the previous link.");
                // An empty signer id resolves to the recovery key, so the recovery identity can
                // sign adds and removes. A removed device no longer resolves to a signer.
                var signer = state.Signer(body.SignerDeviceId);
                if (signer is null) return Fail($"Link {i} is signed by a device that is not a member.");
                if (!VaultCrypto.Verify(signer.SigningKey, canonical, signature))
                    return Fail($"Link {i} has an invalid signature.");
                switch (body.Action)
                {
                    case VaultActions.Add:
                        // Checking EverMember rejects both duplicate adds and re-adding a device
                        // id that was removed. Adds keep the current epoch.
                        if (body.Member is null || body.Member.DeviceId == Guid.Empty
                            || body.Epoch != state.Epoch || state.EverMember(body.Member.DeviceId))
                            return Fail($"Link {i} is not a valid add.");
                        state.AddMember(body.Member);
                        break;
                    case VaultActions.Remove:
                        // Removing the last remaining member is refused. For example, at epoch 2
                        // with three members, a remove must carry epoch 3.
                        if (body.RemovedDeviceId is not { } removed || !state.IsMember(removed)
                            || body.Epoch != state.Epoch + 1 || state.Members.Count <= 1)
                            return Fail($"Link {i} is not a valid remove.");
                        // The recorded removal epoch is the new epoch. WrapperFor lets the removed
                        // device wrap only for epochs below it.
                        state.RemoveMember(removed, body.Epoch);
                        state.Epoch = body.Epoch;
                        break;
                    default: return Fail($"Link {i} has an unknown action.");
                }
            }
            // Updating the length and head after each link lets the next iteration's Prev check
            // compare against this link's hash. For example, after genesis, one add and one
            // remove, Length is 3 and Epoch is 2.
            state!.Length = i + 1;
            state.HeadHash = signed.Hash();
        }
        return new VaultChainResult(state, null);
    }

    private static SignedVaultLink Sign(VaultLinkBody body, VaultDeviceKeys signer)
    {
        // Signs the serialized bytes and stores them base64-encoded, so Verify can check the
        // signature against the identical bytes.
        var canonical = JsonSerializer.SerializeToUtf8Bytes(body, VaultSchema.Json);
        return new SignedVaultLink { Body = Convert.ToBase64String(canonical), Signature = Convert.ToBase64String(signer.Sign(canonical)) };
    }

    private static VaultChainResult Fail(string error) => new(null, error);
}

/// <summary>
/// State reached by replaying a vault's append-only log: the current epoch,
/// the head of the chain and which devices are, or were, members.
/// </summary>
public sealed class VaultChainState
{
    /// <summary>
    /// Current members only. An entry is deleted on removal.
    /// </summary>
    private readonly Dictionary<Guid, VaultMemberKeys> _members = new();
    /// <summary>
    /// Keeps every device's keys even after removal, for WrapperFor and for rejecting re-adds.
    /// </summary>
    private readonly Dictionary<Guid, VaultMemberKeys> _everMembers = new();
    /// <summary>
    /// Maps each removed device to the epoch at which it was removed.
    /// </summary>
    private readonly Dictionary<Guid, int> _removedAtEpoch = new();

    internal VaultChainState(Guid vaultId, Guid tenantId, VaultMemberKeys recovery)
    {
        VaultId = vaultId;
        TenantId = tenantId;
        Recovery = recovery;
    }

    public Guid VaultId { get; }
    public Guid TenantId { get; }

    /// <summary>Standing recovery key.</summary>
    public VaultMemberKeys Recovery { get; }
    public int Epoch { get; internal set; } = 1;
    /// <summary>
    /// Stays empty until Verify has replayed the first link.
    /// </summary>
    public string HeadHash { get; internal set; } = "";
    public int Length { get; internal set; }

    /// <summary>Devices that are currently members of the vault.</summary>
    public IReadOnlyCollection<VaultMemberKeys> Members => _members.Values;

    public bool IsMember(Guid deviceId) => _members.ContainsKey(deviceId);
    public bool WasRemoved(Guid deviceId) => _removedAtEpoch.ContainsKey(deviceId);

    public VaultMemberKeys? Member(Guid deviceId) => _members.GetValueOrDefault(deviceId);

    /// <summary>An empty signer id stands for the recovery key; any other id must be a current member.</summary>
    public VaultMemberKeys? Signer(Guid signerId) => signerId == Guid.Empty ? Recovery : Member(signerId);

    /// <summary>
    /// An empty wrapper id stands for the recovery key and a current member may
    /// always wrap. A device that was removed may still wrap only for an epoch
    /// <i>before</i> its own removal epoch.
    /// </summary>
    public VaultMemberKeys? WrapperFor(Guid wrapperId, int epoch)
    {
        if (wrapperId == Guid.Empty) return Recovery;
        if (_members.TryGetValue(wrapperId, out var member)) return member;
        // For example, a device removed at epoch 3 can still act as wrapper for epoch 2, but not
        // for epoch 3 or later.
        return _removedAtEpoch.TryGetValue(wrapperId, out var removedAt) && epoch < removedAt
            ? _everMembers.GetValueOrDefault(wrapperId)
            : null;
    }

    internal void AddMember(VaultMemberKeys member)
    {
        // The indexer overwrites silently, so duplicate ids rely on Verify's EverMember check made
        // before this call.
        _members[member.DeviceId] = member;
        _everMembers[member.DeviceId] = member;
    }

    internal void RemoveMember(Guid deviceId, int atEpoch)
    {
        _members.Remove(deviceId);
        _removedAtEpoch[deviceId] = atEpoch;
    }

    internal bool EverMember(Guid deviceId) => _everMembers.ContainsKey(deviceId);
}

/// <summary>Outcome of walking a chain; valid when <see cref="State"/> is set.</summary>
public sealed record VaultChainResult(VaultChainState? State, string? Error)
{
    /// <summary>
    /// Validity depends on State alone. A failed walk always leaves State null and sets Error.
    /// </summary>
    public bool IsValid => State is not null;
}
