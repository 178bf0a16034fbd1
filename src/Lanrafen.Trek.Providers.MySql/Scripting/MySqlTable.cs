/*
 * Holds a parsed table and rebuilds its CREATE TABLE statement without foreign keys.
 */
namespace Lanrafen.Trek.Providers.MySql.Scripting;

internal sealed record MySqlTable(string Name, IReadOnlyList<MySqlColumn> Columns, IReadOnlyList<MySqlIndex> Indexes, IReadOnlyList<MySqlConstraint> Constraints, string Options)
{
    /// <summary>
    /// Emits columns, then indexes, then constraints that are not foreign keys, so the table can be
    /// created before the tables it references.
    /// </summary>
    public string CreateWithoutForeignKeys()
    {
        var lines = Columns.Select(c => c.Definition).
            Concat(Indexes.Select(i => i.Definition)).
            Concat(Constraints.Where(c => !c.ForeignKey).Select(c => c.Definition));
        return $"CREATE TABLE {MySqlModel.Q(Name)} (\n  {string.Join(",\n  ", lines)}\n) {Options};";
    }
}
