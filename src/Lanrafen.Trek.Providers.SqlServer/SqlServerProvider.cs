/*
 * Adapts SQL Server and Azure SQL to the provider contract. One instance bundles the T-SQL parser,
 * linter, state store, deploy lock, schema inspector, scripter, exporter and data transfer, each
 * created once with the provider, while ScratchDatabases builds a new object on every read.
 * Connection work goes to SqlServerConnectionFactory, and OpenSessionAsync opens the connection it
 * creates and hands it, with the fingerprint settings, to a SqlServerSession. DescribeAsync runs
 * on such a session and turns one row of server properties into labelled pairs, adding a caveat
 * for engines labelled SQL Server whose major version is below 15.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Conversion;
using Lanrafen.Trek.Core.Providers;
using Microsoft.Data.SqlClient;

namespace Lanrafen.Trek.Providers.SqlServer;

/// <summary>
/// SQL Server / Azure SQL provider: transactional DDL, sp_getapplock, sys catalog inspection, T-SQL
/// linting.
/// </summary>
[SuppressMessage("Maintainability", "CA1515:Consider making public types internal",
    Justification = "Providers are referenced and constructed by consumers that load this assembly dynamically via the `provider` directive.")]
public sealed class SqlServerProvider : IDatabaseProvider
{
    /// <summary>The provider id stamped on deployment records and the manifest's provider.</summary>
    public const string ProviderId = "sqlserver";

    /// <summary>Oldest supported major version: SQL Server 2019 and the Azure cloud editions.</summary>
    public const int OldestSupportedMajorVersion = 15;

    /// <inheritdoc/>
    public string Id => ProviderId;

    /// <inheritdoc/>
    public string DisplayName => "SQL Server / Azure SQL";

    /// <summary>Features this provider supports.</summary>
    public ProviderCapabilities Capabilities { get; } = new()
    {
        TransactionalDdl = true,
        SupportsDeployLock = true,
        SupportsSchemaFingerprint = true,
        SupportedAuthentication = Enum.GetValues<AuthenticationKind>().ToHashSet()
    };

    /// <inheritdoc/>
    public IScriptParser Parser { get; } = new TSqlBatchParser();

    /// <inheritdoc/>
    public IScriptLinter Linter { get; } = new TSqlLinter();

    /// <inheritdoc/>
    public IStateStore StateStore { get; } = new SqlServerStateStore();

    /// <inheritdoc/>
    public IDeployLock Lock { get; } = new SqlServerDeployLock();

    /// <inheritdoc/>
    public ISchemaInspector Schema { get; } = new SqlServerSchemaInspector();

    /// <inheritdoc/>
    public ISchemaScripter Scripter { get; } = new Scripting.SqlServerScripter();

    /// <inheritdoc/>
    public IEnvironmentResources Resources { get; } = new SqlServerEnvironmentResources();

    /// <inheritdoc/>
    public ISchemaExporter Exporter { get; } = new Conversion.SqlServerExporter();

    /// <inheritdoc/>
    public IDataTransfer Data { get; } = new Conversion.SqlServerDataTransfer();

    /// <inheritdoc/>
    public IScratchDatabases ScratchDatabases => new Scripting.SqlServerScratchDatabases(this);

    /// <summary>Registers a column-encryption key store provider by name (e.g. KeyStoreProviders.AzureKeyVault with the Key Vault provider instance).</summary>
    public static void RegisterKeyStoreProvider(string name, SqlColumnEncryptionKeyStoreProvider provider)
        => KeyStoreProviders.Register(name, provider);

    /// <inheritdoc/>
    public IReadOnlyList<string> ValidateEnvironment(DeploymentEnvironment environment)
        => [.. SqlServerConnectionFactory.Validate(environment), .. Resources.Validate(environment)];

    /// <inheritdoc/>
    public Endpoint? ResolveEndpoint(DeploymentEnvironment environment)
        => SqlServerConnectionFactory.ResolveEndpoint(environment);

    /// <inheritdoc/>
    public string? ResolveDatabaseName(DeploymentEnvironment environment)
    {
        // Precedence is a non-blank Database setting, then the Initial Catalog connection
        // property, then the Database property, then the catalog inside the raw connection string;
        // a whitespace-only Database setting falls through to the later sources.
        if (!string.IsNullOrWhiteSpace(environment.Database))
        {
            return environment.Database;
        }

        // When both properties are present, Initial Catalog wins because it is tried first, and
        // the value found is returned as is, even if blank.
        if (environment.ConnectionProperties.TryGetValue("Initial Catalog", out var database)
            || environment.ConnectionProperties.TryGetValue("Database", out database))
        {
            return database;
        }

        // SqlConnectionStringBuilder throws on a malformed string and reports an empty
        // InitialCatalog when none is set, so only a missing connection string yields null.
        return environment.ConnectionString is null
            ? null
            : new SqlConnectionStringBuilder(environment.ConnectionString).InitialCatalog;
    }

    /// <inheritdoc/>
    public async Task<IDatabaseSession> OpenSessionAsync(DeploymentEnvironment environment, SessionContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(context);

        // The fingerprint settings are read first, so a bad section fails before connecting; the
        // factory configures authentication before the connection is opened.
        var fingerprint = SchemaFingerprintSettings.From(environment);
        // Create builds the connection without opening it and also returns the target text used in
        // error messages and the key stores that the session keeps.
        var (connection, target, keyStores) = SqlServerConnectionFactory.Create(environment, context);

        try
        {
            // Only the open is guarded, so errors from Create or from reading the fingerprint
            // settings reach the caller unwrapped.
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqlException ex) when (connection.State != ConnectionState.Open
                                      && ex.Number == 0 && ex.Message.Contains("Always Encrypted", StringComparison.OrdinalIgnoreCase))
        {
            // A number-0 SqlException that mentions Always Encrypted and leaves the connection
            // closed is rethrown with a hint to reference the Key Vault add-on; the connection is
            // disposed first because no session will ever own it.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw new MigrationException(
                $"Connecting to '{environment.Name}' needs the Azure Key Vault provider for Always Encrypted: reference Lanrafen.Trek.Providers.SqlServer.AzureKeyVault in this consumer: {ex.Message}",
                ex);
        }
        catch (SqlException ex) when (connection.State != ConnectionState.Open && ex.Number != 0)
        {
            // Server-side errors (non-zero number) are wrapped with the environment name; a number-0
            // error without the Always Encrypted text is not caught here.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw new MigrationException($"Cannot connect to '{environment.Name}' ({target}): {ex.Message}", ex);
        }

        // The session takes ownership of the open connection, and the fingerprint settings
        // attached here are what SqlServerSchemaInspector.CaptureAsync reads to decide whether
        // partition boundaries are captured.
        return new SqlServerSession(connection, target, keyStores) { Fingerprint = fingerprint };
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<KeyValuePair<string, string>>> DescribeAsync(IDatabaseSession session,
        CancellationToken cancellationToken)
    {
        // encrypt_option comes from a view that needs VIEW SERVER STATE, and the empty CATCH keeps
        // the placeholder text instead of failing the batch; the final SELECT has no FROM, so it
        // returns exactly one row.
        const string Sql = """
                           SET NOCOUNT ON;
                           DECLARE @encrypted nvarchar(40) = N'unknown (needs VIEW SERVER STATE)';
                           BEGIN TRY
                               SELECT @encrypted = encrypt_option FROM sys.dm_exec_connections WHERE session_id = @@SPID;
                           END TRY
                           BEGIN CATCH
                           END CATCH;
                           SELECT
                               CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)) AS version,
                               CAST(SERVERPROPERTY('Edition') AS nvarchar(128)) AS edition,
                               CAST(SERVERPROPERTY('EngineEdition') AS int) AS engine_edition,
                               SUSER_SNAME() AS login,
                               DB_NAME() AS [database],
                               @encrypted AS encrypted,
                               CAST(CONNECTIONPROPERTY('auth_scheme') AS nvarchar(40)) AS auth_scheme;
                           """;

        var rows = await session.QueryAsync(Sql, null, cancellationToken).ConfigureAwait(false);

        // The batch always ends in a single-row SELECT; an empty result would make this index
        // throw.
        var row = rows[0];
        // EngineEdition 5, 8 and 9 are named as Azure hosts, and every other value is labelled SQL
        // Server, the only label UnsupportedVersionNote checks.
        var host = Convert.ToInt32(row["engine_edition"], CultureInfo.InvariantCulture) switch
        {
            5 => "Azure SQL Database",
            8 => "Azure SQL Managed Instance",
            9 => "Azure SQL Edge",
            _ => "SQL Server",
        };
        // ProductVersion looks like 15.0.4123.1, and only the part before the first dot is
        // compared with the version floor.
        var version = Convert.ToString(row["version"], CultureInfo.InvariantCulture) ?? string.Empty;

        // Example: engine edition 3 with version 14.0.1000.169 gives the text 'SQL Server
        // 14.0.1000.169 (edition) - not supported: ...' because 14 < 15, while edition 5 with the
        // same version gets no caveat.
        return
        [
            new("server", $"{host} {version} ({row["edition"]}){UnsupportedVersionNote(host, version)}"),
            new("login", Convert.ToString(row["login"], CultureInfo.InvariantCulture) ?? string.Empty),
            new("database", Convert.ToString(row["database"], CultureInfo.InvariantCulture) ?? string.Empty),
            new("encrypted", Convert.ToString(row["encrypted"], CultureInfo.InvariantCulture) ?? "unknown"),
            new("auth scheme", Convert.ToString(row["auth_scheme"], CultureInfo.InvariantCulture) ?? "unknown")
        ];
    }

    /// <summary>
    /// The "not supported" caveat for a version floor, or empty.
    /// </summary>
    public static string UnsupportedVersionNote(string engine, string productVersion)
        => engine == "SQL Server"
           && int.TryParse(productVersion.Split('.')[0], CultureInfo.InvariantCulture, out var major)
           && major < OldestSupportedMajorVersion
            ? " - not supported: Lanrafen Trek needs SQL Server 2019 or later"
            : string.Empty;

    /// <inheritdoc/>
    public string FormatBatchSeparator() => "GO";

    /// <inheritdoc/>
    public string FormatComment(string text) => "-- " + text;

    /// <inheritdoc/>
    public string QuoteIdentifier(string name) => $"[{name.Replace("]", "]]", StringComparison.Ordinal)}]";
}
