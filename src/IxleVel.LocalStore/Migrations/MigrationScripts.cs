/*
 * Defines the local SQLite schema as nine SQL scripts, each a C# raw string holding several
 * statements, and lists them as Migration entries that pair a version number, a name and a script.
 * Later scripts build on earlier ones. Several ALTER tables created by earlier scripts, and one
 * copies data out of the baseline rules table, so running them out of version order would fail on
 * tables that do not exist yet. LatestVersion is read from the last list entry, so the list order
 * also serves as the version order.
 */
namespace IxleVel.LocalStore.Migrations;

/// <summary>
/// The embedded, versioned migration scripts. The initial schema ships as migration `0001`;
/// the labelling columns are `0002`. New schema changes append a new migration.
/// </summary>
internal static class MigrationScripts
{
    /// <summary>
    /// Creates the first set of tables. Identifiers and timestamps are stored as TEXT, yes/no flags
    /// as INTEGER limited to 0 or 1 by a CHECK, and enumerated kinds as TEXT limited by CHECK
    /// lists. SQLite cannot change a CHECK in place, so widening one of these lists means
    /// rebuilding the table. In SQLite, NULLs never clash in a UNIQUE constraint. Two applications
    /// rows with the same process_name and a NULL executable_path or aumid can therefore both
    /// exist. The activity_transitions UNIQUE pair allows one transition per ordered from/to
    /// segment pair.
    /// </summary>
    private const string Baseline = """
        CREATE TABLE devices (
            device_id        TEXT PRIMARY KEY,
            machine_name     TEXT NOT NULL,            -- LOCAL_PERSONAL
            os_version       TEXT NOT NULL,
            agent_version    TEXT NOT NULL,
            device_cohort    TEXT NOT NULL DEFAULT 'windows_desktop',
            first_seen_at    TEXT NOT NULL,
            last_seen_at     TEXT NOT NULL,
            created_at       TEXT NOT NULL,
            updated_at       TEXT NOT NULL
        );

        CREATE TABLE applications (
            application_id    TEXT PRIMARY KEY,
            process_name      TEXT NOT NULL,
            executable_path   TEXT,                    -- LOCAL_SECRET
            publisher         TEXT,
            product_name      TEXT,
            app_family        TEXT NOT NULL DEFAULT 'unknown',
            is_uwp_host       INTEGER NOT NULL DEFAULT 0 CHECK (is_uwp_host IN (0, 1)),
            aumid             TEXT,
            first_seen_at     TEXT NOT NULL,
            created_at        TEXT NOT NULL,
            updated_at        TEXT NOT NULL,
            UNIQUE (process_name, executable_path, aumid)
        );

        CREATE TABLE activity_segments (
            segment_id              TEXT PRIMARY KEY,
            kind                    TEXT NOT NULL CHECK (kind IN
                                        ('active','idle','locked','private','excluded')),
            started_at              TEXT NOT NULL,
            ended_at                TEXT NOT NULL,
            active_seconds          INTEGER NOT NULL DEFAULT 0,
            idle_seconds            INTEGER NOT NULL DEFAULT 0,
            process_name            TEXT,              -- NULL for idle/locked/private/excluded
            application_name        TEXT,
            application_family      TEXT,
            window_title            TEXT,              -- LOCAL_PERSONAL; NULL when no detail kept
            previous_process_name   TEXT,
            end_reason              TEXT NOT NULL,
            sessioniser_version     INTEGER NOT NULL,
            key_events              INTEGER NOT NULL DEFAULT 0,
            printable_key_events    INTEGER NOT NULL DEFAULT 0,
            backspace_events        INTEGER NOT NULL DEFAULT 0,
            navigation_key_events   INTEGER NOT NULL DEFAULT 0,
            modifier_key_events     INTEGER NOT NULL DEFAULT 0,
            shortcut_events         INTEGER NOT NULL DEFAULT 0,
            click_events            INTEGER NOT NULL DEFAULT 0,
            scroll_events           INTEGER NOT NULL DEFAULT 0,
            pointer_distance_bucket INTEGER NOT NULL DEFAULT 0,
            created_at              TEXT NOT NULL,
            updated_at              TEXT NOT NULL
        );

        CREATE INDEX ix_segments_started_at ON activity_segments (started_at);

        CREATE TABLE activity_transitions (
            transition_id        TEXT PRIMARY KEY,
            from_segment_id      TEXT NOT NULL REFERENCES activity_segments (segment_id),
            to_segment_id        TEXT NOT NULL REFERENCES activity_segments (segment_id),
            occurred_at          TEXT NOT NULL,
            from_app_family      TEXT NOT NULL,
            to_app_family        TEXT NOT NULL,
            boundary_reason      TEXT NOT NULL,
            is_return_to_prior   INTEGER NOT NULL DEFAULT 0 CHECK (is_return_to_prior IN (0, 1)),
            return_delay_seconds INTEGER,
            created_at           TEXT NOT NULL,
            updated_at           TEXT NOT NULL,
            UNIQUE (from_segment_id, to_segment_id)
        );

        CREATE INDEX ix_transitions_occurred ON activity_transitions (occurred_at);

        -- Fixed-window input aggregates (counts only, spec 2.3). Present for future
        -- finer-grained aggregation; not written (counts live inline on
        -- activity_segments).
        CREATE TABLE input_aggregates (
            aggregate_id            TEXT PRIMARY KEY,
            segment_id              TEXT NOT NULL REFERENCES activity_segments (segment_id),
            window_started_at       TEXT NOT NULL,
            window_seconds          INTEGER NOT NULL DEFAULT 5,
            key_events              INTEGER NOT NULL DEFAULT 0,
            printable_key_events    INTEGER NOT NULL DEFAULT 0,
            backspace_events        INTEGER NOT NULL DEFAULT 0,
            navigation_key_events   INTEGER NOT NULL DEFAULT 0,
            modifier_key_events     INTEGER NOT NULL DEFAULT 0,
            shortcut_events         INTEGER NOT NULL DEFAULT 0,
            click_events            INTEGER NOT NULL DEFAULT 0,
            scroll_events           INTEGER NOT NULL DEFAULT 0,
            pointer_distance_bucket INTEGER NOT NULL DEFAULT 0,
            created_at              TEXT NOT NULL,
            updated_at              TEXT NOT NULL
        );

        CREATE INDEX ix_input_aggregates_segment ON input_aggregates (segment_id, window_started_at);

        CREATE TABLE clients (
            client_id    TEXT PRIMARY KEY,
            name         TEXT NOT NULL,               -- LOCAL_PERSONAL
            code         TEXT,                        -- LOCAL_PERSONAL
            is_active    INTEGER NOT NULL DEFAULT 1 CHECK (is_active IN (0, 1)),
            created_at   TEXT NOT NULL,
            updated_at   TEXT NOT NULL
        );

        CREATE TABLE projects (
            project_id   TEXT PRIMARY KEY,
            client_id    TEXT REFERENCES clients (client_id),
            name         TEXT NOT NULL,               -- LOCAL_PERSONAL
            code         TEXT,                        -- LOCAL_PERSONAL
            is_billable_default INTEGER NOT NULL DEFAULT 0 CHECK (is_billable_default IN (0, 1)),
            is_active    INTEGER NOT NULL DEFAULT 1 CHECK (is_active IN (0, 1)),
            created_at   TEXT NOT NULL,
            updated_at   TEXT NOT NULL
        );

        CREATE INDEX ix_projects_client ON projects (client_id);

        CREATE TABLE tasks (
            task_id       TEXT PRIMARY KEY,
            project_id    TEXT REFERENCES projects (project_id),
            name          TEXT NOT NULL,              -- LOCAL_PERSONAL
            external_ref  TEXT,                       -- LOCAL_PERSONAL
            is_active     INTEGER NOT NULL DEFAULT 1 CHECK (is_active IN (0, 1)),
            created_at    TEXT NOT NULL,
            updated_at    TEXT NOT NULL
        );

        CREATE INDEX ix_tasks_project ON tasks (project_id);

        CREATE TABLE labels (
            label_id        TEXT PRIMARY KEY,
            kind            TEXT NOT NULL CHECK (kind IN
                                ('client','project','task','activity_type',
                                 'billable_status','productivity')),
            name            TEXT NOT NULL,            -- LOCAL_PERSONAL for client/project/task
            parent_label_id TEXT REFERENCES labels (label_id),
            client_id       TEXT REFERENCES clients (client_id),
            project_id      TEXT REFERENCES projects (project_id),
            task_id         TEXT REFERENCES tasks (task_id),
            is_active       INTEGER NOT NULL DEFAULT 1 CHECK (is_active IN (0, 1)),
            created_at      TEXT NOT NULL,
            updated_at      TEXT NOT NULL
        );

        CREATE INDEX ix_labels_kind ON labels (kind, name);

        CREATE TABLE label_assignments (
            assignment_id   TEXT PRIMARY KEY,
            segment_id      TEXT NOT NULL REFERENCES activity_segments (segment_id),
            label_id        TEXT NOT NULL REFERENCES labels (label_id),
            provenance      TEXT NOT NULL CHECK (provenance IN
                                ('manual','manual_bulk','user_rule','tenant_rule',
                                 'local_model','cloud_model','calendar_inference',
                                 'integration_inference')),
            confidence      REAL,
            assigned_at     TEXT NOT NULL,
            superseded_by   TEXT REFERENCES label_assignments (assignment_id),
            created_at      TEXT NOT NULL,
            updated_at      TEXT NOT NULL
        );

        CREATE INDEX ix_label_assignments_segment ON label_assignments (segment_id);
        CREATE INDEX ix_label_assignments_label   ON label_assignments (label_id);

        CREATE TABLE rules (
            rule_id         TEXT PRIMARY KEY,
            name            TEXT NOT NULL,            -- LOCAL_PERSONAL
            predicate_json  TEXT NOT NULL,            -- LOCAL_SECRET
            target_label_id TEXT NOT NULL REFERENCES labels (label_id),
            scope           TEXT NOT NULL DEFAULT 'future_only' CHECK (scope IN
                                ('this_segment','document_token','domain_path','app_title',
                                 'similar','all_historical','future_only')),
            provenance      TEXT NOT NULL DEFAULT 'user_rule' CHECK (provenance IN
                                ('user_rule','tenant_rule')),
            priority        INTEGER NOT NULL DEFAULT 100,
            is_enabled      INTEGER NOT NULL DEFAULT 1 CHECK (is_enabled IN (0, 1)),
            created_at      TEXT NOT NULL,
            updated_at      TEXT NOT NULL
        );

        CREATE TABLE exclusions (
            exclusion_id     TEXT PRIMARY KEY,
            kind             TEXT NOT NULL CHECK (kind IN
                                 ('application','domain','url_pattern','window_title',
                                  'path','schedule','manual_private','private_browser',
                                  'sensitive_field')),
            pattern          TEXT NOT NULL,           -- LOCAL_SECRET
            retain_duration  INTEGER NOT NULL DEFAULT 1 CHECK (retain_duration IN (0, 1)),
            source           TEXT NOT NULL DEFAULT 'user' CHECK (source IN
                                 ('default','user','tenant')),
            is_enabled       INTEGER NOT NULL DEFAULT 1 CHECK (is_enabled IN (0, 1)),
            created_at       TEXT NOT NULL,
            updated_at       TEXT NOT NULL
        );

        CREATE TABLE audit_events (
            audit_id     TEXT PRIMARY KEY,
            occurred_at  TEXT NOT NULL,
            event_type   TEXT NOT NULL,               -- e.g. 'pause','private_mode','deletion'
            actor        TEXT NOT NULL DEFAULT 'user',
            detail_json  TEXT,                        -- LOCAL_PERSONAL
            created_at   TEXT NOT NULL,
            updated_at   TEXT NOT NULL
        );

        CREATE INDEX ix_audit_events_occurred ON audit_events (occurred_at);
        """;

