/*
 * Brings a SQLite database's schema up to date by running each pending migration script and
 * recording it in schema_migrations. Apply creates the tracking table if needed and reads the
 * highest recorded version. It then refuses to go on if the database is ahead of
 * MigrationScripts.LatestVersion. Otherwise it applies the newer entries of MigrationScripts.All
 * in the order that collection lists them, each in its own transaction.
 */
using System;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace IxleVel.LocalStore.Migrations;

/// <summary>
/// Applies versioned migrations to an open <see cref="SqliteConnection"/> inside
/// transactions. Idempotent — already-applied versions are skipped.
/// </summary>
internal static class MigrationRunner
{
    public static int Apply(SqliteConnection connection)
    {
        // Create schema_migrations idempotently before consulting the table.
        using (var createTable = connection.CreateCommand())
        {
            createTable.CommandText =
                """
                CREATE TABLE IF NOT EXISTS schema_migrations (
                    version     INTEGER PRIMARY KEY,
                    name        TEXT    NOT NULL,
                    applied_at  TEXT    NOT NULL,
                    created_at  TEXT    NOT NULL,
                    updated_at  TEXT    NOT NULL
                );
                """;
            createTable.ExecuteNonQuery();
        }

        int currentVersion;
        using (var query = connection.CreateCommand())
        {
            // COALESCE turns an empty table's NULL maximum into 0, so on a fresh database every
            // migration with a version above 0 counts as pending.
            query.CommandText = "SELECT COALESCE(MAX(version), 0) FROM schema_migrations;";
            currentVersion = Convert.ToInt32(query.ExecuteScalar());
        }

        // A recorded version beyond every known script means the schema is not one this code
        // describes, so nothing is run against it.
        if (currentVersion > MigrationScripts.LatestVersion)
        {
            throw new InvalidOperationException(
                $"Database schema version {currentVersion} is newer than the latest known " +
                $"migration ({MigrationScripts.LatestVersion}); refusing to open.");
        }

        foreach (var migration in MigrationScripts.All.Where(m => m.Version > currentVersion))
        {
            // If the script or the insert throws, the transaction is disposed without Commit, so
            // neither the schema change nor its record persists.
            using var transaction = connection.BeginTransaction();

            using (var apply = connection.CreateCommand())
            {
                apply.Transaction = transaction;
                apply.CommandText = migration.Sql;
                apply.ExecuteNonQuery();
            }

            using (var record = connection.CreateCommand())
            {
                record.Transaction = transaction;
                record.CommandText =
                    """
                    INSERT INTO schema_migrations (version, name, applied_at, created_at, updated_at)
                    VALUES ($version, $name, $now, $now, $now);
                    """;
                record.Parameters.AddWithValue("$version", migration.Version);
                record.Parameters.AddWithValue("$name", migration.Name);
                // One timestamp fills all three time columns, so they match for each row.
                record.Parameters.AddWithValue("$now", Iso8601.UtcNow());
                record.ExecuteNonQuery();
            }

            transaction.Commit();
            // Tracks the last committed version; for example, starting at 2 and applying 3 and 4
            // returns 4.
            currentVersion = migration.Version;
        }

        return currentVersion;
    }
}
