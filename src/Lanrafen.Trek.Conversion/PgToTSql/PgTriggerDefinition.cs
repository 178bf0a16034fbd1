using System.Text.RegularExpressions;
namespace Lanrafen.Trek.Conversion.PgToTSql;
/// <summary>
/// A PostgreSQL trigger definition broken into its parts: what it fires on and for which
/// columns, whether it is per row or per statement, its WHEN condition, the text between the
/// table and FOR EACH, and the arguments of the function it executes.
/// </summary>
/// <param name="Name">The trigger's name.</param>
/// <param name="When">BEFORE, AFTER, or INSTEAD OF.</param>
/// <param name="Events">The events it fires on, as written: INSERT, DELETE, UPDATE, TRUNCATE.</param>
/// <param name="UpdateOf">The columns of an UPDATE OF event, empty otherwise.</param>
/// <param name="Row">True for a FOR EACH ROW trigger, false for a statement trigger.</param>
/// <param name="Condition">The WHEN condition, or null when the trigger has none.</param>
/// <param name="Rest">
/// The text between the table name and FOR EACH - the transition tables of a REFERENCING
/// clause live here.
/// </param>
/// <param name="Arguments">The arguments handed to the function the trigger executes.</param>
internal sealed partial record PgTriggerDefinition(
    string Name,
    string When,
    IReadOnlyList<string> Events,
    IReadOnlyList<string> UpdateOf,
    bool Row,
    string? Condition,
    string Rest,
    string Arguments)
{
    /// <summary>
    /// Keys are transition-table aliases with quotes stripped, values are "new" or "old"; lookups
    /// ignore case.
    /// </summary>
    public Dictionary<string, string> TransitionTables { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reads a trigger definition in the form pg_get_triggerdef produces. Returns null when the
    /// text does not have that shape.
    /// </summary>
    public static PgTriggerDefinition? Parse(string definition)
    {
        // Trimming first lets the anchored pattern accept surrounding whitespace and a trailing
        // semicolon.
        var match = TriggerRegex().Match(definition.Trim());
        if (!match.Success)
        {
            return null;
        }

        // Events are split on OR with any case, so "INSERT or UPDATE OF a, b" gives two entries.
        var events = Regex.Split(match.Groups["events"].Value, @"\s+OR\s+", RegexOptions.IgnoreCase)
            .Select(e => e.Trim())
            .ToList();

        // Only the first UPDATE OF event supplies columns; the nine characters skipped are "UPDATE
        // OF", and quotes around each column are stripped.
        var columns = events.FirstOrDefault(e => e.StartsWith("UPDATE OF", StringComparison.OrdinalIgnoreCase)) is { } update
            ? update[9..].Split(',').Select(c => c.Trim().Trim('"')).ToList()
            : [];

        // Event names keep only their first word, upper-cased and de-duplicated, so "UPDATE OF a"
        // is listed as UPDATE.
        var trigger = new PgTriggerDefinition(
            match.Groups["name"].Value.Trim('"'),
            Regex.Replace(match.Groups["when"].Value.ToUpperInvariant(), @"\s+", " "),
            events.Select(e => e.Split(' ')[0].ToUpperInvariant()).Distinct().ToList(),
            columns,
            match.Groups["level"].Value.Equals("ROW", StringComparison.OrdinalIgnoreCase),
            match.Groups["cond"].Success ? match.Groups["cond"].Value : null,
            match.Groups["rest"].Value,
            match.Groups["args"].Value.Trim());

        // Transition tables are named in the REFERENCING clause between the table and FOR EACH.
        foreach (Match transition in Regex.Matches(
            trigger.Rest, @"(?<which>NEW|OLD)\s+TABLE\s+AS\s+(?<alias>\S+)", RegexOptions.IgnoreCase))
        {
            // A repeated alias keeps the last NEW or OLD seen for it.
            trigger.TransitionTables[transition.Groups["alias"].Value.Trim('"')] = transition.Groups["which"].Value.ToLowerInvariant();
        }

        return trigger;
    }

    /// <summary>
    /// The WHEN condition is greedy up to its last closing parenthesis before EXECUTE, so nested
    /// parentheses stay inside it; the lazy events and rest groups stop at the first ON and FOR
    /// EACH that let the rest match.
    /// </summary>
    [GeneratedRegex(@"^CREATE\s+(?:OR\s+REPLACE\s+)?(?:CONSTRAINT\s+)?TRIGGER\s+(?<name>\S+)\s+" +
        @"(?<when>BEFORE|AFTER|INSTEAD\s+OF)\s+(?<events>.+?)\s+ON\s+(?<table>\S+)" +
        @"(?<rest>.*?)\s+FOR\s+EACH\s+(?<level>ROW|STATEMENT)" +
        @"(?:\s+WHEN\s+\((?<cond>.*)\))?\s+EXECUTE\s+(?:FUNCTION|PROCEDURE)\s+" +
        @"(?<fn>[^(]+)\((?<args>.*)\)\s*;?\s*$", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex TriggerRegex();
}
