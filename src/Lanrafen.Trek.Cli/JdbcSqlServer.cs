/*
 * Turns a SQL Server JDBC URL from an import into a trek provider configuration node, adding
 * warnings for what cannot be carried over. Map splits the URL on ';' into a server part and a
 * case-insensitive key/value map, then reads host, instance, port and database. After that it
 * resolves credentials and the authentication mode, TLS settings and the SqlClient Equivalents.
 * Keys are consumed through Take as they are mapped, so any still in the map at the end are listed
 * as left out. PasswordReference and Secret turn Flyway placeholders into '${env:NAME}' and
 * replace a literal password with a reference to a per-environment variable.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Import;

namespace Lanrafen.Trek.Cli;

/// <summary>
/// Maps a 'jdbc:sqlserver:' URL to trek's SqlServer provider.
/// </summary>
/// <remarks>
/// Reference: https://learn.microsoft.com/en-us/sql/connect/jdbc/building-the-connection-url - the
/// URL is 'jdbc:sqlserver://host[\instance][:port];key=value;...'. This driver is SqlClient, not
/// the JDBC one, and most of its keywords are already the names SqlConnectionStringBuilder uses -
/// they map straight onto connectionProperties.
/// </remarks>
public static partial class JdbcSqlServer
{
    /// <summary>
    /// Splits 'host[\instance][:port]': 'srv\inst:1433' gives host 'srv', instance 'inst' and port
    /// '1433'; an empty host still matches, and Map treats that as unreadable.
    /// </summary>
    [GeneratedRegex(@"^(?<host>[^\\:;]*)(?:\\(?<instance>[^:;]+))?(?::(?<port>\d+))?$")]
    private static partial Regex ServerRegex();

    [GeneratedRegex(@"^\$\{(?:env\.)?(?<name>[A-Za-z_][A-Za-z0-9_]*)\}$")]
    private static partial Regex FlywayEnvRegex();

    /// <summary>
    /// Collapses each run of characters other than upper-case letters and digits in the upper-cased
    /// environment name into one '_'.
    /// </summary>
    [GeneratedRegex(@"[^A-Z0-9]+")]
    private static partial Regex EnvVarRegex();

    /// <summary>
    /// The JDBC keywords that have the same meaning in SqlClient, paired with the SqlClient
    /// spelling (JDBC calls 'Connect Timeout' 'loginTimeout').
    /// </summary>
    private static readonly (string Jdbc, string SqlClient)[] Equivalents =
    [
        ("applicationIntent", "Application Intent"),
        ("applicationName", "Application Name"),
        ("multiSubnetFailover", "Multi Subnet Failover"),
        ("loginTimeout", "Connect Timeout"),
        ("failoverPartner", "Failover Partner"),
        ("packetSize", "Packet Size"),
        ("workstationID", "Workstation ID"),
        ("serverSpn", "Server SPN"),
        ("connectRetryCount", "Connect Retry Count"),
        ("connectRetryInterval", "Connect Retry Interval"),
        ("columnEncryptionSetting", "Column Encryption Setting"),
        ("enclaveAttestationUrl", "Enclave Attestation Url"),
        ("enclaveAttestationProtocol", "Attestation Protocol")
    ];

    /// <param name="warnings">
    /// Anything that could not be reproduced.
    /// </param>
    /// <returns>
    /// The configuration node, or <c>null</c> when the URL cannot be used at all.
    /// </returns>
    public static JsonObject? Map(ConnectionToImport connection, List<string> warnings)
    {
        var url = connection.Url.Trim();

        var scope = $"environment '{connection.EnvironmentName}'";
        if (!url.StartsWith("jdbc:sqlserver:", StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add($"{scope}: '{Redact(url)}' is not a SQL Server JDBC URL; set the connection in trek.yaml by hand.");
            return null;
        }

        var parts = url["jdbc:sqlserver:".Length..].Split(';');
        var server = parts[0].StartsWith("//", StringComparison.Ordinal) ? parts[0][2..] : parts[0];
        var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Parts without '=' are skipped; keys and values are trimmed, braces are stripped from
        // both ends of values, and a repeated key keeps its last value.
        foreach (var pair in parts.Skip(1).Where(part => part.Contains('=')))
        {
            var eq = pair.IndexOf('=', StringComparison.Ordinal);
            props[pair[..eq].Trim()] = pair[(eq + 1)..].Trim().Trim('{', '}');
        }
        // With no server before the first ';', the server is rebuilt from serverName, instanceName
        // and portNumber, so serverName=srv;portNumber=1433 gives 'srv:1433'; these keys are
        // removed so they are not reported as left out.
        if (server.Length == 0 && props.Remove("serverName", out var serverName))
        {
            server = serverName + (props.Remove("instanceName", out var instance) ? "\\" + instance : string.Empty)
                + (props.Remove("portNumber", out var port) ? ":" + port : string.Empty);
        }

        var node = new JsonObject();

        var target = ServerRegex().Match(server);
        // An unreadable or empty host only warns; the node is still returned without a host.
        if (!target.Success || target.Groups["host"].Value.Length == 0)
        {
            warnings.Add($"{scope}: could not read the server from the JDBC URL; set host by hand.");
        }
        else
        {
            // The instance stays part of host as 'srv\inst'; the port is added separately when
            // present.
            node["host"] = target.Groups["host"].Value + (target.Groups["instance"].Success ? "\\" + target.Groups["instance"].Value : string.Empty);
            if (target.Groups["port"].Success)
            {
                node["port"] = int.Parse(target.Groups["port"].Value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        // databaseName is tried before database, and only the first present is consumed.
        if (Take(props, "databaseName", "database") is { } db)
        {
            node["database"] = db;
        }

        // The imported user, with placeholders converted, wins over the URL's user or userName.
        var user = Secret(connection.User) ?? Take(props, "user", "userName");
        // PasswordReference reads the URL's password without removing it; the key is removed near
        // the end so it is not reported as left out.
        var password = PasswordReference(connection, props, warnings);
        var integrated = string.Equals(Take(props, "integratedSecurity"), "true", StringComparison.OrdinalIgnoreCase);
        var flywayAuth = Take(props, "authentication");
        // authenticationScheme is consumed and discarded so it does not appear in the left-out
        // warning.
        Take(props, "authenticationScheme");

        // Entra keywords live in their own object.
        var entra = new JsonObject();
        // Each Entra mode decides where the user goes: default and password keep it as the sign-in
        // user, interactive moves it to loginHint, managed identity and service principal move it
        // to clientId (msiClientId wins for managed identity), and integrated drops it.
        switch (flywayAuth?.ToLowerInvariant())
        {
            case "activedirectorydefault":
                node["authentication"] = "entraDefault";
                break;
            case "activedirectoryinteractive":
                node["authentication"] = "entraInteractive";
                if (user != null)
                {
                    entra["loginHint"] = user;
                }
                user = null;
                break;
            case "activedirectoryintegrated":
                node["authentication"] = "entraIntegrated";
                user = null;
                break;
            case "activedirectorypassword":
                node["authentication"] = "entraPassword";
                break;
            case "activedirectorymsi":
            case "activedirectorymanagedidentity":
                node["authentication"] = "entraManagedIdentity";
                if ((Take(props, "msiClientId") ?? user) is { } managedClient)
                {
                    entra["clientId"] = managedClient;
                }
                user = null;
                break;
            case "activedirectoryserviceprincipal":
                node["authentication"] = "entraServicePrincipal";
                if (user != null)
                {
                    entra["clientId"] = user;
                }
                // The service principal's secret is the resolved password reference, so it lands
                // in the entra object and not under 'password'.
                entra["clientSecret"] = password!;
                user = null;
                password = null;
                warnings.Add($"{scope}: set entra.tenantId for the service principal.");
                break;
            case "activedirectoryserviceprincipalcertificate":
                node["authentication"] = "entraServicePrincipalCertificate";
                if (user != null)
                {
                    entra["clientId"] = user;
                }
                user = null;
                password = null;
                warnings.Add($"{scope}: set entra.tenantId and entra.certificatePath for the service principal certificate.");
                break;
            default:
                // Without an Entra mode, integratedSecurity=true selects integrated login and
                // discards both credentials; otherwise plain password login is used.
                node["authentication"] = integrated ? "integrated" : "password";
                if (integrated)
                {
                    user = null;
                    password = null;
                }
                break;
        }
        if (user != null)
        {
            node["user"] = user;
        }
        // The password is written only for 'password' and 'entraPassword'; a mode such as
        // entraDefault keeps a password value but drops it here.
        if (password != null && node["authentication"] is JsonValue plain && plain.GetValue<string>() is "password" or "entraPassword")
        {
            node["password"] = password; // 'integrated' and the other Entra modes have none
        }
        if (entra.Count > 0)
        {
            node["entra"] = entra;
        }

        var tls = new JsonObject();
        // Accepts both boolean and named forms: true or mandatory, false or optional, and strict;
        // any other value leaves tls.mode unset.
        switch (Take(props, "encrypt")?.ToLowerInvariant())
        {
            case "strict":
                tls["mode"] = "strict";
                break;
            case "true" or "mandatory":
                tls["mode"] = "mandatory";
                break;
            case "false" or "optional":
                tls["mode"] = "optional";
                break;
        }
        if (string.Equals(Take(props, "trustServerCertificate"), "true", StringComparison.OrdinalIgnoreCase))
        {
            tls["trustServerCertificate"] = true;
        }
        if (Take(props, "hostNameInCertificate") is { } hostName)
        {
            tls["hostNameInCertificate"] = hostName;
        }
        if (tls.Count > 0)
        {
            node["tls"] = tls;
        }

        var extra = new JsonObject();
        // Each pair is consumed and renamed, so loginTimeout=30 becomes 'Connect Timeout' with
        // value '30'.
        foreach (var (jdbc, sqlClient) in Equivalents)
        {
            if (Take(props, jdbc) is { } value)
            {
                extra[sqlClient] = value;
            }
        }
        if (extra.Count > 0)
        {
            node["connectionProperties"] = extra;
        }

        Take(props, "password"); // already handled above

        // Whatever Take has not removed by now is reported, so each mapping must consume its keys
        // before this point.
        if (props.Count > 0)
        {
            warnings.Add($"{scope}: JDBC settings without a trek equivalent were left out: " +
                $"{string.Join(", ", props.Keys.Order(StringComparer.OrdinalIgnoreCase))}. " +
                "Any SqlClient keyword can go under connectionProperties.");
        }

        return node;
    }

    /// <summary>
    /// Flyway's <c>user</c>/<c>password</c> override the URL's.
    /// </summary>
    private static string? PasswordReference(ConnectionToImport connection, Dictionary<string, string> props, List<string> warnings)
    {
        // The imported password wins over the URL's; TryGetValue leaves the URL key in place for
        // Map to remove later.
        var password = connection.Password ?? (props.TryGetValue("password", out var fromUrl) ? fromUrl : null);
        if (password == null)
        {
            return null;
        }

        // A placeholder becomes '${env:NAME}' and is returned as is; a value already written as
        // '${env:NAME}' passes through Secret unchanged and is kept too.
        var resolved = Secret(password);
        if (resolved != null && resolved.StartsWith("${env:", StringComparison.Ordinal))
        {
            return resolved;
        }

        // A literal. Putting it in trek.yaml would store it: point at the environment instead.
        var variable = connection.EnvironmentName == "default"
            ? "FLYWAY_PASSWORD"
            : "FLYWAY_" + EnvVarRegex().Replace(connection.EnvironmentName.ToUpperInvariant(), "_") + "_PASSWORD";
        // 'default' gives FLYWAY_PASSWORD; 'prod-eu' gives FLYWAY_PROD_EU_PASSWORD.
        warnings.Add($"environment '{connection.EnvironmentName}': the password was not copied; " +
            $"trek reads it from the {variable} environment variable.");
        return "${env:" + variable + "}";
    }

    /// <summary>
    /// Flyway re-reads '${env.DB_USER}'; the same tokens mean this in trek.
    /// </summary>
    private static string? Secret(string? value)
    {
        if (value == null)
        {
            return null;
        }
        var match = FlywayEnvRegex().Match(value);
        // '${DB_USER}' and '${env.DB_USER}' both become '${env:DB_USER}'; anything else, including
        // text around a placeholder, is returned unchanged.
        return match.Success ? "${env:" + match.Groups["name"].Value + "}" : value;
    }

    /// <summary>
    /// Removes and returns the first listed key present; any later keys in the list stay in the
    /// map.
    /// </summary>
    private static string? Take(Dictionary<string, string> props, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (props.Remove(key, out var value))
            {
                return value;
            }
        }
        return null;
    }

    private static string Redact(string url)
    {
        // Masks, case-insensitively, the value after any 'password=' up to the next ';', so
        // 'password=x;' shows as 'password=********;'.
        return Regex.Replace(url, "(?i)(password=)[^;]*", "$1********");
    }
}
