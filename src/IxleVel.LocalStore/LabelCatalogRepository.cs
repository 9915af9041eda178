/*
 * Keeps the local catalogue of clients, projects, tasks and category labels in SQLite, running
 * every command on the single connection held by the shared LocalDatabase. The three domain kinds
 * each get a domain row plus a matching labels row that points back at it through client_id,
 * project_id or task_id, and their read methods inner-join the two tables. Category kinds such as
 * activity types exist only as labels rows with all three link columns null. Deactivation clears
 * is_active on both the domain row and its label, and label kinds move between the LabelKind enum
 * and the text stored in the kind column through a pair of switch mappings.
 */
using IxleVel.Agent.Core.Labelling;
using Microsoft.Data.Sqlite;

namespace IxleVel.LocalStore;

/// <summary>
/// Clients, projects, tasks and category labels.
///
/// Every creation method writes the domain row and its <c>labels</c> row inside
/// ONE transaction. That genuinely matters: <c>labels.client_id</c> is a bare
/// foreign key, so a domain row without a label would be unclassifiable — the
/// classifier can only pick labels out of <c>labels</c>. There is no window in
/// which the two can disagree.
/// </summary>
public sealed class LabelCatalogRepository
{
    /// <summary>
    /// Every command in the class runs on this one connection, so a transaction opened here must be
    /// attached to each command that should take part in it.
    /// </summary>
    private readonly LocalDatabase _db;

    public LabelCatalogRepository(LocalDatabase db) => _db = db;

    /// <summary>The activity-type labels the built-in rule classifier emits. Kept
    /// here so a fresh database has them without the user typing each one.</summary>
    internal static readonly IReadOnlyList<string> DefaultActivityTypes =
    [
        "document_drafting",
        "email",
        "meeting",
        "research",
        "development",
        "administration",
        "communication",
        "review",
        "reading",
        "unknown",
    ];

    // --- Clients -----------------------------------------------------------

    public Client CreateClient(string name, string? code = null)
    {
        // Rejects null, empty or whitespace names before any transaction opens, so a bad name
        // writes nothing.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var domainId = NewId();

        // Microsoft.Data.Sqlite refuses to execute a command on a connection with a pending
        // transaction unless the command's Transaction is set, which is why each command below
        // assigns it; if anything throws before Commit, disposing the transaction rolls back both
        // inserts.
        using var transaction = _db.Connection.BeginTransaction();
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            cmd.CommandText = """
                INSERT INTO clients (client_id, name, code, is_active, created_at, updated_at)
                VALUES ($id, $name, $code, 1, $now, $now);
                """;
            cmd.Parameters.AddWithValue("$id", domainId);
            cmd.Parameters.AddWithValue("$name", name);
            // A missing code is stored as SQL NULL; the object cast lets the null-coalescing
            // operator pick between a string and DBNull.
            cmd.Parameters.AddWithValue("$code", (object?)code ?? DBNull.Value);
            // The same $now value fills created_at and updated_at, so a new row starts with both
            // timestamps equal.
            cmd.Parameters.AddWithValue("$now", Iso8601.UtcNow());
            cmd.ExecuteNonQuery();
        }

