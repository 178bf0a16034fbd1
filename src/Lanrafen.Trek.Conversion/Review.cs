/*
 * Builds block comments carrying a fixed marker, so lines that need a person's attention can be
 * found by searching for it.
 */
#nullable enable
using System.Linq;

namespace Lanrafen.Trek.Conversion
{
    internal static class Review
    {
        public const string Marker = "REVIEW trek convert";

        public static string Comment(string message, string? original = null) =>
            original is null
                ? $"/* {Marker}: {Safe(message)} */"
                : $"/* {Marker}: {Safe(message)}: {Safe(original.Trim())} */";

        private static string Safe(string text) => text.Replace("*/", "* /", System.StringComparison.Ordinal).Replace("/*", "/ *", System.StringComparison.Ordinal);

        /// <summary>
        /// Line endings become LF first, so each original line gets its own "-- " prefix beneath
        /// the comment.
        /// </summary>
        public static string CommentedOut(string original, string comment) =>
            comment + "\n" + string.Join('\n', original.Replace("\r\n", "\n", System.StringComparison.Ordinal).Split('\n').Select(l => "-- " + l));
    }
}
