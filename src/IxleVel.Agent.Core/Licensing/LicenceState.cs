namespace IxleVel.Agent.Core.Licensing;

/// <summary>The outcome of <see cref="LicenceService.Evaluate"/>: a status, the banner's text and
/// the entitled packs.</summary>
public sealed class LicenceState
{
    private readonly HashSet<string> _packs;

    public LicenceState(LicenceStatus status, string message, IEnumerable<string> packs)
    {
        Status = status;
        Message = message;
        _packs = new HashSet<string>(packs, StringComparer.OrdinalIgnoreCase);
    }

    public LicenceStatus Status { get; }

    public string Message { get; }

    /// <summary>True when the licence entitles the pack; ids match ignoring case, like
    /// <c>PackRegistry.Find</c>.</summary>
    public bool HasPack(string packId) => _packs.Contains(packId);
}
