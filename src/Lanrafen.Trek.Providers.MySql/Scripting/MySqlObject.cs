/*
 * Holds a non-table object's CREATE text, keyed by kind and name.
 */
namespace Lanrafen.Trek.Providers.MySql.Scripting;

internal sealed record MySqlObject(string Kind, string Name, string Create, string? Table = null) { public string Key => $"{Kind} {Name}"; }
