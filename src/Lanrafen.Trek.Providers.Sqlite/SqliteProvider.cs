using System.Data.Common;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Conversion;
using Lanrafen.Trek.Core.Providers;
using Microsoft.Data.Sqlite;
using Lanrafen.Trek.Providers.Sqlite.Conversion;
using Lanrafen.Trek.Providers.Sqlite.Scripting;

namespace Lanrafen.Trek.Providers.Sqlite;

/// <summary>
/// The SQLite provider: DDL is transactional, the migration state is a table, and the database schema is the state database itself.
/// </summary>
public sealed class SqliteProvider : IDatabaseProvider
{
    /// <summary>The provider's identifier, used by <c>provider:</c> in trek.yaml.</summary>
    public const string ProviderId = "sqlite";

    /// Creates the provider made from the given settings and wires up its services.
    /// <param name="options">The version the migration must run on.</param>
    public SqliteProvider(SqliteOptions options)
    {
        Options = options;
        // SQLite runs DDL inside transactions, so a failed migration rolls back whole.
        Capabilities = new ProviderCapabilities { TransactionalDdl = true, SupportsDeployLock = true, SupportsSchemaFingerprint = true };
        Parser = new SqliteStatementSplitter();
        // The linter and scripter get the options so statements newer than MinVersion are flagged
        // or never generated.
        Linter = new SqliteLinter(options);
        StateStore = new SqliteStateStore();
        Lock = new SqliteDeployLock();
        Schema = new SqliteSchemaInspector();
        Scripter = new SqliteScripter(options);
        ScratchDatabases = new SqliteScratchDatabases();
        Exporter = new SqliteExporter();
        Data = new SqliteDataTransfer();
    }

    /// Creates the provider with the defaults.
    public SqliteProvider() : this(SqliteOptions.Default) { }

    /// The settings this provider runs with.
    public SqliteOptions Options { get; }

    /// The provider identifier.
    public string Id => ProviderId;

    /// The provider's display name.
    public string DisplayName => "SQLite";

    /// The provider's capability set.
    public ProviderCapabilities Capabilities { get; }

    /// The provider's script parser and splitter.
    public IScriptParser Parser { get; }

    /// The provider's script linter.
    public IScriptLinter Linter { get; }

    /// The provider's state store.
    public IStateStore StateStore { get; }

    /// The provider's deployment lock.
    public IDeployLock Lock { get; }

    /// The provider's schema inspector.
    public ISchemaInspector Schema { get; }

    /// The environment's managed resources — SQLite has none. <see langword="null"/>.
    public IEnvironmentResources? Resources => null;

    /// The provider's schema scripter.
    public ISchemaScripter Scripter { get; }

    /// The provider's scratch-database service.
    public IScratchDatabases ScratchDatabases { get; }

    /// The provider's schema exporter.
    public ISchemaExporter Exporter { get; }

    /// The provider's data transfer service.
    public IDataTransfer Data { get; }

    /// The schema a migration creates objects in by default — always <c>main</c>.
    public string DefaultSchema => "main";

    /// Validates the environment's connection settings.
    public IReadOnlyList<string> ValidateEnvironment(DeploymentEnvironment environment) => SqliteConnectionFactory.Validate(environment);

    /// Resolves the environment's endpoint.
    public Endpoint? ResolveEndpoint(DeploymentEnvironment environment) => SqliteConnectionFactory.ResolveEndpoint(environment);

    /// Resolves the environment's database name.
    public string? ResolveDatabaseName(DeploymentEnvironment environment) => SqliteConnectionFactory.ResolveDatabaseName(environment);

    /// Opens a session to the environment's database.
    public async Task<IDatabaseSession> OpenSessionAsync(DeploymentEnvironment environment, SessionContext context, CancellationToken cancellationToken)
    {
        var builder = SqliteConnectionFactory.Build(environment);
        SqliteConnection connection;
        try
        {
            // Constructing the first connection loads the native library; a failed load surfaces
            // as a TypeInitializationException whose inner exception holds the cause.
            connection = new SqliteConnection(builder.ConnectionString);
        }
        catch (TypeInitializationException e) when (e.InnerException is not null)
        {
            // The loader's own description is preferred because it names the library that failed;
            // the base exception message is the fallback.
            throw new MigrationException("Could not load SQLite: " + (SqliteNativeLibrary.Description ?? e.GetBaseException().Message), e);
        }

        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is SqliteException or InvalidOperationException or ArgumentException)
        {
            // The connection is disposed before rethrowing, because no session will own it.
            await connection.DisposeAsync().ConfigureAwait(false);
            // Only open failures of these three kinds become a one-line message naming the file;
            // anything else propagates unchanged.
            throw SqliteConnectionFactory.CannotOpen(builder.DataSource, e);
        }

        return new SqliteSession(connection, builder.DataSource);
    }

    /// <summary>Describes the engine and the file for status and diagnostics.</summary>
    public async Task<IReadOnlyList<KeyValuePair<string, string>>> DescribeAsync(IDatabaseSession session, CancellationToken cancellationToken)
    {
        // One row always comes back because the SELECT has no FROM clause, so indexing [0] is
        // sound.
        var row = (await session.QueryAsync(
            "SELECT sqlite_version() AS version,\n" +
            "       (SELECT journal_mode FROM pragma_journal_mode) AS journal_mode,\n" +
            "       (SELECT encoding FROM pragma_encoding) AS encoding,\n" +
            "       (SELECT page_size FROM pragma_page_size) AS page_size,\n" +
            "       (SELECT foreign_keys FROM pragma_foreign_keys) AS foreign_keys", null, cancellationToken).ConfigureAwait(false))[0];

        return
        [
            new("server", "SQLite " + Text("version")),
            new("engine", SqliteNativeLibrary.Description ?? "built in"),
            new("database", session is SqliteSession sqlite ? sqlite.Path : session.Description),
            new("journal mode", Text("journal_mode")),
            new("encoding", Text("encoding")),
            new("page size", Text("page_size")),
            new("foreign keys", Text("foreign_keys") == "1" ? "on" : "off"),
        ];

        // A NULL column converts to null and shows as "unknown" rather than throwing.
        string Text(string key) => Convert.ToString(row[key], System.Globalization.CultureInfo.InvariantCulture) ?? "unknown";
    }

    /// Formats the provider's batch terminator, which is plain <c>;</c> in SQLite so it does not exist.
    public string FormatBatchSeparator() => string.Empty;

    /// Formats a comment for a generated script.
    public string FormatComment(string text) => "-- " + text;
}
