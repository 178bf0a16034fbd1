using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.MySql;

/// <summary>
/// Splits MySQL and MariaDB scripts into statements the way the <c>mysql</c> client does: each ends at the
/// current delimiter (<c>;</c> unless a <c>DELIMITER</c> line changes it), and quoted strings, quoted
/// identifiers and comments hide the delimiter. The delimiter itself is not part of the statement.
/// </summary>
public sealed class MySqlStatementSplitter : IScriptParser
{
    /// <summary>Splits a migration script into executable batches.</summary>
    public IReadOnlyList<ScriptBatch> Split(string script) => Analyze(script).Batches;

    /// <summary>
    /// Returns the statements in script order with their 1-based start lines. A statement's text starts at
    /// its first non-blank character, so comments before it are kept and counted from its start line; a
    /// piece holding nothing but comments is no statement.
    /// </summary>
    internal ScanResult Analyze(string script)
    {
        var batches = new List<ScriptBatch>();
        var delimiter = ";";
        var line = 1;
        var startLine = 0;
        var start = -1;
        var hasCode = false;
        var i = 0;

        void Flush(int end)
        {
            if (start >= 0 && hasCode)
            {
                var text = script[start..end].TrimEnd();
                if (text.Length > 0)
                {
                    batches.Add(new ScriptBatch(text, startLine));
                }
            }

            start = -1;
            hasCode = false;
        }

        // Moves to position to, counting the newlines passed.
        void Advance(int to)
        {
            for (; i < to && i < script.Length; i++)
            {
                if (script[i] == '\n') line++;
            }
        }

        while (i < script.Length)
        {
            var c = script[i];

            // DELIMITER is a client command: the client reads it only at the start of a line, and
            // only between statements. The rest of the line (up to blanks) is the new delimiter.
            if (!hasCode && AtLineStart(script, i) && IsWord(script, i, "DELIMITER")
                && i + 9 < script.Length && script[i + 9] is ' ' or '\t')
            {
                var lineEnd = script.IndexOf('\n', i);
                lineEnd = lineEnd < 0 ? script.Length : lineEnd;
                var value = script[(i + 9)..lineEnd].Trim();
                var blank = value.IndexOfAny([' ', '\t']);
                if (blank >= 0) value = value[..blank];
                if (value.Length > 0)
                {
                    // Comments gathered before the command belong to no statement.
                    start = -1;
                    delimiter = value;
                    Advance(lineEnd);
                    continue;
                }
            }

            if (string.CompareOrdinal(script, i, delimiter, 0, delimiter.Length) == 0)
            {
                Flush(i);
                Advance(i + delimiter.Length);
                continue;
            }

            if (char.IsWhiteSpace(c))
            {
                Advance(i + 1);
                continue;
            }

            if (start < 0)
            {
                start = i;
                startLine = line;
            }

            var next = i + 1 < script.Length ? script[i + 1] : '\0';

            // '-- ' comments need a blank (or the end of the line) after the dashes; '#' runs to the
            // end of the line too.
            if (c == '#' || (c == '-' && next == '-' && (i + 2 >= script.Length || char.IsWhiteSpace(script[i + 2]))))
            {
                var lineEnd = script.IndexOf('\n', i);
                Advance(lineEnd < 0 ? script.Length : lineEnd);
                continue;
            }

            if (c == '/' && next == '*')
            {
                // '/*! ... */' and '/*+ ... */' are read by the server, so they count as code; a plain
                // comment does not.
                if (i + 2 < script.Length && script[i + 2] is '!' or '+')
                {
                    hasCode = true;
                }

                var close = script.IndexOf("*/", i + 2, StringComparison.Ordinal);
                Advance(close < 0 ? script.Length : close + 2);
                continue;
            }

            hasCode = true;

            if (c is '\'' or '"' or '`')
            {
                Advance(QuoteEnd(script, i));
                continue;
            }

            Advance(i + 1);
        }

        Flush(script.Length);
        return new ScanResult(batches);
    }

    /// <summary>
    /// The position after the literal or quoted identifier that opens at i. A doubled quote stays inside;
    /// in strings a backslash escapes the next character, in backtick identifiers it does not.
    /// </summary>
    private static int QuoteEnd(string s, int i)
    {
        var quote = s[i];
        var j = i + 1;
        while (j < s.Length)
        {
            if (s[j] == '\\' && quote != '`')
            {
                j += 2;
                continue;
            }

            if (s[j] == quote)
            {
                if (j + 1 < s.Length && s[j + 1] == quote)
                {
                    j += 2;
                    continue;
                }

                return j + 1;
            }

            j++;
        }

        return s.Length;
    }

    private static bool IsWord(string s, int i, string word) =>
        string.Compare(s, i, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) == 0;

    /// <summary>True when only blanks lie between the previous newline (or the start) and position i.</summary>
    private static bool AtLineStart(string s, int i)
    {
        for (var j = i - 1; j >= 0 && s[j] != '\n'; j--)
        {
            if (!char.IsWhiteSpace(s[j]))
            {
                return false;
            }
        }

        return true;
    }

    internal sealed record ScanResult(IReadOnlyList<ScriptBatch> Batches);
}
