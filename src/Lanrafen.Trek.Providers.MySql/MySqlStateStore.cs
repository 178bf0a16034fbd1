/*
 * Keeps migration state in MySQL tables that share a per-schema prefix, so schema "trek" gives
 * tables such as `trek_changes`. Every method builds its table names through Prefix, which checks
 * the schema name before it is placed inside backtick-quoted SQL, and passes all values as named
 * parameters through the IDatabaseSession it is given. EnsureCreatedAsync has to run before the
 * other reads and writes, because it creates the five tables and records or checks the state
 * version in the meta table. Reads turn result rows back into records through the Long and Utc
 * helpers, which accept the different numeric and timestamp types a driver may return.
 */
using System.Globalization;
using System.Text.Json;

using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.MySql;

/// <summary>MySQL state store, with MySQL semantics (<c>ON DUPLICATE KEY</c>,
/// <c>DATETIME(6)</c> UTC, <c>TINYINT</c> booleans, backtick quoting).</summary>
public sealed partial class MySqlStateStore : IStateStore
{
    /// <summary>
    /// EnsureCreatedAsync writes this under the meta key "state_version" when no value is stored
    /// yet. A stored version greater than this one makes it throw, and an equal or smaller one is
    /// accepted without any change.
    /// </summary>
    public const int StateVersion = 1;

    /// <summary>
    /// Added to every CREATE TABLE. The binary collation makes comparisons and ordering on text
    /// keys such as meta keys and change names case-sensitive.
    /// </summary>
    private const string TableOptions = "ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin";

    /// <summary>
    /// Builds one RENAME TABLE statement but does not run it. The statement moves each entry of
    /// StateTables.Names from one prefix to the other, in the list's order. For example, "a" to "b"
    /// yields `a_changes` TO `b_changes` for that entry. Both names go through Prefix, so an
    /// invalid name throws before any SQL is built.
    /// </summary>
    public string MoveScript(string from, string to)
    {
        var source = Prefix(from); var target = Prefix(to);

        return $"RENAME TABLE {string.Join(", ", StateTables.Names.Select(n => $"`{source}{n}` TO `{target}{n}`"))};";
    }

