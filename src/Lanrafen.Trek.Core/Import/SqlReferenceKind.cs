namespace Lanrafen.Trek.Core.Import;

public enum SqlReferenceKind
{
    /// <summary>
    /// Says what a reference in a parsed script points at: an object, a principal, a schema, a
    /// partition or an assembly.
    /// </summary>
    Object,
    Principal,
    Schema,
    Partition,
    Assembly,
}
