using System.Text.Json;
using System.Text.Json.Serialization;
using IxleVel.Agent.Core.Labelling;

namespace IxleVel.LocalStore;

/// <summary>
/// Classification rules (<c>rules</c>, the predicate stored as JSON in <c>predicate_json</c>), the
/// names of pack rules already seeded, and the rule suggestions the user dismissed.
/// </summary>
public sealed class RuleRepository
{
    /// <summary>
    /// Used both to write and to read predicate_json, so stored JSON always has snake_case names
    /// and no null members. Changing the naming policy would leave existing rows' members unmatched
    /// on read, and they would come back as defaults.
    /// </summary>
    private static readonly JsonSerializerOptions PredicateJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        IgnoreReadOnlyProperties = true,
    };

    private readonly LocalDatabase _db;

    public RuleRepository(LocalDatabase db) => _db = db;

    public IReadOnlyList<ClassificationRule> GetRules(bool enabledOnly = false)
    {
        using var cmd = _db.Connection.CreateCommand();
        // The only interpolated text is a fixed literal. Ordering by priority and then name makes
        // the list deterministic even when priorities tie.
        cmd.CommandText = $"""
            SELECT rule_id, name, predicate_json, target_label_id, scope, priority, is_enabled
            FROM rules
            {(enabledOnly ? "WHERE is_enabled = 1" : "")}
            ORDER BY priority, name;
            """;

        var rules = new List<ClassificationRule>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rules.Add(new ClassificationRule(
                reader.GetString(0),
                reader.GetString(1),
                JsonSerializer.Deserialize<RulePredicate>(reader.GetString(2), PredicateJson)!,
                reader.GetString(3),
                reader.GetString(4),
                reader.GetInt32(5),
                reader.GetInt32(6) != 0));
        }
        return rules;
    }

    public ClassificationRule CreateRule(
        string name, RulePredicate predicate, string targetLabelId, string scope, int priority, bool enabled)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(predicate);
        // The id is a new GUID in "D" form. targetLabelId and scope are stored as given, without
        // checks here.
        var rule = new ClassificationRule(
            Guid.NewGuid().ToString("D"), name, predicate, targetLabelId, scope, priority, enabled);

        using var cmd = _db.Connection.CreateCommand();
        // Every rule created here gets provenance 'user_rule'. created_at and updated_at start
        // equal.
        cmd.CommandText = """
            INSERT INTO rules (rule_id, name, predicate_json, target_label_id, scope, provenance,
                               priority, is_enabled, created_at, updated_at)
            VALUES ($id, $name, $predicate, $target, $scope, 'user_rule', $priority, $enabled, $now, $now);
            """;
        cmd.Parameters.AddWithValue("$id", rule.RuleId);
        cmd.Parameters.AddWithValue("$name", name);
        cmd.Parameters.AddWithValue("$predicate", JsonSerializer.Serialize(predicate, PredicateJson));
        cmd.Parameters.AddWithValue("$target", targetLabelId);
        cmd.Parameters.AddWithValue("$scope", scope);
        cmd.Parameters.AddWithValue("$priority", priority);
        cmd.Parameters.AddWithValue("$enabled", enabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$now", Iso8601.UtcNow());
        cmd.ExecuteNonQuery();
        return rule;
    }

    /// <summary>
    /// An unknown ruleId updates no row and raises no error; DeleteRule behaves the same way.
    /// </summary>
    public void SetEnabled(string ruleId, bool enabled)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "UPDATE rules SET is_enabled = $enabled, updated_at = $now WHERE rule_id = $id;";
        cmd.Parameters.AddWithValue("$id", ruleId);
        cmd.Parameters.AddWithValue("$enabled", enabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$now", Iso8601.UtcNow());
        cmd.ExecuteNonQuery();
    }

    public void DeleteRule(string ruleId)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "DELETE FROM rules WHERE rule_id = $id;";
        cmd.Parameters.AddWithValue("$id", ruleId);
        cmd.ExecuteNonQuery();
    }

    // --- Pack seeding and dismissed suggestions ------------------------------

    public IReadOnlySet<string> GetSeededPackRuleNames() =>
        ReadKeys("SELECT name FROM pack_seeded_rules;");

    /// <summary>
    /// OR IGNORE turns a constraint conflict, such as a name already recorded, into a no-op.
    /// Marking twice does not throw, and the first seeded_at is kept.
    /// </summary>
    public void MarkPackRuleSeeded(string name) =>
        InsertKey("INSERT OR IGNORE INTO pack_seeded_rules (name, seeded_at) VALUES ($key, $now);", name);

    public IReadOnlySet<string> GetDismissedRuleSuggestions() =>
        ReadKeys("SELECT suggestion_key FROM rule_suggestion_dismissals;");

    public void DismissRuleSuggestion(string key) =>
        InsertKey("""
            INSERT OR IGNORE INTO rule_suggestion_dismissals (suggestion_key, dismissed_at)
            VALUES ($key, $now);
            """, key);

    private HashSet<string> ReadKeys(string sql)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = sql;
        // Ordinal comparison, so callers must match keys exactly, including case.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            keys.Add(reader.GetString(0));
        }
        return keys;
    }

    private void InsertKey(string sql, string key)
    {
        // Blank keys are rejected before any SQL runs.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$now", Iso8601.UtcNow());
        cmd.ExecuteNonQuery();
    }
}
