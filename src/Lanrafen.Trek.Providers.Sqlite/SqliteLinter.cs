using Lanrafen.Trek.Core.Plan;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.Sqlite;

/// <summary>
/// SQLite script checks for statements that are certain to fail once the script runs.
/// </summary>
/// <remarks>
/// <para><b>TREK005.</b> A sqlite3 shell dot command, found while splitting the script.</para>
/// <para><b>TREK001.</b> <c>VACUUM</c> or <c>ATTACH</c>, which SQLite refuses inside a transaction.</para>
/// <para><b>TREK003.</b> A transaction-control statement. Trek owns the transaction, and such a statement
/// would end it.</para>
/// <para><b>TREK006.</b> A statement newer than <c>sqlite.minVersion</c>: <c>ALTER TABLE ... DROP COLUMN</c>
/// before 3.35.</para>
/// </remarks>
public sealed class SqliteLinter : IScriptLinter
{
    private readonly SqliteStatementSplitter splitter = new();
    private readonly SqliteOptions options;

    public SqliteLinter(SqliteOptions options) => this.options = options;

    public IReadOnlyList<LintDiagnostic> Lint(string script, LintContext context)
    {
        var diagnostics = new List<LintDiagnostic>();
        var transactional = !context.Flags.HasFlag(ChangeFlags.NoTransaction);
        var scan = splitter.Analyze(script);
        foreach (var (line, message) in scan.Problems)
            diagnostics.Add(new LintDiagnostic(LintSeverity.Warning, message, line, "TREK005"));

        foreach (var batch in scan.Batches)
        {
            // A batch starts at its first keyword, so its start line is the statement's.
            string text = batch.Text;
            List<Token> tokens = SqliteLexer.Tokenize(text).Where(t => !t.IsTrivia).ToList();
            bool Is(int i, string word) => i < tokens.Count && SqliteLexer.IsWord(text, tokens[i], word);

            if (transactional && (Is(0, "VACUUM") || Is(0, "ATTACH")))
                diagnostics.Add(new LintDiagnostic(
                    LintSeverity.Warning,
                    $"{text.Substring(tokens[0].Start, tokens[0].Length).ToUpperInvariant()} cannot run inside a transaction. Mark '{context.ChangeName}' with !notx in trek.plan and make the script safe to re-run.",
                    batch.StartLine,
                    "TREK001"));

            // ROLLBACK [TRANSACTION] TO a savepoint keeps the transaction open.
            if (transactional && (Is(0, "BEGIN") || Is(0, "COMMIT") || Is(0, "END")
                || (Is(0, "ROLLBACK") && !Is(1, "TO") && !Is(2, "TO"))))
                diagnostics.Add(new LintDiagnostic(
                    LintSeverity.Warning,
                    $"{text.Substring(tokens[0].Start, tokens[0].Length).ToUpperInvariant()} inside a change that trek already runs in a transaction would end trek's transaction. Remove it, or mark the change !notx if it manages its own transactions.",
                    batch.StartLine,
                    "TREK003"));

            if (!options.Supports(SqliteOptions.DropColumn) && Is(0, "ALTER") && Is(1, "TABLE")
                && tokens.Any(t => SqliteLexer.IsWord(text, t, "DROP")))
                diagnostics.Add(new LintDiagnostic(
                    LintSeverity.Warning,
                    $"ALTER TABLE ... DROP COLUMN needs SQLite {SqliteOptions.DropColumn}, newer than sqlite.minVersion ({options.MinVersion}): rebuild the table without the column, or raise sqlite.minVersion.",
                    batch.StartLine,
                    "TREK006"));
        }

        return diagnostics.OrderBy(d => d.Line).ToList();
    }
}
