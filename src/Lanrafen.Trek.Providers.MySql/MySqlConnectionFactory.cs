/*
 * Turns a deployment environment's settings into a MySqlConnector connection string builder for
 * MySQL or MariaDB, and checks those settings beforehand. Validate collects every problem as text
 * instead of stopping at the first one. ResolveEndpoint and ResolveDatabaseName read the target
 * server and database from explicit fields first, then from the connection string. BuildAsync
 * layers settings in a fixed order: connection string, host and port, database, tunnel override,
 * user, credentials, TLS, and then raw connection properties, which override everything set before
 * them.
 */
using System.Text.Json;
using MySqlConnector;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.MySql;

/// <summary>
/// Which server a database is opened against, and what the connection needs: MySQL and
/// MariaDB both go through <c>MySqlConnector</c>.
/// </summary>
public static class MySqlConnectionFactory
{
    /// <summary>The scope an Entra access token is requested for.</summary>
    public const string EntraScope = "https://ossrdbms-aad.database.windows.net/.default";

    public const int DefaultPort = 3306;

    /// <summary>Authentication kinds each server accepts: MariaDB has no Entra token.</summary>
    public static IReadOnlySet<AuthenticationKind> SupportedFor(MySqlFlavor flavor) =>
        flavor == MySqlFlavor.MariaDb ? SupportedMariaDb : Supported;

    /// <summary>Every stated problem; checked before anything starts.</summary>
    public static IReadOnlyList<string> Validate(DeploymentEnvironment environment, MySqlFlavor flavor = MySqlFlavor.MySql)
    {
        // The server name is used only in messages.
        var server = flavor == MySqlFlavor.MariaDb ? "MariaDB" : "MySQL";
        var problems = new List<string>();
        var where = environment.Name;
        // Becomes false once the connection string fails to parse. The later checks that build a
        // MySqlConnectionStringBuilder from it again are then skipped, because they would throw
        // the same ArgumentException.
        var readable = true;

        // A whitespace-only host counts as missing, but an empty connection string counts as set,
        // because only null is tested.
        if (environment.ConnectionString is null && string.IsNullOrWhiteSpace(environment.Host))
        {
            problems.Add($"environment '{where}': set either 'connectionString' or 'host'.");
        }

        if (environment.ConnectionString is not null)
        {
            try
            {
                // The builder is built only to see whether it throws, and the result is discarded.
                _ = new MySqlConnectionStringBuilder(environment.ConnectionString);
            }
            catch (ArgumentException ex)
            {
                readable = false;
                problems.Add($"environment '{where}': invalid connectionString: {ex.Message}");
            }
        }

        // A connection string reported unreadable above is not read again for its database or user.
        if (readable && string.IsNullOrEmpty(ResolveDatabaseName(environment)))
        {
            problems.Add($"environment '{where}': set 'database': trek deploys to one {server} database (schema) and keeps its journal there.");
        }

        foreach (var (key, value) in environment.ConnectionProperties)
        {
            try
            {
                // Each property is tried on its own fresh builder, so one bad key does not hide
                // the others. Both the assignment and the read of ConnectionString sit inside the
                // try, so a failure from either one is reported.
                var probe = new MySqlConnectionStringBuilder();
                probe[key] = value;
                _ = probe.ConnectionString;
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidOperationException or KeyNotFoundException)
            {
                problems.Add($"environment '{where}': connectionProperties '{key}': {ex.Message}");
            }
        }

        // The user check below runs only when an authentication kind is set. It also runs for a
        // kind already reported as unsupported.
        if (environment.Authentication is { } supplied)
        {
            if (!SupportedFor(flavor).Contains(supplied))
            {
                problems.Add($"environment '{where}': authentication '{supplied}' is not available for {server}. " +
                    (flavor == MySqlFlavor.MariaDb ? "Use password." : "Use password, or an Entra token flow such as entraDefault (Azure Database for MySQL)."));
            }

            // Entra flows are recognised by the enum member's name prefix, the same test
            // BuildAsync uses.
            var entraFlow = supplied.ToString().StartsWith("Entra", StringComparison.Ordinal);
            if (environment.Authentication is AuthenticationKind.Password || entraFlow)
            {
                // The user may come from 'user' or from the connection string's user ID. For
                // example, connectionString "Server=db;User ID=app" with no 'user' passes.
                if (string.IsNullOrEmpty(environment.User) && readable && !HasUser(environment.ConnectionString))
                {
                    problems.Add(entraFlow
                        ? $"environment '{where}': Entra sign-in to MySQL needs 'user': the Entra user, group or managed identity name the server knows."
                        : $"environment '{where}': password authentication requires 'user'.");
                }
            }
        }

        // Any non-null value is reported, and BuildAsync never reads this field.
        if (environment.Tls.HostNameInCertificate is not null)
        {
            problems.Add($"environment '{where}': tls.hostNameInCertificate is not supported by {server}; with an SSH tunnel use tls.mode 'mandatory' (encrypt without host-name check) or connect by the certificate's host name.");
        }

        // Every provider setting is reported as unknown, because this provider accepts none.
        foreach (var key in environment.ProviderSettings.Select(kv => kv.Key))
        {
            problems.Add($"environment '{where}': unknown {server} setting '{key}'.");
        }

        // An empty list means the environment passed every check.
        return problems;
    }

