/*
 * The kinds of SQL object the import namespace distinguishes, from schemas and principals through
 * indexes and permissions, ending with Other.
 */
namespace Lanrafen.Trek.Core.Import;

public enum SqlObjectKind
{
    Schema,
    User,
    Role,
    Assembly,
    PartitionFunction,
    PartitionScheme,
    XmlSchemaCollection,
    Type,
    Sequence,
    Table,
    Synonym,
    Function,
    View,
    Procedure,
    Trigger,
    Index,
    Constraint,
    FullText,
    Permission,
    RoleMembership,
    ExtendedProperty,
    Other,
}
