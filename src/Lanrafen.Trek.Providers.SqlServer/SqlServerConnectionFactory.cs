/*
 * Turns a deployment environment and session context into an unopened SqlConnection, a display
 * label and any column encryption key store providers. Validate reports configuration problems
 * without touching the network. ResolveEndpoint finds the configured server. Create layers
 * settings in a fixed order (connection string, host and port, database, application name, TLS,
 * Always Encrypted, authentication, raw connection properties, then an endpoint override), so each
 * later step can overwrite earlier ones. For modes the driver cannot authenticate itself, Create
 * attaches a token callback. The static constructor runs once, before the class is first used, and
 * registers a device-code provider that writes to stderr.
 */
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Providers;
using Microsoft.Data.SqlClient;

namespace Lanrafen.Trek.Providers.SqlServer;

/// <summary>
/// Builds the live <see cref="SqlConnection"/> used to apply a deployment.
/// </summary>
/// <remarks>
/// SQL authentication, integrated security and two Entra modes are handled by the
/// driver itself; every other authentication mode resolves an Entra token through
/// <see cref="SessionContext.Tokens"/>.
/// </remarks>
public static class SqlServerConnectionFactory
{
    // Registers a provider for the driver's federated modes that writes the
    // device-code prompt to stderr instead of stdout.
    static SqlServerConnectionFactory()
    {
        var provider = new ActiveDirectoryAuthenticationProvider(
            info =>
            {
                Console.Error.WriteLine(info.Message);
                return Task.CompletedTask;
            },
            null);

        foreach (var method in new[]
            {
                SqlAuthenticationMethod.ActiveDirectoryIntegrated,
                SqlAuthenticationMethod.ActiveDirectoryPassword,
                SqlAuthenticationMethod.ActiveDirectoryInteractive,
                SqlAuthenticationMethod.ActiveDirectoryDeviceCodeFlow,
                SqlAuthenticationMethod.ActiveDirectoryServicePrincipal,
                SqlAuthenticationMethod.ActiveDirectoryManagedIdentity,
                SqlAuthenticationMethod.ActiveDirectoryMSI,
                SqlAuthenticationMethod.ActiveDirectoryDefault,
                SqlAuthenticationMethod.ActiveDirectoryWorkloadIdentity,
            })
        {
            // A provider already registered for a method is kept; this one only fills methods that
            // have none.
            if (SqlAuthenticationProvider.GetProvider(method) is null)
            {
                SqlAuthenticationProvider.SetProvider(method, provider);
            }
        }
    }

