namespace IxleVel.Agent.Core.Licensing;

/// <summary>Where this machine stands on its licence; only <see cref="Expired"/> stops collection.</summary>
public enum LicenceStatus
{
    /// <summary>A genuine key that has not expired.</summary>
    Valid,

    /// <summary>No key yet, within the evaluation period counted from first use: no packs.</summary>
    Evaluation,

    /// <summary>The key has expired but is within its grace period: everything still works.</summary>
    Degraded,

    /// <summary>The evaluation period or the key's grace period is over: collection stops.</summary>
    Expired,
}
