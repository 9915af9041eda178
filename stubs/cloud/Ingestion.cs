// Stands in for the IxleVel cloud's ingestion and models services: it keeps the envelope batches each
// tenant uploads and trains the shared naive-Bayes activity model from the labelled ones, signed with the
// model-signing key; and for the licence server, which never issues a licence here.

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using IxleVel.SharedContracts;

namespace IxleVel.CloudStandIn;

public sealed class IngestionState(ECDsa signingKey)
{
    public const string KeyId = "model-1";

    // Per tenant: the envelopes of each batch, by batch id.
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, IReadOnlyList<CloudEnvelope>>> _batches = new();

    /// <summary>Stores a batch once; a batch id seen before is answered as it was, without storing it twice.</summary>
    public int Store(Guid tenantId, Guid batchId, IReadOnlyList<CloudEnvelope> envelopes)
        => _batches.GetOrAdd(tenantId, _ => new()).GetOrAdd(batchId, envelopes).Count;

    /// <summary>
    /// The model over every tenant's shared labels: log priors per activity type and, per feature value,
    /// Laplace-smoothed log likelihoods. Null while no envelope carries a shared label.
    /// </summary>
    public SignedSharedActivityModel? CurrentModel()
    {
        var examples = _batches
            .SelectMany(tenant => tenant.Value.Values.SelectMany(batch => batch).Select(envelope => (Tenant: tenant.Key, Envelope: envelope)))
            .Select(e => SharedModelVocabulary.TryGetSharedLabel(e.Envelope, out string type)
                ? (e.Tenant, Type: type, Features: SharedModelVocabulary.ExtractFeatures(e.Envelope))
                : default)
            .Where(e => e.Type is not null)
            .ToList();
        if (examples.Count == 0) return null;

        var perType = examples.GroupBy(e => e.Type).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        var counts = examples
            .SelectMany(e => e.Features.Select(f => (f.Key, f.Value, e.Type)))
            .GroupBy(f => f).ToDictionary(g => g.Key, g => g.Count());
        var likelihoods = new List<FeatureLikelihood>();
        foreach (var feature in counts.Keys.GroupBy(k => k.Key))
        {
            var values = feature.Select(k => k.Value).Distinct().OrderBy(v => v, StringComparer.Ordinal).ToList();
            foreach (string value in values)
            foreach (var (type, total) in perType.OrderBy(t => t.Key, StringComparer.Ordinal))
                likelihoods.Add(new FeatureLikelihood(feature.Key, value, type,
                    Math.Log((counts.GetValueOrDefault((feature.Key, value, type)) + 1.0) / (total + values.Count))));
        }

        var priors = perType.OrderBy(t => t.Key, StringComparer.Ordinal)
            .Select(t => new LabelPrior(t.Key, Math.Log((double)t.Value / examples.Count))).ToList();
        int tenants = examples.Select(e => e.Tenant).Distinct().Count();
        var model = new SharedActivityModel($"nb-{examples.Count}.{tenants}", SharedModelVocabulary.Version,
            new SharedModelPrivacy(1, examples.Count, false, "v1", null, tenants, examples.Count), priors, likelihoods);
        byte[] signature = signingKey.SignData(JsonSerializer.SerializeToUtf8Bytes(model), HashAlgorithmName.SHA256);
        return new SignedSharedActivityModel(model, Convert.ToBase64String(signature), KeyId);
    }
}

public static class IngestionEndpoints
{
    public static void MapIngestion(this WebApplication app, IngestionState ingestion)
    {
        app.MapPost("/v1/activity-envelopes/batch", (HttpContext ctx, BatchRequest body) =>
        {
            Caller caller = (Caller)ctx.Items[typeof(Caller)]!;
            List<CloudEnvelope> envelopes;
            try
            {
                envelopes = body.Envelopes.Select(e => e.Deserialize<CloudEnvelope>()!).ToList();
            }
            catch (JsonException)
            {
                return Results.Problem(title: "An envelope is not in the envelope schema.", statusCode: StatusCodes.Status400BadRequest);
            }
            int accepted = ingestion.Store(caller.TenantId, body.BatchId, envelopes);
            app.Logger.LogInformation("Batch {BatchId}: {Count} envelope(s) from device {DeviceId}", body.BatchId, accepted, caller.DeviceId);
            return Results.Ok(new { batchId = body.BatchId, accepted });
        });

        app.MapGet("/v1/models/current", () => ingestion.CurrentModel() is { } signed
            ? Results.Json(signed)
            : Results.Problem(title: "No envelope with a shared label has been uploaded yet.", statusCode: StatusCodes.Status404NotFound));

        // A licence server stand-in never issues a licence.
        app.MapGet("/v1/licences/current", () =>
            Results.Problem(title: "No licence is issued for this device.", statusCode: StatusCodes.Status404NotFound));
    }
}

public sealed record BatchRequest(Guid BatchId, List<JsonElement> Envelopes);
