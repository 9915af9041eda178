/*
 * Keeps this device's vault enrolment, the cached names of vault devices and per-kind content
 * digests in SQLite, all through the one connection of the shared LocalDatabase. VaultState is
 * read and written whole: GetState maps the single row back by column position and SaveState
 * upserts every field at id 1, so to change one field a caller copies the record and saves it.
 * ClearState drops the enrolment and every digest together but keeps device names. The digest
 * methods record which records' contents the device already has on the server, and PruneHashes
 * expires old digests so those records are offered again.
 */
using IxleVel.Agent.Core;
using Microsoft.Data.Sqlite;

namespace IxleVel.LocalStore;

/// Local Secrets Vault state (one row).
/// This Mac contributes its enrolment device key for the vault it belongs to;
/// the member list and the per-epoch keys come from the server (wrapped to the device
/// key). BOTH are cached ENCRYPTED: <see cref="DeviceKeysEnc"/> via
/// the app's protection next to the device store's key file, <see cref="EpochKeysEnc"/>
/// under the device key — none of it plaintext in the user-readable database.
public sealed record VaultState(
    byte[] DeviceKeysEnc, string DeviceName, string MachineBinding,
    string? VaultId, byte[]? EpochKeysEnc, string? LinksJson, string? KnownMembers,
    long RecordsCursor,
    string? PendingRequestId, DateTimeOffset? PendingRequestAt,
    bool Removed, string? Notice,
    DateTimeOffset? LastFullScanAt, DateTimeOffset? LastSyncAt, string? LastError)
{
    /// <summary>
    /// Both conditions are needed: a state that still holds a VaultId but has Removed set counts as
    /// not a member.
    /// </summary>
    public bool IsMember => VaultId is not null && !Removed;

    /// <summary>
    /// Only the encrypted device keys, the name and the binding are set; every vault field is null,
    /// the records cursor starts at 0 and Removed is false, so IsMember is false until a VaultId is
    /// saved.
    /// </summary>
    public static VaultState New(byte[] deviceKeysEnc, string deviceName, string machineBinding)
        => new(deviceKeysEnc, deviceName, machineBinding, null, null, null, null, 0, null, null,
               false, null, null, null, null);
}

/// A named device in the vault (server-stored plaintext names, cached locally).
public sealed record VaultDeviceName(Guid DeviceId, string Name);

/// <summary>Vault access over SQLite.</summary>
public sealed class VaultRepository
{
    private readonly LocalDatabase db;
    public VaultRepository(LocalDatabase db) => this.db = db;

    public VaultState? GetState()
    {
        using var cmd = db.Connection.CreateCommand();
        cmd.CommandText = """
SELECT device_keys_enc, device_name, machine_binding, vault_id, epoch_keys_enc, links_json,
       known_members, records_cursor, pending_request_id, pending_request_at, removed, notice,
       last_full_scan_at, last_sync_at, last_error
FROM vault_state WHERE id = 1;
""";
        using var r = cmd.ExecuteReader();
        // Having no row with id 1 means there is no enrolment, for example after ClearState, and
        // callers get null rather than a default state.
        if (!r.Read()) return null;
        // Columns are read by position, so the SELECT list, this argument order and the record's
        // parameters must stay aligned; removed maps to true only when it is stored as 1, and
        // timestamp text is parsed back with Iso8601.FromText.
        return new VaultState(
            (byte[])r[0],
            r.GetString(1),
            r.GetString(2),
            r.IsDBNull(3) ? null : r.GetString(3),
            r.IsDBNull(4) ? null : (byte[])r[4],
            r.IsDBNull(5) ? null : r.GetString(5),
            r.IsDBNull(6) ? null : r.GetString(6),
            r.GetInt64(7),
            r.IsDBNull(8) ? null : r.GetString(8),
            r.IsDBNull(9) ? null : Iso8601.FromText(r.GetString(9)),
            r.GetInt64(10) == 1,
            r.IsDBNull(11) ? null : r.GetString(11),
            r.IsDBNull(12) ? null : Iso8601.FromText(r.GetString(12)),
            r.IsDBNull(13) ? null : Iso8601.FromText(r.GetString(13)),
            r.IsDBNull(14) ? null : r.GetString(14));
    }