        // The label reuses the client's name and sets only client_id, leaving the project and task
        // links null.
        var labelId = InsertLabel(transaction, kind: "client", name: name, clientId: domainId);
        transaction.Commit();
        return new Client(domainId, name, code, IsActive: true, LabelId: labelId);
    }

    public IReadOnlyList<Client> GetClients(bool includeInactive = false)
    {
        using var cmd = _db.Connection.CreateCommand();
        // The interpolated part is one of two fixed strings, an empty string or the active-only
        // filter, never caller text.
        cmd.CommandText = $"""
            SELECT c.client_id, c.name, c.code, c.is_active, l.label_id
            FROM clients c
            JOIN labels l ON l.kind = 'client' AND l.client_id = c.client_id
            {(includeInactive ? "" : "WHERE c.is_active = 1")}
            ORDER BY c.name;
            """;

        var result = new List<Client>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Reader indices follow the SELECT order: id, name, nullable code, is_active as 0/1,
            // and the label id from the join.
            result.Add(new Client(
                reader.GetString(0), reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetString(2),
                reader.GetInt32(3) != 0, reader.GetString(4)));
        }
        // Clients with no matching client label are dropped by the inner join, so they never
        // appear here.
        return result;
    }

    /// <summary>
    /// The table and column names passed here are fixed literals, which Deactivate splices into its
    /// SQL.
    /// </summary>
    public bool DeactivateClient(string clientId) => Deactivate("clients", "client_id", clientId);

    // --- Projects ----------------------------------------------------------

    public Project CreateProject(
        string name, string? clientId = null, string? code = null, bool isBillableDefault = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var domainId = NewId();

        using var transaction = _db.Connection.BeginTransaction();
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            cmd.CommandText = """
                INSERT INTO projects (project_id, client_id, name, code, is_billable_default,
                                      is_active, created_at, updated_at)
                VALUES ($id, $client_id, $name, $code, $billable, 1, $now, $now);
                """;
            cmd.Parameters.AddWithValue("$id", domainId);
            cmd.Parameters.AddWithValue("$client_id", (object?)clientId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$name", name);
            cmd.Parameters.AddWithValue("$code", (object?)code ?? DBNull.Value);
            // SQLite has no boolean type, so the billable flag is stored as 1 or 0 and read back
            // with GetInt32 != 0.
            cmd.Parameters.AddWithValue("$billable", isBillableDefault ? 1 : 0);
            cmd.Parameters.AddWithValue("$now", Iso8601.UtcNow());
            cmd.ExecuteNonQuery();
        }

        var labelId = InsertLabel(transaction, kind: "project", name: name, projectId: domainId);
        transaction.Commit();
        return new Project(domainId, clientId, name, code, isBillableDefault, IsActive: true, LabelId: labelId);
    }

    /// <summary>
    /// A null clientId means no client filter at all, not "projects without a client"; such
    /// projects are returned alongside every other project.
    /// </summary>
    public IReadOnlyList<Project> GetProjects(string? clientId = null, bool includeInactive = false)
    {
        var where = new List<string>();
        if (!includeInactive)
        {
            where.Add("p.is_active = 1");
        }
        // For example, clientId "c1" with includeInactive false gives "WHERE p.is_active = 1 AND
        // p.client_id = $client_id"; with both filters off the WHERE clause is omitted.
        if (clientId is not null)
        {
            where.Add("p.client_id = $client_id");
        }

        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = $"""
            SELECT p.project_id, p.client_id, p.name, p.code, p.is_billable_default,
                   p.is_active, l.label_id
            FROM projects p
            JOIN labels l ON l.kind = 'project' AND l.project_id = p.project_id
            {(where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "")}
            ORDER BY p.name;
            """;
        // The parameter is bound only when its placeholder was added above, so the SQL text and
        // the bound parameters stay in step.
        if (clientId is not null)
        {
            cmd.Parameters.AddWithValue("$client_id", clientId);
        }

        var result = new List<Project>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new Project(
                reader.GetString(0),
                reader.IsDBNull(1) ? null : reader.GetString(1),
                reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.GetInt32(4) != 0,
                reader.GetInt32(5) != 0,
                reader.GetString(6)));
        }
        return result;
    }

    public bool DeactivateProject(string projectId) => Deactivate("projects", "project_id", projectId);

    // --- Tasks -------------------------------------------------------------

    public TaskItem CreateTask(string name, string? projectId = null, string? externalRef = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var domainId = NewId();

        using var transaction = _db.Connection.BeginTransaction();
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            cmd.CommandText = """
                INSERT INTO tasks (task_id, project_id, name, external_ref, is_active,
                                   created_at, updated_at)
                VALUES ($id, $project_id, $name, $external_ref, 1, $now, $now);
                """;
            cmd.Parameters.AddWithValue("$id", domainId);
            cmd.Parameters.AddWithValue("$project_id", (object?)projectId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$name", name);
            cmd.Parameters.AddWithValue("$external_ref", (object?)externalRef ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$now", Iso8601.UtcNow());
            cmd.ExecuteNonQuery();
        }

        var labelId = InsertLabel(transaction, kind: "task", name: name, taskId: domainId);
        transaction.Commit();
        return new TaskItem(domainId, projectId, name, externalRef, IsActive: true, LabelId: labelId);
    }

    /// <summary>
    /// Mirrors GetProjects: a null projectId leaves tasks unfiltered by project, and each filter
    /// adds its own AND clause.
    /// </summary>
    public IReadOnlyList<TaskItem> GetTasks(string? projectId = null, bool includeInactive = false)
    {
        var where = new List<string>();
        if (!includeInactive)
        {
            where.Add("t.is_active = 1");
        }
        if (projectId is not null)
        {
            where.Add("t.project_id = $project_id");
        }

        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = $"""
            SELECT t.task_id, t.project_id, t.name, t.external_ref, t.is_active, l.label_id
            FROM tasks t
            JOIN labels l ON l.kind = 'task' AND l.task_id = t.task_id
            {(where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "")}
            ORDER BY t.name;
            """;
        if (projectId is not null)
        {
            // Bound under the same condition that added the $project_id placeholder to the WHERE
            // list.
            cmd.Parameters.AddWithValue("$project_id", projectId);
        }

        var result = new List<TaskItem>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new TaskItem(
                reader.GetString(0),
                reader.IsDBNull(1) ? null : reader.GetString(1),
                reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.GetInt32(4) != 0,
                reader.GetString(5)));
        }
        return result;
    }

    public bool DeactivateTask(string taskId) => Deactivate("tasks", "task_id", taskId);

    // --- Category labels (no domain row; the label IS the category) --------

    public Label CreateActivityTypeLabel(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        using var transaction = _db.Connection.BeginTransaction();
        // A category label has no domain row, so all three link columns stay null; the transaction
        // wraps a single insert.
        var labelId = InsertLabel(transaction, kind: "activity_type", name: name);
        transaction.Commit();
        // Equivalent to CreateCategoryLabel with LabelKind.ActivityType, which passes the same
        // "activity_type" text.
        return new Label(labelId, LabelKind.ActivityType, name, null, null, null, IsActive: true);
    }

    public Label CreateCategoryLabel(LabelKind kind, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (kind is LabelKind.Client or LabelKind.Project or LabelKind.Task)
        {
            // Those three have a domain table; using them here would leave the
            // label pointing at nothing. Use the dedicated methods above.
            throw new ArgumentException(
                "Clients, projects and tasks are created with their own methods.", nameof(kind));
        }

        using var transaction = _db.Connection.BeginTransaction();
        // For example, LabelKind.BillableStatus is stored as "billable_status"; any enum value
        // missing from KindToText throws before the transaction writes anything.
        var labelId = InsertLabel(transaction, kind: KindToText(kind), name: name);
        transaction.Commit();
        return new Label(labelId, kind, name, null, null, null, IsActive: true);
    }

    /// <summary>
    /// All labels, optionally of one <paramref name="kind"/>. Returns the
    /// universal shape the classifier already understands — the labels page and
    /// the classifier agree by construction.
    /// </summary>
    public IReadOnlyList<Label> GetLabels(LabelKind? kind = null, bool includeInactive = false)
    {
        // Same filter-building pattern as the domain reads, but on the labels table alone, so
        // labels of every kind come back, with or without a domain row.
        var where = new List<string>();
        if (!includeInactive)
        {
            where.Add("is_active = 1");
        }
        if (kind is not null)
        {
            where.Add("kind = $kind");
        }

        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = $"""
            SELECT label_id, kind, name, client_id, project_id, task_id, is_active
            FROM labels
            {(where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "")}
            ORDER BY kind, name;
            """;
        if (kind is not null)
        {
            cmd.Parameters.AddWithValue("$kind", KindToText(kind.Value));
        }

        var result = new List<Label>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // KindFromText throws on an unrecognised kind value, which aborts the whole read
            // rather than skipping that row.
            result.Add(ReadLabel(reader));
        }
        return result;
    }

    public Label? GetLabel(string labelId)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = """
            SELECT label_id, kind, name, client_id, project_id, task_id, is_active
            FROM labels WHERE label_id = $id;
            """;
        cmd.Parameters.AddWithValue("$id", labelId);

        using var reader = cmd.ExecuteReader();
        // Returns null when no row matches; only the first row is read.
        return reader.Read() ? ReadLabel(reader) : null;
    }

    /// <summary>
    /// Seeds the built-in activity-type labels when none exist, so a fresh
    /// database classifies with sensible labels out of the box. A no-op once any
    /// activity-type label is present — it never reseeds over a user's edits.
    /// </summary>
    public int SeedActivityTypeLabels()
    {
        // The count check and the inserts share one transaction, so the emptiness test and the
        // seeding act as one unit.
        using var transaction = _db.Connection.BeginTransaction();

        using (var count = _db.Connection.CreateCommand())
        {
            count.Transaction = transaction;
            count.CommandText = "SELECT COUNT(*) FROM labels WHERE kind = 'activity_type';";
            // The count ignores is_active, so even deactivated activity-type labels stop the
            // seeding; returning here without Commit leaves the transaction to roll back on
            // disposal, which has nothing to undo.
            if (Convert.ToInt64(count.ExecuteScalar()) > 0)
            {
                return 0;
            }
        }

        foreach (var name in DefaultActivityTypes)
        {
            InsertLabel(transaction, kind: "activity_type", name: name);
        }

        transaction.Commit();
        // Reports the number of labels inserted, ten for the current list, or zero from the early
        // return above.
        return DefaultActivityTypes.Count;
    }

    // --- helpers -----------------------------------------------------------

    public static string KindToText(LabelKind kind) => kind switch
    {
        LabelKind.Client => "client",
        LabelKind.Project => "project",
        LabelKind.Task => "task",
        LabelKind.ActivityType => "activity_type",
        LabelKind.BillableStatus => "billable_status",
        LabelKind.Productivity => "productivity",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// <summary>
    /// Inverse of KindToText; text read from the database that matches none of the six values
    /// raises InvalidOperationException.
    /// </summary>
    public static LabelKind KindFromText(string text) => text switch
    {
        "client" => LabelKind.Client,
        "project" => LabelKind.Project,
        "task" => LabelKind.Task,
        "activity_type" => LabelKind.ActivityType,
        "billable_status" => LabelKind.BillableStatus,
        "productivity" => LabelKind.Productivity,
        _ => throw new InvalidOperationException($"Unknown label kind '{text}' in database."),
    };

    /// <summary>
    /// Column positions must match the SELECT lists in GetLabels and GetLabel: id, kind, name, the
    /// three nullable links, then is_active.
    /// </summary>
    internal static Label ReadLabel(SqliteDataReader reader) => new(
        LabelId: reader.GetString(0),
        Kind: KindFromText(reader.GetString(1)),
        Name: reader.GetString(2),
        ClientId: reader.IsDBNull(3) ? null : reader.GetString(3),
        ProjectId: reader.IsDBNull(4) ? null : reader.GetString(4),
        TaskId: reader.IsDBNull(5) ? null : reader.GetString(5),
        IsActive: reader.GetInt32(6) != 0);

    /// <summary>
    /// The "D" format gives the 36-character hyphenated form, used for both domain ids and label
    /// ids.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("D");

    /// <summary>
    /// Inserts the unified label row for a domain row. Takes the transaction so
    /// the domain insert and the label insert commit or fail together.
    /// </summary>
    private string InsertLabel(
        SqliteTransaction transaction, string kind, string name,
        string? clientId = null, string? projectId = null, string? taskId = null)
    {
        // Each label gets its own fresh id, distinct from the domain id it links to, which is why
        // callers return both.
        var labelId = NewId();
        using var cmd = _db.Connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
            INSERT INTO labels (label_id, kind, name, client_id, project_id, task_id,
                                is_active, created_at, updated_at)
            VALUES ($id, $kind, $name, $client_id, $project_id, $task_id, 1, $now, $now);
            """;
        cmd.Parameters.AddWithValue("$id", labelId);
        cmd.Parameters.AddWithValue("$kind", kind);
        cmd.Parameters.AddWithValue("$name", name);
        cmd.Parameters.AddWithValue("$client_id", (object?)clientId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$project_id", (object?)projectId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$task_id", (object?)taskId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$now", Iso8601.UtcNow());
        // Runs inside the caller's transaction, so nothing is visible until that caller commits.
        cmd.ExecuteNonQuery();
        return labelId;
    }

    /// <summary>
    /// Deactivates the domain row and its label together. Never deletes — history
    /// still resolves the name.
    /// </summary>
    private bool Deactivate(string table, string idColumn, string id)
    {
        using var transaction = _db.Connection.BeginTransaction();

        // Only the domain update's row count decides the return value; the label update's count is
        // ignored.
        int affected;
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            // table and idColumn come from the three wrappers' fixed literals; the id itself is
            // bound as a parameter.
            cmd.CommandText = $"UPDATE {table} SET is_active = 0, updated_at = $now WHERE {idColumn} = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$now", Iso8601.UtcNow());
            affected = cmd.ExecuteNonQuery();
        }

        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            // The labels table uses the same link column name as the domain table, so the label is
            // matched through client_id, project_id or task_id.
            cmd.CommandText = $"""
                UPDATE labels SET is_active = 0, updated_at = $now WHERE {idColumn} = $id;
                """;
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$now", Iso8601.UtcNow());
            cmd.ExecuteNonQuery();
        }

        transaction.Commit();
        // False when no domain row has that id, in which case both updates change nothing; a row
        // that was already inactive still matches and yields true.
        return affected > 0;
    }
}
