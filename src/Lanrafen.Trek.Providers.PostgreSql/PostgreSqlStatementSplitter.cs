using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.PostgreSql;

/// <summary>
/// Splits PostgreSQL scripts (psql dialect) into batches.
///
/// Dollar-quoted bodies ($$ ... $$, $fn$ ... $fn$), string literals, comments, and
/// nested block comments are recognized so their semicolons do not end a batch, and
/// psql metacommands are honored: variables expand and may be tested, output commands
/// (\echo, \qecho, \warn) become notices, conditional blocks (\if/\elif/\else/\endif)
/// are supported, and commands that would leave the database, fetch input, or manage
/// output files, connections, or results produce clear translated errors.
/// </summary>
public sealed partial class PostgreSqlStatementSplitter : IScriptParser
{
    /// <summary>
    /// psql include commands (\ir, \include, \include_relative, \i) are expanded by the
    /// project loader before splitting. A stray one here is an error.
    /// </summary>
    public bool ExpandsText => true;

    /// <summary>
    /// Splits a script into batches.
    ///
    /// Variables and substitution:
    /// - `:name` expands to the value of `name`. `:'name'` expands to a quoted string
    ///   literal; `:"name"` to a quoted identifier. An undefined variable is left
    ///   unchanged.
    /// - `:{?name}` expands to TRUE when `name` is defined and to FALSE otherwise.
    ///
    /// Comments:
    /// - `--` comments run to the end of the line.
    /// - `/* ... */` comments nest, as by SQL.
    ///
    /// String and other literals:
    /// - Single- and double-quoted literals, dollar-quoted ($tag$ .. $tag$) bodies,
    ///   and nested block comments all have their semicolons contained.
    /// - Doubled delimiters escape, as by SQL. E'' strings take backslash escapes.
    ///
    /// Metacommands (lines beginning with `\`):
    /// - `\set name [value...]` sets a variable to its remaining arguments, concatenated
    ///   (empty when absent). `\unset name` deletes one. `\getenv name ENVVAR`
    ///   copies an environment variable or deletes the variable when it isn't set.
    ///   The name must begin with a letter or underscore and may contain
    ///   only letters, underscores, and digits.
    /// - `\echo text` (and `\qecho`, `\warn`) becomes a batch that raises the text as
    ///   a notice; a leading `-n` is dropped.
    /// - `\if boolean` (and `\elif`, `\else`, `\endif`) keep or drop the statements
    ///   inside. A condition that isn't a boolean (true/false, on/off, yes/no,
    ///   1/0) is a translated error.
    /// - `\g` runs the buffered statement; `\g` with an argument is a translated error.
    /// - `\reset` clears the buffer without running it.
    /// - `\gexec` ends the batch and marks its results to be executed. `\gset`,
    ///   `\gdesc`, `\crosstabview`, and `\watch` end the batch and are translated errors.
    /// - Display, describe, and help commands are ignored.
    /// - Other psql commands are translated errors.
    ///
    /// Server-side input:
    /// - A batch ending in `COPY ... FROM STDIN` takes the lines after it, up to the
    ///   `\.` terminator, as its copy data.
    ///
    /// Returns the batches in order with 1-based line numbers.
    /// </summary>
    public IReadOnlyList<ScriptBatch> Split(string script)
        => Split(script, new Dictionary<string, string>());

    /// <summary>
    /// Variables created before the script starts; <c>:name</c> expands from them.
    /// </summary>
    public IReadOnlyList<ScriptBatch> Split(string script, IReadOnlyDictionary<string, string> variables)
    {
        // Normalize newlines so line numbers and copy data stay in their lines.
        var result = new Scanner(Lf(script), variables, lint: false).Run();
        // Only the first problem is thrown; Analyze returns them all.
        if (result.Problems.Count > 0)
        {
            var (line, message) = result.Problems[0];
            throw new MigrationException($"line {line}: {message}");
        }

        return result.Batches;
    }

    /// <summary>
    /// Scans a script without evaluating conditions, so every branch is checked, and
    /// returns all problems instead of throwing.
    /// </summary>
    internal ScanResult Analyze(string script)
        => new Scanner(Lf(script), new Dictionary<string, string>(), lint: true).Run();

    private static string Lf(string script)
        => script.Replace("\r\n", "\n", StringComparison.Ordinal);