    /// <summary>
    /// Existence is judged by the changes table alone, within the connection's current database
    /// (DATABASE()). The other state tables being present or missing does not change the result.
    /// </summary>
    public async Task<bool> ExistsAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken)
    {
        var rows = await session.QueryAsync(
            "SELECT COUNT(*) AS n FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = @name;",
            new Dictionary<string, object?> { ["name"] = Prefix(schema) + "changes" }, cancellationToken).ConfigureAwait(false);

        // COUNT(*) without GROUP BY returns exactly one row. The driver's numeric type for it can
        // vary, so Convert.ToInt64 normalizes it before the comparison.
        return Convert.ToInt64(rows[0]["n"], CultureInfo.InvariantCulture) > 0;
    }

    public async Task EnsureCreatedAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken)
    {
        var p = Prefix(schema);
        // Every statement uses IF NOT EXISTS, so running this again leaves existing tables as they
        // are, even if their columns differ from these definitions. MySQL commits DDL implicitly,
        // so tables created here stay in place if a later step fails.
        string[] statements =
        [
            $"""
            CREATE TABLE IF NOT EXISTS `{p}meta` (
                `key` VARCHAR(128) NOT NULL PRIMARY KEY,
                `value` TEXT NOT NULL) {TableOptions}
            """,
            $"""
            CREATE TABLE IF NOT EXISTS `{p}changes` (
                sequence BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                name VARCHAR(255) NOT NULL UNIQUE,
                script_hash VARCHAR(128) NOT NULL,
                chain_id VARCHAR(128) NOT NULL,
                deploy_script LONGTEXT NOT NULL,
                revert_script LONGTEXT NULL,
                verify_script LONGTEXT NULL,
                flags INT NOT NULL,
                deployed_at DATETIME(6) NOT NULL,
                deployed_by VARCHAR(255) NOT NULL,
                host VARCHAR(255) NOT NULL,
                tool_version VARCHAR(64) NOT NULL,
                duration_ms BIGINT NOT NULL,
                applied_out_of_order TINYINT(1) NOT NULL,
                baselined TINYINT(1) NOT NULL,
                rendered_hash VARCHAR(128) NULL,
                rendered_revert_hash VARCHAR(128) NULL) {TableOptions}
            """,
            $"""
            CREATE TABLE IF NOT EXISTS `{p}repeatables` (
                name VARCHAR(512) NOT NULL PRIMARY KEY,
                hash VARCHAR(128) NOT NULL,
                script LONGTEXT NOT NULL,
                previous_hash VARCHAR(128) NULL,
                previous_script LONGTEXT NULL,
                applied_at DATETIME(6) NOT NULL,
                applied_by VARCHAR(255) NOT NULL) {TableOptions}
            """,
            $"""
            CREATE TABLE IF NOT EXISTS `{p}events` (
                id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                kind VARCHAR(32) NOT NULL,
                name VARCHAR(512) NOT NULL,
                script_hash VARCHAR(128) NULL,
                chain_id VARCHAR(128) NULL,
                message LONGTEXT NULL,
                at DATETIME(6) NOT NULL,
                actor VARCHAR(255) NOT NULL,
                host VARCHAR(255) NOT NULL,
                tool_version VARCHAR(64) NOT NULL,
                environment VARCHAR(255) NULL) {TableOptions}
            """,
            $"""
            CREATE TABLE IF NOT EXISTS `{p}schema_snapshots` (
                id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                fingerprint VARCHAR(128) NOT NULL,
                dump LONGTEXT NOT NULL,
                captured_at DATETIME(6) NOT NULL,
                head_chain_id VARCHAR(128) NULL) {TableOptions}
            """
        ];

        // The statements run one at a time, in array order.
        foreach (var statement in statements)
        {
            await session.ExecuteAsync(statement, null, cancellationToken).ConfigureAwait(false);
        }

        // The version check comes after table creation because it reads the meta table, which the
        // first statement guarantees exists.
        var version = await GetMetaAsync(session, schema, "state_version", cancellationToken).ConfigureAwait(false);
        if (version is null)
        {
            // On first creation the version is stored as invariant text, for example "1".
            await SetMetaAsync(session, schema, "state_version", StateVersion.ToString(CultureInfo.InvariantCulture), cancellationToken).ConfigureAwait(false);
        }
        else if (int.Parse(version, CultureInfo.InvariantCulture) > StateVersion)
        {
            // Reached only when a parsed stored version is greater than StateVersion. A stored
            // value that is not an integer makes int.Parse throw a FormatException before this
            // comparison.
            throw new MigrationException($"The trek state tables ({p}*) were created by a newer version of Lanrafen Trek (state version {version}). Upgrade the tool.");
        }
    }

    public async Task<string?> GetMetaAsync(IDatabaseSession session, string schema, string key, CancellationToken cancellationToken)
    {
        // The primary key on `key` allows at most one row, so only rows[0] matters. An absent key
        // returns null.
        var rows = await session.QueryAsync(
            $"SELECT `value` FROM `{Prefix(schema)}meta` WHERE `key` = @key;",
            new Dictionary<string, object?> { ["key"] = key }, cancellationToken).ConfigureAwait(false);

        return rows.Count == 0 ? null : (string)rows[0]["value"]!;
    }

    public Task SetMetaAsync(IDatabaseSession session, string schema, string key, string value, CancellationToken cancellationToken) =>
        session.ExecuteAsync(
            $"INSERT INTO `{Prefix(schema)}meta` (`key`, `value`) VALUES (@key, @value) ON DUPLICATE KEY UPDATE `value` = @value;",
            new Dictionary<string, object?> { ["key"] = key, ["value"] = value }, cancellationToken);

    public async Task<IReadOnlyList<AppliedChange>> GetAppliedChangesAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken)
    {
        // Rows come back in ascending sequence, which AUTO_INCREMENT assigns as rows are inserted.
        var rows = await session.QueryAsync($"SELECT * FROM `{Prefix(schema)}changes` ORDER BY sequence;", null, cancellationToken).ConfigureAwait(false);
        // Integer and TINYINT(1) columns go through Long because the driver's boxed integer type
        // can vary. Each boolean column is true for any nonzero stored value.
        return rows.Select(r => new AppliedChange
        {
            Sequence = Long(r["sequence"]),
            Name = (string)r["name"]!,
            ScriptHash = (string)r["script_hash"]!,
            ChainId = (string)r["chain_id"]!,
            DeployScript = (string)r["deploy_script"]!,
            RevertScript = (string?)r["revert_script"],
            VerifyScript = (string?)r["verify_script"],
            Flags = (int)Long(r["flags"]),
            DeployedAtUtc = Utc(r["deployed_at"]),
            DeployedBy = (string)r["deployed_by"]!,
            Host = (string)r["host"]!,
            ToolVersion = (string)r["tool_version"]!,
            DurationMs = Long(r["duration_ms"]),
            AppliedOutOfOrder = Long(r["applied_out_of_order"]) != 0,
            Baselined = Long(r["baselined"]) != 0,
            RenderedHash = (string?)r["rendered_hash"],
            RenderedRevertHash = (string?)r["rendered_revert_hash"]
        }).ToList();
    }

    /// <summary>
    /// Sequence is absent from both the column list and ChangeParameters, so the database assigns
    /// it. A duplicate name fails on the UNIQUE constraint.
    /// </summary>
    public Task InsertChangeAsync(IDatabaseSession session, string schema, AppliedChange change, CancellationToken cancellationToken) =>
        session.ExecuteAsync(
            $"""
            INSERT INTO `{Prefix(schema)}changes`
                (name, script_hash, chain_id, deploy_script, revert_script, verify_script, flags, deployed_at, deployed_by, host,
                 tool_version, duration_ms, applied_out_of_order, baselined, rendered_hash, rendered_revert_hash)
            VALUES
                (@name, @script_hash, @chain_id, @deploy_script, @revert_script, @verify_script, @flags, @deployed_at, @deployed_by, @host,
                 @tool_version, @duration_ms, @applied_out_of_order, @baselined, @rendered_hash, @rendered_revert_hash);
            """, ChangeParameters(change), cancellationToken);

    /// <summary>
    /// Matches the single row the UNIQUE constraint allows for the name. Only the script, hash,
    /// chain and flags columns change; deployed_at, deployed_by, host, tool_version, duration_ms
    /// and both booleans keep their stored values, although ChangeParameters supplies them. An
    /// unknown name changes no rows.
    /// </summary>
    public Task UpdateChangeAsync(IDatabaseSession session, string schema, AppliedChange change, CancellationToken cancellationToken) =>
        session.ExecuteAsync(
            $"""
            UPDATE `{Prefix(schema)}changes`
               SET script_hash = @script_hash, chain_id = @chain_id, deploy_script = @deploy_script, revert_script = @revert_script,
                   verify_script = @verify_script, flags = @flags, rendered_hash = @rendered_hash, rendered_revert_hash = @rendered_revert_hash
             WHERE name = @name;
            """, ChangeParameters(change), cancellationToken);

    /// <summary>
    /// Deleting a name that has no row affects nothing.
    /// </summary>
    public Task DeleteChangeAsync(IDatabaseSession session, string schema, string name, CancellationToken cancellationToken) =>
        session.ExecuteAsync($"DELETE FROM `{Prefix(schema)}changes` WHERE name = @name;", new Dictionary<string, object?> { ["name"] = name }, cancellationToken);

    public async Task<IReadOnlyList<AppliedRepeatable>> GetRepeatablesAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken)
    {
        // Sorted by name under the binary collation, so uppercase letters sort before lowercase
        // ones.
        var rows = await session.QueryAsync($"SELECT * FROM `{Prefix(schema)}repeatables` ORDER BY name;", null, cancellationToken).ConfigureAwait(false);
        return rows.Select(r => new AppliedRepeatable
        {
            Name = (string)r["name"]!,
            Hash = (string)r["hash"]!,
            Script = (string)r["script"]!,
            PreviousHash = (string?)r["previous_hash"],
            PreviousScript = (string?)r["previous_script"],
            AppliedAtUtc = Utc(r["applied_at"]),
            AppliedBy = (string)r["applied_by"]!
        }).ToList();
    }

    /// <summary>
    /// Name is the primary key, so an existing row has every other column overwritten.
    /// previous_hash and previous_script are taken from the argument; nothing here copies the old
    /// stored values into them.
    /// </summary>
    public Task UpsertRepeatableAsync(IDatabaseSession session, string schema, AppliedRepeatable repeatable, CancellationToken cancellationToken) =>
        session.ExecuteAsync(
            $"""
            INSERT INTO `{Prefix(schema)}repeatables` (name, hash, script, previous_hash, previous_script, applied_at, applied_by)
            VALUES (@name, @hash, @script, @previous_hash, @previous_script, @applied_at, @applied_by)
            ON DUPLICATE KEY UPDATE hash = @hash, script = @script, previous_hash = @previous_hash,
                previous_script = @previous_script, applied_at = @applied_at, applied_by = @applied_by;
            """,
            new Dictionary<string, object?>
            {
                ["name"] = repeatable.Name, ["hash"] = repeatable.Hash, ["script"] = repeatable.Script,
                ["previous_hash"] = repeatable.PreviousHash, ["previous_script"] = repeatable.PreviousScript,
                ["applied_at"] = repeatable.AppliedAtUtc, ["applied_by"] = repeatable.AppliedBy
            }, cancellationToken);

    /// <summary>
    /// Kind is stored as the enum member's name lowercased with invariant rules. GetEventsAsync
    /// parses it back case-insensitively.
    /// </summary>
    public Task AppendEventAsync(IDatabaseSession session, string schema, MigrationEvent migrationEvent, CancellationToken cancellationToken) =>
        session.ExecuteAsync(
            $"""
            INSERT INTO `{Prefix(schema)}events` (kind, name, script_hash, chain_id, message, at, actor, host, tool_version, environment)
            VALUES (@kind, @name, @script_hash, @chain_id, @message, @at, @actor, @host, @tool_version, @environment);
            """,
            new Dictionary<string, object?>
            {
                ["kind"] = migrationEvent.Kind.ToString().ToLowerInvariant(), ["name"] = migrationEvent.Name,
                ["script_hash"] = migrationEvent.ScriptHash, ["chain_id"] = migrationEvent.ChainId, ["message"] = migrationEvent.Message,
                ["at"] = migrationEvent.AtUtc, ["actor"] = migrationEvent.Actor, ["host"] = migrationEvent.Host,
                ["tool_version"] = migrationEvent.ToolVersion, ["environment"] = migrationEvent.Environment
            }, cancellationToken);

    public async Task<IReadOnlyList<MigrationEvent>> GetEventsAsync(IDatabaseSession session, string schema, int limit, CancellationToken cancellationToken)
    {
        // Events come back newest first by id. The cap is bound as a parameter, so at most limit
        // rows are returned.
        var rows = await session.QueryAsync($"SELECT * FROM `{Prefix(schema)}events` ORDER BY id DESC LIMIT @limit;", new Dictionary<string, object?> { ["limit"] = limit }, cancellationToken).ConfigureAwait(false);
        // Enum.Parse throws if a stored kind matches no MigrationEventKind member.
        return rows.Select(r => new MigrationEvent
        {
            Id = Long(r["id"]),
            Kind = Enum.Parse<MigrationEventKind>((string)r["kind"]!, ignoreCase: true),
            Name = (string)r["name"]!,
            ScriptHash = (string?)r["script_hash"],
            ChainId = (string?)r["chain_id"],
            Message = (string?)r["message"],
            AtUtc = Utc(r["at"]),
            Actor = (string)r["actor"]!,
            Host = (string)r["host"]!,
            ToolVersion = (string)r["tool_version"]!,
            Environment = (string?)r["environment"]
        }).ToList();
    }

    /// <summary>
    /// Each call appends a row, and earlier snapshots are kept.
    /// </summary>
    public Task InsertSchemaSnapshotAsync(IDatabaseSession session, string schema, SchemaSnapshot snapshot, CancellationToken cancellationToken) =>
        session.ExecuteAsync(
            $"INSERT INTO `{Prefix(schema)}schema_snapshots` (fingerprint, dump, captured_at, head_chain_id) VALUES (@fingerprint, @dump, @captured_at, @head_chain_id);",
            new Dictionary<string, object?>
            {
                ["fingerprint"] = snapshot.Fingerprint, ["dump"] = snapshot.Dump,
                ["captured_at"] = snapshot.CapturedAtUtc, ["head_chain_id"] = snapshot.HeadChainId
            }, cancellationToken);

    public async Task<SchemaSnapshot?> GetLatestSchemaSnapshotAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken)
    {
        // "Latest" means the highest id, that is, the most recently inserted row, not the greatest
        // captured_at.
        var rows = await session.QueryAsync($"SELECT * FROM `{Prefix(schema)}schema_snapshots` ORDER BY id DESC LIMIT 1;", null, cancellationToken).ConfigureAwait(false);
        if (rows.Count == 0)
        {
            return null;
        }

        var row = rows[0];

        // Columns map by position into the SchemaSnapshot constructor: fingerprint, dump, capture
        // time and head chain id.
        return new SchemaSnapshot((string)row["fingerprint"]!, (string)row["dump"]!, Utc(row["captured_at"]), (string)row["head_chain_id"]!);
    }

    public static string Prefix(string schema)
    {
        // Table names cannot be bound as SQL parameters, so this pattern is the only limit on what
        // goes inside the backticks.
        if (!SchemaRegex().IsMatch(schema))
        {
            throw new MigrationException($"Invalid state schema name '{schema}'. Use letters, digits and underscores.");
        }

        // Returns the prefix with a trailing underscore, for example "trek" becomes "trek_".
        return schema + "_";
    }

    /// <summary>
    /// Shared by InsertChangeAsync and UpdateChangeAsync. The UPDATE statement references only some
    /// of these keys and ignores the rest.
    /// </summary>
    static Dictionary<string, object?> ChangeParameters(AppliedChange change) => new()
    {
        ["name"] = change.Name, ["script_hash"] = change.ScriptHash, ["chain_id"] = change.ChainId,
        ["deploy_script"] = change.DeployScript, ["revert_script"] = change.RevertScript, ["verify_script"] = change.VerifyScript,
        ["flags"] = change.Flags, ["deployed_at"] = change.DeployedAtUtc, ["deployed_by"] = change.DeployedBy,
        ["host"] = change.Host, ["tool_version"] = change.ToolVersion, ["duration_ms"] = change.DurationMs,
        ["applied_out_of_order"] = change.AppliedOutOfOrder, ["baselined"] = change.Baselined,
        ["rendered_hash"] = change.RenderedHash, ["rendered_revert_hash"] = change.RenderedRevertHash
    };

    /// <summary>
    /// Accepts any boxed value that Convert.ToInt64 handles, such as sbyte, int, long, bool or
    /// decimal. A null reference gives 0.
    /// </summary>
    static long Long(object? value) => Convert.ToInt64(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// A DATETIME value arrives with no kind. SpecifyKind marks it as UTC without shifting the
    /// clock value, which matches columns written in UTC. Text without an offset is read as UTC,
    /// and text carrying +02:00 is shifted back two hours. Any other type throws.
    /// </summary>
    static DateTimeOffset Utc(object? value) => value switch
    {
        DateTime dateTime => new DateTimeOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc)),
        DateTimeOffset dateTimeOffset => dateTimeOffset.ToUniversalTime(),
        string text => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
        _ => throw new InvalidCastException($"Unexpected timestamp value {value}.")
    };

    /// <summary>
    /// The pattern requires a first letter or underscore plus up to 46 more characters, so names
    /// are at most 47 characters long. A 47-character name gives a 48-character prefix, and adding
    /// the 16-character "schema_snapshots" reaches exactly 64, MySQL's identifier length limit.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]{0,46}$")]
    private static partial System.Text.RegularExpressions.Regex SchemaRegex();
}
