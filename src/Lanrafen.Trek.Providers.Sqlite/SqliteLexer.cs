using System.Text;

namespace Lanrafen.Trek.Providers.Sqlite;

/// <summary>One piece of a script: its kind and its character range [Start, End) in the text.</summary>
internal readonly record struct Token(TokenKind Kind, int Start, int End)
{
    public int Length => this.End - this.Start;

    /// <summary>Whitespace and comments, which never change what a statement means.</summary>
    public bool IsTrivia => this.Kind is TokenKind.Space or TokenKind.Comment;
}

/// <summary>
/// Splits SQLite text into tokens: whitespace, <c>--</c> and <c>/* */</c> comments, <c>'strings'</c>,
/// identifiers quoted in <c>""</c>, <c>[]</c> or <c>``</c>, words, numbers and single-character punctuation.
/// An unterminated comment, string or quoted identifier runs to the end of the text.
/// </summary>
internal static class SqliteLexer
{
    /// <summary>The token that starts at position <paramref name="i"/>; it is never empty.</summary>
    public static Token Next(string s, int i)
    {
        char c = s[i];
        int j = i + 1;
        if (char.IsWhiteSpace(c))
        {
            while (j < s.Length && char.IsWhiteSpace(s[j])) j++;
            return new Token(TokenKind.Space, i, j);
        }

        if (c == '-' && j < s.Length && s[j] == '-')
        {
            int end = s.IndexOf('\n', j);
            return new Token(TokenKind.Comment, i, end < 0 ? s.Length : end);
        }

        if (c == '/' && j < s.Length && s[j] == '*')
        {
            int end = s.IndexOf("*/", j + 1, StringComparison.Ordinal);
            return new Token(TokenKind.Comment, i, end < 0 ? s.Length : end + 2);
        }

        switch (c)
        {
            case '\'':
                return new Token(TokenKind.String, i, Quoted(s, j, '\''));
            case '"':
            case '`':
                return new Token(TokenKind.QuotedIdentifier, i, Quoted(s, j, c));
            case '[':
                int close = s.IndexOf(']', j);
                return new Token(TokenKind.QuotedIdentifier, i, close < 0 ? s.Length : close + 1);
        }

        if (char.IsAsciiDigit(c) || (c == '.' && j < s.Length && char.IsAsciiDigit(s[j])))
        {
            // Hex 0x1F, decimals, exponents 1.5e-3 and SQLite's digit separators 1_000.
            bool hex = c == '0' && j < s.Length && (s[j] == 'x' || s[j] == 'X');
            while (j < s.Length && (char.IsAsciiLetterOrDigit(s[j]) || s[j] == '.' || s[j] == '_'
                || (!hex && (s[j] == '+' || s[j] == '-') && (s[j - 1] == 'e' || s[j - 1] == 'E'))))
            {
                j++;
            }

            return new Token(TokenKind.Number, i, j);
        }

        if (IsWordChar(c) && !char.IsAsciiDigit(c) && c != '$')
        {
            while (j < s.Length && IsWordChar(s[j])) j++;
            return new Token(TokenKind.Word, i, j);
        }

        return new Token(TokenKind.Punctuation, i, j);
    }

    /// <summary>Every token of the text, trivia included, in order.</summary>
    public static List<Token> Tokenize(string s)
    {
        List<Token> tokens = new();
        for (int i = 0; i < s.Length;)
        {
            Token token = Next(s, i);
            tokens.Add(token);
            i = token.End;
        }

        return tokens;
    }

    /// <summary>Whether the token is the unquoted keyword or name <paramref name="word"/>, in any case.</summary>
    public static bool IsWord(string s, Token t, string word) =>
        t.Kind == TokenKind.Word
        && s.AsSpan(t.Start, t.Length).Equals(word, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The name a token stands for: a quoted identifier (or string) without its quotes and with doubled
    /// quotes made single, e.g. <c>"a""b"</c> gives <c>a"b</c>; any other token as written.
    /// </summary>
    public static string Identifier(string s, Token t)
    {
        string text = s.Substring(t.Start, t.Length);
        if (t.Kind is not (TokenKind.QuotedIdentifier or TokenKind.String) || text.Length < 2)
        {
            return text;
        }

        char close = text[0] == '[' ? ']' : text[0];
        string inner = text[^1] == close ? text[1..^1] : text[1..];
        return close == ']' ? inner : inner.Replace(new string(close, 2), close.ToString(), StringComparison.Ordinal);
    }

    /// <summary>The text lexed, comments stripped, whitespace collapsed.</summary>
    public static string Normalize(string s) => Normalize(s, Tokenize(s));

    /// <summary>
    /// The non-trivia tokens as written, one space where anything lay between two of them in the text, e.g.
    /// <c>a  INTEGER /* x */ NOT NULL</c> gives <c>a INTEGER NOT NULL</c>.
    /// </summary>
    public static string Normalize(string s, IEnumerable<Token> tokens)
    {
        StringBuilder result = new();
        int previousEnd = -1;
        foreach (Token t in tokens)
        {
            if (t.IsTrivia)
            {
                continue;
            }

            if (result.Length > 0 && t.Start > previousEnd)
            {
                result.Append(' ');
            }

            result.Append(s, t.Start, t.Length);
            previousEnd = t.End;
        }

        return result.ToString();
    }

    /// <summary>A name as a double-quoted identifier, e.g. <c>a"b</c> gives <c>"a""b"</c>.</summary>
    public static string Quote(string name) => "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '$' || c > 0x7F;

    /// <summary>The end of a quoted run opened just before <paramref name="j"/>; a doubled quote stays inside.</summary>
    private static int Quoted(string s, int j, char quote)
    {
        while (j < s.Length)
        {
            if (s[j] == quote)
            {
                if (j + 1 < s.Length && s[j + 1] == quote)
                {
                    j += 2;
                    continue;
                }

                return j + 1;
            }

            j++;
        }

        return s.Length;
    }
}
