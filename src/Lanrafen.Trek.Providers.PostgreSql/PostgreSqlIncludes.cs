using System.Text;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.PostgreSql;

/// <summary>
/// Inlines psql included scripts (<c>\i</c>, <c>\ir</c>) and data loads from
/// files (<c>\copy … from</c>) into the script.
///
/// Meta-commands are located by the statement splitter, so a <c>\i</c> inside
/// a string, comment or dollar quote is text, not a command.
/// <c>\copy … from program …</c> is rejected by name.
/// </summary>
public sealed partial class PostgreSqlIncludes : IScriptIncludes
{
    private const int MaxDepth = 16;

    public string Expand(string script, string scriptPath, string projectRoot, ISet<string> included) =>
        Expand(script, Path.GetFullPath(scriptPath), Path.GetFullPath(projectRoot), included, []);

    private static string Expand(string script, string scriptPath, string root, ISet<string> included, List<string> stack)
    {
        IReadOnlyList<(int Start, int DirectiveEnd, int Line)> commands = PostgreSqlStatementSplitter.MetaCommands(script);
        if (commands.Count == 0)
        {
            return script;
        }

        StringBuilder sb = new();
        int consumed = 0;
        foreach ((int start, int directiveEnd, int line) in commands)
        {
            string directive = script[start..directiveEnd].TrimEnd('\r').Trim();
            string? replacement = null;

            Match include = IncludeRegex().Match(directive);
            if (include.Success)
            {
                // \ir (include_relative) resolves against the including script's folder,
                // \i against the project root.
                bool relativeToScript = include.Groups["cmd"].Value is "ir" or "include_relative";
                string path = Resolve(Unquote(include.Groups["path"].Value), relativeToScript
                    ? Path.GetDirectoryName(scriptPath)! : root, root, line);
                if (stack.Contains(path, StringComparer.Ordinal) || stack.Count >= MaxDepth)
                {
                    throw new MigrationException(
                        $"line {line}: {directive} includes itself (directly or through other files).");
                }

                included.Add(path);
                string inner = Read(path, line);
                replacement = Expand(inner, path, root, included, [.. stack, scriptPath]).TrimEnd() + "\n";
            }
            else
            {
                Match copy = CopyRegex().Match(directive);
                if (copy.Success)
                {
                    string source = copy.Groups["source"].Value;
                    // \copy … from becomes COPY … FROM STDIN; a file's data is inlined
                    // after it, ended by a \. line.
                    string options = copy.Groups["options"].Value.Trim().TrimEnd(';');
                    string statement = $"COPY {copy.Groups["target"].Value.Trim()} FROM STDIN"
                        + (options.Length > 0 ? " " + options : string.Empty) + ";";
                    if (source.Equals("stdin", StringComparison.OrdinalIgnoreCase)
                        || source.Equals("pstdin", StringComparison.OrdinalIgnoreCase))
                    {
                        replacement = statement + "\n";
                    }
                    else
                    {
                        if (source.StartsWith("program", StringComparison.OrdinalIgnoreCase))
                        {
                            throw new MigrationException(
                                $"line {line}: \\copy from a program runs a shell command; copy from a file instead.");
                        }

                        string path = Resolve(Unquote(source), root, root, line);
                        included.Add(path);
                        string data = Read(path, line).Replace("\r\n", "\n", StringComparison.Ordinal);
                        replacement = statement + "\n" + data + (data.EndsWith('\n') || data.Length == 0 ? string.Empty : "\n") + "\\.\n";
                    }
                }
            }

            if (replacement is not null)
            {
                sb.Append(script, consumed, start - consumed).Append(replacement);
                consumed = directiveEnd < script.Length && script[directiveEnd] == '\n' ? directiveEnd + 1 : directiveEnd;
            }
        }

        sb.Append(script, consumed, script.Length - consumed);
        return sb.ToString();
    }

    private static string Resolve(string path, string baseDir, string root, int line)
    {
        string full = Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(baseDir, path));
        if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            throw new MigrationException(
                $"line {line}: '{path}' is outside the project folder; included files must be inside it so they are versioned and bundled with the change.");
        }

        if (!File.Exists(full))
        {
            throw new MigrationException($"line {line}: '{path}' does not exist.");
        }

        return full;
    }

    private static string Read(string file, int line)
    {
        try
        {
            return File.ReadAllText(file, Encoding.UTF8);
        }
        catch (IOException ex)
        {
            throw new MigrationException($"line {line}: cannot read '{file}': {ex.Message}", ex);
        }
    }

    private static string Unquote(string value) => value.Length >= 2 && value[0] == '\'' && value[^1] == '\''
        ? value[1..^1].Replace("''", "'", StringComparison.Ordinal)
        : value;

    [GeneratedRegex(@"^\\(?<cmd>i|ir|include|include_relative)\s+(?<path>'(?:[^']|'')*'|\S+)\s*$")]
    private static partial Regex IncludeRegex();

    [GeneratedRegex(@"^\\copy\s+(?<target>.+?)\s+from\s+(?<source>'(?:[^']|'')*'|program\b.*|\S+)(?<options>.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex CopyRegex();
}
