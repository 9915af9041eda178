using System;

namespace IxleVel.LocalStore;

/// <summary>
/// The single <c>cloud_settings</c> row: sync configuration and the device enrolment.
/// Service URLs have no default and <see cref="SyncEnabled"/> defaults off.
/// </summary>
public sealed record CloudSettings(
    bool SyncEnabled,
    string? IdentityBaseUrl,
    string? IngestionBaseUrl,
    string? TenantId,
    string? DeviceId,
    byte[]? DeviceSecretEnc,
    DateTimeOffset? EnrolledAt,
    DateTimeOffset? LastUploadAt,
    DateTimeOffset? LastLicenceSync)
{
    /// <summary>A device is enrolled when it holds an id and an encrypted secret.</summary>
    public bool IsEnrolled => DeviceId is not null && DeviceSecretEnc is not null;

    /// <summary>
    /// Baseline with every field null and sync off, so IsEnrolled is false and no service URL is
    /// set until configuration supplies one.
    /// </summary>
    public static readonly CloudSettings Default = new(false, null, null, null, null, null, null, null, null);
}
