using System.Text;

namespace Lanrafen.Trek.Conversion.PgToTSql;

/// <summary>A <c>BEGIN … [EXCEPTION …] END</c> block, possibly labelled.</summary>
internal sealed record PgBlock(
    string Label,
    IReadOnlyList<PgDeclaration> Declarations,
    IReadOnlyList<PgStatement> Body,
    IReadOnlyList<PgHandler> Handlers) : PgStatement;

/// <summary>
/// Stands for a statement carried through unconverted; Why holds the reason.
/// </summary>
internal sealed record PgRaw(string Why) : PgStatement;

/// <summary>A lexical token of PL/pgSQL.</summary>
internal sealed record Token(TokenKind Kind, string Text, string Value, int Start, int End)
{
    /// <summary>
    /// True for the word <paramref name="word"/>: an unquoted identifier, compared by its lower-cased value.
    /// Quoted identifiers and string constants never match.
    /// </summary><param name="word">The reserved word to test for.</param>
    public bool Is(string word) => Kind == TokenKind.Word && Value == word;

    /// <summary>True for the operator / punctuation <paramref name="p"/>.</summary>
    public bool IsPunct(string p) => Kind is TokenKind.Operator or TokenKind.Punct && Text == p;

    public override string ToString() => Text;
}

/// <summary>
/// Tokeniser for the PL/pgSQL subset.
/// <para>
/// Only what the parser needs: the word / number / string / operator shapes that delimit
/// statements and expressions. PL/pgSQL's own lexical rules are exactly PostgreSQL's here -
/// <c>||</c> is concatenation not bitwise OR, <c>!~~*</c> is NOT ILIKE, and <c>||/</c> is the cube root -
/// so the longest-match operator table below is not optional.
/// Comments, including nestable <c>/* */</c>, are skipped rather than tokenized.
/// </para>
/// </summary>
internal static class PgLexer
{
    /// <summary>
    /// Longer spellings precede their prefixes.
    /// Single characters not listed here lex as punctuation or one-character operators.
    /// </summary>
    private static readonly string[] Operators =
    [
        "==", "->>", "#>>", "!~~*", "~~*", "!~~", "!~*", "||/", "::", ":=", "..", "=>", "<>", "!=", ">=", "<=",
        "||", "->", "#>", "@>", "<@", "~~", "~*", "!~", "&&", "<<", ">>", "?|", "?&", "|/", "@@", "-|-"
    ];

