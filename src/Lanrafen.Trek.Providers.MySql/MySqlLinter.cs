/*
 * Splits a script with MySqlStatementSplitter and tests each batch, with its comments stripped,
 * against regexes anchored at the batch's start. Each diagnostic carries the line of the batch's
 * first real text, and the list is sorted by line at the end.
 */
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.MySql;

/// <summary>
/// A few high-value checks for MySQL and MariaDB: <c>USE</c>, <c>mysql</c> client commands
/// (<c>source file</c>, <c>\!</c>, <c>\.</c>), and stored programs without a delimiter.
/// </summary>
public sealed partial class MySqlLinter : IScriptLinter
{
    private readonly MySqlStatementSplitter splitter = new();

    public IReadOnlyList<LintDiagnostic> Lint(string script, LintContext context)
    {
        var diagnostics = new List<LintDiagnostic>();
        foreach (var batch in splitter.Analyze(script).Batches)
        {
            var stripped = StripComments(batch.Text);
            var line = batch.StartLine + LeadingLines(batch.Text);

            if (UseRegex().IsMatch(stripped))
            {
                diagnostics.Add(new LintDiagnostic(LintSeverity.Warning, "USE switches the session to another database: the rest of the change, and trek's journal entry for it, would go there. Qualify names with the database instead (other_db.table), or remove it.", line, "TREK009"));
            }

            // Matches "source file" or a backslash command such as "\! ls". Collapse puts the
            // quoted text on one line.
            var client = ClientCommandRegex().Match(stripped);
            if (client is not null && client.Success)
            {
                diagnostics.Add(new LintDiagnostic(
                    LintSeverity.Warning,
                    $"'{Collapse(client.Value)}' is a mysql client command, not SQL; trek cannot run it. Put the SQL in the change itself.",
                    line, "TREK005"));
            }

            // Fires only when all three hold: CREATE of a stored program at the start, a BEGIN
            // anywhere, and no END at the very end. "CREATE PROCEDURE p() BEGIN SELECT 1" fires, a
            // body ending in END does not, and a program without BEGIN is never flagged.
            if (StoredProgramRegex().IsMatch(stripped) && BeginRegex().IsMatch(stripped)
                && !EndsWithEndRegex().IsMatch(stripped))
            {
                // A trigger, procedure, function or event whose body uses ';' to end its
                // own statements needs a delimiter; without one trek cannot know where
                // the program ends and the first ';' inside its body cuts it off.
                diagnostics.Add(new LintDiagnostic(
                    LintSeverity.Warning,
                    "This stored program's body ends at its first ';'. Set a delimiter around it, as the mysql client needs:\n  DELIMITER //\n  CREATE PROCEDURE ... BEGIN ...; ...; END //\n  DELIMITER ;",
                    line, "TREK005"));
            }
        }

        // OrderBy is stable, so diagnostics on the same line keep the order in which they were
        // checked.
        return diagnostics.OrderBy(d => d.Line).ToList();
    }

    private static string StripComments(string sql) => CommentRegex().Replace(sql, " ").Trim();

    private static int LeadingLines(string sql)
    {
        var match = LeadingCommentRegex().Match(sql);
        return match.Success ? match.Value.Count(c => c == '\n') : 0;
    }

    private static string Collapse(string text) => WhitespaceRegex().Replace(text.Trim(), " ");

    [GeneratedRegex(@"(?:--\s|#)[^\n]*|/\*(?!!).*?\*/", RegexOptions.Singleline)]
    private static partial Regex CommentRegex();

    /// <summary>
    /// Anchored at the start, a line comment counts only when a newline ends it.
    /// </summary>
    [GeneratedRegex(@"\A(?:\s+|(?:--\s|#)[^\n]*\n|/\*(?!!).*?\*/)*", RegexOptions.Singleline)]
    private static partial Regex LeadingCommentRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    [GeneratedRegex(@"\AUSE\s+\S", RegexOptions.IgnoreCase)]
    private static partial Regex UseRegex();

    [GeneratedRegex(@"\A(?:source\s+\S+|\\[.!a-zA-Z]\S*)", RegexOptions.IgnoreCase)]
    private static partial Regex ClientCommandRegex();

    [GeneratedRegex(@"\ACREATE\s+(?:OR\s+REPLACE\s+)?(?:DEFINER\s*=\s*\S+\s+)?(?:PROCEDURE|FUNCTION|TRIGGER|EVENT)\b", RegexOptions.IgnoreCase)]
    private static partial Regex StoredProgramRegex();

    [GeneratedRegex(@"\bBEGIN\b", RegexOptions.IgnoreCase)]
    private static partial Regex BeginRegex();

    /// <summary>
    /// Allows trailing whitespace after END, and \z requires that nothing else follows.
    /// </summary>
    [GeneratedRegex(@"\bEND\s*\z", RegexOptions.IgnoreCase)]
    private static partial Regex EndsWithEndRegex();
}
