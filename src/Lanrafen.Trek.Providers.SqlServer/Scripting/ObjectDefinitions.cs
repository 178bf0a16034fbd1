using System.Collections.Generic;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Lanrafen.Trek.Providers.SqlServer.Scripting;

/// <summary>
/// User-defined alias type expressed as <c>CREATE TYPE dbo.MyName FROM nvarchar(50) [NOT NULL]</c>.
/// </summary>
internal sealed record AliasType(
    ObjectName Name,
    string BaseType,
    bool Nullable);

/// <summary>
/// <c>CREATE SEQUENCE</c> definition.
/// </summary>
internal sealed record Sequence(
    ObjectName Name,
    string Type,             // bigint, int, smallint, tinyint, decimal, numeric
    string Start,
    string Increment,
    string Minimum,
    string Maximum,
    bool Cycle,
    string Cache);

/// <summary>
/// SQL Server synonym: <c>CREATE SYNONYM dbo.MyTable FOR OtherDb.dbo.MyTable</c>.
/// </summary>
internal sealed record Synonym(
    ObjectName Name,
    string Target);

/// <summary>
/// Partition function: <c>CREATE PARTITION FUNCTION pf (datatype) AS RANGE LEFT FOR VALUES (10, 20, 30)</c>.
/// </summary>
internal sealed record PartitionFunction(
    string Name,
    string Type,
    bool RangeRight,
    IReadOnlyList<string> Boundaries,
    bool QuoteBoundaries);

/// <summary>
/// Partition scheme: <c>CREATE PARTITION SCHEME ps AS PARTITION pf TO ([PRIMARY], FG2, FG3)</c>.
/// </summary>
internal sealed record PartitionScheme(
    string Name,
    string Function,
    IReadOnlyList<string> Filegroups);
