using IxleVel.Cloud.SyncClient;
using IxleVel.Classification;

namespace IxleVel.LocalApi.Services;

/// <summary>
/// Holds the current local, privacy-safe shared activity model (metadata only) and hands the
/// Desktop a suggestion provider built over it.
/// </summary>
public sealed class SharedModelService
{
    private readonly SharedModelStore _store;
    private global::IxleVel.SharedContracts.SharedActivityModel? _model;
    private SharedModelPredictor? _predictor;
    private DateTime? _loadedStamp;

    public SharedModelService(SharedModelStore store)
    {
        _store = store;
        Reload();
    }

    /// <summary>The model version currently loaded, or null if none has been learnt yet.</summary>
    public string? CurrentVersion => _model?.ModelVersion;
    public bool IsLoaded => _predictor is not null;

    public void Reload()
    {
        // Read the stamp before loading, so a write that lands mid-load leaves an older stamp and
        // triggers another reload later.
        _loadedStamp = _store.LastWrittenUtc;
        _model = _store.LoadCurrent();
        _predictor = _model is null ? null : new SharedModelPredictor(_model);
    }

    /// <summary>
    /// Build the desktop's optional provider lambda, reloading the model first if the stored file
    /// has changed. Returns null when no model is loaded.
    /// </summary>
    public Func<global::IxleVel.Agent.Core.Models.ActivitySegment, IReadOnlyList<SharedModelCandidate>>? BuildProvider()
    {
        // Any change in the stored write time, earlier or later, forces a reload.
        if (_store.LastWrittenUtc != _loadedStamp)
            Reload();
        // The lambda keeps this predictor even if a later Reload replaces the field.
        var predictor = _predictor;
        if (predictor is null) return null;
        return segment =>
        {
            // Extract the privacy-safe envelope features, then score.
            var ctx = new global::IxleVel.Privacy.EnvelopeExtractionContext
            {
                // Fixed local tokens, the same for every segment.
                TenantPseudonym = new global::IxleVel.SharedContracts.SafeToken("t_local"),
                SequenceId = new global::IxleVel.SharedContracts.SafeToken("s_local"),
            };
            var env = global::IxleVel.Privacy.EnvelopeFeatureExtractor.Extract(segment, ctx);
            // With no envelope, return an empty list rather than null.
            if (env is null) return Array.Empty<SharedModelCandidate>();
            var feats = global::IxleVel.SharedContracts.SharedModelVocabulary.ExtractFeatures(env);
            // Only the single best candidate is returned.
            return predictor.Predict(feats, k: 1);
        };
    }
}