    /// <summary>
    /// The script is scanned as given, without newline normalization, so offsets refer to the
    /// caller's text.
    /// </summary>
    internal static IReadOnlyList<(int Start, int End, int Line)> MetaCommands(string script)
        => new Scanner(script, new Dictionary<string, string>(), lint: true).Run().Metas;

    internal sealed record ScanResult(IReadOnlyList<ScriptBatch> Batches, IReadOnlyList<(int Line, string Message)> Problems, IReadOnlyList<(int Start, int End, int Line)> Metas);

    private sealed class Scanner(string s, IReadOnlyDictionary<string, string> initial, bool lint)
    {
        private readonly Dictionary<string, string> vars = new(initial, StringComparer.Ordinal);
        private readonly List<ScriptBatch> batches = [];
        private readonly List<(int Line, string Message)> problems = [];
        private readonly List<(int Start, int End, int Line)> metas = [];
        private readonly Stack<(bool Active, bool Taken, bool HasElse)> conditions = new();
        private readonly StringBuilder current = new();
        private int i, line = 1, startLine;
        private bool hasCode;

        // In lint mode every branch of a condition is scanned.
        private bool Active => lint || conditions.All(c => c.Active);

        public ScanResult Run()
        {
            while (i < s.Length)
            {
                var ch = s[i];
                var next = i + 1 < s.Length ? s[i + 1] : '\0';

                if (ch == '\\')
                {
                    Meta();

                    continue;
                }

                if (ch == '-' && next == '-')
                {
                    var end = s.IndexOf('\n', i);
                    Take((end < 0 ? s.Length : end) - i);

                    continue;
                }

                if (ch == '/' && next == '*')
                {
                    var depth = 0;
                    do
                    {
                        if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '*')
                        {
                            depth++;
                            Take(2);
                        }
                        else if (s[i] == '*' && i + 1 < s.Length && s[i + 1] == '/')
                        {
                            depth--;
                            Take(2);
                        }
                        else
                            Take(1);
                    } while (depth > 0 && i < s.Length);

                    continue;
                }

                if (char.IsWhiteSpace(ch))
                {
                    Take(1);

                    continue;
                }

                if (ch == ';')
                {
                    Take(1);
                    Flush(false);

                    continue;
                }

                // Whitespace and comments before the first code do not set the batch start line,
                // so startLine points at the first real token.
                Code();

                // E'' is recognized only when E stands alone, so a name ending in e before a quote
                // does not enable backslash escapes.
                if (ch == '\'')
                {
                    // E'' strings take backslash escapes; other strings take them
                    // literally.
                    var escapes = i > 0 && (s[i - 1] is 'E' or 'e') && (i < 2 || !IsIdentifierChar(s[i - 2]));
                    Take(1);

                    while (i < s.Length)
                    {
                        // Take(2) keeps an escaped quote (\') from closing the string; in ordinary
                        // strings a backslash is literal and '' is the only escape.
                        if (escapes && s[i] == '\\')
                            Take(2);
                        else if (s[i] == '\'' && i + 1 < s.Length && s[i + 1] == '\'')
                            Take(2);
                        else
                        {
                            if (s[i] == '\'')
                            {
                                Take(1);

                                break;
                            }

                            Take(1);
                        }
                    }

                    continue;
                }

                if (ch == '"')
                {
                    Take(1);

                    while (i < s.Length)
                    {
                        if (s[i] == '"' && i + 1 < s.Length && s[i + 1] == '"')
                            Take(2);
                        else
                        {
                            if (s[i] == '"')
                            {
                                Take(1);

                                break;
                            }

                            Take(1);
                        }
                    }

                    continue;
                }

                // A '$' right after an identifier character is part of a name (e.g. a$b), not the
                // start of a dollar quote. An unterminated dollar body runs to the end of the
                // script.
                if (ch == '$' && (i == 0 || !IsIdentifierChar(s[i - 1])))
                {
                    var tag = DollarTag(s, i);
                    if (tag is not null)
                    {
                        var end = s.IndexOf(tag, i + tag.Length, StringComparison.Ordinal);
                        Take((end < 0 ? s.Length : end + tag.Length) - i);

                        continue;
                    }
                }

                // A double colon is a PostgreSQL cast (x::int), so neither colon of "::" may start
                // a variable; checking both neighbours keeps :: out of interpolation.
                if (ch == ':' && next != ':' && (i == 0 || s[i - 1] != ':') && Interpolate())
                    continue;

                Take(1);
            }

            // The final flush emits a trailing statement without a semicolon.
            Flush(false);

