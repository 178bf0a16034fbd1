namespace Lanrafen.Trek.Providers.PostgreSql.Scripting;

/// <summary>PostgreSQL quoting, written as the server's own <c>quote_ident</c> and <c>quote_literal</c> write it.</summary>
internal static class Sql
{
    /// <summary>
    /// The keywords <c>quote_ident</c> quotes: every one not in the unreserved category
    /// (<c>pg_get_keywords()</c> where <c>catcode &lt;&gt; 'U'</c>).
    /// </summary>
    private static readonly HashSet<string> Keywords = new(StringComparer.Ordinal)
    {
        "all", "analyse", "analyze", "and", "any", "array", "as", "asc", "asymmetric", "authorization", "between", "bigint",
        "binary", "bit", "boolean", "both", "case", "cast", "char", "character", "check", "coalesce", "collate", "collation",
        "column", "concurrently", "constraint", "create", "cross", "current_catalog", "current_date", "current_role",
        "current_schema", "current_time", "current_timestamp", "current_user", "dec", "decimal", "default", "deferrable",
        "desc", "distinct", "do", "else", "end", "except", "exists", "extract", "false", "fetch", "float", "for", "foreign",
        "freeze", "from", "full", "grant", "greatest", "group", "grouping", "having", "ilike", "in", "initially", "inner",
        "inout", "int", "integer", "intersect", "interval", "into", "is", "isnull", "join", "lateral", "leading", "least",
        "left", "like", "limit", "localtime", "localtimestamp", "national", "natural", "nchar", "none", "normalize", "not",
        "notnull", "null", "nullif", "numeric", "offset", "on", "only", "or", "order", "out", "outer", "overlaps", "overlay",
        "placing", "position", "precision", "primary", "real", "references", "returning", "right", "row", "select",
        "session_user", "setof", "similar", "smallint", "some", "substring", "symmetric", "table", "tablesample", "then",
        "time", "timestamp", "to", "trailing", "treat", "trim", "true", "union", "unique", "user", "using", "values",
        "varchar", "variadic", "verbose", "when", "where", "window", "with", "xmlattributes", "xmlconcat", "xmlelement",
        "xmlexists", "xmlforest", "xmlnamespaces", "xmlparse", "xmlpi", "xmlroot", "xmlserialize", "xmltable",
    };

    /// <summary>
    /// A name stays bare when it is lower-case letters, digits and underscores, starts with a letter
    /// or underscore, and is no keyword; any other is double-quoted with inner quotes doubled.
    /// </summary>
    public static string Ident(string name) =>
        name.Length > 0 && (name[0] is >= 'a' and <= 'z' or '_') && name.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_')
            && !Keywords.Contains(name)
            ? name
            : PostgreSqlStatementSplitter.QuoteIdentifier(name);

    /// <summary>A string literal; text holding a backslash is written as an E'' string.</summary>
    public static string Literal(string text) => PostgreSqlStatementSplitter.QuoteLiteral(text);
}
