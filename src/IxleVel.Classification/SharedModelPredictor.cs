using IxleVel.SharedContracts;

namespace IxleVel.Classification;

/// <summary>
/// Naive-Bayes inference over a downloaded <see cref="SharedActivityModel"/>: each activity type scores
/// its log prior plus the log likelihood of every feature value, and the scores are normalised into
/// posterior probabilities. A feature value the model holds for no activity type carries no evidence and
/// is skipped; one it holds only for other types scores the lowest likelihood in the model.
/// </summary>
public sealed class SharedModelPredictor
{
    /// <summary>The weight of a certain prediction. The model sees only coarse, shared features, so it
    /// stays a moderate source: the person's own rules and history outweigh it.</summary>
    internal const double MaxWeight = 0.50;

    private readonly IReadOnlyList<LabelPrior> _priors;
    private readonly Dictionary<(string Feature, string Value), Dictionary<string, double>> _likelihoods = new();
    private readonly double _floor;

    public SharedModelPredictor(SharedActivityModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        _priors = model.LabelPriors ?? [];
        foreach (var entry in model.FeatureLikelihoods ?? [])
        {
            if (!_likelihoods.TryGetValue((entry.Feature, entry.Value), out var byType))
            {
                _likelihoods[(entry.Feature, entry.Value)] = byType = new(StringComparer.Ordinal);
            }
            byType[entry.ActivityType] = entry.LogLikelihood;
            _floor = Math.Min(_floor, entry.LogLikelihood);
        }
    }

    /// <summary>The <paramref name="k"/> most probable activity types for the features, best first.</summary>
    public IReadOnlyList<SharedModelCandidate> Predict(IReadOnlyList<KeyValuePair<string, string>> features, int k)
    {
        if (_priors.Count == 0 || k <= 0)
        {
            return [];
        }

        var evidence = features
            .Select(f => _likelihoods.GetValueOrDefault((f.Key, f.Value)))
            .OfType<Dictionary<string, double>>()
            .ToList();
        var scores = _priors
            .Select(p => (p.ActivityType, Score: p.LogPrior + evidence.Sum(byType =>
                byType.TryGetValue(p.ActivityType, out var l) ? l : _floor)))
            .ToList();

        var best = scores.Max(s => s.Score);
        var total = scores.Sum(s => Math.Exp(s.Score - best));
        return scores
            .OrderByDescending(s => s.Score)
            .ThenBy(s => s.ActivityType, StringComparer.Ordinal)
            .Take(k)
            .Select(s =>
            {
                var probability = Math.Exp(s.Score - best) / total;
                return new SharedModelCandidate(
                    s.ActivityType,
                    MaxWeight * probability,
                    $"The shared model rates this {Math.Round(probability * 100)}% likely to be {s.ActivityType}.");
            })
            .ToList();
    }
}
