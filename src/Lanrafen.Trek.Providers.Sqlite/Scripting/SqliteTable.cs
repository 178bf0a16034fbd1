using System.Collections.Generic;
using System.Linq;

namespace Lanrafen.Trek.Providers.Sqlite.Scripting;

/// <summary>
/// One column, as written in the <c>CREATE</c> statement or as reported by
/// <c>pragma table_xinfo</c>.
/// </summary>
/// <param name="Name">the column name, inner quoting intact.</param>
/// <param name="Definition">
/// the whole written column: name, declared type, constraints, in original
/// order.
/// </param>
/// <param name="Rest">the column minus its name, as it runs in an <c>ADD COLUMN</c>.</param>
/// <param name="Hidden">the raw <c>pragma table_xinfo</c> hidden value.</param>
internal sealed record SqliteColumn(
    string Name,
    string Definition,
    string Rest,
    int Hidden)
{
    /// <summary>A generated column, and SQLite will not echo its expression.</summary>
    public bool Generated => this.Hidden >= 2;
}

/// <summary>
/// A table or virtual table, as managed source.
/// </summary>
/// <param name="Name">the table name, inner quoting intact.</param>
/// <param name="Sql">
/// the statement exactly as SQLite would have derived it from the stored one.
/// </param>
/// <param name="Body">the column list and constraints, inside the parentheses.</param>
/// <param name="Columns">every column, in order, generated ones included.</param>
/// <param name="Constraints">the table constraints: the written terms not columns.</param>
/// <param name="Options">
/// the <c>WITHOUT ROWID</c>, <c>STRICT</c> and <c>rowid</c> suffixes.
/// </param>
/// <param name="Virtual">whether it is a virtual table, whose arguments are opaque.</param>
/// <param name="Order"><c>sqlite_master.rowid</c>, creation order as a tiebreaker.</param>
/// <param name="References">
/// the tables its <c>REFERENCES</c> terms point at, each with its <c>ON DELETE</c> action.
/// </param>
internal sealed record SqliteTable(
    string Name,
    string Sql,
    string Body,
    IReadOnlyList<SqliteColumn> Columns,
    IReadOnlyList<string> Constraints,
    string Options,
    bool Virtual,
    long Order,
    IReadOnlyList<(string Table, string OnDelete)> References)
{
    /// <summary>The statement lexed, comments stripped, whitespace collapsed.</summary>
    public string Normalized { get; } = SqliteLexer.Normalize(Sql);

    /// <summary>
    /// Whether the database's table has the same shape as this managed one,
    /// exactly as written rather than as SQLite normalized it.
    /// </summary>
    /// <param name="other">the live table.</param>
    public bool SameShape(SqliteTable other)
    {
        // A virtual table never matches an ordinary one, whatever the text.
        if (this.Virtual != other.Virtual)
        {
            return false;
        }
        // Both sides agree on virtuality from here, so this tests either one.
        if (this.Virtual)
        {
            // A virtual table's arguments are opaque, so the whole statement is compared, but only
            // after normalization, so comment and whitespace differences do not count.
            return this.Normalized == other.Normalized;
        }
        // Ordinary tables compare by ordinal string equality on options, table constraints and
        // column definitions, each in written order. Reordering columns or constraints, or
        // changing keyword case inside a definition, therefore counts as a different shape. Column
        // definitions include the column name, so renaming a column breaks the match. Table name,
        // order and references are not compared here.
        return this.Options == other.Options
            && this.Constraints.SequenceEqual(other.Constraints)
            && this.Columns.Select(c => c.Definition)
                .SequenceEqual(other.Columns.Select(c => c.Definition));
    }
}

/// <summary>
/// A view, trigger or index, as managed source.
/// </summary>
/// <param name="Type">the object type: <c>view</c>, <c>trigger</c> or <c>index</c>.</param>
/// <param name="Name">the object name, inner quoting intact.</param>
/// <param name="Table">the table a view, trigger or index is over.</param>
/// <param name="Sql">the statement exactly as SQLite would have derived it.</param>
/// <param name="Normalized">the statement lexed, comments stripped, whitespace collapsed.</param>
/// <param name="Order"><c>sqlite_master.rowid</c>, creation order as a tiebreaker.</param>
/// <param name="Words">every unquoted identifier in the normalized statement.</param>
internal sealed record SqliteObject(
    string Type,
    string Name,
    string Table,
    string Sql,
    string Normalized,
    long Order,
    IReadOnlySet<string> Words);
