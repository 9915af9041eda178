/*
 * Turns a cloud envelope into the fixed set of feature/value pairs the shared model is keyed on,
 * and reads the envelope's activity label only when it may be shared. Each value is turned into
 * text by JSON-serializing it and stripping the quotes. The keys and their order follow
 * FeatureKeys.
 */
using System.Text.Json;

namespace IxleVel.SharedContracts;

/// <summary>
/// Shared Model v1 aggregate features are generalized bucket tokens only.
/// </summary>
public static class SharedModelVocabulary
{
	public const string Version = "1.0";

	public static readonly IReadOnlyList<string> FeatureKeys =
	[
		"day_type", "time_of_day", "duration", "interaction_mode", "resource_type", "file_type", "resource_revisit",
		"typing_intensity", "correction_ratio", "click_intensity", "scroll_intensity", "idle_ratio", "prev_family", "next_family",
		"switch_frequency", "focus_duration"
	];

	public static IReadOnlyList<KeyValuePair<string, string>> ExtractFeatures(CloudEnvelope envelope)
	{
		// Capacity is the full key count. The list holds 16 pairs, or 15 when the envelope has no
		// file type, in FeatureKeys order.
		var features = new List<KeyValuePair<string, string>>(FeatureKeys.Count);
		Add("day_type", envelope.Time.DayType);
		Add("time_of_day", envelope.Time.TimeOfDayBucket);
		Add("duration", envelope.Time.DurationBucket);
		Add("interaction_mode", envelope.Application.InteractionMode);
		Add("resource_type", envelope.Context.ResourceType);
		// A missing file type is left out rather than given a placeholder value, so that feature
		// simply contributes nothing for this envelope.
		if (envelope.Context.FileType is { } fileType) Add("file_type", fileType);
		Add("resource_revisit", envelope.Context.ResourceRevisitBucket);
		Add("typing_intensity", envelope.Interaction.TypingIntensityBucket);
		Add("correction_ratio", envelope.Interaction.CorrectionRatioBucket);
		Add("click_intensity", envelope.Interaction.ClickIntensityBucket);
		Add("scroll_intensity", envelope.Interaction.ScrollIntensityBucket);
		Add("idle_ratio", envelope.Interaction.IdleRatioBucket);
		Add("prev_family", envelope.Sequence.PreviousActivityFamily);
		Add("next_family", envelope.Sequence.NextActivityFamily);
		Add("switch_frequency", envelope.Sequence.SwitchFrequencyBucket);
		Add("focus_duration", envelope.Sequence.FocusDurationBucket);
		return features;

		void Add<T>(string key, T value) => features.Add(new KeyValuePair<string, string>(key, EnumString(value)));
	}

	/// <summary>Returns true only when the label is marked as eligible for sharing and carries an activity type.</summary>
	public static bool TryGetSharedLabel(CloudEnvelope envelope, out string activityType)
	{
		// The out value is set before any return, so on false the caller still gets an empty
		// string rather than an unassigned value.
		activityType = string.Empty;
		if (!envelope.Label.SharedLabelEligible || envelope.Label.ActivityType is not { } label) return false;
		activityType = label.Value;
		return true;
	}

	/// <summary>
	/// Uses default serializer options: a value that serializes as a JSON string comes back as its
	/// bare text, while one that serializes as a number comes back as its digits.
	/// </summary>
	private static string EnumString<T>(T value) => JsonSerializer.Serialize(value).Trim('"');
}
