/*
 * Reads the current MySQL database's schema into an in-memory model. Base tables are parsed line
 * by line from SHOW CREATE TABLE output into columns, indexes, constraints and options. Views,
 * routines, triggers and events are kept whole, as CREATE statements keyed by kind and name. Every
 * statement passes through Portable before it is stored. State-store tables and names rejected by
 * the caller's filter are skipped for every object type.
 */
using System.Text;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.MySql.Scripting;

internal sealed partial class MySqlModel
{
    public required string Database { get; init; }
    /// <summary>
    /// Keyed by bare table name and compared case-insensitively; views are stored in Objects, not
    /// here.
    /// </summary>
    public Dictionary<string, MySqlTable> Tables { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by MySqlObject.Key, so a view and a procedure with the same name are stored
    /// separately, while a repeated kind and name replaces the earlier entry.
    /// </summary>
    public Dictionary<string, MySqlObject> Objects { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Runs one catalog query per object type, then one SHOW CREATE per object that is not
    /// excluded, in name order within each type.
    /// </summary>
    public static async Task<MySqlModel> ReadAsync(IDatabaseSession session, string stateSchema, Func<string, bool> excluded, CancellationToken cancellationToken)
    {
        var database = (string)(await session.QueryAsync("SELECT DATABASE() AS db;", null, cancellationToken).ConfigureAwait(false))[0]["db"]!;
        var prefix = MySqlStateStore.Prefix(stateSchema);
        // The names of the state-store tables are the prefix plus each StateTables name, so those
        // tables never enter the model.
        HashSet<string> state = new(StateTables.Names.Select(n => prefix + n), StringComparer.OrdinalIgnoreCase);
        var model = new MySqlModel { Database = database };
        async Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> QueryRows(string sql) => await session.QueryAsync(sql, null, cancellationToken).ConfigureAwait(false);
        // The filter is tried with the database-qualified name and then with the bare name, and
        // either match excludes the object: for database app and table orders, both "app.orders"
        // and "orders" are tested.
        bool IsExcluded(string name) => state.Contains(name) || excluded($"{database}.{name}") || excluded(name);
        foreach (var row in await QueryRows("SELECT table_name AS t, table_type AS type FROM information_schema.tables WHERE table_schema = DATABASE() ORDER BY table_name;"))
        {
            string name = (string)row["t"]!;
            if (IsExcluded(name)) continue;
            // Only the table_type VIEW goes to Objects; any other type is parsed as a table, after
            // Portable.
            if ((string)row["type"]! == "VIEW") model.Add("view", name, Text((await QueryRows($"SHOW CREATE VIEW {Q(name)};"))[0]["Create View"]));
            else model.Tables[name] = ParseTable(name, Portable(Text((await QueryRows($"SHOW CREATE TABLE {Q(name)};"))[0]["Create Table"]), database));
        }
        foreach (var row in await QueryRows("SELECT routine_type AS kind, routine_name AS name FROM information_schema.routines WHERE routine_schema = DATABASE() ORDER BY routine_name;"))
        {
            // The routine type is lowercased to become the object kind, and the same value picks
            // both the SHOW CREATE form and the result column to read.
            string kind = ((string)row["kind"]!).ToLowerInvariant(), name = (string)row["name"]!;
            if (IsExcluded(name)) continue;
            var create = Text((await QueryRows($"SHOW CREATE {kind.ToUpperInvariant()} {Q(name)};"))[0][kind == "procedure" ? "Create Procedure" : "Create Function"]);
            model.Add(kind, name, create);
        }
        foreach (var row in await QueryRows("SELECT trigger_name AS name, event_object_table AS t FROM information_schema.triggers WHERE trigger_schema = DATABASE() ORDER BY trigger_name;"))
        {
            string name = (string)row["name"]!, table = (string)row["t"]!;
            // A trigger is skipped when its own name or its table is excluded.
            if (!IsExcluded(name) && !IsExcluded(table)) model.Add("trigger", name, Text((await QueryRows($"SHOW CREATE TRIGGER {Q(name)};"))[0]["SQL Original Statement"]), table);
        }
        foreach (var row in await QueryRows("SELECT event_name AS name FROM information_schema.events WHERE event_schema = DATABASE() ORDER BY event_name;"))
        {
            string name = (string)row["name"]!;
            if (!IsExcluded(name)) model.Add("event", name, Text((await QueryRows($"SHOW CREATE EVENT {Q(name)};"))[0]["Create Event"]));
        }
        return model;
    }
    private void Add(string kind, string name, string create, string? table = null) { var item = new MySqlObject(kind, name, Portable(create, Database), table); Objects[item.Key] = item; }
    /// <summary>
    /// Expects the SHOW CREATE TABLE layout: a header line, one element per line, and a closing
    /// parenthesis followed by the table options. Each line is trimmed and loses its trailing
    /// comma, and a line that fits no branch is ignored.
    /// </summary>
    public static MySqlTable ParseTable(string name, string create)
    {
        string[] lines = create.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var columns = new List<MySqlColumn>(); var indexes = new List<MySqlIndex>(); var constraints = new List<MySqlConstraint>();
        var options = string.Empty;
        foreach (var raw in lines.Skip(1))
        {
            var line = raw.Trim().TrimEnd(',');
            // Strips the counter so that it stays out of Options: ") ENGINE=InnoDB
            // AUTO_INCREMENT=42 DEFAULT CHARSET=utf8mb4" yields "ENGINE=InnoDB DEFAULT
            // CHARSET=utf8mb4".
            if (line.StartsWith(')')) options = AutoIncrementRegex().Replace(line[1..].Trim(), string.Empty).Trim();
            else if (line.StartsWith('`')) columns.Add(new MySqlColumn(Identifier(line), line));
            else if (line.StartsWith("PRIMARY KEY", StringComparison.Ordinal)) indexes.Add(new MySqlIndex("PRIMARY", line));
            else if (KeyRegex().Match(line) is { Success: true } key) indexes.Add(new MySqlIndex(Identifier(line[key.Length..].TrimStart()), line));
            else if (line.StartsWith("CONSTRAINT", StringComparison.Ordinal))
            {
                // Only lines containing " FOREIGN KEY " are flagged as foreign keys, and the
                // referenced table is recorded unquoted only when a REFERENCES clause is found.
                var constraint = Identifier(line["CONSTRAINT".Length..].TrimStart());
                var references = ReferencesRegex().Match(line);
                constraints.Add(new(constraint, line, line.Contains(" FOREIGN KEY ", StringComparison.Ordinal), references.Success ? Unquote(references.Groups["t"].Value) : null));
            }
        }
        return new MySqlTable(name, columns, indexes, constraints, options);
    }
    /// <summary>
    /// Normalizes line endings, passes the text to Unqualify with the database name, then removes
    /// the DEFINER clause, so "CREATE DEFINER=`u`@`h` VIEW v" becomes "CREATE VIEW v".
    /// </summary>
    public static string Portable(string create, string database) => DefinerRegex().Replace(MySqlSchemaInspector.Unqualify(create.Replace("\r\n", "\n", StringComparison.Ordinal), database), string.Empty).Trim();
    /// <summary>
    /// Doubles embedded backquotes, so a`b becomes `a``b`; Identifier reverses this.
    /// </summary>
    public static string Q(string name) => "`" + name.Replace("`", "``", StringComparison.Ordinal) + "`";
    /// <summary>
    /// Without a leading backquote, the name runs to the first space. With one, the name is read up
    /// to the closing backquote and doubled backquotes collapse, so "`a``b` int" yields a`b. A name
    /// that is never closed takes the rest of the text.
    /// </summary>
    private static string Identifier(string text)
    {
        if (!text.StartsWith('`')) return text.Split(' ', 2)[0];
        int i = 1; StringBuilder value = new();
        while (i < text.Length)
        {
            if (text[i] == '`') { if (i + 1 >= text.Length || text[i + 1] != '`') break; value.Append('`'); i += 2; }
            else { value.Append(text[i]); i++; }
        }
        return value.ToString();
    }
    private static string Unquote(string name) => name.StartsWith('`') ? Identifier(name) : name;
    /// <summary>
    /// Byte arrays are decoded as UTF-8, other values are converted with the invariant culture, and
    /// null becomes an empty string.
    /// </summary>
    private static string Text(object? value) => value is byte[] bytes ? Encoding.UTF8.GetString(bytes) : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
    [GeneratedRegex("\\s*\\bAUTO_INCREMENT=\\d+")] private static partial Regex AutoIncrementRegex();
    [GeneratedRegex("\\A(?:UNIQUE|FULLTEXT|SPATIAL)?\\s*KEY\\b")] private static partial Regex KeyRegex();
    /// <summary>
    /// Captures either a backquoted name, which may contain doubled backquotes, or a run of
    /// non-space characters.
    /// </summary>
    [GeneratedRegex("\\bREFERENCES\\s+(?<t>`(?:[^`]|``)+`|\\S+)")] private static partial Regex ReferencesRegex();
    [GeneratedRegex("\\s*\\bDEFINER\\s*=\\s*(?:`(?:[^`]|``)*`|'[^']*'|\\S+?)@(?:`(?:[^`]|``)*`|'[^']*'|\\S+)")] private static partial Regex DefinerRegex();
}
