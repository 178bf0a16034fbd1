namespace Lanrafen.Trek.Core.Import;

/// <summary>
/// An inline foreign key clause as parsed out of a <c>CREATE TABLE</c> body:
/// <see cref="Removal"/> removes the clause from the table body,
/// <see cref="AddStatement"/> adds the key separately and
/// <see cref="DropStatement"/> drops it.
/// </summary>
public sealed record SqlForeignKey(
    string? Name,
    SqlObjectName References,
    SqlTextEdit Removal,
    string AddStatement,
    string DropStatement);
