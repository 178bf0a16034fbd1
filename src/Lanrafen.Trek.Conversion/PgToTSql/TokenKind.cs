using Lanrafen.Trek.Core.Conversion;


namespace Lanrafen.Trek.Conversion.PgToTSql;

/// <summary>The kinds of token the SQL tokenizer produces.</summary>
internal enum TokenKind { Word, QuotedIdent, String, Number, Param, Operator, Punct, End }