    /// <summary>
    /// Checks an environment definition for problems that can be detected without
    /// opening a connection.
    /// </summary>
    public static IReadOnlyList<string> Validate(DeploymentEnvironment environment)
    {
        var problems = new List<string>();
        var name = environment.Name;

        // A non-null connectionString satisfies this check even when it is empty or whitespace.
        if (environment.ConnectionString is null && string.IsNullOrWhiteSpace(environment.Host))
        {
            problems.Add($"environment '{name}': set either 'connectionString' or 'host'.");
        }

        if (environment.ConnectionString is not null)
        {
            try
            {
                // The parsed builder is discarded; only the ArgumentException from a malformed
                // string or unknown keyword matters.
                _ = new SqlConnectionStringBuilder(environment.ConnectionString);
            }
            catch (ArgumentException e)
            {
                problems.Add($"environment '{name}': invalid connectionString: {e.Message}");
            }
        }

        foreach (var (key, value) in environment.ConnectionProperties)
        {
            try
            {
                // Each property gets its own fresh builder, so every bad key is reported
                // separately and no earlier one affects a later check.
                System.Data.Common.DbConnectionStringBuilder probe = new SqlConnectionStringBuilder();
                probe[key] = value;
                // Reading ConnectionString renders the assigned value, so a failure at either the
                // assignment or the rendering is caught below; exceptions of other types
                // propagate.
                _ = probe.ConnectionString;
            }
            catch (ArgumentException e)
            {
                problems.Add($"environment '{name}': connectionProperties '{key}': {e.Message}");
            }
            catch (FormatException e)
            {
                problems.Add($"environment '{name}': connectionProperties '{key}': {e.Message}");
            }
            catch (InvalidOperationException e)
            {
                problems.Add($"environment '{name}': connectionProperties '{key}': {e.Message}");
            }
        }

        var entra = environment.Entra;
        // Only the matching case's requirements are checked; modes with no case here, such as
        // Integrated, need nothing from this method.
        switch (environment.Authentication)
        {
            case AuthenticationKind.Password when string.IsNullOrEmpty(environment.User):
                problems.Add($"environment '{name}': password authentication requires 'user'.");
                break;
            case AuthenticationKind.EntraPassword when string.IsNullOrEmpty(environment.User):
                problems.Add($"environment '{name}': entraPassword requires 'user' (user@domain) and 'password'.");
                break;
            case AuthenticationKind.EntraServicePrincipal
                when entra.ClientId is null || entra.ClientSecret is null || entra.TenantId is null:
                problems.Add($"environment '{name}': entraServicePrincipal requires entra.clientId, entra.clientSecret and entra.tenantId.");
                break;
            // Either a certificate path or a thumbprint is enough, but clientId and tenantId are
            // always required.
            case AuthenticationKind.EntraServicePrincipalCertificate
                when entra.ClientId is null || entra.TenantId is null || (entra.CertificatePath is null && entra.CertificateThumbprint is null):
                problems.Add($"environment '{name}': entraServicePrincipalCertificate requires entra.clientId, entra.tenantId and entra.certificatePath or entra.certificateThumbprint.");
                break;
            case AuthenticationKind.EntraAccessToken when string.IsNullOrEmpty(entra.AccessToken):
                problems.Add($"environment '{name}': entraAccessToken requires entra.accessToken.");
                break;
            case AuthenticationKind.EntraAzurePipelines
                when entra.ServiceConnectionId is null || entra.SystemAccessToken is null || entra.ClientId is null || entra.TenantId is null:
                problems.Add($"environment '{name}': entraAzurePipelines requires entra.tenantId, entra.clientId, entra.serviceConnectionId and entra.systemAccessToken.");
                break;
        }

        // An empty list means no problems were found; this method never throws for a bad
        // environment.
        return problems;
    }

    internal static string Describe(DeploymentEnvironment environment, Endpoint target, string? database, bool tunnel)
    {
        var portGiven = environment.Port is not null
            || (string.IsNullOrWhiteSpace(environment.Host)
                && environment.ConnectionString is { } cs
                && new SqlConnectionStringBuilder(cs).DataSource.Contains(',', StringComparison.Ordinal));
        // Through a tunnel the port is always shown, because the label then names the real server
        // rather than the forwarded endpoint.
        var portSuffix = portGiven || tunnel ? $":{target.Port}" : string.Empty;
        var via = tunnel ? " (via ssh)" : string.Empty;
        return $"sqlserver://{target.Host}{portSuffix}/{database}{via}";
    }

