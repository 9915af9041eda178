/*
 * Stores exclusion rules in a SQLite table over the shared LocalDatabase connection. LoadRules
 * reads every row in a fixed sort order and maps the stored kind text back to the enum. SaveRules
 * deletes all rows and writes the given rules in one transaction. SeedDefaults writes the
 * matcher's defaults only when the table is empty. Both writers go through Insert, and the two
 * kind mappings must stay in step because the reader throws on unknown text.
 */
using Microsoft.Data.Sqlite;
using IxleVel.Agent.Core.Exclusions;

namespace IxleVel.LocalStore;

/// <summary>
/// CRUD over the <c>exclusions</c> table.
/// </summary>
public sealed class ExclusionRepository
{
    private readonly LocalDatabase _db;

    public ExclusionRepository(LocalDatabase db) => _db = db;

    /// <summary>Loads every rule in source-then-kind-then-pattern order so the assembled matcher is independent of insertion order.</summary>
    public IReadOnlyList<ExclusionRule> LoadRules()
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText =
            """
            SELECT kind, pattern, source, is_enabled FROM exclusions
            ORDER BY source, kind, pattern;
            """;
        var rules = new List<ExclusionRule>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rules.Add(new ExclusionRule
            {
                Kind = KindFromText(reader.GetString(0)),
                Pattern = reader.GetString(1),
                Source = reader.GetString(2),
                Enabled = reader.GetInt32(3) != 0
            });
        }
        return rules;
    }

    /// <summary>Replaces the entire rule set.</summary>
    public void SaveRules(IEnumerable<ExclusionRule> rules)
    {
        // The delete and every insert share this transaction. If an insert throws, the transaction
        // is disposed without Commit, so the earlier rules stay in place.
        using var tx = _db.Connection.BeginTransaction();
        using (var wipe = _db.Connection.CreateCommand())
        {
            wipe.Transaction = tx;
            wipe.CommandText = "DELETE FROM exclusions;";
            wipe.ExecuteNonQuery();
        }

        foreach (var rule in rules)
            Insert(rule, tx);

        tx.Commit();
    }

    /// <summary>Inserts the built-in defaults when the table is still empty.</summary>
    public int SeedDefaults()
    {
        using var tx = _db.Connection.BeginTransaction();
        using (var count = _db.Connection.CreateCommand())
        {
            count.Transaction = tx;
            count.CommandText = "SELECT COUNT(*) FROM exclusions;";
            // An early return here disposes the transaction uncommitted, so nothing is written. A
            // table with even one row, enabled or not, blocks seeding.
            if (Convert.ToInt64(count.ExecuteScalar()) > 0)
                return 0;
        }

        foreach (var rule in ExclusionMatcher.DefaultRules)
            Insert(rule, tx);

        tx.Commit();
        // Reports how many rules were inserted: DefaultRules.Count after seeding an empty table,
        // otherwise zero from the check above.
        return ExclusionMatcher.DefaultRules.Count;
    }

    private void Insert(ExclusionRule rule, SqliteTransaction transaction)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText =
            """
            INSERT INTO exclusions (exclusion_id, kind, pattern, source, is_enabled, created_at, updated_at)
            VALUES ($id, $kind, $pattern, $source, $enabled, $now, $now);
            """;
        // Each insert makes a new id, so every SaveRules call gives all rules new ids.
        cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("D"));
        cmd.Parameters.AddWithValue("$kind", KindToText(rule.Kind));
        cmd.Parameters.AddWithValue("$pattern", rule.Pattern);
        cmd.Parameters.AddWithValue("$source", rule.Source);
        cmd.Parameters.AddWithValue("$enabled", rule.Enabled ? 1 : 0);
        // One timestamp fills both created_at and updated_at, so the two are equal when a row is
        // inserted.
        cmd.Parameters.AddWithValue("$now", Iso8601.UtcNow());
        cmd.ExecuteNonQuery();
    }

    private static string KindToText(ExclusionKind kind) => kind switch
    {
        ExclusionKind.Application => "application",
        ExclusionKind.WindowTitle => "window_title",
        ExclusionKind.Domain => "domain",
        ExclusionKind.UrlPattern => "url_pattern",
        ExclusionKind.Path => "path",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };

    /// <summary>
    /// A single unrecognised kind makes the whole LoadRules call fail instead of skipping that row.
    /// </summary>
    private static ExclusionKind KindFromText(string text) => text switch
    {
        "application" => ExclusionKind.Application,
        "window_title" => ExclusionKind.WindowTitle,
        "domain" => ExclusionKind.Domain,
        "url_pattern" => ExclusionKind.UrlPattern,
        "path" => ExclusionKind.Path,
        _ => throw new InvalidOperationException($"Unknown exclusion kind '{text}' in database.")
    };
}