            // An unclosed \if is reported at the last line of the script.
            if (conditions.Count > 0)
                Problem(line, "\\if without \\endif.");

            return new(batches, problems, metas);
        }

        // The first bit of code of a batch; its comments were already taken.
        private void Code()
        {
            if (!hasCode)
            {
                hasCode = true;
                startLine = line;
            }
        }

        // Consume exactly `count` characters, keeping the line counter accurate,
        // into the buffer.
        private void Take(int count)
        {
            for (var n = 0; n < count && i < s.Length; n++)
            {
                if (s[i] == '\n')
                    line++;

                current.Append(s[i]);
                i++;
            }
        }

        // Ends the buffered batch; executeResults marks a \gexec batch.
        private void Flush(bool executeResults)
        {
            // Comments are blanked first so a commented-out FROM STDIN does not make the following
            // lines be read as copy data.
            bool HasCopyData(string sql)
                => CopyFromStdinRegex().IsMatch(CommentRegex().Replace(sql, " "));

            var sql = current.ToString().Trim();
            var emit = hasCode && Active;
            var at = startLine;

            current.Clear();
            hasCode = false;
            startLine = 0;

            // The copy data must be consumed even when the batch is dropped or empty; otherwise
            // its lines would be scanned as SQL and their semicolons would split batches.
            if (!emit)
            {
                // A dropped batch still consumes its copy data.
                if (HasCopyData(sql))
                    ReadCopyData();

                return;
            }

            var batch = new ScriptBatch(sql, at) { ExecuteResults = executeResults };

            if (HasCopyData(sql))
                batch = batch with { CopyData = ReadCopyData() };

            batches.Add(batch);
        }

        // Read lines from i (just after the statement's semicolon) up to the \.
        // terminator, returning the data between, newline-joined (input without a
        // terminator ends at the script end).
        private string ReadCopyData()
        {
            // Skip the rest of the statement's line, unless a metacommand line was already consumed.
            var atLineStart = i > 0 && s[i - 1] == '\n';
            var nl = atLineStart ? i - 1 : s.IndexOf('\n', i);
            if (nl < 0)
            {
                i = s.Length;

                return string.Empty;
            }

            i = nl + 1;
            if (!atLineStart)
                line++;

            var data = new StringBuilder();

            while (i < s.Length)
            {
                var end = s.IndexOf('\n', i);
                var text = end < 0 ? s[i..] : s[i..end];
                i = end < 0 ? s.Length : end + 1;
                line++;

                // The terminator must be alone on its line; the data keeps a trailing newline per
                // line, so three rows give "a\nb\nc\n". Without a terminator everything up to the
                // script end becomes data.
                if (text.TrimEnd('\r') == "\\.")
                    break;

                data.Append(text).Append('\n');
            }

            return data.ToString();
        }

        // :name, :'name', :"name", :{?name} — returns false when the colon isn't a
        // defined variable, in which case the caller keeps the one character.
        private bool Interpolate()
        {
            // Match at i is anchored by the Index check because Regex.Match(s, i) may find a later
            // match.
            var match = VariableRegex().Match(s, i);
            if (!match.Success || match.Index != i)
                return false;

            var name = match.Groups["name"].Value;
            string text;

            // :{?name} is tested before lookup so it expands even when the variable is undefined.
            if (match.Groups["test"].Success)
                text = vars.ContainsKey(name) ? "TRUE" : "FALSE";
            else if (vars.TryGetValue(name, out var value))
                text = match.Groups["literal"].Success
                    ? QuoteLiteral(value)
                    : match.Groups["identifier"].Success ? QuoteIdentifier(value) : value;
            else
                return false;

            Code();
            current.Append(text);
            i += match.Length;

            return true;
        }