    /// <summary>The server trek will open, for reports and for tunnels.</summary>
    public static Endpoint ResolveEndpoint(DeploymentEnvironment environment)
    {
        // An explicit host wins, and the port defaults to 3306 when unset.
        if (!string.IsNullOrWhiteSpace(environment.Host))
        {
            return new Endpoint(environment.Host, environment.Port ?? DefaultPort);
        }

        // With no connection string, an empty builder gives an empty Server, which maps to
        // localhost. Server may list hosts separated by commas, and only the first is used, so
        // "db1,db2" gives db1.
        var builder = new MySqlConnectionStringBuilder(environment.ConnectionString ?? string.Empty);
        return new Endpoint(string.IsNullOrEmpty(builder.Server) ? "localhost" : builder.Server.Split(',')[0], (int)builder.Port);
    }

    /// <summary>
    /// Looks in three places in order: 'database', then the connectionProperties key "Database",
    /// then the connection string. Returns null when none applies, and throws ArgumentException if
    /// the connection string cannot be parsed.
    /// </summary>
    public static string? ResolveDatabaseName(DeploymentEnvironment environment)
    {
        if (!string.IsNullOrWhiteSpace(environment.Database))
        {
            return environment.Database;
        }

        return environment.ConnectionProperties.TryGetValue("Database", out var fromProps)
            ? fromProps
            : environment.ConnectionString is null ? null : new MySqlConnectionStringBuilder(environment.ConnectionString).Database;
    }