    /// <summary>
    /// Adds three columns and one index to existing tables. ADD COLUMN with no default leaves every
    /// existing row NULL. Segments recorded before this version therefore have no domain or
    /// normalised_url, and every existing assignment starts with a NULL removed_at. The domain
    /// index is built over all existing segment rows when the script runs.
    /// </summary>
    private const string Labelling = """
        -- Browser context on segments and label-assignment soft removal.

        -- Active-tab domain from the browser extension. LOCAL_PERSONAL — local only.
        ALTER TABLE activity_segments ADD COLUMN domain TEXT;

        -- Normalised active-tab URL (credentials/query/fragment stripped, identifiers
        -- templated). LOCAL_SECRET — local only.
        ALTER TABLE activity_segments ADD COLUMN normalised_url TEXT;

        CREATE INDEX ix_segments_domain ON activity_segments (domain);

        -- Soft removal of a label assignment ("remove label" in the timeline). A removed
        -- assignment keeps its audit trail but is excluded from effective-assignment reads,
        -- like a superseded one. Chosen over a superseded_by sentinel so the FK on
        -- superseded_by stays honest.
        ALTER TABLE label_assignments ADD COLUMN removed_at TEXT;
        """;

    /// <summary>
    /// Adds three nullable columns and no constraints. The adapter names and the 0-1 range given in
    /// the comments are not enforced by the schema. Any string or real number can be stored, so
    /// keeping values in range is up to the code that writes them. Segments that existed before
    /// this version read NULL in all three columns.
    /// </summary>
    private const string ContextEnrichment = """
        -- Richer per-segment context (ForegroundContext.ResourceName / ContextSource /
        -- ContextConfidence): what is being worked on, which adapter said so, and how sure
        -- it was. Retroactively enriched by the Graph correlator.

        -- Email subject, document stem, folder. LOCAL_PERSONAL — local only.
        ALTER TABLE activity_segments ADD COLUMN resource_name TEXT;

        -- Producing adapter: window_title, outlook_title, outlook_uia, graph_sent_mail,
        -- graph_calendar, browser_extension.
        ALTER TABLE activity_segments ADD COLUMN context_source TEXT;

        -- Adapter's own reliability estimate, 0-1 (spec §6: never pretend certainty).
        ALTER TABLE activity_segments ADD COLUMN context_confidence REAL;
        """;