    public static List<Token> Tokenize(string text, ParseMode mode = ParseMode.PostgreSql)
    {
        bool sqlite = mode == ParseMode.Sqlite;
        bool mysql = mode == ParseMode.MySql;
        var tokens = new List<Token>();
        var i = 0;
        while (i < text.Length)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (c == '-' && At(text, i + 1) == '-' && (!mysql || At(text, i + 2) is '\0' or ' ' or '\t' or '\n' or '\r'))
            {
                while (i < text.Length && text[i] != '\n') i++;
            }
            else if (mysql && c == '#')
            {
                while (i < text.Length && text[i] != '\n') i++;
            }
            else if (c == '/' && At(text, i + 1) == '*')
            {
                var depth = 0;
                while (i < text.Length)
                {
                    if (text[i] == '/' && At(text, i + 1) == '*') { depth++; i += 2; }
                    else if (text[i] == '*' && At(text, i + 1) == '/') { depth--; i += 2; }
                    else i++;
                    if (depth == 0) break;
                }
            }
            else
            {
                var start = i;

                // MySQL spellings are tried first because they claim both quote characters, N'',
                // hex and bit literals and <=>, which the general rules below would lex
                // differently.
                if (mysql && MySqlToken(text, ref i) is { } mysqlToken)
                {
                    tokens.Add(mysqlToken);
                    continue;
                }
                // Without this branch E'…' would lex as the word e followed by a plain string; the
                // token text keeps the E prefix while the value is unescaped.
                if (!mysql && (c == 'E' || c == 'e') && At(text, i + 1) == '\'')
                {
                    i++;
                    var escapedValue = ReadQuoted(text, ref i, '\'', escapes: true);
                    tokens.Add(new Token(TokenKind.String, text[start..i], escapedValue, start, i));
                    continue;
                }
                if (c == '\'')
                {
                    var value = ReadQuoted(text, ref i, '\'', escapes: false);
                    tokens.Add(new Token(TokenKind.String, text[start..i], value, start, i));
                }
                else if ((sqlite || mysql) && c == '`')
                {
                    var value = ReadQuoted(text, ref i, '`', escapes: false);
                    tokens.Add(new Token(TokenKind.QuotedIdent, text[start..i], value, start, i));
                }
                else if (sqlite && c == '[')
                {
                    // An unclosed bracket identifier extends to the end of the text.
                    var close = text.IndexOf(']', i + 1);
                    var end = close < 0 ? text.Length : close + 1;
                    tokens.Add(new Token(TokenKind.QuotedIdent, text[start..end], text[(i + 1)..(close < 0 ? text.Length : close)], start, end));
                    i = end;
                }
                else if (c == '"')
                {
                    var value = ReadQuoted(text, ref i, '"', escapes: false);
                    tokens.Add(new Token(TokenKind.QuotedIdent, text[start..i], value, start, i));
                }
                else if (!mysql && c == '$' && DollarTag(text, i) is { } tag)
                {
                    // The closing tag is searched only after the opening tag, so $$ cannot close
                    // on itself; with no close the string runs to the end of the text.
                    var end = text.IndexOf(tag, i + tag.Length, StringComparison.Ordinal);
                    var bodyEnd = end < 0 ? text.Length : end + tag.Length;
                    tokens.Add(new Token(TokenKind.String, text[start..bodyEnd], text[(i + tag.Length)..(end < 0 ? text.Length : end)], start, bodyEnd));
                    i = bodyEnd;
                }
                else if (!mysql && c == '$' && char.IsDigit(At(text, i + 1)))
                {
                    i++;
                    while (i < text.Length && char.IsDigit(text[i])) i++;
                    tokens.Add(new Token(TokenKind.Param, text[start..i], text[start..i], start, i));
                }
                else if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(text, i + 1))))
                {
                    while (i < text.Length && (char.IsDigit(text[i]) || (text[i] == '.' && At(text, i + 1) != '.'))) i++;
                    // An exponent is taken only when a digit follows the E or its sign, so "1e"
                    // lexes as the number 1 then the word e; i += 2 consumes the E and either the
                    // sign or the first digit.
                    if (i < text.Length && (text[i] == 'E' || text[i] == 'e') && (char.IsDigit(At(text, i + 1)) || ((At(text, i + 1) == '+' || At(text, i + 1) == '-') && char.IsDigit(At(text, i + 2)))))
                    {
                        i += 2;
                        while (i < text.Length && char.IsDigit(text[i])) i++;
                    }
                    tokens.Add(new Token(TokenKind.Number, text[start..i], text[start..i], start, i));
                }
                else if (char.IsLetter(c) || c == '_' || c > 127)
                {
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] is '$' or '_' || text[i] > 127)) i++;
                    tokens.Add(new Token(TokenKind.Word, text[start..i], text[start..i].ToLowerInvariant(), start, i));
                }
                else if (Operators.FirstOrDefault(o => string.CompareOrdinal(text, i, o, 0, o.Length) == 0) is { } op)
                {
                    i += op.Length;
                    tokens.Add(new Token(TokenKind.Operator, op, op, start, i));
                }
                else
                {
                    i++;
                    // These characters are punctuation; any other unlisted single character
                    // becomes a one-character operator.
                    var kind = c is '(' or ')' or ',' or '.' or ':' or ';' or '[' or ']' ? TokenKind.Punct : TokenKind.Operator;
                    tokens.Add(new Token(kind, c.ToString(), c.ToString(), start, i));
                }
            }
        }
        // The End token sits at the text length, so the parser can always look one token ahead
        // without a bounds check.
        tokens.Add(new Token(TokenKind.End, string.Empty, string.Empty, text.Length, text.Length));
        return tokens;
    }

    /// <summary>The character at <paramref name="i"/>, or the NUL sentinel past the end.</summary>
    private static char At(string text, int i) =>
        i < text.Length ? text[i] : '\0';

    /// <summary>
    /// A MySQL spelling plain SQL cannot carry.
    /// </summary>
    /// <param name="text">Source text.</param>
    /// <param name="i">
    /// Offset of the character being examined on entry, and of the first unconsumed character on a non-<c>null</c> return.
    /// </param>
    /// <returns>The token, or <c>null</c> when no spelling applies.</returns>
    private static Token? MySqlToken(string text, ref int i)
    {
        var start = i;
        var c = text[i];
        // In MySQL double quotes delimit strings, not identifiers.
        if (c is '"' or '\'')
        {
            var value = ReadMySqlString(text, ref i, c);
            return new Token(TokenKind.String, text[start..i], value, start, i);
        }
        if ((c == 'N' || c == 'n') && At(text, i + 1) == '\'')
        {
            i++;
            var value = ReadMySqlString(text, ref i, '\'');
            return new Token(TokenKind.String, text[start..i], value, start, i);
        }
        // A leading underscore starts a charset introducer only at a word boundary; inside an
        // identifier such as a_b it stays part of the word.
        if (c == '_' && (start == 0 || (!char.IsLetterOrDigit(text[start - 1]) && text[start - 1] != '$' && text[start - 1] != '_')))
        {
            var cs = i + 1;
            while (cs < text.Length && (char.IsLetterOrDigit(text[cs]) || text[cs] == '_')) cs++;
            if (cs > i + 1 && At(text, cs) == '\'')
            {
                i = cs;
                var value = ReadMySqlString(text, ref i, '\'');
                // The token text and start skip the introducer, so _utf8'x' spans only the quoted
                // part and the charset name is dropped.
                return new Token(TokenKind.String, text[cs..i], value, cs, i);
            }
        }
        if (c is 'B' or 'X' or 'b' or 'x' && At(text, i + 1) == '\'')
        {
            var close = text.IndexOf('\'', i + 2);
            var end = close < 0 ? text.Length : close + 1;
            var digits = text[(i + 2)..(close < 0 ? text.Length : close)];
            i = end;
            // An unterminated prefixed literal runs to the end of the text and takes everything
            // after the quote as its digits.
            return Prefixed(char.ToLowerInvariant(c), digits, start, end);
        }
        // The digit after 0b is checked only as a hex digit, so 0b2 reaches the loop, stops at
        // once and is then rejected by the next check.
        if (c == '0' && At(text, i + 1) is 'b' or 'x' && System.Uri.IsHexDigit(At(text, i + 2)))
        {
            var binary = At(text, i + 1) == 'b';
            var k = i + 2;
            while (k < text.Length && (binary ? text[k] is '0' or '1' : System.Uri.IsHexDigit(text[k]))) k++;
            // A literal like 0x1g or 0b12 runs straight into a letter or digit, so it is left for
            // the word or number rules instead of splitting into a constant and a word.
            if (k < text.Length && (char.IsLetterOrDigit(text[k]) || text[k] == '_')) return null;
            i = k;
            return Prefixed(binary ? 'b' : 'x', text[(start + 2)..k], start, k);
        }
        if (c == '<' && At(text, i + 1) == '=' && At(text, i + 2) == '>')
        {
            i += 3;
            return new Token(TokenKind.Operator, "<=>", "<=>", start, i);
        }
        return null;
    }

    /// <summary>
    /// The constant a prefixed MySQL string denotes: for <c>x</c> a string of its hex digits; for <c>b</c> its decimal value as a number.
    /// </summary>
    private static Token Prefixed(char prefix, string digits, int start, int end)
    {
        if (prefix == 'x')
        {
            return new Token(TokenKind.String, $"x'{digits}'", digits, start, end);
        }
        ulong value = 0;
        foreach (var c in digits)
        {
            // Each bit shifts the value left, so 101 gives 5; more than 64 digits silently lose
            // their high bits.
            value = (value << 1) | (uint)(c == '1' ? 1 : 0);
        }
        var decimalValue = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return new Token(TokenKind.Number, decimalValue, decimalValue, start, end);
    }

    /// <summary>
    /// MySQL reads <c>\'</c>, <c>\"</c>, <c>\\</c>, <c>\n</c>, <c>\t</c>, <c>\r</c>, <c>\0</c>, <c>\b</c> and <c>\Z</c>; a backslash before anything else is the character itself. Doubling the quote still works.
    /// </summary>
    private static string ReadMySqlString(string text, ref int i, char quote)
    {
        var sb = new StringBuilder();
        i++;
        while (i < text.Length)
        {
            var c = text[i];
            if (c == '\\' && i + 1 < text.Length)
            {
                var d = text[i + 1];

                // \% and \_ keep their backslash so a LIKE pattern still sees them escaped.
                if (d is '%' or '_')
                {
                    sb.Append('\\');
                }

                sb.Append(d switch
                {
                    '0' => '\0',
                    'n' => '\n',
                    't' => '\t',
                    'r' => '\r',
                    'b' => '\b',
                    'Z' => '\u001A',
                    _ => d
                });
                i += 2;
            }
            else if (c == quote)
            {
                if (At(text, i + 1) == quote)
                {
                    sb.Append(quote);
                    i += 2;
                }
                else
                {
                    i++;
                    return sb.ToString();
                }
            }
            else
            {
                sb.Append(c);
                i++;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Recognises Dollar quote tag
    /// </summary>
    /// <param name="text">Source text being tokenized.</param>
    /// <param name="i">Index of the first character.</param>
    private static string? DollarTag(string text, int i)
    {
        var j = i + 1;
        while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_')) j++;
        // A tag is $ plus an optional name and a closing $; a name that starts with a digit is
        // refused so that $1$ is not mistaken for a tag and lexes as parameter $1.
        return j < text.Length && text[j] == '$' && (j == i + 1 || !char.IsDigit(text[i + 1])) ? text[i..(j + 1)] : null;
    }

    /// <summary>
    /// Reads a quoted string or identifier, doubled quote escaping itself
    /// </summary>
    /// <param name="text">PL/pgSQL source text.</param>
    /// <param name="i">Offset of the opening quote on entry, one past the closing quote on return.</param>
    private static string ReadQuoted(string text, ref int i, char quote, bool escapes)
    {
        var sb = new StringBuilder();
        i++;

        while (i < text.Length)
        {
            var c = text[i];
            // A trailing lone backslash is kept as an ordinary character.
            if (escapes && c == '\\' && i + 1 < text.Length)
            {
                var d = text[i + 1];
                sb.Append(d switch
                {
                    'n' => '\n',
                    't' => '\t',
                    'r' => '\r',
                    'b' => '\b',
                    'f' => '\f',
                    _ => d
                });
                i += 2;
            }
            else if (c == quote)
            {
                if (At(text, i + 1) == quote)
                {
                    sb.Append(quote);
                    i += 2;
                }
                else
                {
                    i++;
                    return sb.ToString();
                }
            }
            else
            {
                sb.Append(c);
                i++;
            }
        }
        // Reached only when the closing quote is missing; the value then holds everything up to
        // the end of the text.
        return sb.ToString();
    }
}

/// <summary>Raised when the PL/pgSQL source cannot be parsed.</summary>
internal sealed class PgParseException(string message, int position) : Exception(message)
{
    /// <summary>Offset in the source text at which the fault was detected.</summary>
    public int Position { get; } = position;
}
