using System.Text.Json.Serialization;

namespace IxleVel.SharedContracts;

/// <summary>Privacy policy and guarantee metadata carried with a model artifact.</summary>
public sealed record SharedModelPrivacy(
	[property: JsonPropertyName("min_tenant_cohort")] int MinTenantCohort,
	[property: JsonPropertyName("max_contribution_per_tenant")] int MaxContributionPerTenant,
	[property: JsonPropertyName("rare_features_suppressed")] bool RareFeaturesSuppressed,
	[property: JsonPropertyName("privacy_budget_version")] string PrivacyBudgetVersion,
	[property: JsonPropertyName("epsilon")] double? Epsilon,
	[property: JsonPropertyName("training_tenant_count")] int TrainingTenantCount,
	[property: JsonPropertyName("training_example_count")] int TrainingExampleCount);

/// <summary>One entry in the naive-Bayes label prior table.</summary>
/// <remarks>
/// The prior is stored as a log-probability so inference is a pure sum of logs.
/// </remarks>
public sealed record LabelPrior(
	[property: JsonPropertyName("activity_type")] string ActivityType,
	[property: JsonPropertyName("log_prior")] double LogPrior);

/// <summary>One entry in the naive-Bayes conditional likelihood table.</summary>
public sealed record FeatureLikelihood(
	[property: JsonPropertyName("feature")] string Feature,
	[property: JsonPropertyName("value")] string Value,
	[property: JsonPropertyName("activity_type")] string ActivityType,
	[property: JsonPropertyName("log_likelihood")] double LogLikelihood);

/// <summary>
/// A shared model artifact plus a detached signature and the id of the key
/// that produced it.
/// </summary>
public sealed record SignedSharedActivityModel(
	[property: JsonPropertyName("model")] SharedActivityModel Model,
	[property: JsonPropertyName("signature")] string Signature,
	[property: JsonPropertyName("key_id")] string KeyId);

/// <summary>
/// A shared naive-Bayes activity model over <see cref="SharedModelVocabulary"/>'s features: log
/// priors per activity type and log likelihoods per feature value and activity type.
/// </summary>
public sealed record SharedActivityModel(
	[property: JsonPropertyName("model_version")] string ModelVersion,
	[property: JsonPropertyName("vocabulary_version")] string VocabularyVersion,
	[property: JsonPropertyName("privacy")] SharedModelPrivacy Privacy,
	[property: JsonPropertyName("label_priors")] IReadOnlyList<LabelPrior> LabelPriors,
	[property: JsonPropertyName("feature_likelihoods")] IReadOnlyList<FeatureLikelihood> FeatureLikelihoods);
