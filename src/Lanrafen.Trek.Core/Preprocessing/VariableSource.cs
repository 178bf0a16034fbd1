/*
 * Three origins a preprocessing variable can come from: built in, config or command line.
 */
namespace Lanrafen.Trek.Core.Preprocessing;

public enum VariableSource
{
    BuiltIn,
    Config,
    CommandLine,
}
