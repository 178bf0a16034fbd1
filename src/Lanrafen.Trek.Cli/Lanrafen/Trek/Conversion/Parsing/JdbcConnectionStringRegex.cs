using System.Text.RegularExpressions;

namespace Lanrafen.Trek.Conversion.Parsing;

/// <summary>
/// Source-generated regular expressions for reading JDBC connection strings.
/// </summary>
public static partial class JdbcConnectionStringRegex
{
    /// <summary>
    /// The jdbc:postgresql:// URL: hosts, optional database segment and
    /// optional query, matched case-insensitively.
    /// </summary>
    [GeneratedRegex(@"^jdbc:postgresql://(?<hosts>[^/?]*)(?:/(?<db>[^?]*))?(?:\?(?<query>.*))?$", RegexOptions.IgnoreCase)]
    public static partial Regex GeneratedJdbcUrlRegex();

    /// <summary>
    /// A host entry: host, optional <c>\instance</c> and optional <c>:port</c>.
    /// </summary>
    [GeneratedRegex(@"^(?<host>[^\\:;]*)(?:\\(?<instance>[^:;]+))?(?::(?<port>\d+))?$")]
    public static partial Regex GeneratedHostEntryRegex();

    /// <summary>
    /// A whole-value <c>${NAME}</c> or <c>${env.NAME}</c> wrap.
    /// </summary>
    [GeneratedRegex(@"^\$\{(?:env\.)?(?<name>[A-Za-z_][A-Za-z0-9_]*)\}$")]
    public static partial Regex GeneratedWrapRegex();

    /// <summary>
    /// A run of characters other than uppercase letters and digits.
    /// </summary>
    [GeneratedRegex(@"[^A-Z0-9]+")]
    public static partial Regex GeneratedEnvNameSuffixRegex();
}
