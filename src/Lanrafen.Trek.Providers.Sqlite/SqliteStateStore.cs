/*
 * Keeps the migration tool's bookkeeping in five SQLite tables that share one prefix: applied
 * changes, repeatable scripts, an event log, schema snapshots and a key/value meta table that
 * holds the state layout version. Every method takes an open IDatabaseSession and the configured
 * name, and passes that name through Prefix before it is interpolated into table identifiers;
 * values go in as named parameters. EnsureCreatedAsync creates the tables and stamps or checks
 * state_version, so the other readers and writers depend on it having run. Rows come back as
 * column-name dictionaries and are mapped onto model objects through Long and Utc, which absorb
 * the numeric and timestamp types the session may hand back.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.Sqlite;

/// <summary>
/// Reads and writes the tool's state tables in a SQLite database. SQLite has no schemas, so the configured
/// name is a table-name prefix: <c>{schema}_changes</c>, <c>{schema}_meta</c>, and so on.
/// </summary>
public sealed partial class SqliteStateStore : IStateStore
{
    /// <summary>The state layout version this tool writes.</summary>
    public const int StateVersion = 1;

    /// <summary>The state tables, in creation order.</summary>
    public static readonly string[] Tables = { "meta", "changes", "repeatables", "events", "schema_snapshots" };

    /// <summary>
    /// Builds the script that renames every state table from one prefix to another.
    /// </summary>
    public string MoveScript(string from, string to)
    {
        // Both names go through Prefix first, so an invalid one throws MigrationException before
        // any SQL is built.
        string source = Prefix(from);
        string target = Prefix(to);
        // Emits one statement per entry in StateTables.Names, joined with newlines, and only
        // returns the text without running it; for a table name n, from "a" and to "b" give ALTER
        // TABLE a_n RENAME TO b_n.
        return string.Join("\n", StateTables.Names.Select(name => $"ALTER TABLE {source}{name} RENAME TO {target}{name};"));
    }

    /// <inheritdoc />
    public async Task<bool> ExistsAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken)
    {
        // The whole state is judged present by the {prefix}changes table alone; the other four
        // tables are not checked. The table name is passed as a parameter here because it is
        // compared as a value, not used as an identifier.
        IReadOnlyList<IReadOnlyDictionary<string, object?>> rows = await session.QueryAsync(
            "SELECT count(*) AS n FROM sqlite_master WHERE type = 'table' AND name = @name;",
            new Dictionary<string, object?> { ["name"] = Prefix(schema) + "changes" },
            cancellationToken).ConfigureAwait(false);
        // count(*) always yields exactly one row, and Convert.ToInt64 accepts whichever integer
        // type the session returns for n.
        return Convert.ToInt64(rows[0]["n"], CultureInfo.InvariantCulture) > 0;
    }

    /// <inheritdoc />
    public async Task EnsureCreatedAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken)
    {
        string p = Prefix(schema);
        // Every statement uses IF NOT EXISTS, so a second run leaves existing tables and rows
        // alone, and a table that already exists with different columns is not altered. In
        // changes, sequence is AUTOINCREMENT, so inserts omit it and it records insertion order,
        // and name is UNIQUE, so inserting the same change name twice fails.
        await session.ExecuteAsync(
            $"""
             CREATE TABLE IF NOT EXISTS {p}meta (
                 key TEXT NOT NULL PRIMARY KEY,
                 value TEXT NOT NULL);
             CREATE TABLE IF NOT EXISTS {p}changes (
                 sequence INTEGER PRIMARY KEY AUTOINCREMENT,
                 name TEXT NOT NULL UNIQUE,
                 script_hash TEXT NOT NULL,
                 chain_id TEXT NOT NULL,
                 deploy_script TEXT NOT NULL,
                 revert_script TEXT,
                 verify_script TEXT,
                 flags INTEGER NOT NULL,
                 deployed_at TEXT NOT NULL,
                 deployed_by TEXT NOT NULL,
                 host TEXT NOT NULL,
                 tool_version TEXT NOT NULL,
                 duration_ms INTEGER NOT NULL,
                 applied_out_of_order INTEGER NOT NULL,
                 baselined INTEGER NOT NULL,
                 rendered_hash TEXT,
                 rendered_revert_hash TEXT);
             CREATE TABLE IF NOT EXISTS {p}repeatables (
                 name TEXT NOT NULL PRIMARY KEY,
                 hash TEXT NOT NULL,
                 script TEXT NOT NULL,
                 previous_hash TEXT,
                 previous_script TEXT,
                 applied_at TEXT NOT NULL,
                 applied_by TEXT NOT NULL);
             CREATE TABLE IF NOT EXISTS {p}events (
                 id INTEGER PRIMARY KEY AUTOINCREMENT,
                 kind TEXT NOT NULL,
                 name TEXT NOT NULL,
                 script_hash TEXT,
                 chain_id TEXT,
                 message TEXT,
                 at TEXT NOT NULL,
                 actor TEXT NOT NULL,
                 host TEXT NOT NULL,
                 tool_version TEXT NOT NULL,
                 environment TEXT);
             CREATE TABLE IF NOT EXISTS {p}schema_snapshots (
                 id INTEGER PRIMARY KEY AUTOINCREMENT,
                 fingerprint TEXT NOT NULL,
                 dump TEXT NOT NULL,
                 captured_at TEXT NOT NULL,
                 head_chain_id TEXT);
             """,
            null, cancellationToken).ConfigureAwait(false);

        // This read depends on the meta table that the script above has just created.
        string? existingVersion = await GetMetaAsync(session, schema, "state_version", cancellationToken).ConfigureAwait(false);
        // A fresh state with no state_version row is stamped with the current StateVersion. A
        // stored version equal to or lower than StateVersion passes unchanged, and only a higher
        // one stops the run.
        if (existingVersion is null)
        {
            // SetMetaAsync writes with INSERT ... ON CONFLICT (key) DO UPDATE, so the same call
            // also overwrites a key that already exists.
            await SetMetaAsync(session, schema, "state_version", StateVersion.ToString(CultureInfo.InvariantCulture), cancellationToken).ConfigureAwait(false);
        }
        else if (int.Parse(existingVersion, CultureInfo.InvariantCulture) > StateVersion)
        {
            // For example, a stored "2" against StateVersion 1 ends here, before anything writes
            // to tables laid out by a newer state version.
            throw new MigrationException($"The trek state tables ({p}*) were created by a newer version of Lanrafen Trek (state version {existingVersion}). Upgrade the tool.");
        }
    }

    /// <inheritdoc />
    public async Task<string?> GetMetaAsync(IDatabaseSession session, string schema, string key, CancellationToken cancellationToken)
    {
        IReadOnlyList<IReadOnlyDictionary<string, object?>> rows = await session.QueryAsync(
            $"SELECT value FROM {Prefix(schema)}meta WHERE key = @key;",
            new Dictionary<string, object?> { ["key"] = key },
            cancellationToken).ConfigureAwait(false);
        // A missing key gives null instead of throwing; key is the primary key, so at most one row
        // can match.
        return rows.Count == 0 ? null : (string?)rows[0]["value"];
    }

    /// <inheritdoc />
    public Task SetMetaAsync(IDatabaseSession session, string schema, string key, string value, CancellationToken cancellationToken) =>
        session.ExecuteAsync(
            $"INSERT INTO {Prefix(schema)}meta (key, value) VALUES (@key, @value) ON CONFLICT (key) DO UPDATE SET value = excluded.value;",
            new Dictionary<string, object?> { ["key"] = key, ["value"] = value },
            cancellationToken);

    /// <inheritdoc />
    public async Task<IReadOnlyList<AppliedChange>> GetAppliedChangesAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken)
    {
        // Sorting by the AUTOINCREMENT sequence returns changes in the order they were inserted.
        IReadOnlyList<IReadOnlyDictionary<string, object?>> rows = await session.QueryAsync(
            $"SELECT * FROM {Prefix(schema)}changes ORDER BY sequence;", null, cancellationToken).ConfigureAwait(false);
        // Integer columns go through Long so that any numeric type the session returns is
        // accepted. The applied_out_of_order and baselined columns are stored as integers and read
        // as true for any nonzero value. Columns declared without NOT NULL are cast to string?
        // rather than string.
        return rows.Select(r => new AppliedChange
        {
            Sequence = Long(r["sequence"]!),
            Name = (string)r["name"]!,
            ScriptHash = (string)r["script_hash"]!,
            ChainId = (string)r["chain_id"]!,
            DeployScript = (string)r["deploy_script"]!,
            RevertScript = (string?)r["revert_script"],
            VerifyScript = (string?)r["verify_script"],
            Flags = (int)Long(r["flags"]!),
            DeployedAtUtc = Utc(r["deployed_at"]!),
            DeployedBy = (string)r["deployed_by"]!,
            Host = (string)r["host"]!,
            ToolVersion = (string)r["tool_version"]!,
            DurationMs = Long(r["duration_ms"]!),
            AppliedOutOfOrder = Long(r["applied_out_of_order"]!) != 0,
            Baselined = Long(r["baselined"]!) != 0,
            RenderedHash = (string?)r["rendered_hash"],
            RenderedRevertHash = (string?)r["rendered_revert_hash"],
        }).ToList();
    }

    /// <inheritdoc />
    public Task InsertChangeAsync(IDatabaseSession session, string schema, AppliedChange change, CancellationToken cancellationToken) =>
        session.ExecuteAsync(
            $"""
             INSERT INTO {Prefix(schema)}changes
                 (name, script_hash, chain_id, deploy_script, revert_script, verify_script, flags, deployed_at, deployed_by, host,
                  tool_version, duration_ms, applied_out_of_order, baselined, rendered_hash, rendered_revert_hash)
             VALUES
                 (@name, @script_hash, @chain_id, @deploy_script, @revert_script, @verify_script, @flags, @deployed_at, @deployed_by, @host,
                  @tool_version, @duration_ms, @applied_out_of_order, @baselined, @rendered_hash, @rendered_revert_hash);
             """,
            ChangeParameters(change), cancellationToken);

    /// <inheritdoc />
    public Task UpdateChangeAsync(IDatabaseSession session, string schema, AppliedChange change, CancellationToken cancellationToken) =>
        session.ExecuteAsync(
            $"""
             UPDATE {Prefix(schema)}changes
                SET script_hash = @script_hash, chain_id = @chain_id, deploy_script = @deploy_script, revert_script = @revert_script,
                    verify_script = @verify_script, flags = @flags, rendered_hash = @rendered_hash, rendered_revert_hash = @rendered_revert_hash
              WHERE name = @name;
             """,
            ChangeParameters(change), cancellationToken);

    /// <inheritdoc />
    public Task DeleteChangeAsync(IDatabaseSession session, string schema, string name, CancellationToken cancellationToken) =>
        session.ExecuteAsync(
            $"DELETE FROM {Prefix(schema)}changes WHERE name = @name;",
            new Dictionary<string, object?> { ["name"] = name },
            cancellationToken);

    /// <inheritdoc />
    public async Task<IReadOnlyList<AppliedRepeatable>> GetRepeatablesAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken)
    {
        // Sorting by name, the primary key, gives the same order on every call for the same rows.
        IReadOnlyList<IReadOnlyDictionary<string, object?>> rows = await session.QueryAsync(
            $"SELECT * FROM {Prefix(schema)}repeatables ORDER BY name;", null, cancellationToken).ConfigureAwait(false);
        // Each row holds only the latest application plus the one before it, in previous_hash and
        // previous_script. UpsertRepeatableAsync replaces every column except name on conflict, so
        // no earlier history is kept in this table.
        return rows.Select(r => new AppliedRepeatable
        {
            Name = (string)r["name"]!,
            Hash = (string)r["hash"]!,
            Script = (string)r["script"]!,
            PreviousHash = (string?)r["previous_hash"],
            PreviousScript = (string?)r["previous_script"],
            AppliedAtUtc = Utc(r["applied_at"]!),
            AppliedBy = (string)r["applied_by"]!,
        }).ToList();
    }

    /// <inheritdoc />
    public Task UpsertRepeatableAsync(IDatabaseSession session, string schema, AppliedRepeatable repeatable, CancellationToken cancellationToken) =>
        session.ExecuteAsync(
            $"""
             INSERT INTO {Prefix(schema)}repeatables (name, hash, script, previous_hash, previous_script, applied_at, applied_by)
             VALUES (@name, @hash, @script, @previous_hash, @previous_script, @applied_at, @applied_by)
             ON CONFLICT (name) DO UPDATE SET hash = excluded.hash, script = excluded.script, previous_hash = excluded.previous_hash,
                 previous_script = excluded.previous_script, applied_at = excluded.applied_at, applied_by = excluded.applied_by;
             """,
            new Dictionary<string, object?>
            {
                ["name"] = repeatable.Name,
                ["hash"] = repeatable.Hash,
                ["script"] = repeatable.Script,
                ["previous_hash"] = repeatable.PreviousHash,
                ["previous_script"] = repeatable.PreviousScript,
                ["applied_at"] = repeatable.AppliedAtUtc,
                ["applied_by"] = repeatable.AppliedBy,
            },
            cancellationToken);

    /// <inheritdoc />
    public Task AppendEventAsync(IDatabaseSession session, string schema, MigrationEvent migrationEvent, CancellationToken cancellationToken) =>
        session.ExecuteAsync(
            $"""
             INSERT INTO {Prefix(schema)}events (kind, name, script_hash, chain_id, message, at, actor, host, tool_version, environment)
             VALUES (@kind, @name, @script_hash, @chain_id, @message, @at, @actor, @host, @tool_version, @environment);
             """,
            new Dictionary<string, object?>
            {
                ["kind"] = migrationEvent.Kind.ToString().ToLowerInvariant(),
                ["name"] = migrationEvent.Name,
                ["script_hash"] = migrationEvent.ScriptHash,
                ["chain_id"] = migrationEvent.ChainId,
                ["message"] = migrationEvent.Message,
                ["at"] = migrationEvent.AtUtc,
                ["actor"] = migrationEvent.Actor,
                ["host"] = migrationEvent.Host,
                ["tool_version"] = migrationEvent.ToolVersion,
                ["environment"] = migrationEvent.Environment,
            },
            cancellationToken);

    /// <inheritdoc />
    public async Task<IReadOnlyList<MigrationEvent>> GetEventsAsync(IDatabaseSession session, string schema, int limit, CancellationToken cancellationToken)
    {
        // Returns the newest events first, because the AUTOINCREMENT id is highest for the row
        // appended last. limit caps the count, and SQLite treats a negative LIMIT as no limit.
        IReadOnlyList<IReadOnlyDictionary<string, object?>> rows = await session.QueryAsync(
            $"SELECT * FROM {Prefix(schema)}events ORDER BY id DESC LIMIT @limit;",
            new Dictionary<string, object?> { ["limit"] = limit },
            cancellationToken).ConfigureAwait(false);
        // AppendEventAsync stores Kind as the lowercased enum name, and the case-insensitive
        // Enum.Parse maps it back; kind text that matches no member throws here.
        return rows.Select(r => new MigrationEvent
        {
            Id = Long(r["id"]!),
            Kind = Enum.Parse<MigrationEventKind>((string)r["kind"]!, ignoreCase: true),
            Name = (string)r["name"]!,
            ScriptHash = (string?)r["script_hash"],
            ChainId = (string?)r["chain_id"],
            Message = (string?)r["message"],
            AtUtc = Utc(r["at"]!),
            Actor = (string)r["actor"]!,
            Host = (string)r["host"]!,
            ToolVersion = (string)r["tool_version"]!,
            Environment = (string?)r["environment"],
        }).ToList();
    }

    /// <inheritdoc />
    public Task InsertSchemaSnapshotAsync(IDatabaseSession session, string schema, SchemaSnapshot snapshot, CancellationToken cancellationToken) =>
        session.ExecuteAsync(
            $"INSERT INTO {Prefix(schema)}schema_snapshots (fingerprint, dump, captured_at, head_chain_id) VALUES (@fingerprint, @dump, @captured_at, @head_chain_id);",
            new Dictionary<string, object?>
            {
                ["fingerprint"] = snapshot.Fingerprint,
                ["dump"] = snapshot.Dump,
                ["captured_at"] = snapshot.CapturedAtUtc,
                ["head_chain_id"] = snapshot.HeadChainId,
            },
            cancellationToken);

    /// <inheritdoc />
    public async Task<SchemaSnapshot?> GetLatestSchemaSnapshotAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken)
    {
        // The row with the highest id is the snapshot that was inserted last.
        IReadOnlyList<IReadOnlyDictionary<string, object?>> rows = await session.QueryAsync(
            $"SELECT * FROM {Prefix(schema)}schema_snapshots ORDER BY id DESC LIMIT 1;", null, cancellationToken).ConfigureAwait(false);
        // An empty snapshot table gives null instead of an exception.
        if (rows.Count == 0)
        {
            return null;
        }

        IReadOnlyDictionary<string, object?> r = rows[0];
        return new SchemaSnapshot((string)r["fingerprint"]!, (string)r["dump"]!, Utc(r["captured_at"]!), (string?)r["head_chain_id"]);
    }

    /// <summary>
    /// Validates the state prefix and returns it for interpolation into SQL identifiers. Only letters, digits
    /// and underscores are allowed, leaving quoting out of the question.
    /// </summary>
    public static string Prefix(string schema)
    {
        // Every table name in this class is built by interpolation, and this check decides which
        // names can reach those identifiers; the name is not quoted.
        if (!SchemaRegex().IsMatch(schema))
        {
            throw new MigrationException($"Invalid state schema name '{schema}'. Use letters, digits and underscores.");
        }

        // The separator is added here, so callers append bare table names: "trek" becomes "trek_",
        // and then "trek_changes".
        return schema + "_";
    }

    /// <summary>
    /// The name must start with a letter or underscore and may have up to 62 more letters, digits
    /// or underscores, so 63 characters at most. "1abc", "a-b" and the empty string all fail.
    /// </summary>
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]{0,62}$")]
    private static partial Regex SchemaRegex();

    /// <summary>
    /// Shared by InsertChangeAsync and UpdateChangeAsync. The insert uses every entry and leaves
    /// sequence to AUTOINCREMENT. The update matches on name and rewrites only the script, hash,
    /// chain_id and flags columns, so deployed_at, deployed_by, host, tool_version, duration_ms and
    /// the two integer flags keep the values from the insert. When no row has that name, the update
    /// changes nothing.
    /// </summary>
    private static Dictionary<string, object?> ChangeParameters(AppliedChange change) => new()
    {
        ["name"] = change.Name,
        ["script_hash"] = change.ScriptHash,
        ["chain_id"] = change.ChainId,
        ["deploy_script"] = change.DeployScript,
        ["revert_script"] = change.RevertScript,
        ["verify_script"] = change.VerifyScript,
        ["flags"] = change.Flags,
        ["deployed_at"] = change.DeployedAtUtc,
        ["deployed_by"] = change.DeployedBy,
        ["host"] = change.Host,
        ["tool_version"] = change.ToolVersion,
        ["duration_ms"] = change.DurationMs,
        ["applied_out_of_order"] = change.AppliedOutOfOrder,
        ["baselined"] = change.Baselined,
        ["rendered_hash"] = change.RenderedHash,
        ["rendered_revert_hash"] = change.RenderedRevertHash,
    };

    /// <summary>Reads a SQLite integer as <see cref="long"/>.</summary>
    private static long Long(object value) => Convert.ToInt64(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads a stored timestamp as UTC.
    /// </summary>
    private static DateTimeOffset Utc(object value)
    {
        // Text is parsed with AssumeUniversal and AdjustToUniversal: text without an offset is
        // read as UTC, and text with one is shifted, so 12:00 at +02:00 comes back as 10:00 at
        // offset zero. A DateTimeOffset is returned as it is, and a DateTime is relabelled UTC
        // without moving its clock value. Any other type throws InvalidCastException.
        return value switch
        {
            string text => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
            DateTimeOffset offset => offset,
            DateTime dateTime => new DateTimeOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc)),
            _ => throw new InvalidCastException($"Unexpected timestamp value {value}."),
        };
    }
}
