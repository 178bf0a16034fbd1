namespace Lanrafen.Trek.Core.Conversion;

/// <summary>
/// A neutral table, with every constraint a row of its own.
/// </summary>
public sealed record PortableTable(
    PortableName Name,
    IReadOnlyList<PortableColumn> Columns,
    PortableKey? PrimaryKey,
    IReadOnlyList<PortableKey> Uniques,
    IReadOnlyList<PortableCheck> Checks,
    IReadOnlyList<PortableForeignKey> ForeignKeys,
    IReadOnlyList<PortableIndex> Indexes)
{
    /// <summary>
    /// Kept out of the positional parameters, so the constructor never takes it; set it with an
    /// object initializer or a with-expression, and it stays null when left unset. It still takes
    /// part in the record's generated equality, so two tables that differ only in their comment
    /// compare unequal. Null and an empty string are different values here, so they also make
    /// tables compare unequal.
    /// </summary>
    public string? Comment { get; init; }
}

/// <summary>
/// A sequence with its type, start, increment, optional bounds and cycle flag.
/// </summary>
public sealed record PortableSequence(
    PortableName Name,
    string Type,
    long Start,
    long Increment,
    long? Minimum,
    long? Maximum,
    bool Cycle);

/// <summary>
/// An enumeration — labels in declaration order.
/// </summary>
public sealed record PortableEnum(PortableName Name, IReadOnlyList<string> Labels);

/// <summary>
/// A domain — a named type alias with its nullability, default and checks.
/// </summary>
public sealed record PortableDomain(
    PortableName Name,
    string BaseType,
    bool Nullable,
    string? Default,
    IReadOnlyList<PortableCheck> Checks);

/// <summary>A view, trigger, or routine, verbatim.</summary>
public sealed record PortableCode(
    PortableCodeKind Kind,
    PortableName Name,
    string Definition)
{
    /// <summary>The table a trigger is attached to.</summary>
    public PortableName Table { get; init; } = null!;

    /// <summary>For a trigger, the function it executes.</summary>
    public PortableName TriggerFunction { get; init; } = null!;

    /// <summary>The routine language.</summary>
    public string? Language { get; init; }

    /// <summary>Whether a view is materialized.</summary>
    public bool Materialized { get; init; }

    /// <summary>The view's result columns.</summary>
    public IReadOnlyList<PortableColumn> ResultColumns { get; init; } = Array.Empty<PortableColumn>();

    /// <summary>Names of the objects this code depends on.</summary>
    public IReadOnlyList<string> DependsOn { get; init; } = Array.Empty<string>();
}
