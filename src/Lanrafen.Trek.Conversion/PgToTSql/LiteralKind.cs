using Lanrafen.Trek.Core.Conversion;


namespace Lanrafen.Trek.Conversion.PgToTSql;

/// <summary>The kind of a literal value.</summary>
internal enum LiteralKind { Number, String, Null, True, False, Default }
