/*
 * Carries one repeatable script's name, text, hash and requirement list as an immutable value.
 */
namespace Lanrafen.Trek.Core.Project;

/// <summary>
/// Record equality compares Requires by list reference, not by the items it holds.
/// </summary>
public sealed record RepeatableScript(
    string Name,
    string Script,
    string Hash,
    IReadOnlyList<string> Requires);
