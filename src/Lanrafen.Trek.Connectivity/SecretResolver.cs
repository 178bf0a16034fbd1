/*
 * Expands ${env:NAME} and ${file:path} references inside configuration strings. Values that are
 * null or contain no "${" are returned unchanged. Each match is replaced by the environment
 * variable's value or the file's text without trailing line breaks. An unknown prefix, an unset
 * variable or a missing file throws MigrationException.
 */
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core;

namespace Lanrafen.Trek.Connectivity;

/// <summary>Resolves ${env:NAME} and ${file:path} references in configured values.</summary>
public static partial class SecretResolver
{
    public static string? Resolve(string? value)
        => value is null || !value.Contains("${", StringComparison.Ordinal)
            ? value
            : ReferenceRegex().Replace(value, match =>
            {
                // The prefix is compared case-insensitively, so ${ENV:X} resolves like ${env:X}.
                switch (match.Groups[1].Value.ToLowerInvariant())
                {
                    case "env":
                        var name = match.Groups[2].Value;
                        return Environment.GetEnvironmentVariable(name)
                            ?? throw new MigrationException($"Environment variable '{name}' referenced in trek.yaml is not set.");
                    case "file":
                        var path = SshTunnel.ExpandHome(match.Groups[2].Value);
                        // Trailing CR and LF are trimmed, so a secret file ending in a newline
                        // yields the bare value.
                        return File.Exists(path)
                            ? File.ReadAllText(path).TrimEnd('\r', '\n')
                            : throw new MigrationException($"Secret file '{match.Groups[2].Value}' referenced in trek.yaml does not exist.");
                    default:
                        throw new MigrationException($"Unknown secret reference '${{{match.Groups[1].Value.ToLowerInvariant()}:...}}'. Use ${{env:NAME}} or ${{file:path}}.");
                }
            });

    /// <summary>
    /// The [a-z]+ branch catches any other prefix so it reaches the default case and throws instead
    /// of staying literal. The name or path runs to the first closing brace.
    /// </summary>
    [GeneratedRegex(@"\$\{(env|file|[a-z]+):([^}]+)\}", RegexOptions.IgnoreCase)]
    private static partial Regex ReferenceRegex();
}