        // Metacommands: \set, \unset, \getenv change variables; \echo and its kin add
        // notice batches; the \if family works on the condition stack, where one false
        // level makes everything inside inert; \g and \gexec end the buffered batch;
        // everything that would leave the database, fetch input, manage output,
        // connections, or state, or just isn't supported, becomes a translated error.
        private void Meta()
        {
            var start = i;
            var eol = s.IndexOf('\n', i);
            // A metacommand runs to the end of its line and is always removed from the batch text;
            // the line counter advances past its newline here, since Take is not used.
            var text = (eol < 0 ? s[i..] : s[i..eol]).TrimEnd('\r').Trim();
            var where = line;
            // Each metacommand's character span and line is recorded, even inside dropped
            // branches, for MetaCommands.
            metas.Add((start, eol < 0 ? s.Length : eol, where));
            i = eol < 0 ? s.Length : eol + 1;
            if (eol >= 0)
                line++;

            var commandMatch = CommandRegex().Match(text);
            var name = commandMatch.Groups["cmd"].Value;
            // Arguments are parsed before the branch state is checked, so backquote errors are
            // reported even in inactive branches.
            var arguments = Arguments(commandMatch.Groups["args"].Value, where);

            switch (name)
            {
                case "if":

                    // Lint mode doesn't evaluate conditions.
                    var active = Active && !lint && Condition(arguments, where);

                    // Taken is recorded only when the whole stack is active, so an \if nested
                    // inside a dropped block can never later let an \elif or \else through.
                    conditions.Push((Active && active, Active && active, false));

                    break;
                case "elif" or "else":

                    if (conditions.Count == 0)
                    {
                        Problem(where, $"\\{name} without \\if.");

                        break;
                    }

                    var branch = conditions.Pop();

                    if (branch.HasElse)
                        Problem(where, $"\\{name} after \\else.");

                    // A later branch is taken only when every enclosing level is active and no
                    // earlier branch of this \if was taken; Taken carries forward so \else after a
                    // taken \elif stays off. For \if false / \elif true / \else the levels are
                    // (false,false), (true,true), (false,true).
                    var take = conditions.All(c => c.Active) && !branch.Taken &&
                               (name is "else" || (!lint && Condition(arguments, where)));

                    conditions.Push((take, branch.Taken || take, name is "else"));

                    break;
                case "endif":

                    if (conditions.Count == 0)
                        Problem(where, "\\endif without \\if.");
                    else
                        conditions.Pop();

                    break;
                default:

                    // Commands other than the \if family are skipped entirely inside an inactive
                    // branch, so \set there never changes a variable and unsupported commands
                    // there raise nothing.
                    if (!Active)
                        break;

                    switch (name)
                    {
                        case "set":

                            if (arguments.Count > 0)
                            {
                                if (!NameRegex().IsMatch(arguments[0]))
                                {
                                    Problem(where, $"invalid variable name '{arguments[0]}'.");

                                    break;
                                }

                                // Remaining arguments are concatenated with no separator, as psql
                                // does: "\set x a b" gives "ab".
                                vars[arguments[0]] = string.Concat(arguments.Skip(1));
                            }

                            break;
                        case "unset":

                            foreach (var arg in arguments)
                                vars.Remove(arg);

                            break;
                        // \getenv with any other argument count falls through to the default and
                        // is reported as unsupported.
                        case "getenv" when arguments.Count == 2:

                            var value = Environment.GetEnvironmentVariable(arguments[1]);

                            if (value is not null)
                                vars[arguments[0]] = value;
                            else
                                vars.Remove(arguments[0]);

                            break;
                        case "qecho" or "echo"
                            or "warn":

                            var written = arguments.SkipWhile(a => a == "-n").ToList();

                            // The echo batch is added directly, ahead of any statement still
                            // buffered, and carries the metacommand's line. A leading run of -n
                            // arguments is dropped and the rest are joined by single spaces.
                            batches.Add(new(
                                $"DO $trek_echo$ BEGIN RAISE NOTICE '%', {QuoteLiteral(string.Join(' ', written))}; END $trek_echo$;",
                                where));

                            break;
                        case "gx" or "g" when arguments.Count == 0:

                            // \g runs the buffered statement; all other \g forms are
                            // reported below.
                            Flush(false);

                            break;
                        case "gexec":

                            // The batch's results are to be executed.
                            Flush(true);

                            break;
                        // \reset drops the buffered text without emitting it; startLine is reset
                        // by the next Code call since hasCode is cleared.
                        case "reset" or "r":

                            current.Clear();
                            hasCode = false;

                            break;
                        default:
                            if (Ignored.Contains(name) || (name.StartsWith('d') && DescribeRegex().IsMatch(name)))
                                break;

                            // \g and \gx reach this point only with arguments, because the earlier
                            // case takes the argument-free form.
                            if (name is "gset" or "g" or "gx" or "gdesc" or "crosstabview" or "watch")
                            {
                                // These psql commands act on the result of the query they follow,
                                // so run the statement buffered so far before reporting the
                                // error.
                                Flush(false);
                            }

                            var message = name switch
                            {
                                "copy" => "\\copy can only read a file or STDIN into a table (\\copy ... from 'file'); writing files on the client is not supported.",
                                "ir" or "include" or "include_relative" or "i" => $"\\{name} is expanded when the project loads; this script was split without it.",
                                "connect" or "c" => "\\connect would switch databases; trek deploys to the environment's database. Remove it.",

                                "gset" =>
                                    "\\gset sets variables from query results at run time; trek expands variables before running. Use a DO block or a SQL variable instead.",

                                "gx" or "g" => "\\g with an argument writes or pipes output; remove the argument.",
                                _ => $"\\{name} is not supported in trek scripts (it would {(Interactive.Contains(name) ? "ask for input or open an editor" : "act outside the database")}).",
                            };

                            Problem(where, message);

                            break;
                    }

                    break;
            }
        }

