/*
 * Five kinds of resource action, from in sync through destructive to conflict.
 */
namespace Lanrafen.Trek.Core.Providers;

public enum ResourceActionKind
{
    InSync,
    Apply,
    Destructive,
    Info,
    Conflict,
}
