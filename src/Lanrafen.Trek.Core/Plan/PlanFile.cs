using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Lanrafen.Trek.Core.Plan;

/// <summary>
/// The plan: an ordered list of changes plus the tags attached to them.
/// <code>
/// # the full format
/// 003-orders [001-customers 002-items] !irreversible @2026-03-01T14:11Z alice
///   # why this change exists
/// @release-2026-04
/// </code>
/// A tag labels the change it follows.
/// One line, whitespace separated; text after '#' on a change line is kept as its note.
/// <para>
/// Nothing is sorted here: whatever order the file has is the
/// order it runs in. See <see cref="PlanValidator"/> for semantic checks.
/// </para>
/// </summary>
public sealed partial class PlanFile
{
    public const string FileName = "trek.plan";

    public PlanFile(IReadOnlyList<PlanChange> changes, IReadOnlyList<PlanParseError> errors)
    {
        Changes = changes;
        Errors = errors;
    }

    public IReadOnlyList<PlanChange> Changes { get; }
    public IReadOnlyList<PlanParseError> Errors { get; }

    /// <returns>The index of the change, or -1.</returns>
    public int IndexOf(string name)
    {
        for (var i = 0; i < Changes.Count; i++)
            if (string.Equals(Changes[i].Name, name, StringComparison.Ordinal)) return i;
        return -1;
    }

    /// <summary>Resolves a change name or a <c>@tag</c> (which resolves to the first change it labels).</summary>
    public int ResolveTarget(string target)
    {
        if (target.StartsWith('@'))
        {
            var tag = target[1..];
            // Tags are matched case-sensitively; a tag used on several changes resolves to the
            // earliest one.
            for (var i = 0; i < Changes.Count; i++)
                if (Changes[i].Tags.Contains(tag, StringComparer.Ordinal)) return i;
            return -1;
        }
        return IndexOf(target);
    }

    public static PlanFile Load(string path) => Parse(File.ReadAllText(path, Encoding.UTF8));

