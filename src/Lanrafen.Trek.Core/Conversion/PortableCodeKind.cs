/*
 * Four kinds of code object: views, functions, procedures and triggers.
 */
namespace Lanrafen.Trek.Core.Conversion;

public enum PortableCodeKind
{
    View, Function, Procedure, Trigger,
}
