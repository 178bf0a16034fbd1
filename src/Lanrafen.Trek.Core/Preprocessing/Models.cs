namespace Lanrafen.Trek.Core.Preprocessing;

/// <summary>
/// Information about a variable's value and origin.
/// </summary>
public sealed record VariableInfo(
    string Name,
    string Value,
    VariableSource Source,
    string? Description = null,
    bool Volatile = false);

/// <summary>
/// Options controlling the preprocessing behavior.
/// </summary>
public sealed record PreprocessorOptions
{
    public static PreprocessorOptions Default { get; } = new();

    /// <summary>
    /// Policy for unknown variables.
    /// </summary>
    public UnknownVariablePolicy Unknown { get; init; }

    /// <summary>
    /// Whether to support SQLCMD syntax.
    /// Default is true.
    /// </summary>
    public bool SqlCmdSyntax { get; init; } = true;
}

/// <summary>
/// Context for the script being rendered.
/// </summary>
public sealed record ScriptContext(
    string Name,
    string Kind,
    string ScriptHash);

/// <summary>
/// Result of rendering a template.
/// </summary>
public sealed record RenderResult(
    string Text,
    bool UsesVolatile,
    IReadOnlyList<string> Variables);

/// <summary>
/// Reference to a variable found in a template.
/// </summary>
public sealed record VariableReference(
    string Name,
    int Line,
    string Syntax);
