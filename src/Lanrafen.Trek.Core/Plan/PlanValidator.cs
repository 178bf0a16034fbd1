/*
 * Checks a parsed plan's structure without a database, starting from its parse errors and then
 * walking changes in file order to report duplicate names, self-dependencies, dependencies that
 * are later or unknown, and repeated tags.
 */
namespace Lanrafen.Trek.Core.Plan;

/// <summary>Structural checks that do not need an engine or a database.</summary>
public static class PlanValidator
{
    /// <summary>
    /// Errors only; an empty list means the plan is structurally sound.
    /// </summary>
    public static IReadOnlyList<string> Validate(PlanFile plan)
    {
        var problems = plan.Errors.Select(e => e.ToString()).ToList();
        // Maps each change name to the line it first appeared on; because it fills as the loop
        // advances, it holds only changes above the current one.
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        var tags = new HashSet<string>(StringComparer.Ordinal);

        foreach (var change in plan.Changes)
        {
            // A duplicate is reported once, and its requires and tags are skipped.
            if (!seen.TryAdd(change.Name, change.LineNumber))
            {
                problems.Add($"line {change.LineNumber}: change '{change.Name}' is already defined on line {seen[change.Name]}.");
            }
            else
            {
                foreach (var require in change.Requires)
                {
                    if (string.Equals(require, change.Name, StringComparison.Ordinal))
                    {
                        problems.Add($"line {change.LineNumber}: change '{change.Name}' requires itself.");
                        continue;
                    }

                    // Dependencies point backwards: the engine does not reorder.
                    if (!seen.ContainsKey(require))
                    {
                        // The name is not above, so any match here is below: 002 requiring 003
                        // defined later gets the move hint.
                        var later = plan.IndexOf(require) >= 0;
                        problems.Add(later
                            ? $"line {change.LineNumber}: change '{change.Name}' requires '{require}', which appears later in the plan. Move '{require}' above it."
                            : $"line {change.LineNumber}: change '{change.Name}' requires unknown change '{require}'.");
                    }
                }

                // This set spans the whole plan, so a tag on two changes is an error.
                foreach (var tag in change.Tags)
                    if (!tags.Add(tag)) problems.Add($"tag '@{tag}' is defined more than once.");
            }
        }
        return problems;
    }
}