    /// <summary>The connection trek opens, and a safe description of it for reports.</summary>
    public static async Task<(MySqlConnectionStringBuilder Builder, string Description)> BuildAsync(
        DeploymentEnvironment environment, SessionContext context, CancellationToken cancellationToken)
    {
        // Starting from the connection string keeps its settings unless a step below replaces
        // them.
        var builder = environment.ConnectionString is null ? new MySqlConnectionStringBuilder() : new MySqlConnectionStringBuilder(environment.ConnectionString);

        if (!string.IsNullOrWhiteSpace(environment.Host))
        {
            builder.Server = environment.Host;
            // Once a host is given, the port is replaced even when Port is unset. For example, a
            // connection string with Port=3307 plus 'host' yields 3306.
            builder.Port = (uint)(environment.Port ?? DefaultPort);
        }

        if (!string.IsNullOrWhiteSpace(environment.Database))
        {
            builder.Database = environment.Database;
        }

        // Resolve the target before the tunnel overrides the endpoint, so the description
        // names the real server.
        var target = ResolveEndpoint(environment);
        if (context.EndpointOverride is { } tunnel)
        {
            builder.Server = tunnel.Host;
            builder.Port = (uint)tunnel.Port;
        }

        if (!string.IsNullOrEmpty(environment.User))
        {
            builder.UserID = environment.User;
        }

        if (environment.Authentication is { } authentication)
        {
            switch (authentication)
            {
                case AuthenticationKind.Password:
                    // Replaces any password from the connection string with environment.Password.
                    builder.Password = environment.Password;
                    break;
                default:
                    if (authentication.ToString().StartsWith("Entra", StringComparison.Ordinal))
                    {
                        // With no token source, this fails before any token is requested.
                        var source = context.Tokens
                            ?? throw new MigrationException($"environment '{environment.Name}': {authentication} needs a token source, but none was supplied.");
                        var token = await source.GetTokenAsync([EntraScope], cancellationToken).ConfigureAwait(false);
                        // The Entra access token is sent as the password.
                        builder.Password = token.Token;
                        // The switch below reassigns SslMode, so this upgrade stays in effect only
                        // when Tls.Mode matches none of that switch's named cases.
                        builder.SslMode = builder.SslMode is
                            MySqlSslMode.None or MySqlSslMode.Preferred
                                  ? MySqlSslMode.Required
                                  : builder.SslMode;
                    }
                    break;
            }
        }

        // In Mandatory mode, supplying a server certificate raises the setting from Required to
        // VerifyCA.
        builder.SslMode = environment.Tls.Mode switch
        {
            TlsMode.Disabled => MySqlSslMode.None,
            TlsMode.Optional => MySqlSslMode.Preferred,
            TlsMode.Mandatory => environment.Tls.ServerCertificate is null
                ? MySqlSslMode.Required
                : MySqlSslMode.VerifyCA,
            TlsMode.Strict => MySqlSslMode.VerifyFull,
            _ => builder.SslMode,
        };

        if (environment.Tls.ServerCertificate is { } trustedCert)
        {
            builder.SslCa = trustedCert;
        }

        // MySqlConnector otherwise treats @name in SQL as a command parameter and rejects user
        // variables that scripts set themselves.
        builder.AllowUserVariables = true;
        // An application name already set in the connection string is kept.
        builder.ApplicationName = string.IsNullOrEmpty(builder.ApplicationName) ? "Lanrafen Trek" : builder.ApplicationName;

        // Applied last, so these raw properties override every field set above, including TLS and
        // password.
        foreach (var (key, value) in environment.ConnectionProperties)
        {
            builder[key] = value;
        }

        var route = context.EndpointOverride is null ? string.Empty : " (via ssh)";
        var description = $"mysql://{target.Host}:{target.Port}/{builder.Database}{route}";
        return (builder, description);
    }

    private static bool HasUser(string? connectionString)
    {
        // Returns false for null. A connection string that cannot be parsed throws here, which is
        // why Validate checks readable first.
        return connectionString is not null && !string.IsNullOrEmpty(new MySqlConnectionStringBuilder(connectionString).UserID);
    }

    /// <summary>Authentication kinds MySQL accepts.</summary>
    public static readonly IReadOnlySet<AuthenticationKind> Supported = new HashSet<AuthenticationKind>
    {
        AuthenticationKind.Password,
        AuthenticationKind.EntraDefault, AuthenticationKind.EntraDeviceCode, AuthenticationKind.EntraInteractive,
        AuthenticationKind.EntraManagedIdentity, AuthenticationKind.EntraServicePrincipal,
        AuthenticationKind.EntraPassword, AuthenticationKind.EntraWorkloadIdentity,
        AuthenticationKind.EntraAzureCli, AuthenticationKind.EntraAzurePowerShell, AuthenticationKind.EntraAzureDeveloperCli,
    };

    /// <summary>MariaDB: passwords only.</summary>
    public static readonly IReadOnlySet<AuthenticationKind> SupportedMariaDb = new HashSet<AuthenticationKind>
    {
        AuthenticationKind.Password,
    };
}