    /// <summary>Where the connection says the server is, before any tunnel rewrites it.</summary>
    public static Endpoint ResolveEndpoint(DeploymentEnvironment environment)
    {
        if (!string.IsNullOrWhiteSpace(environment.Host))
        {
            // Host takes precedence over any data source in the connection string; 1433 is the
            // default port.
            return new Endpoint(environment.Host, environment.Port ?? 1433);
        }

        // Reached only when Host is blank, so ConnectionString is expected to be set, as Validate
        // requires.
        var dataSource = new SqlConnectionStringBuilder(environment.ConnectionString!).DataSource;
        if (dataSource.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
        {
            // "tcp:db,1500" becomes "db,1500" before the port is split off.
            dataSource = dataSource[4..];
        }

        // The last comma separates the port. "db,1500" gives ("db", 1500). "db" gives ("db",
        // 1433). When the text after the comma is not an integer, the whole data source becomes
        // the host with 1433.
        var comma = dataSource.LastIndexOf(',');
        return comma > 0 && int.TryParse(dataSource[(comma + 1)..], out var port)
            ? new Endpoint(dataSource[..comma], port)
            : new Endpoint(dataSource, 1433);
    }

    /// <summary>
    /// Builds an (unopened) connection for an environment definition.
    /// </summary>
    public static (SqlConnection Connection, string Target, IReadOnlyDictionary<string, SqlColumnEncryptionKeyStoreProvider>? ResolvedCekProviders) Create(
        DeploymentEnvironment environment,
        SessionContext context)
    {
        // Starting from the connection string keeps all of its settings unless a later step
        // overrides them.
        var builder = environment.ConnectionString is null
            ? new SqlConnectionStringBuilder()
            : new SqlConnectionStringBuilder(environment.ConnectionString);

        // Resolved before DataSource is rewritten or overridden, so target always names the
        // configured server; both the certificate host name and the label below rely on this.
        var target = ResolveEndpoint(environment);

        if (!string.IsNullOrWhiteSpace(environment.Host))
        {
            // With no Port, the data source is the bare host, and the driver's own default
            // applies.
            builder.DataSource = environment.Port is { } port ? $"{environment.Host},{port}" : environment.Host;
        }

        if (!string.IsNullOrWhiteSpace(environment.Database))
        {
            builder.InitialCatalog = environment.Database;
        }

        // Replace the driver's default application name so that server-side
        // traces show which tool opened the connection.
        if (string.IsNullOrEmpty(builder.ApplicationName) || builder.ApplicationName == "Core Microsoft SqlClient Data Provider")
        {
            builder.ApplicationName = "Lanrafen Trek";
        }

        // Runs after the connection string is parsed, so TLS options from the configuration win
        // over the string's values.
        ApplyTls(builder, environment.Tls);

        var alwaysEncrypted = AlwaysEncryptedSettings.From(environment);
        // Column encryption is switched on only when enabled, but key store providers are still
        // built further down whenever settings exist.
        if (alwaysEncrypted is { Enabled: true })
        {
            builder.ColumnEncryptionSetting = SqlConnectionColumnEncryptionSetting.Enabled;

            var attestation = alwaysEncrypted.Attestation;
            if (attestation is not null)
            {
                // Parsed case-insensitively; an unrecognised protocol name throws
                // ArgumentException.
                builder.AttestationProtocol = Enum.Parse<SqlConnectionAttestationProtocol>(attestation.Protocol, ignoreCase: true);
                if (attestation.Url is not null)
                {
                    builder.EnclaveAttestationUrl = attestation.Url;
                }
            }
        }

        var federated = false;
        switch (environment.Authentication)
        {
            case AuthenticationKind.Password:
                builder.IntegratedSecurity = false;
                builder.UserID = environment.User;
                builder.Password = environment.Password ?? string.Empty;
                break;
            case AuthenticationKind.Integrated:
                builder.IntegratedSecurity = true;
                break;
            case AuthenticationKind.EntraIntegrated:
                builder.IntegratedSecurity = false;
                builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryIntegrated;
                if (environment.User is not null)
                {
                    builder.UserID = environment.User;
                }
                break;
            case AuthenticationKind.EntraPassword:
                builder.IntegratedSecurity = false;
                builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryPassword;
                builder.UserID = environment.User;
                builder.Password = environment.Password ?? string.Empty;
                context.Warn?.Invoke("entraPassword does not support MFA and is deprecated by Microsoft; prefer entraInteractive, entraDeviceCode or a service principal.");
                break;
            // Every other non-null mode is federated. Authentication and Password are removed from
            // the string so credentials come only from the token callback attached below. A null
            // mode changes nothing and leaves the connection string's own authentication in place.
            case not null:
                builder.IntegratedSecurity = false;
                builder.Remove("Authentication");
                builder.Remove("Password");
                federated = true;
                break;
        }

        // Applied after authentication and TLS, so connectionProperties can override any keyword
        // set above.
        foreach (var (key, value) in environment.ConnectionProperties)
        {
            builder[key] = value;
        }

        var endpointOverride = context.EndpointOverride;
        if (endpointOverride is not null)
        {
            // Set after connectionProperties, so the override wins even over a DataSource given
            // there.
            builder.DataSource = $"{endpointOverride.Host},{endpointOverride.Port}";

            // Through an endpoint override the data source no longer names the
            // server; keep validating the certificate against the real host unless
            // something already says otherwise.
            if (string.IsNullOrEmpty(builder.HostNameInCertificate))
            {
                builder.HostNameInCertificate = target.Host;
            }
        }

        var connection = new SqlConnection(builder.ConnectionString);

        if (federated)
        {
            // Fails while building rather than at open when no token source exists.
            var source = context.Tokens ?? throw new MigrationException($"Authentication '{environment.Authentication}' needs an Entra token source; the host did not provide one.");
            connection.AccessTokenCallback = async (parameters, cancellationToken) =>
            {
                // Without a configured scope, the scope is derived from the resource the driver
                // asks for. For example, resource "R/" becomes "R/.default".
                var scope = environment.Entra.Scope ?? $"{parameters.Resource.TrimEnd('/')}/.default";
                // No caching happens here: a token is requested each time the driver invokes the
                // callback.
                var token = await source.GetTokenAsync([scope], cancellationToken).ConfigureAwait(false);
                return new SqlAuthenticationToken(token.Token, token.ExpiresOn);
            };
        }

        Dictionary<string, SqlColumnEncryptionKeyStoreProvider>? providers = null;
        if (alwaysEncrypted is not null)
        {
            // The full provider set goes back to the caller; only the subset ForConnection selects
            // is registered on this connection, and only when that subset is non-empty.
            providers = KeyStoreProviders.Build(alwaysEncrypted, environment, context);
            var forConnection = KeyStoreProviders.ForConnection(providers);
            if (forConnection.Count > 0)
            {
                connection.RegisterColumnEncryptionKeyStoreProvidersOnConnection(forConnection);
            }
        }

        // InitialCatalog is read after connectionProperties are applied, so a database named there
        // shows in the label.
        return (connection, Describe(environment, target, builder.InitialCatalog, context.EndpointOverride is not null), providers);
    }

    // Applied only when the configuration says something; otherwise the
    // connection string's own settings or the driver's defaults stand.
    private static void ApplyTls(SqlConnectionStringBuilder builder, TlsOptions tls)
    {
        // Disabled and Optional both map to Optional. Other modes leave Encrypt as the connection
        // string set it.
        switch (tls.Mode)
        {
            case TlsMode.Disabled:
            case TlsMode.Optional:
                builder.Encrypt = SqlConnectionEncryptOption.Optional;
                break;
            case TlsMode.Mandatory:
                builder.Encrypt = SqlConnectionEncryptOption.Mandatory;
                break;
            case TlsMode.Strict:
                builder.Encrypt = SqlConnectionEncryptOption.Strict;
                break;
        }

        // A false value does not switch trust off, so TrustServerCertificate=true from the
        // connection string survives.
        if (tls.TrustServerCertificate)
        {
            builder.TrustServerCertificate = true;
        }

        if (!string.IsNullOrEmpty(tls.HostNameInCertificate))
        {
            builder.HostNameInCertificate = tls.HostNameInCertificate;
        }

        if (!string.IsNullOrEmpty(tls.ServerCertificate))
        {
            builder.ServerCertificate = tls.ServerCertificate;
        }
    }
}
