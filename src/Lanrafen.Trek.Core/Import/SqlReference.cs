namespace Lanrafen.Trek.Core.Import;

/// <summary>
/// A dependency that a source-object body takes on a target object. <paramref name="Name"/>
/// is the identifier as written in source.
/// </summary>
public sealed record SqlReference(SqlReferenceKind Kind, SqlObjectName Name);
