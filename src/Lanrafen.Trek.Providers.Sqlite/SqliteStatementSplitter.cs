/*
 * Cuts a SQLite script into one batch per statement by passing the class of each lexer token
 * through a fixed transition table. Semicolons inside a CREATE [TEMP] TRIGGER body therefore do
 * not end the batch until END; closes it. Analyze makes one pass, skipping dot commands at line
 * starts and recording them as problems with 1-based line numbers; Split keeps only the batches.
 */
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.Sqlite;

/// <summary>
/// Splits SQLite migration scripts into batches with a streaming state machine. Each statement is its own
/// batch, and a <c>CREATE TRIGGER</c> body is tracked as one batch (it contains semicolons).
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Major Code Smell", "S1541:Methods should not be too complex", Justification = "The state machine and its scanner are each a single transition loop; splitting them would obscure it.")]
public sealed class SqliteStatementSplitter : IScriptParser
{
    /// <summary>
    /// These numbers 0 to 7 also number the table's states, and state 1, equal to Ws, is the only
    /// statement boundary.
    /// </summary>
    private const int Semi = 0, Ws = 1, Other = 2, Explain = 3, Create = 4, Temp = 5, Trigger = 6, End = 7;

    /// <summary>
    /// Rows are the current state and columns the class of the next token: 2 is a plain statement,
    /// 3 after EXPLAIN, 4 after CREATE, 5 a trigger body, 6 after a semicolon in a body, 7 after
    /// END. For CREATE TRIGGER t ... BEGIN SELECT 1; END; the path runs 4, 5, then 6 at the inner
    /// semicolon, 7 at END, and 1 at the last semicolon.
    /// </summary>
    private static readonly int[,] Transitions =
    {
        { 1, 0, 2, 3, 4, 2, 2, 2 },
        { 1, 1, 2, 3, 4, 2, 2, 2 },
        { 1, 2, 2, 2, 2, 2, 2, 2 },
        { 1, 3, 3, 2, 4, 2, 2, 2 },
        { 1, 4, 2, 2, 2, 4, 5, 2 },
        { 6, 5, 5, 5, 5, 5, 5, 5 },
        { 6, 6, 5, 5, 5, 5, 5, 7 },
        { 1, 7, 5, 5, 5, 5, 5, 5 },
    };

    /// <summary>Splits a migration script into executable batches.</summary>
    public IReadOnlyList<ScriptBatch> Split(string script) => Analyze(script).Batches;

    internal ScanResult Analyze(string script)
    {
        var batches = new List<ScriptBatch>();
        var problems = new List<(int, string)>();
        var lineStarts = LineStarts(script);

        int state = 0;
        int start = -1;
        int i = 0;
        while (i < script.Length)
        {
            // A dot command at the start of a line is sqlite3-shell, not SQL: skip and report.
            if (start < 0 && script[i] == '.' && AtLineStart(script, i))
            {
                // Dot commands are only checked between statements. The skip stops before the
                // newline, and the message names only the command's first word.
                int lineEnd = script.IndexOf('\n', i);
                lineEnd = lineEnd < 0 ? script.Length : lineEnd;
                string command = script[i..lineEnd].Trim();
                problems.Add((Line(lineStarts, i), $"'{command.Split(' ', 2)[0]}' is a sqlite3 shell command, not SQL; trek cannot run it. Remove it (put the SQL it would run in the script instead)."));
                i = lineEnd;
                continue;
            }

            Token token = SqliteLexer.Next(script, i);
            int cls = Classify(script, token);
            state = Transitions[state, cls];

            // A batch begins at its first non-trivia token, so leading whitespace is dropped.
            if (cls != Ws && start < 0)
            {
                start = token.Start;
            }

            if (cls == Semi && state == Ws)
            {
                // A lone ';' starts and ends at the same token, so it gives no batch; any other
                // batch keeps its semicolon.
                if (start >= 0 && start < token.Start)
                {
                    batches.Add(new ScriptBatch(script[start..token.End], Line(lineStarts, start), 1));
                }

                start = -1;
            }

            i = token.End;
        }

        // Text with no closing boundary becomes one final batch, such as a last statement without
        // a semicolon or a trigger missing END;.
        if (start >= 0)
        {
            string tail = script[start..].TrimEnd();
            if (tail.Length > 0 && tail != ";")
            {
                batches.Add(new ScriptBatch(tail, Line(lineStarts, start), 1));
            }
        }

        return new ScanResult(batches, problems);
    }

    private static int Classify(string s, Token t)
    {
        if (t.IsTrivia)
        {
            return Ws;
        }

        if (t.Kind == TokenKind.Punctuation && s[t.Start] == ';')
        {
            return Semi;
        }

        if (t.Kind != TokenKind.Word)
        {
            return Other;
        }

        if (SqliteLexer.IsWord(s, t, "EXPLAIN"))
        {
            return Explain;
        }

        if (SqliteLexer.IsWord(s, t, "CREATE"))
        {
            return Create;
        }

        if (SqliteLexer.IsWord(s, t, "TEMP") || SqliteLexer.IsWord(s, t, "TEMPORARY"))
        {
            return Temp;
        }

        if (SqliteLexer.IsWord(s, t, "TRIGGER"))
        {
            return Trigger;
        }

        if (SqliteLexer.IsWord(s, t, "END"))
        {
            return End;
        }

        return Other;
    }

    private static bool AtLineStart(string s, int i)
    {
        for (int j = i - 1; j >= 0 && s[j] != '\n'; j--)
        {
            if (!char.IsWhiteSpace(s[j]))
            {
                return false;
            }
        }

        return true;
    }

    private static List<int> LineStarts(string s)
    {
        var starts = new List<int> { 0 };
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '\n')
            {
                starts.Add(i + 1);
            }
        }

        return starts;
    }

    private static int Line(List<int> starts, int position)
    {
        int idx = starts.BinarySearch(position);
        return (idx >= 0 ? idx : ~idx - 1) + 1;
    }

    internal sealed record ScanResult(IReadOnlyList<ScriptBatch> Batches, IReadOnlyList<(int Line, string Message)> Problems);
}
