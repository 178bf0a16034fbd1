namespace Lanrafen.Trek.Providers.PostgreSql.Scripting;

using System.Collections.Generic;
using System.Text;

/// <summary>One declared column or generated-column expression in definition order.</summary>
internal sealed record PgColumn(string Name, int Position, string Type, bool NotNull,
    string Default, char Identity, string IdentityOptions, char Generated, string Collation,
    string Storage, string DefaultStorage, string Options)
{
    /// <summary>The column's declared shape ignoring its name, so a rename is a pure drop-plus-add.</summary>
    public string Shape => string.Join('|', Type, NotNull, Identity, Generated,
        Generated == 0 ? null : Default, Collation);

    /// <summary>
    /// For example, type integer, Identity 'a' and NotNull yield the quoted name followed by
    /// "integer GENERATED ALWAYS AS IDENTITY NOT NULL".
    /// </summary>
    public string Definition()
    {
        var b = new StringBuilder(Sql.Ident(Name) + " " + Type);
        if (Collation is not null) b.Append(" COLLATE ").Append(Collation);
        // For a generated column, Default holds the expression. 's' adds STORED, 'v' renders
        // without it, and a generated column never gets a DEFAULT clause.
        if (Generated is 's' or 'v') b.Append($" GENERATED ALWAYS AS ({Default}){(Generated == 's' ? " STORED" : string.Empty)}");
        else if (Default is not null) b.Append(" DEFAULT ").Append(Default);
        // Only 'a' (ALWAYS) and 'd' (BY DEFAULT) add an identity clause, and other values add
        // nothing. IdentityOptions is wrapped in parentheses only when present.
        if (Identity is 'a' or 'd')
            b.Append($" GENERATED {(Identity == 'a' ? "ALWAYS" : "BY DEFAULT")} AS IDENTITY{(IdentityOptions is null ? string.Empty : " (" + IdentityOptions + ")")}");
        if (NotNull) b.Append(" NOT NULL");
        return b.ToString();
    }
}

/// <summary>A relation with its table-like children, carrying the state emitted at creation time.</summary>
internal sealed record PgTable(string Key, string Name, char Kind, char Persistence,
    IReadOnlyList<PgColumn> Columns, IReadOnlyList<string> Parents, string PartitionOf, string? Bound,
    string? PartitionKey, string? Options, string? Tablespace, string? ReplicaIdentity, bool Rls,
    bool ForceRls, string? ForeignServer, string? ForeignOptions)
{
    public bool IsPartition => PartitionOf is not null;
}