    /// <summary>
    /// label_id is nullable, but label_name and label_kind are NOT NULL, so a suggestion still
    /// carries its label text when it has no labels row. New suggestions default to 'shown'. The
    /// two value lists differ: status allows 'superseded' but not 'ignored', and signal allows
    /// 'ignored' but not 'superseded'. A value copied from one column to the other can therefore
    /// fail the other's CHECK. Each feedback row must point at an existing suggestion.
    /// </summary>
    private const string Suggestions = """
        -- The classification suggestion loop — every suggestion shown to the
        -- user, and what the user did with it (the feedback signal models learn from).

        CREATE TABLE classification_suggestions (
            suggestion_id   TEXT PRIMARY KEY,
            segment_id      TEXT NOT NULL REFERENCES activity_segments (segment_id),
            label_id        TEXT REFERENCES labels (label_id),  -- NULL: heuristic-only candidate
            label_name      TEXT NOT NULL,           -- LOCAL_PERSONAL for client/project/task
            label_kind      TEXT NOT NULL,
            confidence      REAL NOT NULL,
            sources_json    TEXT NOT NULL,           -- explanations — LOCAL_PERSONAL
            engine_version  TEXT NOT NULL,
            status          TEXT NOT NULL DEFAULT 'shown' CHECK (status IN
                                ('shown','accepted','accepted_with_change','rejected',
                                 'superseded')),
            created_at      TEXT NOT NULL,
            updated_at      TEXT NOT NULL
        );

        CREATE INDEX ix_suggestions_segment ON classification_suggestions (segment_id);
        CREATE INDEX ix_suggestions_status  ON classification_suggestions (status);

        CREATE TABLE classification_feedback (
            feedback_id     TEXT PRIMARY KEY,
            suggestion_id   TEXT NOT NULL REFERENCES classification_suggestions (suggestion_id),
            signal          TEXT NOT NULL CHECK (signal IN
                                ('accepted','accepted_with_change','rejected','ignored')),
            chosen_label_id TEXT REFERENCES labels (label_id),
            created_at      TEXT NOT NULL,
            updated_at      TEXT NOT NULL
        );
        """;

