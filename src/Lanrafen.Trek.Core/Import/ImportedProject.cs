using System.Text;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Plan;
using Lanrafen.Trek.Core.Preprocessing;
using Lanrafen.Trek.Core.Project;

namespace Lanrafen.Trek.Core.Import;

/// <summary>A repeatable script imported from another tool, deployed after the changes on every run.</summary>
public sealed record ImportedRepeatable(string Path, string Script, string Source);

/// <summary>A named block of substitution variables imported from a Flyway <c>environments</c> section.</summary>
public sealed record ImportedEnvironment(string Name, System.Text.Json.Nodes.JsonObject Settings);

/// <summary>Everything a tool's importer produced, on its way to being written out as a project.</summary>
public sealed partial class ImportedProject
{
    /// <summary>
    /// Prefix of a repeatable's <see cref="ImportedRepeatable.Path"/> that has its script written
    /// below <c>environments/</c>, under the rest of the path, rather than below <c>repeatable/</c>.
    /// </summary>
    public const string EnvironmentScriptPrefix = "@env:";

    public required string Tool { get; init; }

    /// <summary>The source engine an importer used, to record in <c>trek.yaml</c>.</summary>
    public string? SourceEngine { get; init; }

    public List<ImportedChange> Changes { get; } = [];
    public List<ImportedRepeatable> Repeatables { get; } = [];
    public SortedDictionary<string, string> Variables { get; } = new(StringComparer.OrdinalIgnoreCase);
    public SortedSet<string> UndefinedVariables { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Named variable groups from the source tool (Flyway environments), most often one per environment.</summary>
    public List<ImportedEnvironment> Environments { get; } = new();
    public List<string> Warnings { get; } = new();

    /// <summary>The deployment's default environment, from the source tool (Flyway <c>defaultEnvironment</c>).</summary>
    public string? DefaultEnvironment { get; set; }

    /// <summary>Whether the imported scripts use SQLCMD <c>$(name)</c> variables.</summary>
    public bool DisableSqlCmdSyntax { get; set; }

    /// <summary>Whether <c>trek baseline --from journal</c> can reconstruct history from the imported journal (Sqitch records every deploy; Flyway records fresh installs as a baseline row instead).</summary>
    public bool CanBaselineFromJournal { get; init; } = true;

    /// <summary>Writes the change directories, the plan, and the repeatable scripts below <paramref name="root"/>.</summary>
    public void WriteScripts(string root)
    {
        // Written without a byte order mark, so the files start with their first character of
        // text.
        var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        var plan = new StringBuilder();
        plan.Append($"# Lanrafen Trek plan, imported from {this.Tool}. One change per line, in deploy order.\n");
        plan.Append("#   name [requires ...] !notx !irreversible @timestamp author  # note\n");
        plan.Append(this.CanBaselineFromJournal
            ? $"# The '{this.Tool.ToLowerInvariant()} ...' notes link each change to the script it came from; 'trek baseline --from {this.Tool.ToLowerInvariant()}' uses them.\n\n"
            : $"# The '{this.Tool.ToLowerInvariant()} ...' notes link each change to the {this.Tool} change it came from.\n\n");

        foreach (var change in this.Changes)
        {
            var dir = System.IO.Path.Combine(root, "changes", change.Name);
            Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "deploy.sql"), change.Deploy, encoding);
            if (change.Revert is not null)
            {
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "revert.sql"), change.Revert, encoding);
            }

            if (change.Verify is not null)
            {
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "verify.sql"), change.Verify, encoding);
            }

            plan.Append(PlanFile.FormatChange(new PlanChange(change.Name, change.Requires, change.Flags,
                change.PlannedAt, change.Author, change.Note, LineNumber: 0)));
            plan.Append('\n');
            // Each tag goes on its own '@' line right after the change it marks.
            foreach (var tag in change.Tags)
            {
                plan.Append('@').Append(tag).Append('\n');
            }
        }

        // Created even when there are no changes, so an empty import still has a changes
        // directory.
        Directory.CreateDirectory(System.IO.Path.Combine(root, "changes"));
        System.IO.File.WriteAllText(System.IO.Path.Combine(root, "trek.plan"), plan.ToString(), encoding);

        foreach (var repeatable in this.Repeatables)
        {
            // Repeatables whose path starts with '@env:' go below environments/, the rest below repeatable/.
            var target = repeatable.Path.StartsWith(EnvironmentScriptPrefix, StringComparison.Ordinal)
                ? System.IO.Path.Combine(root, "environments", repeatable.Path[EnvironmentScriptPrefix.Length..])
                : System.IO.Path.Combine(root, "repeatable", repeatable.Path);
            // Needed for nested repeatable paths and for the '@env:' subdirectory; the
            // null-forgiving holds because the target is always below root.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
            System.IO.File.WriteAllText(target, repeatable.Script, encoding);
        }
    }

    /// <summary>Converts free text to a change name not yet taken: lower-case, with anything but letters, digits, and '.' turned into '-'.</summary>
    public string UniqueName(string text, string fallback, string? collisionSuffix = null)
    {
        // E.g. "Add Users_Table!" becomes "add-users-table": the run " " and the '_' and '!' each
        // turn into '-', and the trailing '-' is trimmed.
        var name = SlugRegex().Replace(text.ToLowerInvariant(), "-")
                          .Trim('-', '.', '_');
        if (name.Length == 0)
        {
            name = fallback;
        }

        // A name made only of '.', '_' or '-' is trimmed to empty and takes the fallback; this
        // also covers a fallback that does not start with a letter or digit, e.g. "_x" becomes
        // "c_x".
        if (!char.IsAsciiLetterOrDigit(name[0]))
        {
            name = "c" + name;
        }

        var candidate = name;
        // The collision suffix is tried once; if that name is also taken, numbering starts from
        // the plain name: "add-users-2", "add-users-3", and so on.
        if (this.Changes.Any(c => c.Name == candidate) && collisionSuffix is not null)
        {
            candidate = name + "-" + collisionSuffix;
        }

        var number = 2;
        while (this.Changes.Any(c => c.Name == candidate))
        {
            candidate = $"{name}-{number}";
            number++;
        }

        return candidate;
    }

    /// <summary>
    /// Escapes SQL text that is meant to be literal before it is used as a trek script, which
    /// renders substitution variables wherever it finds '{name}': any lone '{name}' becomes
    /// '{{name}}', text already holding '{{name}}' is warned about, and SQLCMD '$(name)'
    /// variables set <see cref="DisableSqlCmdSyntax"/>.
    /// </summary>
    public string EscapeLiteral(string text, string source)
    {
        // Checked on the input text, before the replace below adds double braces of its own.
        if (DoubleBraceRegex().IsMatch(text))
        {
            this.Warnings.Add(source + ": contains '{{name}}' text, which trek renders as '{name}'. Check it, or start the script with '-- trek:preprocess off'.");
        }

        if (SqlCmdRegex().IsMatch(text))
        {
            this.DisableSqlCmdSyntax = true;
        }

        // Only lone '{name}' matches, since the lookarounds reject a brace on either side, so
        // '{{name}}' is never doubled again; "{a.b}" becomes "{{a.b}}".
        return BraceRegex().Replace(text, m => "{" + m.Value + "}");
    }

    /// <summary>Converts a source-tool variable name into a trek one: identifier characters and dots, each part starting with a letter or '_', and built-in names moved under <paramref name="group"/>.</summary>
    public static string VariableName(string name, string group)
    {
        // E.g. "my-var..x" becomes "my_var..x", then "my_var.x" once the repeated dots are
        // collapsed.
        var converted = Regex.Replace(name, @"[^A-Za-z0-9_.]", "_").Trim('.');
        converted = Regex.Replace(converted, @"\.{2,}", ".");
        if (converted.Length == 0 || (!char.IsAsciiLetter(converted[0]) && converted[0] != '_'))
        {
            converted = "_" + converted;
        }

        // Each dot-separated part must also start with a letter or '_': "a.1b" becomes "a._1b".
        converted = string.Join('.', converted.Split('.').Select(p => p.Length > 0 && (char.IsAsciiLetter(p[0]) || p[0] == '_') ? p : "_" + p));
        // Built-in names go under the group so that an imported variable does not share a name
        // with one the preprocessor provides.
        return ScriptPreprocessor.IsBuiltInName(converted) ? group + "." + converted : converted;
    }

    [GeneratedRegex(@"[^a-z0-9.]+")]
    private static partial Regex SlugRegex();

    [GeneratedRegex(@"(?<!\{)\{[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)*\}(?!\})")]
    private static partial Regex BraceRegex();

    [GeneratedRegex(@"\{\{[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)*\}\}")]
    private static partial Regex DoubleBraceRegex();

    [GeneratedRegex(@"\$\([A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)*\)")]
    private static partial Regex SqlCmdRegex();
}
