using System.Collections.Generic;

namespace Lanrafen.Trek.Providers.PostgreSql.Scripting;

/// <summary>
/// A PostgreSQL sequence.
/// </summary>
internal sealed record PgSequence
(
    string Key,
    string Name,
    string Type,
    string Start,
    string Increment,
    string Min,
    string Max,
    string Cache,
    bool Cycle,
    string OwnedBy
);

/// <summary>
/// A PostgreSQL user-defined enum type.
/// </summary>
internal sealed record PgEnum
(
    string Key,
    string Name,
    IReadOnlyList<string> Labels
);

/// <summary>
/// A PostgreSQL domain.
/// </summary>
internal sealed record PgDomain
(
    string Key,
    string Name,
    string BaseType,
    string Collation,
    string Default,
    bool NotNull,
    IReadOnlyList<(string Name, string Definition)> Constraints
);

/// <summary>
/// A PostgreSQL composite type.
/// </summary>
internal sealed record PgComposite
(
    string Key,
    string Name,
    IReadOnlyList<(string Name, string Type)> Attributes
);

/// <summary>
/// A PostgreSQL logical replication publication.
/// </summary>
internal sealed record PgPublication
(
    string Key,
    string Name,
    bool AllTables,
    string Publish,
    IReadOnlyList<string> Tables
);