    /// <summary>
    /// CHECK (id = 1) together with the primary key allows at most one cloud_settings row. A second
    /// insert with id 1 conflicts, and any other id fails the CHECK. sync_enabled defaults to 0, so
    /// a row inserted with only id and timestamps has sync off, and the enrolment columns stay NULL
    /// until filled. Queue rows start as 'pending' with zero attempts. The status index serves
    /// lookups of queue rows by state.
    /// </summary>
    private const string CloudSync = """
        -- Opt-in cloud synchronisation. Cloud sync is OFF by default; a single
        -- settings row holds enrolment state. The upload queue stores the fully-derived,
        -- cloud-safe envelope JSON so the user can inspect exactly what will leave the machine
        -- (spec §2.4) BEFORE it is uploaded — nothing here is raw local data.

        CREATE TABLE cloud_settings (
            id                 INTEGER PRIMARY KEY CHECK (id = 1),
            sync_enabled       INTEGER NOT NULL DEFAULT 0 CHECK (sync_enabled IN (0, 1)),
            identity_base_url  TEXT,
            ingestion_base_url TEXT,
            tenant_id          TEXT,
            device_id          TEXT,
            device_secret_enc  BLOB,                   -- DPAPI-protected device secret
            enrolled_at        TEXT,
            last_upload_at     TEXT,
            last_licence_sync  TEXT,
            created_at         TEXT NOT NULL,
            updated_at         TEXT NOT NULL
        );

        CREATE TABLE upload_queue (
            queue_id       TEXT PRIMARY KEY,
            segment_id     TEXT NOT NULL REFERENCES activity_segments (segment_id),
            envelope_json  TEXT NOT NULL,              -- cloud-safe derived features only
            status         TEXT NOT NULL DEFAULT 'pending' CHECK (status IN
                               ('pending','uploaded','failed')),
            attempts       INTEGER NOT NULL DEFAULT 0,
            batch_id       TEXT,
            last_error     TEXT,
            created_at     TEXT NOT NULL,
            updated_at     TEXT NOT NULL,
            uploaded_at    TEXT
        );

        CREATE INDEX ix_upload_queue_status ON upload_queue (status);
        """;