        // Metacommand arguments: whitespace separates; inside single quotes doubled
        // quotes and backslash escapes are taken, and the quotes are removed, so
        // `\set x 'a b'` puts `a b` in the variable. Defined variables substitute
        // where written; undefined ones are kept as text, and backquotes are errors.
        private List<string> Arguments(string text, int metaLine)
        {
            var result = new List<string>();
            int j = 0;

            while (j < text.Length)
            {
                while (j < text.Length && char.IsWhiteSpace(text[j]))
                    j++;

                if (j >= text.Length)
                    break;

                var word = new StringBuilder();

                while (j < text.Length && !char.IsWhiteSpace(text[j]))
                {
                    if (text[j] == '\'')
                    {
                        j++;

                        while (j < text.Length)
                        {
                            if (text[j] == '\'' && j + 1 < text.Length && text[j + 1] == '\'')
                            {
                                word.Append('\'');
                                j += 2;

                                continue;
                            }

                            if (text[j] == '\'')
                            {
                                j++;

                                break;
                            }

                            if (text[j] == '\\' && j + 1 < text.Length)
                            {
                                word.Append(text[j + 1] switch
                                {
                                    'n' => '\n',
                                    't' => '\t',
                                    var other => other,
                                });

                                j += 2;

                                continue;
                            }

                            word.Append(text[j]);
                            j++;
                        }

                        continue;
                    }

                    if (text[j] == '`')
                    {
                        // Shell substitution isn't supported.
                        Problem(metaLine, "backquoted shell commands are not supported.");
                        // Once a backquote is seen the rest of the line is discarded and only one
                        // problem is reported for it.
                        j = text.Length; // stop scanning this command's arguments

                        continue;
                    }

                    if (text[j] == ':')
                    {
                        // A defined variable, plain or quoted.
                        var variable = VariableRegex().Match(text, j);

                        // Defined variables expand where written; :{?name} is left for the next
                        // branch, and an undefined :name falls through to be kept as text.
                        if (variable?.Success == true && variable.Index == j &&
                            vars.TryGetValue(variable.Groups["name"].Value, out var existing) &&
                            !variable.Groups["test"].Success)
                        {
                            word.Append(variable.Groups["literal"].Success
                                ? QuoteLiteral(existing)
                                : variable.Groups["identifier"].Success
                                    ? QuoteIdentifier(existing)
                                    : existing);

                            j += variable.Length;

                            continue;
                        }
                    }

                    if (text[j] == ':')
                    {
                        // A :{?name} test expands to TRUE or FALSE.
                        var variable = VariableRegex().Match(text, j);

                        if (variable?.Success == true && variable.Index == j &&
                            variable.Groups["test"].Success)
                        {
                            word.Append(vars.ContainsKey(variable.Groups["name"].Value) ? "TRUE" : "FALSE");
                            j += variable.Length;

                            continue;
                        }
                    }

                    word.Append(text[j++]);
                }

                result.Add(word.ToString());
            }

            return result;
        }

        private bool Condition(List<string> args, int metaLine)
        {
            // Arguments are rejoined with single spaces, so a condition like "t r u e" becomes "t
            // r u e" and fails rather than being accepted.
            var text = string.Join(' ', args).Trim();

            if (TryBool(text, out var result))
                return result;

            Problem(metaLine, $"\\if needs a boolean (true/false, on/off, yes/no, 1/0); got '{text}'. Is the variable defined?");

            return false;
        }

