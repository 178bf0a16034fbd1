/*
 * Holds one parsed table constraint line and its foreign-key target.
 */
namespace Lanrafen.Trek.Providers.MySql.Scripting;

internal sealed record MySqlConstraint(string Name, string Definition, bool ForeignKey, string? References);
