namespace Lanrafen.Trek.Core.Preprocessing;

/// <summary>What to do with a variable reference that resolves to nothing.</summary>
public enum UnknownVariablePolicy
{
    /// <summary>
    /// Error rejects a script with an unresolved variable. Keep leaves the reference text as it
    /// stands.
    /// </summary>
    Error,
    Keep,
}
