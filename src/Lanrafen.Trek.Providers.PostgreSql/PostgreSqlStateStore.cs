/*
 * Keeps the migration tool's own bookkeeping in PostgreSQL tables under one caller-named schema: a
 * key/value meta table, applied changes, repeatables, an event log and schema snapshots. Every
 * method takes an IDatabaseSession and a schema name. The name goes through Quote, which checks it
 * and wraps it in double quotes before it is put into the SQL text, while row values are passed as
 * named parameters. EnsureCreatedAsync must run before the other calls, because they assume the
 * tables exist; it also records or checks the state version in meta. Readers map the returned row
 * dictionaries back to Core records and normalize timestamps through Utc.
 */
using System.Globalization;
using System.Text.RegularExpressions;

using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.PostgreSql;

/// <summary>
/// Stores the tool's own state in a schema of the target database itself.
/// </summary>
public sealed partial class PostgreSqlStateStore : IStateStore
{
    /// <summary>The DDL version of the state tables.</summary>
    public const int StateVersion = 1;

    /// <inheritdoc />
    public string MoveScript(string from, string to)
    {
        // Both names are checked up front, so an invalid name throws before any script text is
        // built.
        var quotedFrom = Quote(from);
        var quotedTo = Quote(to);
        // The target schema is created first, then each table in StateTables.Names is moved into
        // it, and the source schema is dropped last; a plain DROP SCHEMA refuses to drop a schema
        // that still holds other objects, so the script fails rather than losing them.
        var statements = new List<string> { "CREATE SCHEMA IF NOT EXISTS " + quotedTo + ";" };
        statements.AddRange(StateTables.Names.Select(n => $"ALTER TABLE {quotedFrom}.{n} SET SCHEMA {quotedTo};"));
        statements.Add("DROP SCHEMA " + quotedFrom + ";");
        // Only the script text is returned, one statement per line; nothing is executed here.
        return string.Join("\n", statements);
    }

