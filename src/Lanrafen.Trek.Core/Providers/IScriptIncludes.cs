namespace Lanrafen.Trek.Core.Providers;

/// <summary>
/// Expands the include directives in a change script before it is run.</summary>
public interface IScriptIncludes
{
    /// <summary>Expands include directives in <paramref name="script"/>.</summary>
    string Expand(string script, string scriptPath, string projectRoot, ISet<string> included);
}
