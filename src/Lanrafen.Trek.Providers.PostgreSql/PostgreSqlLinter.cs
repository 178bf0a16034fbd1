using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Plan;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.PostgreSql;

/// <summary>
/// PostgreSQL script checks for statements that are certain to fail, or to leave the
/// change unusable, once the script runs.
///
/// Trek runs all of a change's scripts in one database transaction. PostgreSQL rejects
/// some statements inside a transaction block — CREATE DATABASE, VACUUM, CREATE INDEX
/// CONCURRENTLY and the rest — and reports the attempt only as "... cannot be executed
/// within a transaction block".
/// </summary>
/// <remarks>
/// <para><b>TREK005.</b> A problem found while splitting the script.</para>
/// <para><b>TREK001.</b> A statement that cannot run inside a transaction block.</para>
/// <para><b>TREK003.</b> A transaction-control statement. Trek owns the transaction, and
/// such a statement would end it.</para>
/// <para><b>TREK007.</b> <c>ALTER TYPE ... ADD VALUE</c>, whose value cannot be used until
/// the transaction commits.</para>
/// </remarks>
public sealed partial class PostgreSqlLinter : IScriptLinter
{
    private readonly PostgreSqlStatementSplitter splitter = new PostgreSqlStatementSplitter();

    public IReadOnlyList<LintDiagnostic> Lint(string script, LintContext context)
    {
        var diagnostics = new List<LintDiagnostic>();
        // A change runs in trek's transaction unless it carries the NoTransaction flag, and all
        // three statement checks below apply only in that case.
        var transactional = !context.Flags.HasFlag(ChangeFlags.NoTransaction);

        // Problems found by the splitter are reported as TREK005 warnings, and the batches it did
        // produce are still checked.
        var scan = splitter.Analyze(script);
        foreach (var (line, message) in scan.Problems)
        {
            diagnostics.Add(new LintDiagnostic(LintSeverity.Warning, message, line, "TREK005"));
        }

        foreach (var batch in scan.Batches)
        {
            // Comments are blanked and the result trimmed, so the \A anchors in the statement
            // regexes land on the batch's first keyword.
            var text = StripComments(batch.Text);
            // The splitter already starts a batch at its first keyword, past leading comments.
            var statementLine = batch.StartLine;

            // These refuse to run in a transaction at all. Left in a transactional
            // change they fail at apply time.
            if (transactional)
            {
                // Only the first match is reported, so a batch gives at most one TREK001.
                var match = NonTransactionalRegex().Match(text);
                if (match.Success)
                    diagnostics.Add(new LintDiagnostic(
                        LintSeverity.Warning,
                        $"{Collapse(match.Value)} cannot run inside a transaction block. Mark '{context.ChangeName}' with !notx in trek.plan and make the script safe to re-run.",
                        statementLine,
                        "TREK001"));
            }

            // Only reported where trek runs the change in its own transaction; a !notx
            // change may manage its own transactions.
            if (transactional)
            {
                // The matched keyword is upper-cased for the message whatever case the script
                // used.
                var match = TransactionControlRegex().Match(text);
                if (match.Success)
                    diagnostics.Add(new LintDiagnostic(
                        LintSeverity.Warning,
                        $"{Collapse(match.Value).ToUpperInvariant()} inside a change that trek already runs in a transaction would end trek's transaction. Remove it, or mark the change !notx if it manages its own transactions.",
                        statementLine,
                        "TREK003"));
            }

            // A value added with ALTER TYPE ... ADD VALUE cannot be used until the
            // transaction commits, so later statements in the same transactional
            // change that use it fail.
            if (transactional && EnumAddValueRegex().IsMatch(text))
            {
                diagnostics.Add(new LintDiagnostic(
                    LintSeverity.Info,
                    "A value added with ALTER TYPE ... ADD VALUE cannot be used until the transaction commits; statements later in this change that use it will fail. Put them in a later change.",
                    statementLine,
                    "TREK007"));
            }
        }

        // OrderBy is stable, so diagnostics on the same line keep their order: splitter problems
        // first, then TREK001, TREK003 and TREK007.
        return diagnostics.OrderBy(d => d.Line).ToList();
    }

    /// <summary>
    /// Comments, both <c>--</c> and <c>/* */</c>, are blanked before matching so a
    /// keyword inside a comment is not taken for a statement.
    /// </summary>
    private static string StripComments(string sql) => CommentRegex().Replace(sql, " ").Trim();

    private static string Collapse(string text) => WhitespaceRegex().Replace(text.Trim(), " ");

    [GeneratedRegex(@"--[^\n]*|/\*.*?\*/", RegexOptions.Singleline)]
    private static partial Regex CommentRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    /// <summary>
    /// Only the start of the batch is tested, so only its first statement counts. The [^;]* keeps
    /// REINDEX ... CONCURRENTLY and ALTER DATABASE ... SET TABLESPACE within that one statement.
    /// </summary>
    [GeneratedRegex(@"\A(?:CREATE\s+(?:UNIQUE\s+)?INDEX\s+CONCURRENTLY|DROP\s+INDEX\s+CONCURRENTLY|REINDEX\b[^;]*\bCONCURRENTLY|VACUUM|CREATE\s+DATABASE|DROP\s+DATABASE|ALTER\s+SYSTEM|CREATE\s+TABLESPACE|DROP\s+TABLESPACE|CREATE\s+SUBSCRIPTION|DROP\s+SUBSCRIPTION|ALTER\s+DATABASE\b[^;]*\bSET\s+TABLESPACE)\b", RegexOptions.IgnoreCase)]
    private static partial Regex NonTransactionalRegex();

    // END and ABORT are PostgreSQL aliases for COMMIT and ROLLBACK, so they end trek's
    // transaction just the same. ROLLBACK TO SAVEPOINT does not, and neither does
    // ROLLBACK PREPARED. A keyword followed by a dollar quote is not a statement of
    // its own.
    [GeneratedRegex(@"\A(?:BEGIN|START\s+TRANSACTION|COMMIT|END|ABORT|ROLLBACK(?!\s+TO\b)(?!\s+PREPARED\b))\b(?!\s*;?\s*\$)", RegexOptions.IgnoreCase)]
    private static partial Regex TransactionControlRegex();

    // The new value is usable only once the change's transaction has committed, so a
    // later change is the place for the statements that use it.
    [GeneratedRegex(@"\AALTER\s+TYPE\b[^;]*\bADD\s+VALUE\b", RegexOptions.IgnoreCase)]
    private static partial Regex EnumAddValueRegex();
}