    public static PlanFile Parse(string text)
    {
        var changes = new List<PlanChange>();
        var errors = new List<PlanParseError>();

        // Normalising CRLF first keeps a stray '\r' out of the last token, so Windows line endings
        // do not break name or timestamp parsing.
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var lineNumber = index + 1;
            // The note is split off before trimming, so a line holding only "# text" has an empty
            // body and is skipped along with its note.
            var (body, note) = SplitNote(lines[index]);
            body = body.Trim();
            // Lines starting with '%' are ignored outright; a note on a blank or '%' line is
            // dropped, not attached to any change.
            if (body.Length == 0 || body.StartsWith('%')) continue;

            if (body.StartsWith('@'))
            {
                var tag = body[1..].Trim();
                if (!NameRegex().IsMatch(tag))
                {
                    errors.Add(new PlanParseError(lineNumber, $"Invalid tag name '{tag}'."));
                }
                else if (changes.Count == 0)
                {
                    // A tag before any change has nothing to label, so it is reported and dropped
                    // rather than held for the next change.
                    errors.Add(new PlanParseError(lineNumber, $"Tag '@{tag}' must follow a change."));
                }
                else
                {
                    var last = changes[^1];
                    // PlanChange is a record, so the tag list is rebuilt and the last change
                    // replaced; tags stack in file order on the change above them.
                    changes[^1] = last with { Tags = [.. last.Tags, tag] };
                }
                continue;
            }

            if (TryParseChange(body, note, lineNumber, out var change, out var error))
                changes.Add(change);
            else
                errors.Add(new PlanParseError(lineNumber, error));
        }
        return new PlanFile(changes, errors);
    }

    public static string FormatChange(PlanChange change)
    {
        var builder = new StringBuilder(change.Name);
        if (change.Requires.Count > 0)
            builder.Append(" [").Append(string.Join(' ', change.Requires)).Append(']');
        if (change.Flags.HasFlag(ChangeFlags.Irreversible)) builder.Append(" !irreversible");
        if (change.Flags.HasFlag(ChangeFlags.NoTransaction)) builder.Append(" !notx");
        if (change.PlannedAt is { } at)
        {
            // Written to the minute in UTC, the form the parser reads back; seconds and the
            // original offset are not kept.
            builder.Append(" @").Append(at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm'Z'", CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(change.Author)) builder.Append(' ').Append(change.Author);
        }
        // Two spaces before '#' are cosmetic; on parsing, the '#' alone starts the note.
        if (!string.IsNullOrWhiteSpace(change.Note)) builder.Append("  # ").Append(change.Note);
        return builder.ToString();
    }

    public static bool IsValidName(string name) => NameRegex().IsMatch(name);

    private static bool TryParseChange(
        string body, string? note, int lineNumber, out PlanChange? change, out string error)
    {
        change = null;
        error = string.Empty;

        // "name [req1 req2]" is the canonical order; the bracket may also come last.
        var requires = new List<string>();
        // Only the first '[' ... ']' pair is read; a second bracket stays in the body and fails
        // later as an unexpected token.
        var open = body.IndexOf('[', StringComparison.Ordinal);
        if (open >= 0)
        {
            var close = body.IndexOf(']', open);
            if (close < 0) { error = "Unclosed '[' in dependency list."; return false; }
            requires.AddRange(body[(open + 1)..close]
                .Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries));
            // Splicing in a space keeps the tokens on either side of the bracket apart, e.g.
            // "a[b]!notx" becomes "a !notx".
            body = body[..open] + " " + body[(close + 1)..];
        }

        var tokens = body.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) { error = "Missing change name."; return false; }
        var name = tokens[0];
        if (!NameRegex().IsMatch(name))
        {
            error = $"Invalid change name '{name}'. Use letters, digits, '-', '_' or '.', starting with a letter or digit.";
            return false;
        }

        var flags = ChangeFlags.None;
        DateTimeOffset? plannedAt = null;
        string? author = null;

        for (var i = 1; i < tokens.Length; i++)
        {
            var token = tokens[i];
            if (token.Equals("!irreversible", StringComparison.Ordinal)) { flags |= ChangeFlags.Irreversible; continue; }
            if (token.Equals("!notx", StringComparison.Ordinal)) { flags |= ChangeFlags.NoTransaction; continue; }

            if (token.StartsWith('@'))
            {
                // A timestamp without an offset is read as UTC, so "@2026-03-01T14:11" and
                // "@2026-03-01T14:11Z" give the same instant.
                if (!DateTimeOffset.TryParse(token[1..], CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                { error = $"Invalid timestamp '{token}'."; return false; }
                plannedAt = parsed;
                // A token after the timestamp that is not a flag is the author.
                if (i + 1 < tokens.Length && !tokens[i + 1].StartsWith('!'))
                    author = tokens[++i];
                continue;
            }

            error = $"Unexpected token '{token}'.";
            return false;
        }

        // Dependencies are checked after the flags, so a bad token is reported ahead of a bad
        // dependency name.
        foreach (var require in requires)
        {
            if (!NameRegex().IsMatch(require))
            {
                error = $"Invalid dependency name '{require}'.";
                return false;
            }
        }

        change = new PlanChange(name, requires, flags, plannedAt, author, note, lineNumber);
        return true;
    }

    // Everything from the first '#' is the note.
    private static (string Body, string? Note) SplitNote(string line)
    {
        // The first '#' wins, so a name, tag or note can never contain '#' itself.
        var hash = line.IndexOf('#', StringComparison.Ordinal);
        if (hash < 0) return (line, null);

        var note = line[(hash + 1)..].Trim();
        return (line[..hash], note.Length == 0 ? null : note);
    }

    /// <summary>
    /// Names must start with a letter or digit, so "-x" or ".x" is rejected while "1.0_a-b" is
    /// accepted.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9_.\-]*$")]
    private static partial Regex NameRegex();
}

/// <param name="LineNumber">1 based.</param>
/// <param name="Message">Human readable; it is the whole message.</param>
public sealed record PlanParseError(int LineNumber, string Message)
{
    public override string ToString() => $"line {LineNumber}: {Message}";
}
