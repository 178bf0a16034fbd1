using System.Data.Common;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Providers;
using Npgsql;

namespace Lanrafen.Trek.Providers.PostgreSql;

/// <summary>
/// Translates an environment's connection settings into an
/// <see cref="NpgsqlConnectionStringBuilder"/> — the single place where
/// configuration meets the driver, shared by validation and execution.
/// </summary>
public static class PostgreSqlConnectionFactory
{
    /// <summary>
    /// The one-resource scope for the access tokens Azure PostgreSQL accepts —
    /// /.default suffix form.
    /// </summary>
    public const string EntraScope = "https://ossrdbms-aad.database.windows.net/.default";

    /// <summary>
    /// The authentication kinds this provider can drive. Integrated is Kerberos
    /// negotiation (SSPI on Windows, GSSAPI on Linux).
    /// </summary>
    public static readonly IReadOnlySet<AuthenticationKind> Supported = new HashSet<AuthenticationKind>
    {
        AuthenticationKind.Password,
        AuthenticationKind.Integrated,
        AuthenticationKind.EntraDefault,
        AuthenticationKind.EntraInteractive,
        AuthenticationKind.EntraDeviceCode,
        AuthenticationKind.EntraIntegrated,
        AuthenticationKind.EntraWorkloadIdentity,
        AuthenticationKind.EntraManagedIdentity,
        AuthenticationKind.EntraServicePrincipal,
        AuthenticationKind.EntraServicePrincipalCertificate,
        AuthenticationKind.EntraAzureDeveloperCli,
        AuthenticationKind.EntraAzurePowerShell,
        AuthenticationKind.EntraAzureCli
    };

    /// <summary>Structural checks that need no network (<c>validate</c>, config tests).</summary>
    public static IReadOnlyList<string> Validate(DeploymentEnvironment environment)
    {
        List<string> problems = [];
        string name = environment.Name;

        if (environment.ConnectionString is null && string.IsNullOrWhiteSpace(environment.Host))
        {
            problems.Add($"environment '{name}': set either \u0027connectionString\u0027 or \u0027host\u0027.");
        }

        if (environment.ConnectionString is not null)
        {
            try
            {
                _ = new NpgsqlConnectionStringBuilder(environment.ConnectionString);
            }
            catch (ArgumentException ex)
            {
                problems.Add($"environment '{name}': invalid connectionString: {ex.Message}");
            }
        }

        foreach ((string key, string value) in environment.ConnectionProperties)
        {
            try
            {
                DbConnectionStringBuilder probe = new NpgsqlConnectionStringBuilder { [key] = value };
                _ = probe.ConnectionString;
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidOperationException
                or KeyNotFoundException)
            {
                problems.Add($"environment '{name}': connectionProperties '{key}': {ex.Message}");
            }
        }

        if (environment.Authentication is { } requested)
        {
            if (!Supported.Contains(requested))
            {
                problems.Add($"environment '{name}': authentication '{requested}' is not available for " +
                             "PostgreSQL (it is specific to SQL Server). Use password, integrated (Kerberos), " +
                             "or an Entra token flow such as entraDefault.");
            }
        }

        bool usesEntra = environment.Authentication is { } entra && entra.ToString().StartsWith("Entra", StringComparison.Ordinal);
        if ((environment.Authentication is AuthenticationKind.Password || usesEntra)
            && string.IsNullOrEmpty(environment.User) && !HasUser(environment.ConnectionString))
        {
            problems.Add(usesEntra
                ? $"environment '{name}': Entra sign-in to PostgreSQL needs 'user': the Entra user, group or managed identity name the server knows."
                : $"environment '{name}': password authentication requires 'user'.");
        }

        if (environment.Tls.HostNameInCertificate is not null)
        {
            problems.Add($"environment '{name}': tls.hostNameInCertificate is not supported by PostgreSQL; " +
                         "with an SSH tunnel use tls.mode 'mandatory' (encrypt without host-name check) or connect by " +
                         "the certificate's host name.");
        }

        foreach (string key in environment.ProviderSettings.Select(kv => kv.Key).Where(k => !string.Equals(k, PostgreSqlFingerprintSettings.SectionName, StringComparison.OrdinalIgnoreCase)))
        {
            problems.Add($"environment '{name}': unknown PostgreSQL setting '{key}'. Known: {PostgreSqlFingerprintSettings.SectionName}.");
        }

        try
        {
            _ = PostgreSqlFingerprintSettings.From(environment);
        }
        catch (MigrationException ex)
        {
            problems.Add(ex.Message);
        }

        return problems;
    }

