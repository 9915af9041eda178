using System.Text.Json;

namespace IxleVel.LocalStore;

/// <summary>
/// Cloud sync settings (<c>cloud_settings</c>) and the upload queue (<c>upload_queue</c>). An envelope
/// stays queued until it is uploaded: a failed attempt is counted and the envelope is sent again on
/// the next run.
/// </summary>
public sealed class CloudSyncRepository
{
    private readonly LocalDatabase _db;

    public CloudSyncRepository(LocalDatabase db) => _db = db;

    public CloudSettings GetSettings()
    {
        using var cmd = _db.Connection.CreateCommand();
        // Settings live in a single row with id 1.
        cmd.CommandText = """
            SELECT sync_enabled, identity_base_url, ingestion_base_url, tenant_id, device_id,
                   device_secret_enc, enrolled_at, last_upload_at, last_licence_sync
            FROM cloud_settings WHERE id = 1;
            """;
        using var reader = cmd.ExecuteReader();
        // With no row yet, the defaults are returned instead of throwing.
        if (!reader.Read()) return CloudSettings.Default;
        return new CloudSettings(
            SyncEnabled: reader.GetInt64(0) == 1,
            IdentityBaseUrl: reader.IsDBNull(1) ? null : reader.GetString(1),
            IngestionBaseUrl: reader.IsDBNull(2) ? null : reader.GetString(2),
            TenantId: reader.IsDBNull(3) ? null : reader.GetString(3),
            DeviceId: reader.IsDBNull(4) ? null : reader.GetString(4),
            DeviceSecretEnc: reader.IsDBNull(5) ? null : (byte[])reader[5],
            EnrolledAt: reader.IsDBNull(6) ? null : Iso8601.FromText(reader.GetString(6)),
            LastUploadAt: reader.IsDBNull(7) ? null : Iso8601.FromText(reader.GetString(7)),
            LastLicenceSync: reader.IsDBNull(8) ? null : Iso8601.FromText(reader.GetString(8)));
    }

    public void SaveSettings(CloudSettings s)
    {
        using var cmd = _db.Connection.CreateCommand();
        // An upsert on id 1. created_at is written only by the first insert, while every other
        // column is overwritten. A null field therefore clears its column.
        cmd.CommandText = """
            INSERT INTO cloud_settings
                (id, sync_enabled, identity_base_url, ingestion_base_url, tenant_id, device_id,
                 device_secret_enc, enrolled_at, last_upload_at, last_licence_sync, created_at, updated_at)
            VALUES
                (1, $enabled, $identity, $ingestion, $tenant, $device, $secret, $enrolled, $upload,
                 $licence, $now, $now)
            ON CONFLICT(id) DO UPDATE SET
                sync_enabled = $enabled, identity_base_url = $identity, ingestion_base_url = $ingestion,
                tenant_id = $tenant, device_id = $device, device_secret_enc = $secret,
                enrolled_at = $enrolled, last_upload_at = $upload, last_licence_sync = $licence,
                updated_at = $now;
            """;
        cmd.Parameters.AddWithValue("$enabled", s.SyncEnabled ? 1 : 0);
        // Null values are passed as DBNull so that the column is stored as NULL.
        cmd.Parameters.AddWithValue("$identity", (object?)s.IdentityBaseUrl ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ingestion", (object?)s.IngestionBaseUrl ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$tenant", (object?)s.TenantId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$device", (object?)s.DeviceId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$secret", (object?)s.DeviceSecretEnc ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$enrolled", (object?)Iso8601.ToTextOrNull(s.EnrolledAt) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$upload", (object?)Iso8601.ToTextOrNull(s.LastUploadAt) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$licence", (object?)Iso8601.ToTextOrNull(s.LastLicenceSync) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$now", Iso8601.UtcNow());
        cmd.ExecuteNonQuery();
    }

    // --- Upload queue --------------------------------------------------------

    public void Enqueue(Guid segmentId, string envelopeJson)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = """
            INSERT INTO upload_queue (queue_id, segment_id, envelope_json, status, attempts,
                                      created_at, updated_at)
            VALUES ($id, $segment_id, $json, 'pending', 0, $now, $now);
            """;
        // Every call makes a new queue id, so enqueuing a segment twice produces two rows.
        cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("D"));
        cmd.Parameters.AddWithValue("$segment_id", segmentId.ToString("D"));
        cmd.Parameters.AddWithValue("$json", envelopeJson);
        cmd.Parameters.AddWithValue("$now", Iso8601.UtcNow());
        cmd.ExecuteNonQuery();
    }

    /// <summary>The oldest envelopes not uploaded yet, failed attempts included.</summary>
    public IReadOnlyList<QueuedEnvelope> GetPending(int max)
    {
        // A negative max throws; a max of 0 returns an empty list.
        ArgumentOutOfRangeException.ThrowIfNegative(max);
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = """
            SELECT queue_id, segment_id, envelope_json, attempts FROM upload_queue
            WHERE status <> 'uploaded'
            ORDER BY created_at, rowid
            LIMIT $max;
            """;
        cmd.Parameters.AddWithValue("$max", max);

        var rows = new List<QueuedEnvelope>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new QueuedEnvelope(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3)));
        }
        return rows;
    }

    /// <summary>
    /// The count includes failed rows, since they will be sent again.
    /// </summary>
    public int PendingCount() => Count("SELECT COUNT(*) FROM upload_queue WHERE status <> 'uploaded';");

    public int UploadedCount() => Count("SELECT COUNT(*) FROM upload_queue WHERE status = 'uploaded';");

    /// <summary>
    /// Ids are passed as one JSON array and expanded with json_each. Unknown ids match nothing, and
    /// an empty list changes no rows.
    /// </summary>
    public void MarkUploaded(IEnumerable<string> queueIds, string batchId) => Update("""
        UPDATE upload_queue SET status = 'uploaded', batch_id = $value, uploaded_at = $now, updated_at = $now
        WHERE queue_id IN (SELECT value FROM json_each($ids));
        """, queueIds, batchId);

    /// <summary>
    /// The status guard keeps a late failure report from turning an uploaded row back into failed.
    /// </summary>
    public void MarkAttemptFailed(IEnumerable<string> queueIds, string error) => Update("""
        UPDATE upload_queue SET status = 'failed', attempts = attempts + 1, last_error = $value, updated_at = $now
        WHERE queue_id IN (SELECT value FROM json_each($ids)) AND status <> 'uploaded';
        """, queueIds, error);

    /// <summary>
    /// Deletes every row, including envelopes that were never uploaded.
    /// </summary>
    public void ClearQueue()
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "DELETE FROM upload_queue;";
        cmd.ExecuteNonQuery();
    }

    private int Count(string sql)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = sql;
        // COUNT comes back as a 64-bit value; Convert.ToInt32 throws if it exceeds int range.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    private void Update(string sql, IEnumerable<string> queueIds, string value)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = sql;
        // The ids go as a JSON array of strings, the form json_each reads.
        cmd.Parameters.AddWithValue("$ids", JsonSerializer.Serialize(queueIds));
        cmd.Parameters.AddWithValue("$value", value);
        cmd.Parameters.AddWithValue("$now", Iso8601.UtcNow());
        cmd.ExecuteNonQuery();
    }
}