    /// <summary>
    /// companion_pairing uses the same id = 1 check, so it holds at most one row. Because key_enc
    /// is NOT NULL, that row cannot be created until a protected key exists. In SQLite a CHECK
    /// passes when its expression is NULL, so billable may be NULL, 0 or 1, while source must be
    /// one of the two listed values. Manual entries are flagged through the deleted column, not
    /// removed from the table.
    /// </summary>
    private const string Companion = """
        CREATE TABLE companion_pairing (
            id                   INTEGER PRIMARY KEY CHECK (id = 1),
            key_enc              BLOB NOT NULL,        -- DPAPI-protected 32-byte companion key
            phone_device_id      TEXT,                 -- NULL until pairing_hello arrives
            phone_name           TEXT,
            include_titles       INTEGER NOT NULL DEFAULT 0 CHECK (include_titles IN (0, 1)),
            last_inbox_seq       INTEGER NOT NULL DEFAULT 0,
            last_digest_hashes   TEXT,                 -- "yyyy-MM-dd=hash;..." of digests already sent
            last_catalogue_hash  TEXT,
            last_sync_at         TEXT,
            last_error           TEXT,
            created_at           TEXT NOT NULL,
            updated_at           TEXT NOT NULL
        );

        CREATE TABLE manual_time_entries (
            entry_id       TEXT PRIMARY KEY,
            started_at     TEXT NOT NULL,
            ended_at       TEXT,                       -- NULL while the timer is running
            activity_type  TEXT NOT NULL,              -- LOCAL_PERSONAL
            client         TEXT,                       -- LOCAL_PERSONAL
            project        TEXT,                       -- LOCAL_PERSONAL
            task           TEXT,                       -- LOCAL_PERSONAL
            note           TEXT,                       -- LOCAL_PERSONAL
            billable       INTEGER CHECK (billable IN (0, 1)),
            source         TEXT NOT NULL CHECK (source IN ('phone', 'desktop')),
            deleted        INTEGER NOT NULL DEFAULT 0 CHECK (deleted IN (0, 1)),
            updated_at     TEXT NOT NULL,
            created_at     TEXT NOT NULL
        );

        CREATE INDEX ix_manual_time_entries_started ON manual_time_entries (started_at);
        """;

    /// <summary>
    /// Creates a table of rule names and fills it at once from the rules already present. The
    /// strftime format gives a UTC timestamp with milliseconds and a trailing Z. name is the
    /// primary key and INSERT OR IGNORE skips conflicts, so rules named A, A and B produce two
    /// rows, not three. On a database built fresh through every migration, no earlier script
    /// inserts into rules, so the backfill adds no rows.
    /// </summary>
    private const string PackSeededRules = """
        CREATE TABLE pack_seeded_rules (
            name       TEXT PRIMARY KEY,
            seeded_at  TEXT NOT NULL
        );

        INSERT OR IGNORE INTO pack_seeded_rules (name, seeded_at)
        SELECT name, strftime('%Y-%m-%dT%H:%M:%fZ', 'now') FROM rules;
        """;

