/*
 * Exposes PostgreSQL support to Trek's core through one IDatabaseProvider: fixed identity strings,
 * a capability record, one instance each of the parser, linter, state store, lock, inspector,
 * scripter, exporter and data-transfer components, and connection work delegated to
 * PostgreSqlConnectionFactory. OpenSessionAsync builds the connection string, opens the connection
 * and wraps it in a session carrying fingerprint settings read from the environment. DescribeAsync
 * then queries such a session for server details and appends a version note. The version check
 * only adds text to that description.
 */
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Conversion;
using Lanrafen.Trek.Core.Providers;
using Lanrafen.Trek.Providers.PostgreSql.Conversion;
using Lanrafen.Trek.Providers.PostgreSql.Scripting;

namespace Lanrafen.Trek.Providers.PostgreSql;

/// <summary>
/// The PostgreSQL provider.
/// </summary>
public sealed class PostgreSqlProvider : IDatabaseProvider
{
    /// <summary>
    /// Id returns this constant, so code without a provider instance can still compare against the
    /// same value.
    /// </summary>
    public const string ProviderId = "postgresql";

    /// <summary>
    /// The oldest PostgreSQL major version the provider supports. Older servers are
    /// reported as unsupported by <see cref="UnsupportedVersionNote"/>.
    /// </summary>
    public const int OldestSupportedMajorVersion = 15;

    public string Id => ProviderId;

    public string DisplayName => "PostgreSQL";

    public string DefaultSchema => "public";

    /// <summary>
    /// Transactional DDL, a deploy lock, schema fingerprints, and the authentication
    /// methods the connection factory supports.
    /// </summary>
    public ProviderCapabilities Capabilities { get; } = new()
    {
        TransactionalDdl = true,
        SupportsDeployLock = true,
        SupportsSchemaFingerprint = true,
        SupportedAuthentication = PostgreSqlConnectionFactory.Supported
    };

    public IScriptParser Parser { get; } = new PostgreSqlStatementSplitter();

    public IScriptIncludes Includes { get; } = new PostgreSqlIncludes();

    public IScriptLinter Linter { get; } = new PostgreSqlLinter();

    public IStateStore StateStore { get; } = new PostgreSqlStateStore();

    public IDeployLock Lock { get; } = new PostgreSqlDeployLock();

    public ISchemaInspector Schema { get; } = new PostgreSqlSchemaInspector();

    /// <summary>
    /// This provider supplies no environment resources, so callers always receive null here.
    /// </summary>
    public IEnvironmentResources? Resources => null;

    public ISchemaScripter Scripter { get; } = new PostgreSqlScripter();

    public ISchemaExporter Exporter { get; } = new PostgreSqlExporter();

    public IDataTransfer Data { get; } = new PostgreSqlDataTransfer();

    /// <summary>
    /// Unlike the get-only properties above, which are built once per provider, this creates a new
    /// instance on every access and passes this provider to it.
    /// </summary>
    public IScratchDatabases ScratchDatabases => new PostgreSqlScratchDatabases(this);

    /// <summary>
    /// Validation, endpoint and database-name resolution all go to PostgreSqlConnectionFactory, the
    /// same class that builds the connection string in OpenSessionAsync.
    /// </summary>
    public IReadOnlyList<string> ValidateEnvironment(DeploymentEnvironment environment)
        => PostgreSqlConnectionFactory.Validate(environment);

    public Endpoint ResolveEndpoint(DeploymentEnvironment environment)
        => PostgreSqlConnectionFactory.ResolveEndpoint(environment);

    public string ResolveDatabaseName(DeploymentEnvironment environment)
        => PostgreSqlConnectionFactory.ResolveDatabaseName(environment);

