using System.Text.RegularExpressions;

namespace Lanrafen.Trek.Providers.MySql.Metadata;

public sealed partial class MySqlDefinitionParser
{
    public ParsedTriggerDefinition ParseTriggerDefinition(string? actionDefinition)
    {
        if (string.IsNullOrWhiteSpace(actionDefinition))
        {
            return new ParsedTriggerDefinition
            {
                BodyDefinition = string.Empty,
                IsWholeTableDataTrigger = false
            };
        }

        return ParseTriggerTokens(actionDefinition.Trim());
    }

    private ParsedTriggerDefinition ParseTriggerTokens(string actionDefinition)
    {
        var tokenizer = new TokenReader(actionDefinition);

        // Expect: create [DEFINER = user@host] trigger ...
        if (!tokenizer.ConsumeKeyword("create"))
        {
            return UnparsedTrigger();
        }

        tokenizer.SkipWhitespaceAndComments();

        if (tokenizer.ConsumeKeyword("definer"))
        {
            tokenizer.SkipWhitespaceAndComments();
            if (!tokenizer.Consume('='))
            {
                return UnparsedTrigger();
            }

            tokenizer.SkipWhitespaceAndComments();

            // Read definer value: user@host (may contain backticks or be a quoted string)
            var definer = tokenizer.ReadUntilWhitespace();
            if (!LooksLikeDefiner(definer))
            {
                return UnparsedTrigger();
            }

            tokenizer.SkipWhitespaceAndComments();
        }

        if (!tokenizer.ConsumeKeyword("trigger"))
        {
            return UnparsedTrigger();
        }

        tokenizer.SkipWhitespaceAndComments();

        // Skip the trigger name (backtick-quoted or plain identifier)
        if (!tokenizer.SkipIdentifier())
        {
            return UnparsedTrigger();
        }

        tokenizer.SkipWhitespaceAndComments();

        var timingToken = tokenizer.ReadIdentifierOrKeyword();
        if (!timingToken.Equals("before", StringComparison.OrdinalIgnoreCase) &&
            !timingToken.Equals("after", StringComparison.OrdinalIgnoreCase))
        {
            return UnparsedTrigger();
        }

        tokenizer.SkipWhitespaceAndComments();

        var eventToken = tokenizer.ReadIdentifierOrKeyword();
        if (!eventToken.Equals("insert", StringComparison.OrdinalIgnoreCase) &&
            !eventToken.Equals("update", StringComparison.OrdinalIgnoreCase) &&
            !eventToken.Equals("delete", StringComparison.OrdinalIgnoreCase))
        {
            return UnparsedTrigger();
        }

        tokenizer.SkipWhitespaceAndComments();

        if (!tokenizer.ConsumeKeyword("on"))
        {
            return UnparsedTrigger();
        }

        tokenizer.SkipWhitespaceAndComments();

        // Target is the table name (may be backtick-quoted or plain)
        if (!tokenizer.SkipIdentifier())
        {
            return UnparsedTrigger();
        }

        tokenizer.SkipWhitespaceAndComments();

        // Next keyword should be FOR
        if (!tokenizer.ConsumeKeyword("for"))
        {
            return UnparsedTrigger();
        }

        tokenizer.SkipWhitespaceAndComments();

        // Expect: EACH ROW
        if (!tokenizer.ConsumeKeyword("each"))
        {
            return UnparsedTrigger();
        }

        tokenizer.SkipWhitespaceAndComments();

        if (!tokenizer.ConsumeKeyword("row"))
        {
            return UnparsedTrigger();
        }

        tokenizer.SkipWhitespaceAndComments();

        // Expect body: either BEGIN...END or a single statement
        string bodyDefinition;
        if (tokenizer.ConsumeKeyword("begin"))
        {
            // Read until the matching END, including the END keyword
            bodyDefinition = tokenizer.ReadUntilMatchingEnd();
        }
        else
        {
            bodyDefinition = tokenizer.ReadToEndTrimmed();
        }

        return new ParsedTriggerDefinition
        {
            BodyDefinition = bodyDefinition,
            IsWholeTableDataTrigger = false
        };
    }

    /// <summary>
    /// Returns true when the backtick-unquoted, trimmed definer string looks like a valid
    /// MySQL DEFINER value: optionally `'user'@'host'` (quoted or not) or plain unquoted.
    /// </summary>
    private static bool LooksLikeDefiner(string definer)
    {
        var trimmed = definer.Trim().Replace("`", "");
        if (string.IsNullOrWhiteSpace(trimmed)) return false;

        // Quoted form: 'user'@'host' or 'user' (without host)
        if (trimmed.StartsWith('\''))
        {
            return trimmed.EndsWith('\'');
        }

        // Can contain token chars (user, @, host, digits, dots, dashes, the % host wildcard)
        return trimmed.All(c => char.IsLetterOrDigit(c) || c == '@' || c == '.' || c == '-' || c == '_' || c == '%' || c == '\'');
    }

