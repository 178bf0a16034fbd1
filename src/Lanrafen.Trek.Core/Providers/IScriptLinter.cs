namespace Lanrafen.Trek.Core.Providers;

/// <summary>Lints one change script's text.</summary>
public interface IScriptLinter
{
    /// <summary>
    /// Works on one script's text at a time, using the given context.
    /// </summary>
    IReadOnlyList<LintDiagnostic> Lint(string script, LintContext context);
}