    public void SaveState(VaultState s)
    {
        using var cmd = db.Connection.CreateCommand();
        // The upsert always targets id 1, which keeps the table to one row; created_at is written
        // only on the first insert, because the update branch refreshes updated_at alone.
        cmd.CommandText = """
INSERT INTO vault_state (id, device_keys_enc, device_name, machine_binding, vault_id, epoch_keys_enc,
    links_json, known_members, records_cursor, pending_request_id, pending_request_at, removed, notice,
    last_full_scan_at, last_sync_at, last_error, created_at, updated_at)
VALUES (1, $keys, $name, $binding, $vault, $epochs, $links, $known, $cursor, $req, $req_at, $removed,
    $notice, $scan, $sync, $error, $now, $now)
ON CONFLICT(id) DO UPDATE SET
    device_keys_enc = $keys, device_name = $name, machine_binding = $binding, vault_id = $vault,
    epoch_keys_enc = $epochs, links_json = $links, known_members = $known, records_cursor = $cursor,
    pending_request_id = $req, pending_request_at = $req_at, removed = $removed, notice = $notice,
    last_full_scan_at = $scan, last_sync_at = $sync, last_error = $error, updated_at = $now;
""";
        cmd.Parameters.AddWithValue("$keys", s.DeviceKeysEnc);
        cmd.Parameters.AddWithValue("$name", s.DeviceName);
        cmd.Parameters.AddWithValue("$binding", s.MachineBinding);
        // A null value is bound as DBNull.Value so that SQL NULL is stored, which GetState's
        // IsDBNull checks turn back into null.
        cmd.Parameters.AddWithValue("$vault", (object?)s.VaultId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$epochs", (object?)s.EpochKeysEnc ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$links", (object?)s.LinksJson ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$known", (object?)s.KnownMembers ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$cursor", s.RecordsCursor);
        cmd.Parameters.AddWithValue("$req", (object?)s.PendingRequestId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$req_at", (object?)Iso8601.ToTextOrNull(s.PendingRequestAt) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$removed", s.Removed ? 1 : 0);
        cmd.Parameters.AddWithValue("$notice", (object?)s.Notice ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$scan", (object?)Iso8601.ToTextOrNull(s.LastFullScanAt) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$sync", (object?)Iso8601.ToTextOrNull(s.LastSyncAt) ?? DBNull.Value);
        // LastError is cut to 500 characters, so a 720-character message keeps its first 500 while
        // a shorter one or a null passes through unchanged.
        cmd.Parameters.AddWithValue("$error", (object?)(s.LastError?.Length > 500 ? s.LastError[..500] : s.LastError) ?? DBNull.Value);
        // A single $now value fills both created_at and updated_at within the statement.
        cmd.Parameters.AddWithValue("$now", Iso8601.UtcNow());
        cmd.ExecuteNonQuery();
    }

    /// Forget the enrolment entirely — "Replace with new vaults", or a wipeout.
    public void ClearState()
    {
        using var cmd = db.Connection.CreateCommand();
        // Both deletes run in one command, so a later enrolment starts with no digests and every
        // record counts as new; vault_devices rows survive.
        cmd.CommandText = """
DELETE FROM vault_state; DELETE FROM vault_sync_hashes;
""";
        cmd.ExecuteNonQuery();
    }

    public void SaveDeviceNames(IEnumerable<VaultDeviceName> devices)
    {
        // All upserts share one transaction, so a throw part way through disposes it without
        // Commit and leaves no name changed; names missing from the input are kept, not deleted.
        using var tx = db.Connection.BeginTransaction();
        foreach (var d in devices)
        {
            using var cmd = db.Connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
INSERT INTO vault_devices (device_id, name, updated_at) VALUES ($id, $name, $now)
ON CONFLICT(device_id) DO UPDATE SET name = $name, updated_at = $now;
""";
            // The hyphenated "D" format is what GetDeviceNames parses back with Guid.Parse.
            cmd.Parameters.AddWithValue("$id", d.DeviceId.ToString("D"));
            cmd.Parameters.AddWithValue("$name", d.Name);
            cmd.Parameters.AddWithValue("$now", Iso8601.UtcNow());
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    public IReadOnlyDictionary<Guid, string> GetDeviceNames()
    {
        using var cmd = db.Connection.CreateCommand();
        cmd.CommandText = "SELECT device_id, name FROM vault_devices;";
        var result = new Dictionary<Guid, string>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) result[Guid.Parse(r.GetString(0))] = r.GetString(1);
        return result;
    }

    // ---- change detection: which local values the Mac already has on
    // the server — value-less content digests only ("h1:"), never the values.

    public IReadOnlyDictionary<string, string> GetHashes(string kind)
    {
        using var cmd = db.Connection.CreateCommand();
        cmd.CommandText = "SELECT record_id, hash FROM vault_sync_hashes WHERE kind = $kind;";
        cmd.Parameters.AddWithValue("$kind", kind);
        // Ordinal comparison makes record ids match exactly and case-sensitively, and the kind
        // filter gives each kind its own id space.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        using var r = cmd.ExecuteReader();
        while (r.Read()) result[r.GetString(0)] = r.GetString(1);
        return result;
    }

    public void SetHashes(string kind, IEnumerable<(string Id, string Hash)> hashes)
    {
        // The conflict key is (kind, record_id), so one id under two kinds holds two digests;
        // rewriting a digest also refreshes updated_at, which protects it from PruneHashes.
        using var tx = db.Connection.BeginTransaction();
        foreach (var (id, hash) in hashes)
        {
            using var cmd = db.Connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
INSERT INTO vault_sync_hashes (kind, record_id, hash, updated_at) VALUES ($kind, $id, $hash, $now)
ON CONFLICT(kind, record_id) DO UPDATE SET hash = $hash, updated_at = $now;
""";
            cmd.Parameters.AddWithValue("$kind", kind);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$hash", hash);
            cmd.Parameters.AddWithValue("$now", Iso8601.UtcNow());
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>TTL prune: drops digests not updated since <paramref name="olderThan"/>,
    /// so those entries are offered again on the next sync.</summary>
    public void PruneHashes(DateTimeOffset olderThan)
    {
        using var cmd = db.Connection.CreateCommand();
        // The cutoff is compared as text with updated_at, which is why both sides come from the
        // Iso8601 helper; with a cutoff of now minus seven days, a digest last written eight days
        // ago is deleted and that record is offered again on the next sync.
        cmd.CommandText = "DELETE FROM vault_sync_hashes WHERE updated_at < $cutoff;";
        cmd.Parameters.AddWithValue("$cutoff", Iso8601.ToText(olderThan));
        cmd.ExecuteNonQuery();
    }
}
