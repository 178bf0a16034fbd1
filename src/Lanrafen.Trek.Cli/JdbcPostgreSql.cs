/*
 * Turns a PostgreSQL JDBC connection from an import into a trek provider configuration node, and
 * adds readable warnings for anything it cannot carry over. Map matches the URL with UrlRegex and
 * reads host, port and database from it. It then decodes the query into a case-insensitive map and
 * consumes entries through Take as it maps credentials, the authentication mode, TLS and extra
 * connection properties. Take removes what it returns, so the entries left at the end are exactly
 * the settings reported as dropped. Env rewrites Flyway placeholders into trek's '${env:NAME}'
 * form, and a literal password is replaced by a reference to a per-environment variable.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Import;

namespace Lanrafen.Trek.Cli;

/// <summary>
/// Maps a 'jdbc:postgresql:' URL to trek's PostgreSql provider.
/// </summary>
/// <remarks>
/// Reference: https://jdbc.postgresql.org/documentation/use - the URL is
/// 'jdbc:postgresql:[//[user[:password]@][netloc][:port][/dbname][?k=v(&k=v)...]]'.
/// This driver is Npgsql, not the JDBC driver, and the query parameters are libpq
/// keywords - they map straight onto connection properties.
/// </remarks>
public static partial class JdbcPostgreSql
{
    /// <summary>
    /// Captures optional user-info before '@', a host list up to the first '/' or '?', an optional
    /// database path and the raw query; a URL without '//', such as 'jdbc:postgresql:mydb', does
    /// not match and is rejected.
    /// </summary>
    [GeneratedRegex(@"^jdbc:postgresql://(?:(?<userinfo>[^/?]*)@)?(?<hosts>[^/?]*)(?:/(?<db>[^?]*))?(?:\?(?<query>.*))?$", RegexOptions.IgnoreCase)]
    private static partial Regex UrlRegex();

    /// <summary>
    /// Accepts '${NAME}' and '${env.NAME}' where NAME is an identifier; Env turns either into
    /// '${env:NAME}'.
    /// </summary>
    [GeneratedRegex(@"^\$\{(?:env\.)?(?<name>[A-Za-z_][A-Za-z0-9_]*)\}$")]
    private static partial Regex EnvRegex();

    public static JsonObject? Map(ConnectionToImport connection, List<string> warnings)
    {
        var scope = $"environment '{connection.EnvironmentName}'";

        var match = UrlRegex().Match(connection.Url.Trim());
        if (!match.Success)
        {
            // The rejected URL is echoed with any 'password=' query value masked, so its secret
            // does not end up in the warnings.
            warnings.Add($"{scope}: '{Regex.Replace(connection.Url, "(?i)(password=)[^&]*", "$1********")}' " +
                "is not a PostgreSQL JDBC URL; set the connection in trek.yaml by hand.");
            return null;
        }

        var node = new JsonObject();

        // Hosts are comma-separated for failover; only the first is kept below.
        var hosts = match.Groups["hosts"].Value.Split(',', StringSplitOptions.RemoveEmptyEntries);
        if (hosts.Length > 1)
        {
            warnings.Add($"{scope}: the URL lists several hosts; using the first. Put all of them in " +
                "connectionProperties 'Host' for failover.");
        }
        if (hosts.Length > 0)
        {
            var server = hosts[0];
            var colon = server.LastIndexOf(':');
            // A port is split off at the last colon only when the rest parses as an integer and
            // the host is not a bracketed IPv6 address ending in ']': 'db1:5433' gives host 'db1'
            // and port 5433, '[::1]' stays whole, and '[::1]:5432' gives host '[::1]' and port
            // 5432.
            if (colon > 0 && !server.EndsWith(']') && int.TryParse(server[(colon + 1)..], out var port))
            {
                node["host"] = server[..colon];
                node["port"] = port;
            }
            else
            {
                node["host"] = server;
            }
        }
        if (match.Groups["db"].Success && match.Groups["db"].Value.Length > 0)
        {
            node["database"] = Uri.UnescapeDataString(match.Groups["db"].Value);
        }

        var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Each 'k=v' pair is URL-decoded into the map; a bare key such as 'ssl' is stored as
        // 'true', and a repeated key keeps its last value.
        foreach (var pair in match.Groups["query"].Value.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=', StringComparison.Ordinal);
            props[Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq])] = eq < 0 ? "true" : Uri.UnescapeDataString(pair[(eq + 1)..]);
        }

        var userInfo = match.Groups["userinfo"].Value;
        var infoColon = userInfo.IndexOf(':');
        var urlUser = Uri.UnescapeDataString(infoColon < 0 ? userInfo : userInfo[..infoColon]);
        string? urlPassword = infoColon < 0 ? null : Uri.UnescapeDataString(userInfo[(infoColon + 1)..]);
        // The imported user, with placeholders converted, wins over the query's 'user', which wins
        // over the URL's user-info; an empty user-info counts as none. Password follows the same
        // order.
        var user = Env(connection.User) ?? Take(props, "user") ?? (urlUser.Length > 0 ? urlUser : null);
        var password = connection.Password ?? Take(props, "password") ?? urlPassword;
        var plugin = Take(props, "authenticationPluginClassName");
        // Any authentication plugin whose name mentions 'azure' becomes Entra default sign-in, and
        // the password is dropped because that mode uses none.
        if (plugin != null && plugin.Contains("azure", StringComparison.OrdinalIgnoreCase))
        {
            node["authentication"] = "entraDefault";
            password = null;
        }
        else if (Take(props, "gsslib", "jaasApplicationName") != null || (user == null && password == null))
        {
            // The first of gsslib or jaasApplicationName found is consumed; with neither user nor
            // password present the mode becomes 'integrated', otherwise 'password'.
            node["authentication"] = user == null && password == null ? "integrated" : "password";
        }
        else
        {
            node["authentication"] = "password";
        }
        if (user != null)
        {
            node["user"] = user;
        }
        if (password != null)
        {
            // A password that is, or converts to, a '${env:NAME}' reference is kept as that
            // reference; any other value is not written to the configuration.
            var resolved = Env(password);
            if (resolved != null && resolved.StartsWith("${env:", StringComparison.Ordinal))
            {
                node["password"] = resolved;
            }
            else
            {
                // 'default' gives FLYWAY_PASSWORD; otherwise 'prod-eu' is upper-cased to 'PROD-EU'
                // and each run of non-alphanumerics becomes '_', giving FLYWAY_PROD_EU_PASSWORD.
                var variable = connection.EnvironmentName == "default"
                    ? "FLYWAY_PASSWORD"
                    : "FLYWAY_" + Regex.Replace(connection.EnvironmentName.ToUpperInvariant(), "[^A-Z0-9]+", "_") + "_PASSWORD";
                warnings.Add($"{scope}: the password was not copied; trek reads it from the {variable} environment variable.");
                node["password"] = "${env:" + variable + "}";
            }
        }

        var tls = new JsonObject();
        var sslMode = Take(props, "sslmode");
        // 'ssl=true' counts as sslmode=require, but only when no explicit sslmode was given.
        if (sslMode == null && string.Equals(Take(props, "ssl"), "true", StringComparison.OrdinalIgnoreCase))
        {
            sslMode = "require";
        }
        // An absent or unrecognised mode leaves tls.mode unset.
        switch (sslMode?.ToLowerInvariant())
        {
            case "disable":
                tls["mode"] = "disabled";
                break;
            case "allow":
            case "prefer":
                // libpq prefers TLS but falls back to plaintext.
                tls["mode"] = "optional";
                break;
            case "require":
                tls["mode"] = "mandatory";
                break;
            case "verify-ca":
                // verify-ca is only mapped to 'mandatory', so the user is asked for the CA file
                // that verification needs.
                tls["mode"] = "mandatory";
                warnings.Add($"{scope}: sslmode=verify-ca: set tls.serverCertificate to the CA certificate " +
                    "file so trek verifies it.");
                break;
            case "verify-full":
                tls["mode"] = "strict";
                break;
        }
        if (Take(props, "sslrootcert") is { } caFile)
        {
            tls["serverCertificate"] = caFile;
        }
        // The tls object is attached only when something was set, so a URL without TLS settings
        // yields no 'tls' key.
        if (tls.Count > 0)
        {
            node["tls"] = tls;
        }

        var extra = new JsonObject();
        // Each JDBC name is consumed and re-keyed to its Npgsql keyword; connectTimeout and
        // loginTimeout both land on 'Timeout', so when both are present loginTimeout, taken later,
        // wins.
        foreach (var (jdbc, keyword) in new[]
        {
            ("currentSchema", "Search Path"),
            ("ApplicationName", "Application Name"),
            ("connectTimeout", "Timeout"),
            ("loginTimeout", "Timeout"),
            ("socketTimeout", "Command Timeout"),
            ("targetServerType", "Target Session Attributes")
        })
        {
            if (Take(props, jdbc) is { } v)
            {
                extra[keyword] = v;
            }
        }
        if (extra.Count > 0)
        {
            node["connectionProperties"] = extra;
        }

        // Every mapped key has been removed by Take at this point, so any new mapping must call
        // Take before this check to stay out of the warning.
        if (props.Count > 0)
        {
            warnings.Add($"{scope}: JDBC settings without a trek equivalent were left out: " +
                $"{string.Join(", ", props.Keys.Order(StringComparer.OrdinalIgnoreCase))}. " +
                "Any Npgsql keyword can go under connectionProperties.");
        }

        return node;
    }

    /// <summary>
    /// Returns null for null, the '${env:NAME}' form for a placeholder, and the input unchanged
    /// otherwise; '${env.DB_PASS}' becomes '${env:DB_PASS}'.
    /// </summary>
    private static string? Env(string? value)
    {
        if (value == null)
        {
            return null;
        }
        var match = EnvRegex().Match(value);
        return match?.Success == true ? "${env:" + match.Groups["name"].Value + "}" : value;
    }

    /// <summary>
    /// Returns the value of the first listed key present and removes only that key; the removal
    /// keeps the leftover warning in Map accurate.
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
}
