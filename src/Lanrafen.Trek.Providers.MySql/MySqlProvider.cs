/*
 * Implements the database provider for MySQL and MariaDB, with the engine flavor fixed per
 * instance at construction. The constructor builds the capability set and one instance of each
 * component, which the properties then return unchanged; scratch databases differ, with a new
 * object created on every read. OpenSessionAsync builds a connection from the environment, opens
 * it and rejects a server whose engine does not match the flavor. DescribeAsync queries an open
 * session for server facts and passes the version text through UnsupportedVersionNote to flag
 * releases outside the supported LTS lines.
 */
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Conversion;
using Lanrafen.Trek.Core.Providers;
using Lanrafen.Trek.Providers.MySql.Conversion;
using Lanrafen.Trek.Providers.MySql.Scripting;
using MySqlConnector;

namespace Lanrafen.Trek.Providers.MySql;

/// <summary>
/// The MySQL database provider for Lanrafen Trek: connects to MySQL (<c>provider: mysql</c> in
/// <c>trek.yaml</c>) or MariaDB (<c>provider: mariadb</c> - the same driver, dialect and features, with
/// MariaDB version ranges).
/// </summary>
public sealed partial class MySqlProvider : IDatabaseProvider
{
    /// <summary>The provider id for MySQL proper.</summary>
    public const string ProviderId = "mysql";

    /// <summary>The provider id for MariaDB - the same provider, run against a MariaDB server.</summary>
    public const string MariaDbProviderId = "mariadb";

    /// <summary>True when the provider id names a MySQL-family engine (MySQL or MariaDB).</summary>
    public static bool IsMySqlFamily(string providerId) =>
        providerId is ProviderId or MariaDbProviderId;

    /// <summary>
    /// Drives the provider id, display name, authentication support and the engine check in
    /// OpenSessionAsync; it is set only in the constructor.
    /// </summary>
    private readonly MySqlFlavor _flavor;

    /// <summary>Which engine this provider instance targets.</summary>
    public MySqlFlavor Flavor => _flavor;

    /// <param name="flavor">MySQL or MariaDB with MariaDB version ranges.</param>
    public MySqlProvider(MySqlFlavor flavor = MySqlFlavor.MySql)
    {
        _flavor = flavor;
        // Computed once per instance; the authentication list depends on the flavor, so this must
        // run after _flavor is assigned.
        Capabilities = new ProviderCapabilities
        {
            // DDL in the SQL dialect cannot be rolled back at the server.
            TransactionalDdl = false,
            SupportsDeployLock = true,
            SupportsSchemaFingerprint = true,
            SupportedAuthentication = MySqlConnectionFactory.SupportedFor(_flavor),
        };
        Parser = new MySqlStatementSplitter();
        Linter = new MySqlLinter();
        StateStore = new MySqlStateStore();
        Lock = new MySqlDeployLock();
        Schema = new MySqlSchemaInspector();
        Scripter = new MySqlScripter();
        Exporter = new MySqlExporter();
        Data = new MySqlDataTransfer();
    }

    /// <inheritdoc />
    public string Id => _flavor == MySqlFlavor.MariaDb ? MariaDbProviderId : ProviderId;

    /// <inheritdoc />
    public string DisplayName => _flavor == MySqlFlavor.MariaDb ? "MariaDB" : "MySQL";

    /// <inheritdoc />
    public ProviderCapabilities Capabilities { get; }

    /// <inheritdoc />
    public IScriptParser Parser { get; }

    /// <inheritdoc />
    public IScriptLinter Linter { get; }

    /// <inheritdoc />
    public IStateStore StateStore { get; }

    /// <inheritdoc />
    public IDeployLock Lock { get; }

    /// <inheritdoc />
    public ISchemaInspector Schema { get; }

    /// <inheritdoc />
    public IEnvironmentResources? Resources => null;

    /// <inheritdoc />
    public ISchemaScripter Scripter { get; }

