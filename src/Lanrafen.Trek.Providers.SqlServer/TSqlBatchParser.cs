using System.Globalization;
using System.Text;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.SqlServer;

/// <summary>
/// Splits T-SQL into batches at bare <c>GO</c> separator lines.
/// <c>GO</c> is a behaviour of the client tools, not of SQL Server, so lanrafen
/// splits on it itself.
/// </summary>
/// <remarks>
/// Comments, strings and bracketed identifiers are skipped while scanning, so a
/// <c>GO</c> inside any of them never splits a batch. Nested block comments are
/// handled; everything else is single-pass.
/// </remarks>
public sealed class TSqlBatchParser : IScriptParser
{
    /// <summary>
    /// Each batch keeps the 1-based line where it starts, and the repeat count from the GO that
    /// closes it. The last batch, which has no separator, repeats once.
    /// </summary>
    public IReadOnlyList<ScriptBatch> Split(string script)
    {
        var batches = new List<ScriptBatch>();
        var current = new StringBuilder();
        int startLine = 1, commentDepth = 0;
        bool inString = false, inBracket = false;

        // CRLF is normalised so a stray '\r' never reaches the separator test or the batch text.
        var lines = script.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // A GO line is only a separator when it lies outside any comment, string or bracket
            // that was left open on an earlier line.
            if (commentDepth == 0 && !inString && !inBracket && TryParseSeparator(line, out var repeat))
            {
                Add(batches, current, startLine, repeat);
                current.Clear();
                startLine = i + 2;            // separator occupies line i+1, next line starts the batch
                continue;
            }

            Scan(line, ref commentDepth, ref inString, ref inBracket);
            current.Append(line);
            // Lines are rejoined with '\n'; the last line gets none, so no extra newline is added
            // at the end.
            if (i < lines.Length - 1) current.Append('\n');
        }

        Add(batches, current, startLine, 1);
        return batches;

        static void Add(List<ScriptBatch> batches, StringBuilder text, int startLine, int repeat)
        {
            var sql = text.ToString();
            // Whitespace-only batches, such as text between two adjacent GOs, are dropped.
            // Surrounding blank lines are trimmed, but startLine is not moved for leading blank
            // lines.
            if (!string.IsNullOrWhiteSpace(sql)) batches.Add(new ScriptBatch(sql.Trim('\n'), startLine, repeat));
        }
    }

    /// <summary>A bare <c>GO</c> (case-insensitive), optionally followed by a repeat count; nothing else on the line.</summary>
    private static bool TryParseSeparator(string line, out int repeat)
    {
        repeat = 1;
        var trimmed = line.Trim();
        // GO must start the (trimmed) line; a trailing -- comment is allowed.
        var commentAt = trimmed.IndexOf("--", StringComparison.Ordinal);
        // A -- marker anywhere on the trimmed line is treated as the start of a comment.
        if (commentAt >= 0) trimmed = trimmed[..commentAt].TrimEnd();

        // "GOTO x" starts with GO, but the remainder is not a number, so it is rejected below.
        if (trimmed.Length < 2 || !trimmed.StartsWith("GO", StringComparison.OrdinalIgnoreCase)) return false;
        var rest = trimmed[2..].Trim();
        if (rest.Length == 0) return true;
        // NumberStyles.None takes digits only; "GO 0", "GO -1" and "GO 1x" are not separators and
        // stay in the batch text.
        return int.TryParse(rest, NumberStyles.None, CultureInfo.InvariantCulture, out repeat) && repeat > 0;
    }

    /// <summary>
    /// State carries across lines, so a multi-line string or comment keeps a later GO line inside
    /// the batch.
    /// </summary>
    private static void Scan(string line, ref int commentDepth, ref bool inString, ref bool inBracket)
    {
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i], n = i + 1 < line.Length ? line[i + 1] : '\0';

            if (commentDepth > 0)
            {
                if (c == '/' && n == '*') { commentDepth++; i++; }
                else if (c == '*' && n == '/') { commentDepth--; i++; }
                continue;
            }
            if (inString)
            {
                // A doubled quote is an escaped quote and keeps the string open; the same rule
                // applies to ]] inside brackets.
                if (c == '\'') { if (n == '\'') i++; else inString = false; }
                continue;
            }
            if (inBracket)
            {
                if (c == ']') { if (n == ']') i++; else inBracket = false; }
                continue;
            }

            switch (c)
            {
                // Inside strings, brackets or block comments this case is never reached, so "--"
                // there does not end scanning.
                case '-' when n == '-': return;                 // line comment: ignore the rest
                case '/' when n == '*': commentDepth = 1; i++; break;
                case '\'': inString = true; break;
                case '[': inBracket = true; break;
            }
        }
    }
}
