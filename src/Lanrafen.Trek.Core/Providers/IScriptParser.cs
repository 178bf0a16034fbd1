namespace Lanrafen.Trek.Core.Providers;

/// <summary>
/// Splits a SQL script into executable batches.
/// </summary>
public interface IScriptParser
{
    IReadOnlyList<ScriptBatch> Split(string script);

    /// <summary>Splitting with variables. Default delegates to <see cref="Split(string)"/>.</summary>
    IReadOnlyList<ScriptBatch> Split(string script, IReadOnlyDictionary<string, string> variables)
        => Split(script);

    /// <summary>
    /// Defaults to false; parsers that substitute variables into the text override it.
    /// </summary>
    bool ExpandsText => false;
}

/// <param name="Text">SQL to execute as a single batch.</param>
/// <param name="StartLine">1-based line in the source file.</param>
/// <param name="RepeatCount">Number of executions of the batch.</param>
public sealed record ScriptBatch(
    string Text,
    int StartLine,
    int RepeatCount = 1)
{
    /// <summary>
    /// Optional extras default to null and false, so the positional constructor covers the plain
    /// case.
    /// </summary>
    public string? CopyData { get; init; }
    public bool ExecuteResults { get; init; }
}

/// <summary>Lint finding.</summary>
public sealed record LintDiagnostic(LintSeverity Severity, string Message, int Line, string Code);
