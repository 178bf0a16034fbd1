/*
 * Rewrites identifiers into the configured naming style and records every name that changed.
 * Schema sends the source default schema straight to the target default, ignoring case, and passes
 * any other name through Name. Name applies the style via Apply and stores each changed name in an
 * ordinally sorted dictionary exposed as Renamed. Apply and Snake are static and record nothing.
 * CheckUnique groups source names by a mapping function and throws a MigrationException when two
 * or more of them produce the same target.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core;

namespace Lanrafen.Trek.Conversion
{
    public sealed partial class NameMapper
    {
        private readonly string sourceDefaultSchema;
        private readonly string targetDefaultSchema;
        private readonly NameStyle style;
        /// <summary>
        /// Keys are source names and values their mapped form; only names that Name actually
        /// changed are added.
        /// </summary>
        private readonly SortedDictionary<string, string> renamed;

        public NameMapper(string sourceDefaultSchema, string targetDefaultSchema, NameStyle style)
        {
            this.sourceDefaultSchema = sourceDefaultSchema;
            this.targetDefaultSchema = targetDefaultSchema;
            this.style = style;
            renamed = new SortedDictionary<string, string>(StringComparer.Ordinal);
        }

        public NameStyle Style => style;

        /// <summary>Every source name that had to be changed, and what it became.</summary>
        public IReadOnlyDictionary<string, string> Renamed => renamed;

        public string Schema(string name) =>
            string.Equals(name, sourceDefaultSchema, StringComparison.OrdinalIgnoreCase)
                ? targetDefaultSchema
                : Name(name);

        public string Name(string name)
        {
            var mapped = Apply(name, style);

            if (!string.Equals(mapped, name, StringComparison.Ordinal))
            {
                // Repeated calls with the same name write the same value again, so the entry never
                // grows or conflicts.
                renamed[name] = mapped;
            }

            return mapped;
        }

        /// <summary>
        /// Lower and Snake are the only styles that change a name; any other style returns it
        /// unchanged.
        /// </summary>
        public static string Apply(string name, NameStyle style) => style switch
        {
            NameStyle.Lower => name.ToLowerInvariant(),
            NameStyle.Snake => Snake(name),
            _ => name
        };

        /// <summary><c>OrderLineItem</c> becomes <c>order_line_item</c>.</summary>
        public static string Snake(string name)
        {
            // OrderLineItem becomes Order_Line_Item here, and HTTPServer becomes HTTP_Server.
            var bounded = BoundaryRegex().Replace(name, "_");
            var builder = new System.Text.StringBuilder(bounded.Length);

            foreach (var c in bounded)
            {
                // Any character other than a letter, digit, underscore or dollar sign becomes an
                // underscore, so "my col-x" becomes "my_col_x".
                builder.Append(char.IsLetterOrDigit(c) || c == '_' || c == '$'
                    ? char.ToLower(c, CultureInfo.InvariantCulture)
                    : '_');
            }

            var collapsed = UnderscoresRegex().Replace(builder.ToString(), "_").Trim('_');
            // If nothing survives, as with "--", the name is only lowercased instead of becoming
            // empty.
            return collapsed.Length > 0 ? collapsed : name.ToLowerInvariant();
        }

        /// <summary>Stop two source names quietly becoming the same target name.</summary>
        public void CheckUnique(string scope, IEnumerable<string> sourceNames, Func<string, string> map)
        {
            // Grouping is ordinal, so targets that differ only in case are not collisions, while
            // OrderId and order_id both mapping to order_id are.
            var collisions = sourceNames
                .GroupBy(map, StringComparer.Ordinal)
                .Where(g => g.Count() > 1)
                .ToList();

            if (collisions.Count > 0)
            {
                throw new MigrationException(
                    scope + ": " + string.Join("; ", collisions.Select(g =>
                        string.Join(", ", g) + " would all become '" + g.Key + "'")) +
                    ". Use --names keep, or rename one of them first.");
            }
        }

        /// <summary>
        /// Both alternatives match zero-width positions: a lowercase letter or digit before a
        /// capital, or a capital before the last capital of an acronym.
        /// </summary>
        [GeneratedRegex("(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])")]
        private static partial Regex BoundaryRegex();

        [GeneratedRegex("_{2,}")]
        private static partial Regex UnderscoresRegex();
    }
}