    /// <summary>
    /// Resolves the connection and opens it once, so a misconfigured environment
    /// fails here rather than deep inside deployment.
    /// </summary>
    public async Task<IDatabaseSession> OpenSessionAsync(
        DeploymentEnvironment environment,
        SessionContext context,
        CancellationToken cancellationToken)
    {
        // Fingerprint settings come from the environment alone and are attached to the session
        // once the connection is open.
        var fingerprint = PostgreSqlFingerprintSettings.From(environment);

        var (builder, description) = await PostgreSqlConnectionFactory
            .BuildAsync(environment, context, cancellationToken).ConfigureAwait(false);

        var connection = new Npgsql.NpgsqlConnection(builder.ConnectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is Npgsql.NpgsqlException or InvalidOperationException or ArgumentException)
        {
            // The connection never opened; release it before reporting the failure.
            await connection.DisposeAsync().ConfigureAwait(false);
            // The message names the connection by the description the factory returned, and the
            // original exception is kept as the inner exception.
            throw new MigrationException(
                $"Could not connect to {description}: {exception.Message}",
                exception);
        }

        // The opened connection, its description and the fingerprint settings read earlier are
        // handed to the session together.
        return new PostgreSqlSession(connection, description)
        {
            Fingerprint = fingerprint
        };
    }

    /// <summary>The ` - not supported: …` note for a past-end-of-life server.</summary>
    /// <remarks>
    /// Empty for a server whose major version is <see cref="OldestSupportedMajorVersion"/>
    /// or later. <see cref="OpenSessionAsync"/> does not test the version.
    /// </remarks>
    public static string UnsupportedVersionNote(int serverVersionNum)
        => serverVersionNum / 10_000 >= OldestSupportedMajorVersion
            ? string.Empty
            : $" - not supported: PostgreSQL {serverVersionNum / 10_000} is past its end of life; Lanrafen Trek needs PostgreSQL {OldestSupportedMajorVersion} or later";

    public async Task<IReadOnlyList<KeyValuePair<string, string>>> DescribeAsync(
        IDatabaseSession session,
        CancellationToken cancellationToken)
    {
        // The ssl and tls_version subqueries look up the current backend in pg_stat_ssl; with no
        // matching row they yield NULL.
        var rows = await session.QueryAsync(
            """
            SELECT version() AS version, current_user AS login, current_database() AS database,
                   (SELECT ssl FROM pg_stat_ssl WHERE pid = pg_backend_pid()) AS ssl,
                   (SELECT version FROM pg_stat_ssl WHERE pid = pg_backend_pid()) AS tls_version,
                   current_setting('server_encoding') AS encoding,
                   current_setting('server_version_num')::int AS version_num
            """,
            null, cancellationToken).ConfigureAwait(false);

        // The query has no FROM clause, so it returns exactly one row.
        var row = rows[0];
        // Invariant culture keeps the reported text the same whatever the local culture is.
        string Text(string key) => Convert.ToString(row[key], System.Globalization.CultureInfo.InvariantCulture) ?? "unknown";

        // server_version_num encodes the major version times 10000, so 160002 gives 16 and no
        // note, while 140011 gives 14 and the unsupported note is appended to the server text.
        var versionNum = Convert.ToInt32(row["version_num"], System.Globalization.CultureInfo.InvariantCulture);
        // Only a boolean true counts as encrypted; false or NULL both report "no".
        var encrypted = row["ssl"] is bool secure && secure ? $"yes ({Text("tls_version")})" : "no";
        return
        [
            new KeyValuePair<string, string>("server", Text("version") + UnsupportedVersionNote(versionNum)),
            new KeyValuePair<string, string>("login", Text("login")),
            new KeyValuePair<string, string>("database", Text("database")),
            new KeyValuePair<string, string>("encrypted", encrypted),
            new KeyValuePair<string, string>("encoding", Text("encoding"))
        ];
    }

    /// <summary>PostgreSQL scripts need no batch separator.</summary>
    public string FormatBatchSeparator() => string.Empty;

    /// <summary>
    /// The text is inserted unchanged after a -- prefix, giving a line comment.
    /// </summary>
    public string FormatComment(string text) => $"-- {text}";
}
