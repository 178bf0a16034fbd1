using System.Text;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Plan;

namespace Lanrafen.Trek.Core.Import;

public sealed record DbUpImportOptions
{
    public required string Path { get; init; }

    /// <summary>
    /// Only the top folder is searched and a script's name is its file name. By default
    /// all subfolders are searched and the name is the path relative to
    /// <see cref="Path"/>, with '.' between the folders.
    /// </summary>
    public bool FileNamesOnly { get; init; }

    /// <summary>
    /// Glob(s) of scripts to run on every deploy: DbUp's <c>JournalToNowhere</c> pattern.
    /// They become repeatables, which trek runs when their content changes.
    /// </summary>
    public IReadOnlyList<string> RunAlways { get; init; } = [];

    /// <summary>Values for the <c>$name$</c> variables; otherwise they stay symbolic in trek.yaml.</summary>
    public IReadOnlyDictionary<string, string> Variables { get; init; } = new Dictionary<string, string>();

    /// <summary>DbUp's <c>WithVariablesDisabled</c>: <c>$x$</c> is literal text, not a variable.</summary>
    public bool VariablesDisabled { get; init; }
}

/// <summary>
/// Imports a folder of DbUp scripts. Scripts run in the ordinal order of their DbUp
/// script name; each becomes an irreversible change, or a repeatable when it matches
/// <see cref="DbUpImportOptions.RunAlways"/>.
/// </summary>
public static partial class DbUpImporter
{
    public const string Tool = "DbUp";

    public static ImportedProject Import(DbUpImportOptions options)
    {
        var root = System.IO.Path.GetFullPath(options.Path);
        if (!Directory.Exists(root)) throw new MigrationException($"'{options.Path}' is not a folder.");

        var result = new ImportedProject { Tool = Tool };
        var runAlways = options.RunAlways.Select(Glob).ToList();

        // FileNamesOnly limits the search to the top folder, so two files with one name in
        // different subfolders cannot both be found.
        var scripts = Directory.EnumerateFiles(root, "*.sql", options.FileNamesOnly
                ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories)
            .Select(path =>
            {
                var relative = System.IO.Path.GetRelativePath(root, path).Replace('\\', '/');
                // The script's DbUp name.
                var name = options.FileNamesOnly ? System.IO.Path.GetFileName(path) : relative.Replace('/', '.');
                return (Path: path, Location: relative, Name: name);
            })
            .OrderBy(s => s.Name, StringComparer.Ordinal)
            .ToList();
        if (scripts.Count == 0) throw new MigrationException($"No .sql files found under '{options.Path}'.");

        // Distinct paths can still share a name, e.g. "a.b/x.sql" and "a/b.x.sql" both give
        // "a.b.x.sql", so the import stops rather than pick one.
        foreach (var clash in scripts.GroupBy(s => s.Name, StringComparer.Ordinal).Where(g => g.Count() > 1))
            throw new MigrationException($"Two scripts have the DbUp name '{clash.Key}'.");

        // Variable names are collected case-insensitively, so $Db$ and $db$ count as one variable,
        // and the sorted set makes the warning order stable.
        var used = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var script in scripts)
        {
            var text = Convert(File.ReadAllText(script.Path, Encoding.UTF8), script.Name, options, result, used);

            // Run-always globs are matched against the '/'-separated relative path, not the dotted
            // DbUp name.
            if (runAlways.Any(r => r.IsMatch(script.Location)))
            {
                result.Repeatables.Add(new ImportedRepeatable(script.Location, text, script.Name));
                continue;
            }

            var baseName = script.Name.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)
                ? script.Name[..^4] : script.Name;
            var name = result.UniqueName(baseName, "script");
            result.Changes.Add(new ImportedChange(
                name, text, null, ChangeFlags.Irreversible, "dbup " + script.Name, script.Name));
        }

        foreach (var variable in used)
        {
            var name = ImportedProject.VariableName(variable, "dbup");
            if (options.Variables.TryGetValue(variable, out var value))
                result.Variables[name] = result.EscapeLiteral(value, $"variable {variable}");
            else
                result.UndefinedVariables.Add(name);
        }
        if (result.UndefinedVariables.Count > 0)
            result.Warnings.Add("DbUp sets $variables$ in code, so their values are unknown: " +
                string.Join(", ", result.UndefinedVariables) +
                ". Define them under 'variables:' in trek.yaml (or import with --var name=value).");

        result.Warnings.Add("DbUp has no down scripts, so every change is !irreversible. " +
            "To add a revert, write revert.sql and remove the flag before baselining existing databases; " +
            "afterwards use 'trek repair'.");
        result.Warnings.Add("DbUp runs scripts without a transaction unless configured to; trek runs each change in one. 'trek plan check' lists statements that need !notx.");
        if (runAlways.Count > 0 && result.Repeatables.Count == 0)
            result.Warnings.Add("no script matched --run-always.");
        else if (result.Repeatables.Count > 0)
            result.Warnings.Add("run-always scripts became repeatables: trek runs them when they change, not on every deploy.");

        return result;
    }

    private static string Convert(
        string text, string source, DbUpImportOptions options, ImportedProject result, SortedSet<string> used)
    {
        // With variables disabled, the whole script is escaped as-is and every $x$ stays literal
        // text.
        if (options.VariablesDisabled) return result.EscapeLiteral(text, source);

        var builder = new StringBuilder(text.Length);
        var copied = 0;
        foreach (Match match in VariableRegex().Matches(text))
        {
            // Text between variables is escaped piece by piece, so the '{name}' placeholders
            // written here are never escaped.
            builder.Append(result.EscapeLiteral(text[copied..match.Index], source));
            used.Add(match.Groups["name"].Value);
            builder.Append('{').Append(ImportedProject.VariableName(match.Groups["name"].Value, "dbup")).Append('}');
            copied = match.Index + match.Length;
        }
        builder.Append(result.EscapeLiteral(text[copied..], source));
        return builder.ToString();
    }

    // Glob: ** matches any number of directories, * any part of a name, ? one character.
    private static Regex Glob(string glob)
    {
        var pattern = Regex.Escape(glob.Replace('\\', '/'))
            .Replace(@"\*\*/", "(.*/)?", StringComparison.Ordinal)
            .Replace(@"\*\*", ".*", StringComparison.Ordinal)
            .Replace(@"\*", "[^/]*", StringComparison.Ordinal)
            .Replace(@"\?", "[^/]", StringComparison.Ordinal);
        // Matching is case-insensitive and anchored, so "*.sql" matches "X.SQL" in the top folder
        // only.
        return new Regex("^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Only word characters sit between the dollars, so "$a b$" or "$$" is left as text.
    /// </summary>
    [GeneratedRegex(@"\$(?<name>\w+)\$")]
    private static partial Regex VariableRegex();
}