    private static ParsedTriggerDefinition UnparsedTrigger() => new()
    {
        BodyDefinition = string.Empty,
        IsWholeTableDataTrigger = false
    };

    private sealed class TokenReader
    {
        private readonly string _text;
        public int Position { get; private set; }

        public TokenReader(string text)
        {
            _text = text;
        }

        public void Advance(int amount)
        {
            Position = Math.Min(Position + amount, _text.Length);
        }

        public void SkipWhitespaceAndComments()
        {
            while (!IsAtEnd())
            {
                var current = _text[Position];
                if (char.IsWhiteSpace(current))
                {
                    Position++;
                    continue;
                }

                if (current == '-' && Position + 1 < _text.Length && _text[Position + 1] == '-')
                {
                    Position += 2;
                    while (!IsAtEnd() && _text[Position] != '\n' && _text[Position] != '\r')
                    {
                        Position++;
                    }

                    continue;
                }

                if (current == '/' && Position + 1 < _text.Length && _text[Position + 1] == '*')
                {
                    // MySQL version-conditional comment /*!NNNNN keyword ... */ — unwrap it rather than
                    // skipping, so content like `/*!50003 SET x */` inside a BEGIN…END body is preserved.
                    if (Position + 2 < _text.Length && _text[Position + 2] == '!')
                    {
                        var afterBang = Position + 3;
                        // Skip the numeric version tag (e.g. 50003)
                        while (afterBang < _text.Length && char.IsDigit(_text[afterBang]))
                        {
                            afterBang++;
                        }
                        // Skip whitespace after tag
                        while (afterBang < _text.Length && char.IsWhiteSpace(_text[afterBang]))
                        {
                            afterBang++;
                        }

                        // Only unwrap if the next keyword is safe inside a BEGIN…END body (not PARTITION BY)
                        if (!IsPartitionClause(afterBang))
                        {
                            var closingPos = _text.IndexOf("*/", afterBang, StringComparison.Ordinal);
                            if (closingPos >= 0)
                            {
                                Position = afterBang;
                                continue;
                            }
                        }
                    }

                    // Plain comment (or version-conditional PARTITION BY clause) — skip to closing */
                    Position += 2;
                    while (!IsAtEnd())
                    {
                        if (_text[Position] == '*' && Position + 1 < _text.Length && _text[Position + 1] == '/')
                        {
                            Position += 2;
                            break;
                        }

                        Position++;
                    }

                    continue;
                }

                break;
            }
        }

        public string TrimmedRemaining() => _text[Position..].Trim();

        public string ReadToEndTrimmed()
        {
            // Stop at a trailing PARTITION BY clause (plain or written as
            // /*!NNNNN PARTITION BY … */) before trimming.
            var remaining = _text[Position..];
            var match = PartitionByRegex().Match(remaining);
            var body = match.Success ? remaining[..match.Index].Trim() : remaining.Trim();
            Position = _text.Length;
            return body;
        }

        public string ReadUntilMatchingEnd()
        {
            // Find the matching END by tracking BEGIN/END nesting
            // Also skip over string literals to avoid matching BEGIN/END inside strings
            var startPos = Position;
            var depth = 1; // We're inside one BEGIN (the first one we already consumed)

            while (!IsAtEnd() && depth > 0)
            {
                var c = _text[Position];

                // Skip string literals (single-quoted or double-quoted)
                if (c is '\'' or '"')
                {
                    var quote = c;
                    Position++; // consume opening quote
                    while (!IsAtEnd())
                    {
                        if (_text[Position] == quote)
                        {
                            Position++; // consume closing quote
                            break;
                        }

                        // Handle escaped characters (backslash escapes in MySQL)
                        if (_text[Position] == '\\' && Position + 1 < _text.Length)
                        {
                            Position += 2; // skip backslash + next char
                            continue;
                        }

                        Position++;
                    }

                    continue;
                }

                if (char.IsLetter(c))
                {
                    // Check for BEGIN keyword
                    var beginEnd = Position + 5;
                    if (beginEnd <= _text.Length &&
                        string.Equals(_text[Position..beginEnd], "begin", StringComparison.OrdinalIgnoreCase))
                    {
                        if ((Position == 0 || !char.IsLetterOrDigit(_text[Position - 1])) &&
                            (beginEnd == _text.Length || !char.IsLetterOrDigit(_text[beginEnd])))
                        {
                            depth++;
                            Position = beginEnd;
                            continue;
                        }
                    }

                    // Check for END keyword
                    var endEnd = Position + 3;
                    if (endEnd <= _text.Length &&
                        string.Equals(_text[Position..endEnd], "end", StringComparison.OrdinalIgnoreCase))
                    {
                        if ((Position == 0 || !char.IsLetterOrDigit(_text[Position - 1])) &&
                            (endEnd == _text.Length || !char.IsLetterOrDigit(_text[endEnd])))
                        {
                            // END IF, END CASE, END LOOP, END WHILE and END REPEAT close no BEGIN.
                            if (!EndOfCompoundRegex().IsMatch(_text, endEnd)) depth--;
                            if (depth == 0)
                            {
                                // Include the END keyword
                                Position = endEnd;
                                break;
                            }

                            Position = endEnd;
                            continue;
                        }
                    }
                }

                Position++;
            }

            return _text[startPos..Position].Trim();
        }

