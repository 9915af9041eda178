namespace IxleVel.SharedContracts;

/// <summary>
/// State reached by replaying a vault's append-only log: the current epoch,
/// the head of the chain and which devices are, or were, members.
/// </summary>
public sealed class VaultChainState
{
	private readonly Dictionary<Guid, VaultMemberKeys> _members = new();
	private readonly Dictionary<Guid, VaultMemberKeys> _everMembers = new();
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
		return _removedAtEpoch.TryGetValue(wrapperId, out var removedAt) && epoch < removedAt
			? _everMembers.GetValueOrDefault(wrapperId)
			: null;
	}

	internal void AddMember(VaultMemberKeys member)
	{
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
	public bool IsValid => State is not null;
}
