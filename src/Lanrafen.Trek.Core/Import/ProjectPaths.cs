/*
 * Turns a semicolon-separated project item list into absolute file paths under a base directory,
 * recording problems as warnings on the ImportedProject instead of throwing. Expand handles each
 * entry. Literal paths go through Resolve, which tries the exact path and then a case-insensitive
 * file-name match. Wildcard entries become a regex that is matched against files below the longest
 * wildcard-free directory prefix. ResolveDirectory walks path segments one at a time, honouring
 * '.' and '..' and matching folder names case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lanrafen.Trek.Core.Import;

internal static class ProjectPaths
{
    public static IEnumerable<string> Expand(string dir, string include, ImportedProject result)
    {
        // Drops empty and whitespace-only entries and trims each one that remains.
        foreach (var directory in include.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var normalized = directory.Replace('\\', '/');
            // An entry that references an MSBuild property can't be evaluated here, so it gets a
            // warning and is skipped.
            if (normalized.Contains("$(", StringComparison.Ordinal))
            {
                result.Warnings.Add($"item '{directory}' uses an MSBuild property; not imported.");
                continue;
            }
            // An entry with no '*' or '?' is a literal path. A trailing '/' names a folder, which
            // Resolve never returns, so that entry yields nothing and raises no warning.
            if (normalized.IndexOfAny(['*', '?']) < 0)
            {
                var exact = Resolve(dir, normalized);
                if (exact != null)
                {
                    yield return exact;
                }
                else if (!normalized.EndsWith('/'))
                {
                    result.Warnings.Add($"'{directory}' is listed in the project but does not exist.");
                }

                continue;
            }

            var parts = normalized.Split('/');
            var first = Array.FindIndex(parts, p => p.IndexOfAny(['*', '?']) >= 0);
            var baseDir = first == 0 ? dir : ResolveDirectory(dir, string.Join('/', parts.Take(first)));
            // A missing base directory skips the entry silently, unlike a missing literal path.
            if (baseDir == null || !Directory.Exists(baseDir))
            {
                continue;
            }

            var pattern = "^" + string.Join("/", parts.Skip(first).Select(p => p == "**" ? "\x01" : System.Text.RegularExpressions.Regex.Escape(p).Replace("\\*", "[^/]*", StringComparison.Ordinal).Replace("\\?", "[^/]", StringComparison.Ordinal))).Replace("\x01/", "(?:.*/)?", StringComparison.Ordinal).Replace("\x01", ".*", StringComparison.Ordinal) + "$";
            var regex = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Sorts files ordinally so the output order is stable. Each file is matched
            // case-insensitively on its path relative to the base, using '/' separators.
            foreach (var file in Directory.EnumerateFiles(baseDir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                if (regex.IsMatch(Path.GetRelativePath(baseDir, file).Replace('\\', '/')))
                {
                    yield return Path.GetFullPath(file);
                }
            }
        }
    }

    public static string? Resolve(string dir, string relative)
    {
        relative = relative.Replace('\\', '/');
        var direct = Path.GetFullPath(Path.Combine(dir, relative));
        if (File.Exists(direct))
        {
            return direct;
        }

        // If the exact path misses, resolves the folder segment by segment, then compares file
        // names case-insensitively, and the first match wins.
        var directory = ResolveDirectory(dir, Path.GetDirectoryName(relative)?.Replace('\\', '/') ?? string.Empty);
        if (directory == null)
        {
            return null;
        }
        var name = Path.GetFileName(relative);
        var match = Directory.EnumerateFiles(directory).FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
        return match == null ? null : Path.GetFullPath(match);
    }

    private static string? ResolveDirectory(string dir, string relative)
    {
        var directory = Path.GetFullPath(dir);
        foreach (var part in relative.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".")
            {
                continue;
            }
            if (part == "..")
            {
                // At a filesystem root, GetDirectoryName returns null, so the walk stays at the
                // root.
                directory = Path.GetDirectoryName(directory) ?? directory;
                continue;
            }
            var exact = Path.Combine(directory, part);
            if (Directory.Exists(exact))
            {
                directory = exact;
                continue;
            }
            // When there is no exact folder, takes the first subfolder whose name differs only in
            // case.
            var matched = Directory.Exists(directory) ? Directory.EnumerateDirectories(directory).FirstOrDefault(d => string.Equals(Path.GetFileName(d), part, StringComparison.OrdinalIgnoreCase)) : null;
            if (matched == null)
            {
                return null;
            }
            directory = matched;
        }
        return directory;
    }
}