    /// <summary>
    /// Creates two small tables, each keyed by a text key plus one timestamp. The primary key
    /// allows at most one dismissal per suggestion_key and one split record per group_key.
    /// </summary>
    private const string RuleSuggestionDismissals = """
        CREATE TABLE rule_suggestion_dismissals (
            suggestion_key  TEXT PRIMARY KEY,
            dismissed_at    TEXT NOT NULL
        );

        CREATE TABLE review_split_groups (
            group_key   TEXT PRIMARY KEY,
            split_at    TEXT NOT NULL
        );
        """;

    /// <summary>
    /// vault_state holds at most one row, because of the id = 1 check. Its device keys, device name
    /// and machine binding are NOT NULL, so that row needs a full local identity when it is
    /// inserted, while vault_id and the epoch keys may stay NULL. vault_sync_hashes keeps one hash
    /// per (kind, record_id) pair. The ALTERs need activity_segments from version 1 and
    /// manual_time_entries from version 6. Rows that existed before this version get a NULL
    /// origin_device_id. The new index serves segment lookups by origin device ordered by start
    /// time.
    /// </summary>
    private const string Vault = """
        CREATE TABLE vault_state (
            id                 INTEGER PRIMARY KEY CHECK (id = 1),
            device_keys_enc    BLOB NOT NULL,          -- protected VaultDeviceKeys export
            device_name        TEXT NOT NULL,
            machine_binding    TEXT NOT NULL,          -- hash of computer + user this identity belongs to
            vault_id           TEXT,                   -- NULL until created or joined
            epoch_keys_enc     BLOB,                   -- protected {"epoch": base64 key}
            links_json         TEXT,                   -- last verified chain (detects a rewritten history)
            known_members      TEXT,                   -- device ids already announced
            records_cursor     INTEGER NOT NULL DEFAULT 0,
            pending_request_id TEXT,                   -- link request waiting for approval
            pending_request_at TEXT,
            removed            INTEGER NOT NULL DEFAULT 0 CHECK (removed IN (0, 1)),
            notice             TEXT,
            last_full_scan_at  TEXT,
            last_sync_at       TEXT,
            last_error         TEXT,
            created_at         TEXT NOT NULL,
            updated_at         TEXT NOT NULL
        );

        CREATE TABLE vault_devices (
            device_id   TEXT PRIMARY KEY,
            name        TEXT NOT NULL,
            updated_at  TEXT NOT NULL
        );

        CREATE TABLE vault_sync_hashes (
            kind        TEXT NOT NULL,
            record_id   TEXT NOT NULL,
            hash        TEXT NOT NULL,
            updated_at  TEXT NOT NULL,
            PRIMARY KEY (kind, record_id)
        );

        ALTER TABLE activity_segments ADD COLUMN origin_device_id TEXT;
        CREATE INDEX ix_activity_segments_origin ON activity_segments (origin_device_id, started_at);

        ALTER TABLE manual_time_entries ADD COLUMN origin_device_id TEXT;
        """;

    /// <summary>
    /// Takes the Version of the last entry in All through the ^1 from-end index, which is currently
    /// 9. This is the last entry, not the largest number. It equals the highest version only while
    /// entries stay in ascending order. Appending a Migration(10, ...) at the end makes it 10.
    /// </summary>
    public static int LatestVersion => All[^1].Version;

    /// <summary>
    /// Built once, when the class is first used, as an array exposed read-only. Versions run 1 to 9
    /// with no gaps, and each name carries its zero-padded version as a prefix. The array order
    /// follows the dependencies between scripts. Versions 2, 3 and 9 alter activity_segments from
    /// version 1, version 9 alters manual_time_entries from version 6, and version 7 reads rules
    /// from version 1.
    /// </summary>
    public static IReadOnlyList<Migration> All { get; } = new[]
    {
        new Migration(1, "0001_baseline", Baseline),
        new Migration(2, "0002_labelling", Labelling),
        new Migration(3, "0003_context_enrichment", ContextEnrichment),
        new Migration(4, "0004_suggestions", Suggestions),
        new Migration(5, "0005_cloud_sync", CloudSync),
        new Migration(6, "0006_companion", Companion),
        new Migration(7, "0007_pack_seeded_rules", PackSeededRules),
        new Migration(8, "0008_rule_suggestion_dismissals", RuleSuggestionDismissals),
        new Migration(9, "0009_vault", Vault),
    };
}
