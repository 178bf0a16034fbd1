/*
 * Expands variable tokens in SQL scripts against a case-insensitive table of built-in and user
 * variables. The constructor fills the table with built-ins first and rejects user names that are
 * malformed, reserved or already taken by a built-in. Render and Resolve go through Lookup, and
 * Render also goes through Expand: Expand scans tokens and calls Lookup for each name. Lookup
 * answers change.* names from a ScriptContext and expands user values by calling Expand again,
 * keeping a stack of names in progress to catch cycles. Render gathers unknown-variable messages
 * and throws them together, while Resolve throws on the first one.
 */
using System.Text.RegularExpressions;

namespace Lanrafen.Trek.Core.Preprocessing;

/// <summary>
/// Expands deployment variables in a SQL script before it is executed.
/// Syntax: <c>{name}</c>, <c>{group.name}</c>, or SQLCMD-style <c>$(name)</c>. <c>{{name}}</c> is the literal text <c>{name}</c>.
/// Names are case-insensitive; a value can itself reference variables.
/// </summary>
public sealed partial class ScriptPreprocessor
{
    /// <summary>
    /// A user name equal to one of these, or starting with one plus ".", is rejected by
    /// ValidateUserName, and Expand's Keep policy never keeps an unknown token under these
    /// prefixes.
    /// </summary>
    public static readonly IReadOnlyList<string> ReservedPrefixes = ["env", "db", "change", "trek", "plan", "deploy"];

