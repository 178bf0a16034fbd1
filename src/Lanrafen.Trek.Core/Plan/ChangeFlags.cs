namespace Lanrafen.Trek.Core.Plan;

/// <summary>
/// Per-change flags. <see cref="Irreversible"/> bars a revert that would pass through the change; <see cref="NoTransaction"/> runs it outside the transaction wrapped around a script.
/// </summary>
[Flags]
public enum ChangeFlags
{
    /// <summary>
    /// A flags enum, so a change may carry both Irreversible and NoTransaction.
    /// </summary>
    None = 0,
    Irreversible = 1,
    NoTransaction = 2,
}
