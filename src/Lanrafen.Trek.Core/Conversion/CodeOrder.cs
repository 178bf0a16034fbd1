using System.Collections.Generic;
using System.Linq;

namespace Lanrafen.Trek.Core.Conversion;


/// <summary>
/// Orders converted code so that every declaration is emitted before anything that depends on it.
///
/// <para>
/// Ordering is derived from the dependencies the producer recorded, and only those — order in the
/// source is not trusted, because code is routinely declared "backwards", with a view before the
/// function it uses.  Emitting in source order would fail on such an object even though its
/// dependencies all existed; that is a correctness problem, not a formatting one.
/// </para>
///
/// <para>
/// An edge runs from a routine to each routine it references, and from a trigger to its trigger
/// function.  A dependency that names no object the project holds is simply not an edge: nothing in
/// the project must exist before the routine can be written down.
/// </para>
///
/// <para>
/// A cycle gets no special treatment.  Mutually recursive routines are legal on both sides, so a cycle
/// is never a reason to refuse a project; the walk below guards on an explicit marker only to terminate.
/// Which order it settles on inside a cycle is unspecified, and deliberately so: inside a cycle the
/// order is whatever falls out, because there is no order that is right.
/// </para>
///
/// <para>
/// The walk is a depth-first post-order: an object is appended only after everything it depends on, so
/// the emitted sequence is correct by construction rather than checked afterwards.  Input order is kept
/// among objects that do not depend on one another, so an already ordered project comes back unchanged.
/// </para>
/// </summary>
public static class CodeOrder
{
    public static List<PortableCode> Sort(IEnumerable<PortableCode> code)
    {
        var items = code.ToList();

        // Grouping by the lower-cased key means names differing only in case are treated as the
        // same object, and every entry sharing a key becomes a dependency target.
        var byKey = items.GroupBy(c => c.Name.Key)
                         .ToDictionary(g => g.Key, g => g.ToList());

        var result = new List<PortableCode>(items.Count);
        // State is keyed by reference, so two equal records are still ordered as separate items. 1
        // marks an item on the current path and 2 a finished one; any present state stops a
        // revisit, which is what terminates a cycle.
        var state  = new Dictionary<PortableCode, int>(ReferenceEqualityComparer.Instance);

        foreach (var item in items)
            Visit(item);


        void Visit(PortableCode item)
        {
            if (state.TryGetValue(item, out var seen)) return;

            state[item] = 1;

            foreach (var dependency in item.DependsOn)
            {
                if (byKey.TryGetValue(dependency, out var targets))
                    foreach (var target in targets.Where(t => !ReferenceEquals(t, item) && !state.ContainsKey(t)))
                        Visit(target);
            }

            // A trigger's function is visited like any other dependency, so it is emitted before
            // the trigger; a trigger function outside the project adds no edge.
            if (item.TriggerFunction is { } trigger
                && byKey.TryGetValue(trigger.Key, out var functions))
                foreach (var function in functions.Where(t => !state.ContainsKey(t)))
                    Visit(function);

            state[item] = 2;

            result.Add(item);
        }

        return result;
    }
}