    /// <inheritdoc />
    public IScratchDatabases ScratchDatabases => new MySqlScratchDatabases(this);

    /// <inheritdoc />
    public ISchemaExporter Exporter { get; }

    /// <inheritdoc />
    public IDataTransfer Data { get; }

    /// <inheritdoc />
    public string DefaultSchema => string.Empty;

    /// <inheritdoc />
    public string QuoteIdentifier(string name) => "`" + name.Replace("`", "``") + "`";

    /// <inheritdoc />
    public IReadOnlyList<string> ValidateEnvironment(DeploymentEnvironment environment) =>
        MySqlConnectionFactory.Validate(environment, _flavor);

    /// <inheritdoc />
    public Endpoint ResolveEndpoint(DeploymentEnvironment environment) =>
        MySqlConnectionFactory.ResolveEndpoint(environment);

    /// <inheritdoc />
    public string? ResolveDatabaseName(DeploymentEnvironment environment) =>
        MySqlConnectionFactory.ResolveDatabaseName(environment);

    /// <inheritdoc />
    public async Task<IDatabaseSession> OpenSessionAsync(
        DeploymentEnvironment environment, SessionContext context, CancellationToken cancellationToken)
    {
        // The factory returns both the connection settings and a readable description of the
        // target, which every error message below quotes.
        var (builder, description) =
            await MySqlConnectionFactory.BuildAsync(environment, context, cancellationToken).ConfigureAwait(false);
        var connection = new MySqlConnection(builder.ConnectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is MySqlException or InvalidOperationException or ArgumentException)
        {
            // The connection is not handed back on a failed open, so it is disposed here before
            // the driver, argument or state error is rewrapped as a MigrationException.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw new MigrationException($"Could not connect to {description}: {ex.Message}", ex);
        }

        // MariaDB identifies itself in its server version; a mismatch with this provider's engine
        // is reported together with the fix.
        var mariaDb = connection.ServerVersion.Contains("MariaDB", StringComparison.OrdinalIgnoreCase);
        // Example: a MySQL-flavored provider reaching a server that reports 10.11.6-MariaDB gets
        // true against false, so it fails and the message points to provider 'mariadb'. Matching
        // engines pass straight through.
        if (mariaDb != (_flavor == MySqlFlavor.MariaDb))
        {
            // Captured before the connection is disposed, because the message quotes it.
            var server = connection.ServerVersion;
            await connection.DisposeAsync().ConfigureAwait(false);
            throw new MigrationException(mariaDb
                ? $"{description} is MariaDB ({server}), not MySQL: use provider '{MariaDbProviderId}' " +
                  $"('provider: {MariaDbProviderId}' in trek.yaml, or --from-provider {MariaDbProviderId})."
                : $"{description} is MySQL ({server}), not MariaDB: use provider '{ProviderId}' " +
                  $"('provider: {ProviderId}' in trek.yaml, or --from-provider {ProviderId}).");
        }

        // The session takes over the open connection, along with the detected engine flag.
        return new MySqlSession(connection, description, mariaDb);
    }

    /// <summary>
    /// Explains a server version that is not one of the supported LTS releases of MySQL or MariaDB.
    /// Empty for a supported version.
    /// </summary>
    public static string UnsupportedVersionNote(string version)
    {
        // Only the first two dotted numbers count, so '8.4.3' gives 8 and 4. Text with no such
        // pair yields an empty note, the same result as a supported version.
        var match = VersionRegex().Match(version);
        if (!match.Success) return string.Empty;
        var major = int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        var minor = int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);

