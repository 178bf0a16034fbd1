using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Project;

namespace Lanrafen.Trek.Core.Import;

/// <summary>
/// Finds the project's repeatable scripts whose definition matches one of a given set of
/// definitions, compared whitespace-normalized and with a leading <c>create or alter</c> read as
/// <c>create</c>.
/// </summary>
public static partial class RepeatableDefinitions
{
    /// <summary>The names of the project repeatables whose rendered script matches one of <paramref name="definitions"/>, in their order within the project.</summary>
    public static IReadOnlyList<string> Matching(MigrationProject project, IReadOnlyList<string> definitions, Func<RepeatableScript, string> render)
    {
        // Definitions that normalize to empty are dropped, so a blank definition never matches an
        // empty script.
        var live = definitions.Select(Normalize).Where(d => d.Length > 0).ToHashSet(StringComparer.Ordinal);

        return project.Repeatables
            .Where(r => Matches(Normalize(RequiresLineRegex().Replace(render(r), string.Empty)), live))
            .Select(r => r.Name).ToList();
    }

    /// <summary>
    /// Whether <paramref name="script"/> is one of the <paramref name="live"/> definitions: its full
    /// text, or its text before one of its ' GO' terminators.
    /// </summary>
    private static bool Matches(string script, HashSet<string> live)
    {
        if (live.Contains(script))
        {
            return true;
        }

        // Tries each prefix before a ' GO', so a script that has more batches after a matching one
        // still counts as a match.
        foreach (Match go in GoRegex().Matches(script))
        {
            // Trimmed the way Normalize trims a definition, so "CREATE VIEW v AS ...; GO" compares
            // equal to the definition without its ';'.
            if (live.Contains(script[..go.Index].TrimEnd().TrimEnd(';').TrimEnd()))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whitespace-normalized script text, with the first 'create' or 'create or alter' made a plain 'CREATE'.</summary>
    private static string Normalize(string sql)
    {
        // CRLF is folded first; after that every whitespace run becomes one space.
        var text = WhitespaceRegex().Replace(sql.Replace("\r\n", "\n", StringComparison.Ordinal), " ").Trim().TrimEnd(';').Trim();
        // Only the first occurrence is replaced, so a definition given as "create or alter" and
        // one given as "CREATE" normalize to the same text.
        return CreateRegex().Replace(text, "CREATE", 1);
    }

    [GeneratedRegex(@"^\s*--\s*trek:requires.*$\n?(?:\s*GO\s*\n)?", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex RequiresLineRegex();

    [GeneratedRegex(@"\bCREATE(?:\s+OR\s+ALTER)?\b", RegexOptions.IgnoreCase)]
    private static partial Regex CreateRegex();

    // A ' GO' terminator in whitespace-normalized text: followed by a space or the end, so not 'go' in 'mango'.
    [GeneratedRegex(@" GO(?= |$)")]
    private static partial Regex GoRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}