        // Prefixes of true/yes and false/no are accepted, as are on/of/off and 1/0.
        private static bool TryBool(string value, out bool result)
        {
            // Any non-empty prefix counts: "t", "tr", "y" are true; "f", "n" are false. "o" alone
            // is neither, since on and off both begin with it.
            var lower = value.ToLowerInvariant();
            result = false;

            if (lower.Length == 0)
                return false;

            if ("true".StartsWith(lower, StringComparison.Ordinal) ||
                "yes".StartsWith(lower, StringComparison.Ordinal) || lower == "on" || lower == "1")
            {
                result = true;

                return true;
            }

            // On false, result stays false and the method reports whether the text was a
            // recognized false value.
            return "false".StartsWith(lower, StringComparison.Ordinal) ||
                   "no".StartsWith(lower, StringComparison.Ordinal) ||
                   lower is "off" or "of" or "0";
        }

        private void Problem(int at, string message)
            => problems.Add((at, message));
    }

    /// <summary>
    /// A value with a backslash becomes an E'' literal with doubled backslashes: a\b becomes
    /// E'a\\b'. Quotes are always doubled: it's becomes 'it''s'.
    /// </summary>
    public static string QuoteLiteral(string value)
        => value.Contains('\\', StringComparison.Ordinal)
            ? "E'" + value.Replace("\\", "\\\\", StringComparison.Ordinal)
                .Replace("'", "''", StringComparison.Ordinal) +
            "'"
            : "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>
    /// Doubled double quotes escape: a"b becomes "a""b".
    /// </summary>
    public static string QuoteIdentifier(string value)
        => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    // A delimiter tag at i: $$ or $tag$ (tag is identifier-like, no leading digit).
    private static string? DollarTag(string s, int i)
    {
        var j = i + 1;

        if (j < s.Length && s[j] == '$')
            return "$$";

        // A tag cannot begin with a digit, so $1 (a parameter) is not a dollar quote.
        if (j >= s.Length || !(char.IsLetter(s[j]) || s[j] == '_'))
            return null;

        while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_'))
            j++;

        // The tag includes both dollar signs, e.g. $fn$, so the search for the closing tag matches
        // the whole delimiter.
        return j < s.Length && s[j] == '$' ? s[i..(j + 1)] : null;
    }

    private static bool IsIdentifierChar(char c)
        => char.IsLetterOrDigit(c) || c == '$' || c == '_';

    // psql commands that only affect display, help, or the interactive session; they
    // are skipped.
    private static readonly HashSet<string> Ignored = new(StringComparer.Ordinal)
    {
        "timing",
        "pset",
        "x",
        "t",
        "a",
        "f",
        "H",
        "T",
        "C",
        "encoding",
        "conninfo",
        "l",
        "list",
        "z",
        "sf",
        "sv",
        "errverbose",
        "p",
        "print",
        "?",
        "h",
        "help",
        "s",
        "q",
        "quit",
    };

    // Commands that would ask for input or open an editor.
    private static readonly HashSet<string> Interactive = new(StringComparer.Ordinal)
    {
        "prompt",
        "password",
        "e",
        "edit",
        "ef",
        "ev",
        "watch",
    };

    [GeneratedRegex(
        @":(?:'(?<name>[A-Za-z_][A-Za-z0-9_]*)'(?<literal>)|""(?<name>[A-Za-z_][A-Za-z0-9_]*)""(?<identifier>)|\{\?(?<name>[A-Za-z_][A-Za-z0-9_]*)\}(?<test>)|(?<name>[A-Za-z_][A-Za-z0-9_]*))")]
    private static partial Regex VariableRegex();

    /// <summary>
    /// Only letters and underscores form a command name, so \d+ yields cmd "d" with "+..." as
    /// arguments; \!, \? and \; are single-character names.
    /// </summary>
    [GeneratedRegex(@"^\\(?<cmd>[A-Za-z_]+|[!?;])(?<args>.*)$", RegexOptions.Singleline)]
    private static partial Regex CommandRegex();

    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_]*$")]
    private static partial Regex NameRegex();

    /// <summary>
    /// Covers describe commands with letters and + modifiers, e.g. dt, dS+.
    /// </summary>
    [GeneratedRegex(@"^d[A-Za-z+]*$")]
    private static partial Regex DescribeRegex();

    // Comments, removed before looking for COPY ... FROM STDIN.
    [GeneratedRegex(@"--[^\n]*|/\*.*?\*/", RegexOptions.Singleline)]
    private static partial Regex CommentRegex();

    // A COPY ... FROM STDIN statement.
    [GeneratedRegex(@"\A\s*COPY\b[\s\S]*\bFROM\s+STDIN\b", RegexOptions.IgnoreCase)]
    private static partial Regex CopyFromStdinRegex();
}