        public string ReadIdentifierOrKeyword()
        {
            var start = Position;
            while (!IsAtEnd())
            {
                var c = _text[Position];
                if (char.IsWhiteSpace(c) || c == ',' || c == ';' || c == '(' || c == ')')
                {
                    break;
                }

                Position++;
            }

            return _text[start..Position];
        }

        public string ReadUntilWhitespace()
        {
            var start = Position;
            while (!IsAtEnd() && !char.IsWhiteSpace(_text[Position]))
            {
                Position++;
            }

            return _text[start..Position];
        }

        public bool Consume(char c)
        {
            if (IsAtEnd() || _text[Position] != c)
            {
                return false;
            }

            Position++;
            return true;
        }

        public bool ConsumeKeyword(string keyword)
        {
            if (Position + keyword.Length > _text.Length)
            {
                return false;
            }

            var candidate = _text.Substring(Position, keyword.Length);
            if (!candidate.Equals(keyword, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var nextPos = Position + keyword.Length;
            if (nextPos < _text.Length && (char.IsLetterOrDigit(_text[nextPos]) || _text[nextPos] == '_'))
            {
                return false;
            }

            Position = nextPos;
            return true;
        }

        /// <summary>
        /// Advances Position past the next MySQL identifier (either a backtick-quoted name or a bare word),
        /// returning <c>true</c> if an identifier was found; <c>false</c> otherwise.
        /// </summary>
        public bool SkipIdentifier()
        {
            SkipWhitespaceAndComments();
            if (IsAtEnd())
            {
                return false;
            }

            if (_text[Position] == '`')
            {
                var end = _text.IndexOf('`', Position + 1);
                if (end < 0)
                {
                    return false;
                }

                Position = end + 1;
                return true;
            }

            // Bare identifier: letters, digits, underscores, dots (for schema.name)
            var start = Position;
            while (!IsAtEnd())
            {
                var c = _text[Position];
                if (char.IsLetterOrDigit(c) || c == '_' || c == '.')
                {
                    Position++;
                    continue;
                }

                break;
            }

            return Position > start;
        }

        /// <summary>Returns <c>true</c> if the text at <paramref name="from"/> looks like a MySQL
        /// <c>PARTITION BY …</c> clause rather than a BEGIN…END body.</summary>
        private bool IsPartitionClause(int from) =>
            from + 9 <= _text.Length &&
            string.Equals(_text[from..(from + 9)], "partition", StringComparison.OrdinalIgnoreCase) &&
            (from + 9 == _text.Length || !char.IsLetterOrDigit(_text[from + 9]));

        private bool IsAtEnd() => Position >= _text.Length;
    }

    /// <summary>
    /// Matches the start of a trailing PARTITION BY clause that must be stripped from a
    /// trigger body before further processing:
    /// <list type="bullet">
    ///   <item><description><c>/*!NNNNN PARTITION …*/</c> — version-conditional comment form.</description></item>
    ///   <item><description><c>PARTITION BY …</c> — unwrapped non-comment form.</description></item>
    /// </list>
    /// </summary>
    [GeneratedRegex(@"/\*!\d+\s+PARTITION\b.*?\*/|\bPARTITION\s+BY\b.*", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex PartitionByRegex();

    [GeneratedRegex(@"\G\s+(IF|CASE|LOOP|WHILE|REPEAT)\b", RegexOptions.IgnoreCase)]
    private static partial Regex EndOfCompoundRegex();

    [GeneratedRegex(@"\bDEFAULT\s+CHARSET\s*=\s*(\w+)", RegexOptions.IgnoreCase)]
    internal static partial Regex DefaultCharsetRegex();

    [GeneratedRegex(@"\bCOLLATE\s*=\s*(\w+)", RegexOptions.IgnoreCase)]
    internal static partial Regex CollateRegex();
}