        // Detection looks for the text anywhere in the string, which is why DescribeAsync passes
        // the version and comment together. Example: 11.6 is not an LTS release and is not below
        // 10.11, and major 11 is below 12, so it is called short-term. 12.5 falls through to 'not
        // tested'.
        if (version.Contains("MariaDB", StringComparison.OrdinalIgnoreCase))
        {
            if ((major, minor) is (10, 11) or (11, 4) or (11, 8) or (12, 3)) return "";
            return major < 10 || major == 10 && minor < 11
                ? $" - not supported: MariaDB {major}.{minor} is past its end of life; Lanrafen Trek supports MariaDB 10.11, 11.4, 11.8 and 12.3 (LTS)"
                : major < 12 || major == 12 && minor < 3
                    ? $" - not supported: MariaDB {major}.{minor} is a short-term release; Lanrafen Trek supports the LTS releases 10.11, 11.4, 11.8 and 12.3"
                    : " - not tested: Lanrafen Trek is tested on MariaDB 10.11, 11.4, 11.8 and 12.3 (LTS)";
        }

        // Any text without MariaDB is treated as MySQL. Example: 8.0 is past end of life and 9.1
        // is an Innovation release, while 9.8 or 10.0 land on 'not tested'. Every non-empty note
        // starts with ' - ' because it is appended to the server line.
        if ((major, minor) is (8, 4) or (9, 7)) return "";
        return major < 8 || major == 8 && minor < 4
            ? $" - not supported: MySQL {major}.{minor} is past its end of life; Lanrafen Trek supports MySQL 8.4 and 9.7 (LTS)"
            : major == 9 && minor < 7
                ? $" - not supported: MySQL {major}.{minor} is an Innovation release; Lanrafen Trek supports the LTS releases 8.4 and 9.7"
                : " - not tested: Lanrafen Trek is tested on MySQL 8.4 and 9.7 (LTS)";
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<KeyValuePair<string, string>>> DescribeAsync(
        IDatabaseSession session, CancellationToken cancellationToken)
    {
        // A SELECT without FROM yields a single row, which is read directly as rows[0].
        var rows = await session.QueryAsync(
            @"SELECT VERSION() AS version, @@version_comment AS comment, CURRENT_USER() AS login, DATABASE() AS db,
       @@character_set_database AS charset, @@collation_database AS coll",
            cancellationToken: cancellationToken).ConfigureAwait(false);
        var row = rows[0];

        // Whether the connection is encrypted.
        var ssl = (await session.QueryAsync("SHOW SESSION STATUS LIKE 'Ssl_version';", cancellationToken: cancellationToken).ConfigureAwait(false))
            .Select(r => Convert.ToString(r["Value"], System.Globalization.CultureInfo.InvariantCulture)).FirstOrDefault()
            ?? string.Empty;
        // Null column values become empty strings, so every returned pair has a non-null value.
        static string Get(string key, System.Collections.Generic.IReadOnlyDictionary<string, object?> r) =>
            Convert.ToString(r[key], System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;

        var version = Get("version", row);
        // The encrypted entry reads 'no' both when the status row is missing and when its value is
        // empty.
        return new[]
        {
            new KeyValuePair<string, string>("server", $"{DisplayName} {version} ({Get("comment", row)})" +
                UnsupportedVersionNote(version + " " + Get("comment", row))),
            new KeyValuePair<string, string>("login", Get("login", row)),
            new KeyValuePair<string, string>("database", Get("db", row)),
            new KeyValuePair<string, string>("encrypted", ssl.Length > 0 ? "yes (" + ssl + ")" : "no"),
            new KeyValuePair<string, string>("charset", Get("charset", row) + " (" + Get("coll", row) + ")"),
        };
    }

    /// <inheritdoc />
    public string FormatBatchSeparator() => string.Empty; // no client-side batch separator

    /// <inheritdoc />
    public string FormatComment(string text) => "-- " + text;

    /// <summary>
    /// The pattern is unanchored and matches the first digits-dot-digits pair anywhere, so
    /// surrounding text such as a -MariaDB suffix does not stop it.
    /// </summary>
    [GeneratedRegex(@"(\d+)\.(\d+)")]
    private static partial Regex VersionRegex();
}