    /// <inheritdoc />
    public async Task<bool> ExistsAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken)
    {
        // to_regclass returns NULL instead of raising when the relation is missing, so probing the
        // changes table alone decides whether state exists. The quoted name keeps mixed-case
        // schema names resolving exactly.
        var rows = await session.QueryAsync(
            "SELECT to_regclass(@name) IS NOT NULL AS present;",
            new Dictionary<string, object?> { ["name"] = Quote(schema) + ".changes" },
            cancellationToken).ConfigureAwait(false);
        // A SELECT without FROM yields exactly one row; the pattern match turns a NULL or
        // non-boolean value into false instead of throwing.
        return rows[0]["present"] is true;
    }

    /// <inheritdoc />
    public async Task EnsureCreatedAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken)
    {
        // Quoted once and interpolated into every statement of the DDL batch below.
        var s = Quote(schema);
        // Every statement uses IF NOT EXISTS, so repeated calls leave existing tables and their
        // rows untouched; an existing table is kept as it is even if its columns differ from this
        // definition.
        await session.ExecuteAsync($"""
            CREATE SCHEMA IF NOT EXISTS {s};
            CREATE TABLE IF NOT EXISTS {s}.meta (
                key text PRIMARY KEY,
                value text NOT NULL);
            CREATE TABLE IF NOT EXISTS {s}.changes (
                sequence bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                name text NOT NULL UNIQUE,
                script_hash text NOT NULL,
                chain_id text NOT NULL,
                deploy_script text NOT NULL,
                revert_script text,
                verify_script text,
                flags integer NOT NULL,
                deployed_at timestamptz NOT NULL,
                deployed_by text NOT NULL,
                host text NOT NULL,
                tool_version text NOT NULL,
                duration_ms bigint NOT NULL,
                applied_out_of_order boolean NOT NULL,
                baselined boolean NOT NULL,
                rendered_hash text,
                rendered_revert_hash text);
            CREATE TABLE IF NOT EXISTS {s}.repeatables (
                name text PRIMARY KEY,
                hash text NOT NULL,
                script text NOT NULL,
                previous_hash text,
                previous_script text,
                applied_at timestamptz NOT NULL,
                applied_by text NOT NULL);
            CREATE TABLE IF NOT EXISTS {s}.events (
                id bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                kind text NOT NULL,
                name text NOT NULL,
                script_hash text,
                chain_id text,
                message text,
                at timestamptz NOT NULL,
                actor text NOT NULL,
                host text NOT NULL,
                tool_version text NOT NULL,
                environment text);
            CREATE TABLE IF NOT EXISTS {s}.schema_snapshots (
                id bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                fingerprint text NOT NULL,
                dump text NOT NULL,
                captured_at timestamptz NOT NULL,
                head_chain_id text);
            """, null, cancellationToken).ConfigureAwait(false);
        // The version check runs after the DDL, so the meta table exists even on a fresh schema.
        var version = await GetMetaAsync(session, schema, "state_version", cancellationToken).ConfigureAwait(false);
        if (version is null)
        {
            // A fresh store is stamped with the current StateVersion, stored as invariant text
            // such as "1".
            await SetMetaAsync(session, schema, "state_version", StateVersion.ToString(CultureInfo.InvariantCulture), cancellationToken).ConfigureAwait(false);
        }
        else if (int.Parse(version, CultureInfo.InvariantCulture) > StateVersion)
        {
            // A stored version above StateVersion, for example "2" when StateVersion is 1, stops
            // the run; equal or lower versions pass with no upgrade step, and a non-numeric stored
            // value makes int.Parse throw a FormatException before this point.
            throw new MigrationException($"The trek state tables in {s} were created by a newer version of Lanrafen Trek (state version {version}). Upgrade the tool.");
        }
    }

    /// <inheritdoc />
    public async Task<string?> GetMetaAsync(IDatabaseSession session, string schema, string key, CancellationToken cancellationToken)
    {
        // key is the primary key of meta, so this returns at most one row.
        var rows = await session.QueryAsync("SELECT value FROM " + Quote(schema) + ".meta WHERE key = @key;",
            new Dictionary<string, object?> { ["key"] = key }, cancellationToken).ConfigureAwait(false);
        // value is NOT NULL in the table, so null here only means the key is absent.
        return rows.Count == 0 ? null : (string?)rows[0]["value"];
    }

    /// <inheritdoc />
    public Task SetMetaAsync(IDatabaseSession session, string schema, string key, string value, CancellationToken cancellationToken) =>
        session.ExecuteAsync("INSERT INTO " + Quote(schema) + ".meta (key, value) VALUES (@key, @value) ON CONFLICT (key) DO UPDATE SET value = EXCLUDED.value;",
            new Dictionary<string, object?> { ["key"] = key, ["value"] = value }, cancellationToken);

    /// <inheritdoc />
    public async Task<IReadOnlyList<AppliedChange>> GetAppliedChangesAsync(IDatabaseSession session, string schema,
        CancellationToken cancellationToken)
    {
        // Rows come back in ascending identity sequence, which is the order in which the inserts
        // were numbered.
        var rows = await session.QueryAsync("SELECT * FROM " + Quote(schema) + ".changes ORDER BY sequence;", null, cancellationToken).ConfigureAwait(false);
        // Each cast assumes the session returns bigint as long, integer as int, boolean as bool
        // and text as string; any other boxed type, or null in a non-nullable column, throws
        // InvalidCastException or NullReferenceException.
        return rows.Select(r => new AppliedChange
        {
            Sequence = (long)r["sequence"]!,
            Name = (string)r["name"]!,
            ScriptHash = (string)r["script_hash"]!,
            ChainId = (string)r["chain_id"]!,
            DeployScript = (string)r["deploy_script"]!,
            RevertScript = (string?)r["revert_script"],
            VerifyScript = (string?)r["verify_script"],
            Flags = (int)r["flags"]!,
            DeployedAtUtc = Utc(r["deployed_at"]),
            DeployedBy = (string)r["deployed_by"]!,
            Host = (string)r["host"]!,
            ToolVersion = (string)r["tool_version"]!,
            DurationMs = (long)r["duration_ms"]!,
            AppliedOutOfOrder = (bool)r["applied_out_of_order"]!,
            Baselined = (bool)r["baselined"]!,
            RenderedHash = (string?)r["rendered_hash"],
            RenderedRevertHash = (string?)r["rendered_revert_hash"],
        }).ToList();
    }

    /// <inheritdoc />
    public Task InsertChangeAsync(IDatabaseSession session, string schema, AppliedChange change, CancellationToken cancellationToken) =>
        session.ExecuteAsync(
            "INSERT INTO " + Quote(schema) + """
            .changes
                (name, script_hash, chain_id, deploy_script, revert_script, verify_script, flags, deployed_at, deployed_by, host,
                 tool_version, duration_ms, applied_out_of_order, baselined, rendered_hash, rendered_revert_hash)
            VALUES
                (@name, @script_hash, @chain_id, @deploy_script, @revert_script, @verify_script, @flags, @deployed_at, @deployed_by, @host,
                 @tool_version, @duration_ms, @applied_out_of_order, @baselined, @rendered_hash, @rendered_revert_hash);
            """, ChangeParameters(change), cancellationToken);

    /// <inheritdoc />
    public Task UpdateChangeAsync(IDatabaseSession session, string schema, AppliedChange change, CancellationToken cancellationToken) =>
        session.ExecuteAsync(
            "UPDATE " + Quote(schema) + """
            .changes
               SET script_hash = @script_hash, chain_id = @chain_id, deploy_script = @deploy_script, revert_script = @revert_script,
                   verify_script = @verify_script, flags = @flags, rendered_hash = @rendered_hash, rendered_revert_hash = @rendered_revert_hash
             WHERE name = @name;
            """, ChangeParameters(change), cancellationToken);

    /// <inheritdoc />
    public Task DeleteChangeAsync(IDatabaseSession session, string schema, string name, CancellationToken cancellationToken) =>
        session.ExecuteAsync("DELETE FROM " + Quote(schema) + ".changes WHERE name = @name;",
            new Dictionary<string, object?> { ["name"] = name }, cancellationToken);

    /// <inheritdoc />
    public async Task<IReadOnlyList<AppliedRepeatable>> GetRepeatablesAsync(IDatabaseSession session, string schema,
        CancellationToken cancellationToken)
    {
        // Sorted by name so the listing order is stable between calls.
        var rows = await session.QueryAsync("SELECT * FROM " + Quote(schema) + ".repeatables ORDER BY name;", null, cancellationToken).ConfigureAwait(false);
        // The previous_hash and previous_script columns are nullable and map to null; applied_at
        // goes through Utc like every other timestamp.
        return rows.Select(r => new AppliedRepeatable
        {
            Name = (string)r["name"]!,
            Hash = (string)r["hash"]!,
            Script = (string)r["script"]!,
            PreviousHash = (string?)r["previous_hash"],
            PreviousScript = (string?)r["previous_script"],
            AppliedAtUtc = Utc(r["applied_at"]),
            AppliedBy = (string)r["applied_by"]!,
        }).ToList();
    }

    /// <inheritdoc />
    public Task UpsertRepeatableAsync(IDatabaseSession session, string schema, AppliedRepeatable repeatable,
        CancellationToken cancellationToken) =>
        session.ExecuteAsync("INSERT INTO " + Quote(schema) + """
            .repeatables (name, hash, script, previous_hash, previous_script, applied_at, applied_by)
            VALUES (@name, @hash, @script, @previous_hash, @previous_script, @applied_at, @applied_by)
            ON CONFLICT (name) DO UPDATE SET hash = EXCLUDED.hash, script = EXCLUDED.script, previous_hash = EXCLUDED.previous_hash,
                previous_script = EXCLUDED.previous_script, applied_at = EXCLUDED.applied_at, applied_by = EXCLUDED.applied_by;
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
            }, cancellationToken);

    /// <inheritdoc />
    public Task AppendEventAsync(IDatabaseSession session, string schema, MigrationEvent migrationEvent,
        CancellationToken cancellationToken) =>
        session.ExecuteAsync("INSERT INTO " + Quote(schema) + """
            .events (kind, name, script_hash, chain_id, message, at, actor, host, tool_version, environment)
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
            }, cancellationToken);

    /// <inheritdoc />
    public async Task<IReadOnlyList<MigrationEvent>> GetEventsAsync(IDatabaseSession session, string schema, int limit,
        CancellationToken cancellationToken)
    {
        // Newest first, capped at limit rows: with 100 stored events and a limit of 20, ids 100
        // down to 81 are returned.
        var rows = await session.QueryAsync("SELECT * FROM " + Quote(schema) + ".events ORDER BY id DESC LIMIT @limit;",
            new Dictionary<string, object?> { ["limit"] = limit }, cancellationToken).ConfigureAwait(false);
        // AppendEventAsync stores Kind lowercased, so the parse ignores case to map it back; a
        // kind string with no matching enum member makes Enum.Parse throw.
        return rows.Select(r => new MigrationEvent
        {
            Id = (long)r["id"]!,
            Kind = Enum.Parse<MigrationEventKind>((string)r["kind"]!, true),
            Name = (string)r["name"]!,
            ScriptHash = (string?)r["script_hash"],
            ChainId = (string?)r["chain_id"],
            Message = (string?)r["message"],
            AtUtc = Utc(r["at"]),
            Actor = (string)r["actor"]!,
            Host = (string)r["host"]!,
            ToolVersion = (string)r["tool_version"]!,
            Environment = (string?)r["environment"],
        }).ToList();
    }

    /// <inheritdoc />
    public Task InsertSchemaSnapshotAsync(IDatabaseSession session, string schema, SchemaSnapshot snapshot,
        CancellationToken cancellationToken) =>
        session.ExecuteAsync("INSERT INTO " + Quote(schema) + ".schema_snapshots (fingerprint, dump, captured_at, head_chain_id) VALUES (@fingerprint, @dump, @captured_at, @head_chain_id);",
            new Dictionary<string, object?>
            {
                ["fingerprint"] = snapshot.Fingerprint,
                ["dump"] = snapshot.Dump,
                ["captured_at"] = snapshot.CapturedAtUtc,
                ["head_chain_id"] = snapshot.HeadChainId,
            }, cancellationToken);

    /// <inheritdoc />
    public async Task<SchemaSnapshot?> GetLatestSchemaSnapshotAsync(IDatabaseSession session, string schema,
        CancellationToken cancellationToken)
    {
        // The row with the highest id counts as the latest snapshot, whatever its captured_at
        // value.
        var rows = await session.QueryAsync("SELECT * FROM " + Quote(schema) + ".schema_snapshots ORDER BY id DESC LIMIT 1;", null, cancellationToken).ConfigureAwait(false);
        // An empty snapshot table gives null rather than an exception.
        if (rows.Count == 0)
        {
            return null;
        }

        var row = rows[0];
        // The arguments are positional, in the order fingerprint, dump, capture time and head
        // chain id.
        return new SchemaSnapshot((string)row["fingerprint"]!, (string)row["dump"]!, Utc(row["captured_at"]), (string?)row["head_chain_id"]);
    }

    /// <summary>
    /// InsertChangeAsync and UpdateChangeAsync share these parameters. The update references only
    /// some of them, and sequence is never passed because the identity column generates it on
    /// insert.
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

    /// <summary>
    /// Accepts either a DateTimeOffset or a DateTime from the session. A DateTime is relabelled as
    /// UTC without shifting it, so 10:00 of unspecified kind becomes 10:00 +00:00. Any other value,
    /// including null, throws.
    /// </summary>
    private static DateTimeOffset Utc(object? value) => value switch
    {
        DateTimeOffset d => d,
        DateTime dt => new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc)),
        _ => throw new InvalidCastException($"Unexpected timestamp value {value}."),
    };

    /// <summary>
    /// Every query builder here depends on this check: the name is spliced into SQL text unescaped,
    /// and the pattern admits no quote characters, so a name that passes cannot break out of the
    /// double quotes.
    /// </summary>
    internal static string Quote(string schema)
    {
        if (!SchemaRegex().IsMatch(schema))
        {
            // Rejected examples are "1state", "my-state" and any name longer than 63 characters.
            throw new MigrationException($"Invalid state schema name '{schema}'. Use letters, digits and underscores.");
        }

        // Double quotes preserve case, so "TrekState" and "trekstate" name different schemas.
        return "\"" + schema + "\"";
    }

    /// <summary>
    /// A letter or underscore followed by at most 62 letters, digits or underscores gives 63
    /// characters, PostgreSQL's default identifier length limit.
    /// </summary>
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]{0,62}$")]
    private static partial Regex SchemaRegex();
}
