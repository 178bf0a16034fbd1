using Lanrafen.Trek.Core.Plan;

namespace Lanrafen.Trek.Core.Providers;

/// <summary>What a linter may need beyond the script text: the change's name, the kind of
/// script, and the change's flags from the plan.</summary>
public sealed record LintContext(string ChangeName, string ScriptKind, ChangeFlags Flags);
