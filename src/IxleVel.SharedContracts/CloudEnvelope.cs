/*
 * Defines the immutable, nested records that make up a cloud-eligible envelope and how they
 * serialize to JSON. CloudEnvelope holds pseudonymous identity tokens, a device cohort, two fixed
 * version strings and seven feature groups, three of which are declared here. Every property has a
 * snake_case JSON name and its own DataClassification, which can differ from the classification on
 * its enclosing record. Properties marked required must be set in every object initializer, so no
 * caller can build a partial envelope, while the version strings cannot be set at all.
 */
using System.Text.Json.Serialization;

namespace IxleVel.SharedContracts;

/// <summary>
/// Carries only coarse activity-family transitions and bucketed switch and
/// focus measures.
/// </summary>
[DataClassification(DataClassification.SharedModelEligible)]
public sealed record SequenceFeatures
{
    /// <summary>
    /// Paired with NextActivityFamily, this records one transition between families rather than the
    /// applications involved.
    /// </summary>
    [JsonPropertyName("previous_activity_family")]
    [DataClassification(DataClassification.SharedModelEligible)]
    required public ApplicationFamily PreviousActivityFamily { get; init; }

    [JsonPropertyName("next_activity_family")]
    [DataClassification(DataClassification.SharedModelEligible)]
    required public ApplicationFamily NextActivityFamily { get; init; }

    [JsonPropertyName("switch_frequency_bucket")]
    [DataClassification(DataClassification.SharedModelEligible)]
    required public SwitchFrequencyBucket SwitchFrequencyBucket { get; init; }

    [JsonPropertyName("focus_duration_bucket")]
    [DataClassification(DataClassification.SharedModelEligible)]
    required public FocusDurationBucket FocusDurationBucket { get; init; }
}

/// <summary>
/// Carries only a coarse activity type and a pseudonymous task class.
/// </summary>
[DataClassification(DataClassification.TenantPseudonymous)]
public sealed record LabelFeatures
{
    /// <summary>
    /// Required yet nullable, so every initializer must name this property but may pass null
    /// explicitly. It is classed as shared-model eligible even though the record as a whole is
    /// tenant-pseudonymous.
    /// </summary>
    [JsonPropertyName("activity_type")]
    [DataClassification(DataClassification.SharedModelEligible)]
    required public SafeToken? ActivityType { get; init; }

    [JsonPropertyName("tenant_task_class")]
    [DataClassification(DataClassification.TenantPseudonymous)]
    required public SafeToken? TenantTaskClass { get; init; }

    [JsonPropertyName("shared_label_eligible")]
    [DataClassification(DataClassification.CloudAggregate)]
    required public bool SharedLabelEligible { get; init; }

    [JsonPropertyName("label_source")]
    [DataClassification(DataClassification.CloudAggregate)]
    required public LabelSource LabelSource { get; init; }

    /// <summary>
    /// Also required and nullable, so a label without a confidence must still set this to null
    /// explicitly, and no range is checked here.
    /// </summary>
    [JsonPropertyName("label_confidence")]
    [DataClassification(DataClassification.CloudAggregate)]
    required public double? LabelConfidence { get; init; }
}

/// <summary>
/// Carries only the non-identifying deployment metadata needed to interpret
/// an already privacy-protected record.
/// </summary>
[DataClassification(DataClassification.CloudAggregate)]
public sealed record PrivacyFeatures
{
    [JsonPropertyName("risk_score_bucket")]
    [DataClassification(DataClassification.CloudAggregate)]
    required public RiskScoreBucket RiskScoreBucket { get; init; }

    /// <summary>
    /// A plain int with no bounds enforced in this record, so any check on the level has to happen
    /// where the envelope is built or read.
    /// </summary>
    [JsonPropertyName("generalisation_level")]
    [DataClassification(DataClassification.CloudAggregate)]
    required public int GeneralisationLevel { get; init; }

    [JsonPropertyName("privacy_budget_version")]
    [DataClassification(DataClassification.CloudAggregate)]
    required public PrivacyBudgetVersion PrivacyBudgetVersion { get; init; }

    [JsonPropertyName("rare_features_suppressed")]
    [DataClassification(DataClassification.CloudAggregate)]
    required public bool RareFeaturesSuppressed { get; init; }
}

/// <summary>
/// The exact privacy-protected payload shape eligible for future privacy-budgeted
/// cloud-assisted learning. Raw event identifiers, window titles, document
/// names, URLs, domains and free-form notes are intentionally absent.
/// </summary>
[DataClassification(DataClassification.TenantPseudonymous)]
public sealed record CloudEnvelope
{
    /// <summary>Current schema version for cloud-eligible envelopes.</summary>
    public const string CurrentSchemaVersion = "1.0";

    /// <summary>Current privacy transform identifier.</summary>
    public const string CurrentPrivacyTransformVersion = "1.0";

    /// <summary>
    /// Get-only with an initializer and no init accessor, so no object initializer can change it.
    /// By default System.Text.Json leaves such properties untouched when deserializing, so a parsed
    /// envelope reports the current constant rather than the incoming value.
    /// </summary>
    [JsonPropertyName("schema_version")]
    [DataClassification(DataClassification.CloudAggregate)]
    public string SchemaVersion { get; } = CurrentSchemaVersion;

    /// <summary>
    /// Fixed in the same way as SchemaVersion, always reporting CurrentPrivacyTransformVersion.
    /// </summary>
    [JsonPropertyName("privacy_transform_version")]
    [DataClassification(DataClassification.CloudAggregate)]
    public string PrivacyTransformVersion { get; } = CurrentPrivacyTransformVersion;

    /// <summary>
    /// Tenant and sequence identity are carried only as SafeToken values, classed
    /// tenant-pseudonymous.
    /// </summary>
    [JsonPropertyName("tenant_pseudonym")]
    [DataClassification(DataClassification.TenantPseudonymous)]
    required public SafeToken TenantPseudonym { get; init; }

    [JsonPropertyName("device_cohort")]
    [DataClassification(DataClassification.CloudAggregate)]
    required public DeviceCohort DeviceCohort { get; init; }

    [JsonPropertyName("sequence_id")]
    [DataClassification(DataClassification.TenantPseudonymous)]
    required public SafeToken SequenceId { get; init; }

    /// <summary>
    /// Classification is set per group property, so Time counts as shared-model eligible while
    /// Context and Label stay tenant-pseudonymous.
    /// </summary>
    [JsonPropertyName("time")]
    [DataClassification(DataClassification.SharedModelEligible)]
    required public TimeFeatures Time { get; init; }

    [JsonPropertyName("application")]
    [DataClassification(DataClassification.CloudAggregate)]
    required public ApplicationFeatures Application { get; init; }

    [JsonPropertyName("context")]
    [DataClassification(DataClassification.TenantPseudonymous)]
    required public ContextFeatures Context { get; init; }

    [JsonPropertyName("interaction")]
    [DataClassification(DataClassification.SharedModelEligible)]
    required public InteractionFeatures Interaction { get; init; }

    [JsonPropertyName("sequence")]
    [DataClassification(DataClassification.SharedModelEligible)]
    required public SequenceFeatures Sequence { get; init; }

    [JsonPropertyName("label")]
    [DataClassification(DataClassification.TenantPseudonymous)]
    required public LabelFeatures Label { get; init; }

    /// <summary>
    /// Required like every group, so each envelope must state its risk bucket, generalisation
    /// level, budget version and suppression flag.
    /// </summary>
    [JsonPropertyName("privacy")]
    [DataClassification(DataClassification.CloudAggregate)]
    required public PrivacyFeatures Privacy { get; init; }
}
