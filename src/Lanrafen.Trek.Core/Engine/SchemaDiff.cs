using System;
using System.Collections.Generic;
using System.Linq;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Core.Engine;


/// <summary>
/// One object-level difference between two schemas.
/// </summary>
public sealed record SchemaDifference(SchemaDifferenceKind Kind, string Key, string? Left, string? Right);


/// <summary>
/// Compares two schemas object by object.
///
/// <para>
/// An object is identified by its key.  An object present on only one side is a plain difference;
/// one present on both sides is compared through its text.
/// </para>
///
/// <para>
/// Entries that share a key on the same side are indexed by their text instead, so such duplicates
/// are compared as whole statements rather than one silently replacing the other.
/// </para>
/// </summary>
public static class SchemaDiff
{
    public static IReadOnlyList<SchemaDifference> Compare(IReadOnlyList<SchemaEntry> left, IReadOnlyList<SchemaEntry> right)
    {
        var l = Index(left);
        var r = Index(right);

        // Keys are emitted in ordinal order, so the result is stable regardless of the input order
        // on either side.
        var keys = l.Keys.Union(r.Keys).OrderBy(k => k, StringComparer.Ordinal);

        var result = new List<SchemaDifference>();

        foreach (var key in keys)
        {
            var hasLeft  = l.TryGetValue(key, out var lt);
            var hasRight = r.TryGetValue(key, out var rt);

            if (hasLeft && hasRight)
            {
                if (!string.Equals(lt, rt, StringComparison.Ordinal))
                    result.Add(new SchemaDifference(SchemaDifferenceKind.Changed, key, lt, rt));
            }
            else
                result.Add(new SchemaDifference(hasLeft ? SchemaDifferenceKind.Removed : SchemaDifferenceKind.Added, key, lt, rt));
        }

        return result;
    }


    private static Dictionary<string, string> Index(IReadOnlyList<SchemaEntry> entries)
    {
        // A key is ambiguous if it appears more than once on this side alone; the other side is
        // indexed independently, so the same key can be ambiguous on one side and plain on the
        // other.
        var ambiguous = entries.GroupBy(e => e.Key, StringComparer.Ordinal)
                               .Where(g => g.Count() > 1)
                               .Select(g => g.Key)
                               .ToHashSet(StringComparer.Ordinal);

        var dict = new Dictionary<string, string>(StringComparer.Ordinal);

        // Ambiguous entries are keyed by their own text, so two identical duplicate statements
        // collapse into one entry, while differing ones remain separate keys that can only match
        // identical text on the other side.
        foreach (var entry in entries)
            dict[ambiguous.Contains(entry.Key) ? entry.Text : entry.Key] = entry.Text;

        return dict;
    }


    /// <summary>
    /// Produces the lines of a unified-style comparison between two texts.
    ///
    /// <para>
    /// The comparison follows the longest common subsequence of the two line sequences, so an inserted
    /// or removed line is reported on its own instead of shifting every following line into a
    /// difference.
    /// </para>
    ///
    /// <para>
    /// Only lines within <paramref name="context"/> lines of a change are retained, with a marker
    /// between regions.  That bounds the output for a large and mostly unchanged object, which is the
    /// normal case — a handful of lines of context around a change is enough to read what it does.
    /// </para>
    /// </summary>
    public static IReadOnlyList<(char Mark, string Line)> Lines(string left, string right, int context = 2)
    {
        // Splitting on '\n' only leaves any '\r' on each line, so CRLF and LF versions of the same
        // text compare as changed.
        var l = left.Split('\n');
        var r = right.Split('\n');

        // Longest common subsequence by suffix, so the walk below emits removals, insertions and
        // matches in the order the original text presents them.
        var common = new int[l.Length + 1, r.Length + 1];

        // common[i, j] is the LCS length of l[i..] and r[j..]; the extra row and column stay zero
        // as the empty-suffix base case. For lines "a,b" against "b": common[0,0] = 1, common[1,0]
        // = 1.
        for (var i = l.Length - 1; i >= 0; i--)
        for (var j = r.Length - 1; j >= 0; j--)
            common[i, j] = l[i] == r[j] ? common[i + 1, j + 1] + 1 : Math.Max(common[i + 1, j], common[i, j + 1]);

        var raw = new List<(char, string)>();

        int li = 0, ri = 0;

        while (li < l.Length || ri < r.Length)
        {
            if (li < l.Length && ri < r.Length && l[li] == r[ri])
            {
                raw.Add((' ', l[li]));
                li++;
                ri++;
            }
            else if (li < l.Length && (ri == r.Length || common[li + 1, ri] >= common[li, ri + 1]))
            {
                raw.Add(('-', l[li]));
                li++;
            }
            else
            {
                raw.Add(('+', r[ri]));
                ri++;
            }
        }

        var keep = new bool[raw.Count];

        // Each changed line marks itself and up to context lines on either side, e.g. a change at
        // raw index 5 with context 2 keeps indices 3 to 7; overlapping windows merge into one
        // region.
        for (var i = 0; i < raw.Count; i++)
        {
            if (raw[i].Item1 is ' ') continue;

            for (var j = Math.Max(0, i - context); j <= Math.Min(raw.Count - 1, i + context); j++)
                keep[j] = true;
        }

        var result = new List<(char, string)>();

        for (var i = 0; i < raw.Count; i++)
        {
            if (keep[i])
                result.Add(raw[i]);
            else if (result.Count == 0 || result[^1].Item1 is not ' ' || result[^1].Item2 != "...")
                result.Add((' ', "..."));
        }

        return result;
    }
}