    /// <summary>
    /// The <b>as-configured</b> target — resolved from configuration alone
    /// (explicit <c>host</c>, else connectionString Host/Port, defaulting to
    /// 5432). Display/tunnel target only; never connected to.
    /// </summary>
    public static Endpoint ResolveEndpoint(DeploymentEnvironment environment)
    {
        if (!string.IsNullOrWhiteSpace(environment.Host))
        {
            return new Endpoint(environment.Host, environment.Port ?? 5432);
        }

        NpgsqlConnectionStringBuilder probe = new(environment.ConnectionString ?? string.Empty);
        string host = (probe.Host ?? "localhost").Split(',')[0]; // the first of a host list
        int separator = host.LastIndexOf(':');
        return separator > 0 && int.TryParse(host[(separator + 1)..], out int port)
            ? new Endpoint(host[..separator], port)
            : new Endpoint(host, probe.Port);
    }

    /// <summary>
    /// The database this environment deploys to — from configuration alone,
    /// no network: explicit <c>database</c>, else
    /// <c>connectionProperties.Database</c>, else connectionString's
    /// <c>Database=</c>. Null when none is configured.
    /// </summary>
    public static string? ResolveDatabaseName(DeploymentEnvironment environment)
    {
        if (!string.IsNullOrWhiteSpace(environment.Database))
        {
            return environment.Database;
        }

        if (environment.ConnectionProperties.TryGetValue("Database", out string? fromProperties))
        {
            return fromProperties;
        }

        return environment.ConnectionString is not null
            ? new NpgsqlConnectionStringBuilder(environment.ConnectionString).Database
            : null;
    }

    /// <summary>
    /// Builds the connection string every session for an environment uses, and
    /// the reported target — resolving Entra tokens when configured. Host/Port
    /// come from explicit <c>host</c>/<c>port</c> or the connectionString's
    /// <c>Host</c>/<c>Port=</c>. A <c>context.EndpointOverride</c> (ssh tunnel)
    /// wins over both, for the connection only.
    /// </summary>
    public static async Task<(NpgsqlConnectionStringBuilder Builder, string Target)> BuildAsync(
        DeploymentEnvironment environment, SessionContext context, CancellationToken cancellationToken)
    {
        NpgsqlConnectionStringBuilder builder = environment.ConnectionString is not null
            ? new NpgsqlConnectionStringBuilder(environment.ConnectionString)
            : new NpgsqlConnectionStringBuilder();

        if (!string.IsNullOrWhiteSpace(environment.Host))
        {
            builder.Host = environment.Host;
            builder.Port = environment.Port ?? 5432;
        }

        if (!string.IsNullOrWhiteSpace(environment.Database))
        {
            builder.Database = environment.Database;
        }

        Endpoint target = ResolveEndpoint(environment);
        Endpoint? overrideEndpoint = context.EndpointOverride;
        if (overrideEndpoint is not null)
        {
            builder.Host = overrideEndpoint.Host;
            builder.Port = overrideEndpoint.Port;
        }

        if (!string.IsNullOrEmpty(environment.User))
        {
            builder.Username = environment.User;
        }

        switch (environment.Authentication)
        {
            case AuthenticationKind.Password:
                builder.Password = environment.Password;
                break;

            case AuthenticationKind.Integrated:
                builder.Password = null; // negotiate (GSSAPI/SSPI)
                break;

            case var requested when requested.ToString().StartsWith("Entra", StringComparison.Ordinal):
                if (context.Tokens is null)
                {
                    throw new MigrationException(
                        $"environment '{environment.Name}': {requested} needs a token source, but none was supplied.");
                }

                // The token travels as the password, requested for one scope with the
                // /.default suffix. Disable, Allow and Prefer are raised to Require.
                AccessTokenResult token = await context.Tokens
                    .GetTokenAsync([EntraScope], cancellationToken).ConfigureAwait(false);
                builder.Password = token.Token;
                builder.SslMode = builder.SslMode is SslMode.Disable or SslMode.Allow or SslMode.Prefer
                    ? SslMode.Require
                    : builder.SslMode;
                break;
        }

        builder.SslMode = environment.Tls.Mode switch
        {
            TlsMode.Disabled => SslMode.Disable,
            TlsMode.Optional => SslMode.Prefer,
            TlsMode.Mandatory => environment.Tls.ServerCertificate is null ? SslMode.Require : SslMode.VerifyCA,
            TlsMode.Strict => SslMode.VerifyFull,
            _ => builder.SslMode
        };
        if (environment.Tls.ServerCertificate is { } trustedRoot)
        {
            builder.RootCertificate = trustedRoot;
        }

        if (string.IsNullOrEmpty(builder.ApplicationName))
        {
            // Identifies our sessions in pg_stat_activity; clients' own names win.
            builder.ApplicationName = "Lanrafen Trek";
        }

        foreach ((string key, string value) in environment.ConnectionProperties)
        {
            builder[key] = value;
        }

        return (builder, $"postgresql://{target.Host}:{target.Port}/{builder.Database}{(context.EndpointOverride is null ? string.Empty : " (via ssh)")}");
    }

    /// <summary>The user may also come from the connection string.</summary>
    private static bool HasUser(string? connectionString)
    {
        if (connectionString is null)
        {
            return false;
        }

        try
        {
            return !string.IsNullOrEmpty(new NpgsqlConnectionStringBuilder(connectionString).Username);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