    /// <summary>The change built-ins, "change" and "change.*", which only have a value inside a change.</summary>
    internal static bool IsChangeVariable(string name) =>
        name.Equals("change", StringComparison.OrdinalIgnoreCase) || name.StartsWith("change.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// IsDisabled compares this case-insensitively after a leading "--" and whitespace, and
    /// EscapeLiteral writes it as "-- " plus this text.
    /// </summary>
    private const string OffDirective = "trek:preprocess off";

    /// <summary>
    /// Keyed case-insensitively, so {Env} and {env} find the same entry; user entries are stored
    /// without their "var." prefix.
    /// </summary>
    private readonly Dictionary<string, VariableInfo> variables;
    private readonly PreprocessorOptions options;

    /// <summary>Declared built-ins plus user variables with their effective values.</summary>
    public ScriptPreprocessor(IEnumerable<VariableInfo> builtIns, IEnumerable<VariableInfo> userVariables, PreprocessorOptions? options = null)
    {
        this.options = options ?? new PreprocessorOptions();
        variables = new Dictionary<string, VariableInfo>(StringComparer.OrdinalIgnoreCase);
        // Built-ins go in first so the user loop below can detect a collision with one; a built-in
        // repeated in the list silently replaces the earlier entry.
        foreach (var builtIn in builtIns)
        {
            variables[builtIn.Name] = builtIn;
        }

        foreach (var user in userVariables)
        {
            // For example, "var.region" is stored as "region"; Lookup strips the same prefix, so
            // {var.region} and {region} reach the same entry.
            var name = user.Name.StartsWith("var.", StringComparison.OrdinalIgnoreCase) ? user.Name[4..] : user.Name;
            ValidateUserName(name);
            // ValidateUserName already refuses reserved prefixes, so this catches a supplied
            // built-in whose name lies outside them; a repeated user name silently replaces the
            // earlier one.
            if (variables.TryGetValue(name, out var existing) && existing.Source == VariableSource.BuiltIn)
            {
                throw new MigrationException($"Variable '{name}' is built in and cannot be redefined.");
            }

            variables[name] = user with { Name = name };
        }
    }

    /// <summary>All declared variables: built-ins first, then user variables, each alphabetical.</summary>
    public IReadOnlyList<VariableInfo> Describe() =>
        variables.Values.OrderBy(v => v.Source).ThenBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Resolves one name to its value, expanding its own references. Throws if unknown.</summary>
    public string? Resolve(string name, ScriptContext? context = null)
    {
        // The used list and volatile flag are thrown away here; with no error list, an unknown
        // reference inside a user value throws at once instead of being collected. A change.* name
        // with a null context comes back null and is reported as unknown.
        var used = new List<string>();
        var volatileUsed = false;
        return Lookup(name, context, new HashSet<string>(), used, ref volatileUsed, 0) ?? throw new MigrationException($"Unknown variable '{name}'.");
    }

    /// <summary>Expands tokens and returns the script with the list of variables it uses.</summary>
    public RenderResult Render(string script, ScriptContext context)
    {
        // A disabled script is returned verbatim, with no volatile flag and no used names.
        if (IsDisabled(script))
        {
            return new RenderResult(script, false, Array.Empty<string>());
        }

        var used = new List<string>();
        var volatileUsed = false;
        var errors = new List<string>();
        var rendered = Expand(script, context, [], used, ref volatileUsed, errors, 0);
        if (errors.Count > 0)
        {
            // Distinct is applied because the same nested message repeats when one bad variable is
            // referenced several times.
            throw new MigrationException($"{context.Name} ({context.Kind}): {string.Join("; ", errors.Distinct())}");
        }

        // Each lookup appends to used, so duplicates are removed here, keeping the first spelling;
        // the volatile flag is set if any resolved variable, including nested ones, is volatile.
        return new RenderResult(rendered, volatileUsed, used.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>Variables a script references: {name} plus, by default, SQLCMD-style $(name). {{x}} is a literal.
    /// A script whose first non-blank line is "-- trek:preprocess off" is left untouched and references nothing.</summary>
    public static IReadOnlyList<VariableReference> FindReferences(string script, bool sqlCmdSyntax = true)
    {
        if (IsDisabled(script))
        {
            return Array.Empty<VariableReference>();
        }

        var refs = new List<VariableReference>();
        foreach (Match match in TokenRegex().Matches(script))
        {
            if (match.Groups["escaped"].Success)
            {
                continue;
            }

            // Each reference records the 1-based line of its token and which syntax matched it.
            refs.Add(new VariableReference(match.Groups["brace"].Success ? match.Groups["brace"].Value : match.Groups["sqlcmd"].Value, LineOf(script, match.Index), match.Groups["brace"].Success ? "{}" : "$()"));
        }

        // References are filtered after collection, so disabling SQLCMD syntax drops only the
        // $(name) entries.
        return refs.Where(r => sqlCmdSyntax || r.Syntax == "{}").ToList();
    }

    /// <summary>Doubles the braces of {name} tokens so the text survives expansion as a literal (for text echoed from the database).
    /// When SQLCMD syntax is on, text carrying $(name) tokens gets a directive that switches preprocessing off instead.</summary>
    public static string EscapeLiteral(string text, bool sqlCmdSyntax)
    {
        // A $(name) token cannot be escaped by doubling braces, so the whole text is made exempt;
        // its braces are then left undoubled, since IsDisabled skips the entire text.
        if (sqlCmdSyntax && SqlCmdTokenRegex().IsMatch(text))
        {
            return "-- " + OffDirective + "\n" + text;
        }

        // The lookarounds skip tokens that are already doubled: "{a}" becomes "{{a}}", while
        // "{{a}}" stays as it is.
        return LiteralBraceRegex().Replace(text, match => "{" + match.Value + "}");
    }

    /// <summary>
    /// "env" and "env.x" count as built-in names, but "environment" does not, because only an exact
    /// match or prefix plus "." qualifies.
    /// </summary>
    public static bool IsBuiltInName(string name) => ReservedPrefixes.Any(p => name.Equals(p, StringComparison.OrdinalIgnoreCase) || name.StartsWith(p + ".", StringComparison.OrdinalIgnoreCase));

    /// <summary>Built-ins derived from the active environment, database and deployment.</summary>
    public static IReadOnlyList<VariableInfo> BuiltIns(string environment, string? environmentDescription, string? database, string? host, int? port, string provider, string toolVersion, string stateSchema, string? planHead, string user, string machine, DateTimeOffset runStartedUtc, string runId) =>
    [
        new VariableInfo("env", environment, VariableSource.BuiltIn, "environment name (same as env.name)"),
        new VariableInfo("env.name", environment, VariableSource.BuiltIn, "environment name"),
        new VariableInfo("env.description", environmentDescription ?? string.Empty, VariableSource.BuiltIn, "environment description"),
        new VariableInfo("db", database ?? string.Empty, VariableSource.BuiltIn, "database name (same as db.name)"),
        new VariableInfo("db.name", database ?? string.Empty, VariableSource.BuiltIn, "database name"),
        new VariableInfo("db.host", host ?? string.Empty, VariableSource.BuiltIn, "server host"),
        new VariableInfo("db.port", port?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty, VariableSource.BuiltIn, "server port"),
        new VariableInfo("trek.provider", provider, VariableSource.BuiltIn, "provider id"),
        new VariableInfo("trek.version", toolVersion, VariableSource.BuiltIn, "Lanrafen Trek version"),
        new VariableInfo("trek.schema", stateSchema, VariableSource.BuiltIn, "schema holding the trek journal"),
        new VariableInfo("plan.head", planHead ?? string.Empty, VariableSource.BuiltIn, "chain id of the last change in the plan"),
        new VariableInfo("deploy.user", user, VariableSource.BuiltIn, "OS user running trek", Volatile: true),
        new VariableInfo("deploy.host", machine, VariableSource.BuiltIn, "machine running trek", Volatile: true),
        new VariableInfo("deploy.utc", runStartedUtc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture), VariableSource.BuiltIn, "run start time, ISO 8601 UTC", Volatile: true),
        new VariableInfo("deploy.date", runStartedUtc.UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), VariableSource.BuiltIn, "run start date, UTC", Volatile: true),
        new VariableInfo("deploy.id", runId, VariableSource.BuiltIn, "unique id of this run", Volatile: true),
        new VariableInfo("change", "<change name>", VariableSource.BuiltIn, "current change or repeatable name (same as change.name)"),
        new VariableInfo("change.name", "<change name>", VariableSource.BuiltIn, "current change or repeatable name"),
        new VariableInfo("change.kind", "<deploy|revert|verify|repeatable>", VariableSource.BuiltIn, "which script is running"),
        new VariableInfo("change.hash", "<script hash>", VariableSource.BuiltIn, "the change's script hash"),
    ];

    /// <summary>
    /// The pattern requires identifier segments joined by single dots: "a.b_1" passes, while "1a",
    /// "a..b" and "a." fail.
    /// </summary>
    private static void ValidateUserName(string name)
    {
        if (!NameRegex().IsMatch(name))
        {
            throw new MigrationException($"Invalid variable name '{name}'. Use letters, digits and '_', with '.' between groups.");
        }

        if (IsBuiltInName(name))
        {
            throw new MigrationException($"Variable '{name}' uses a reserved name; {string.Join(", ", ReservedPrefixes.Select(p => p + ".*"))} are built-ins.");
        }
    }

    /// <summary>
    /// The line argument is 0 at the top level; nested expansions of a variable's value receive the
    /// caller's line, so errors inside a value point at the script line that referenced it.
    /// </summary>
    private string Expand(string text, ScriptContext? context, HashSet<string> stack, List<string> used, ref bool volatileUsed, List<string> errors, int line)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        var pos = 0;
        foreach (Match match in TokenRegex().Matches(text))
        {
            sb.Append(text, pos, match.Index - pos);
            pos = match.Index + match.Length;
            if (match.Groups["escaped"].Success)
            {
                // A doubled token such as {{name}} is written out as {name}.
                sb.Append('{').Append(match.Groups["escaped"].Value).Append('}');
                continue;
            }

            var isBrace = match.Groups["brace"].Success;
            // With SQLCMD syntax off, a $(name) token is copied verbatim and never checked.
            if (!isBrace && !options.SqlCmdSyntax)
            {
                sb.Append(match.Value);
                continue;
            }

            var name = isBrace ? match.Groups["brace"].Value : match.Groups["sqlcmd"].Value;
            // Passing the error list makes unknown names nested inside values collected rather
            // than thrown.
            var value = Lookup(name, context, stack, used, ref volatileUsed, line == 0 ? LineOf(text, match.Index) : line, errors);
            if (value is not null)
            {
                sb.Append(value);
            }
            else if (isBrace && options.Unknown == UnknownVariablePolicy.Keep && !IsBuiltInName(name) && !name.StartsWith("var.", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(match.Value);
            }
            else
            {
                var where = line == 0 ? LineOf(text, match.Index) : line;
                // The token is copied unchanged and recorded as an error; the interpolated hint
                // shows the name inside doubled braces.
                errors.Add($"line {where}: unknown variable {match.Value}. Define it under 'variables:' in trek.yaml or pass --var {name}=value; write {{{{{name}}}}} for a literal");
                sb.Append(match.Value);
            }
        }

        sb.Append(text, pos, text.Length - pos);
        return sb.ToString();
    }

    private string? Lookup(string name, ScriptContext? context, HashSet<string> stack, List<string> used, ref bool volatileUsed, int line, List<string>? errors = null)
    {
        // The "var." prefix is stripped exactly as in the constructor, so both spellings reach the
        // same entry.
        var canonical = name.StartsWith("var.", StringComparison.OrdinalIgnoreCase) ? name[4..] : name;
        // With a null context, none of these cases match and control falls through to the
        // dictionary check below, which then refuses change names. Values taken from the context
        // are never expanded or marked volatile.
        switch (canonical.ToLowerInvariant())
        {
            case "change" or "change.name" when context is not null:
                used.Add(canonical);
                return context.Name;
            case "change.kind" when context is not null:
                used.Add(canonical);
                return context.Kind;
            case "change.hash" when context is not null:
                used.Add(canonical);
                return context.ScriptHash ?? string.Empty;
        }

        // Returning null lets the caller decide between keeping the token, collecting an error or
        // throwing.
        if (!variables.TryGetValue(canonical, out var info) || (IsChangeVariable(canonical) && context is null))
        {
            return null;
        }

        used.Add(info.Name);
        volatileUsed |= info.Volatile;
        // Built-in values are returned as stored even if they contain braces; a user value with no
        // "{" or "$(" skips the recursive expansion.
        if (info.Source == VariableSource.BuiltIn || (!info.Value.Contains('{') && !info.Value.Contains("$(", StringComparison.Ordinal)))
        {
            return info.Value;
        }

        // For example, with a={b} and b={a}, resolving a adds a, expands b, adds b, then meets a
        // again and throws. A cycle throws immediately, even under Render.
        if (!stack.Add(info.Name))
        {
            throw new MigrationException($"Variable cycle: {string.Join(" -> ", stack)} -> {info.Name}.");
        }

        // Nested errors go to a separate list so they can be wrapped into a single message that
        // names this variable.
        var inner = new List<string>();
        var expanded = Expand(info.Value, context, stack, used, ref volatileUsed, inner, line);
        // Removing the name after expansion lets a value such as "{a}{a}" reference the same
        // variable twice in sequence without it counting as a cycle.
        stack.Remove(info.Name);
        if (inner.Count > 0)
        {
            var message = $"variable '{info.Name}' references an unknown variable ({string.Join("; ", inner)})";
            if (errors is null)
            {
                throw new MigrationException(message);
            }

            errors.Add(message);
        }

        return expanded;
    }

    private static bool IsDisabled(string script)
    {
        // TrimStart skips leading blank lines, so only the first non-blank line is tested; Trim
        // also removes a trailing "\r".
        var first = script.AsSpan().TrimStart();
        var end = first.IndexOf('\n');
        var firstLine = (end < 0 ? first : first[..end]).Trim();
        // For example, "  --TREK:Preprocess Off" disables the script, while "-- trek:preprocess
        // off now" does not.
        return firstLine.StartsWith("--".AsSpan(), StringComparison.Ordinal) && firstLine[2..].Trim().Equals(OffDirective.AsSpan(), StringComparison.OrdinalIgnoreCase);
    }

    private static int LineOf(string text, int index)
    {
        // Lines are 1-based and counted by the '\n' characters that come before the index.
        var line = 1;
        for (var i = 0; i < index; i++)
        {
            if (text[i] == '\n')
            {
                line++;
            }
        }

        return line;
    }

    /// <summary>
    /// The escaped alternative is tried first, so "{{a}}" matches as a whole. In "{{a}" the escaped
    /// form fails, the brace form fails at the first "{", and the next position then matches "{a}".
    /// </summary>
    [GeneratedRegex(@"\{\{(?<escaped>[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)*)\}\}|\{(?<brace>[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)*)\}|\$\((?<sqlcmd>[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)*)\)")]
    private static partial Regex TokenRegex();

    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)*$")]
    private static partial Regex NameRegex();

    /// <summary>
    /// These lookarounds keep braces that are already doubled from being matched again.
    /// </summary>
    [GeneratedRegex(@"(?<!\{)\{[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)*\}(?!\})")]
    private static partial Regex LiteralBraceRegex();

    /// <summary>
    /// EscapeLiteral uses this only to decide whether the off directive is needed.
    /// </summary>
    [GeneratedRegex(@"\$\([A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)*\)")]
    private static partial Regex SqlCmdTokenRegex();
}
