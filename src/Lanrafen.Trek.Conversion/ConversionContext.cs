using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Conversion;

namespace Lanrafen.Trek.Conversion;

/// <summary>
/// What one conversion shares between its DDL writer and its translators: the source schema, the
/// source and target dialects, how names are mapped and spelt on the target, and what was noticed
/// on the way.
/// </summary>
public sealed class ConversionContext
{
    /// <summary>What a column holds, as far as a translation needs to know.</summary>
    public enum ColumnKind { Other, Text, Boolean }

    public ConversionContext(PortableSchema schema, ConversionOptions options)
    {
        Schema = schema;
        TargetProvider = options.TargetProvider;
        Source = DialectOf(schema.SourceProvider);
        Target = DialectOf(options.TargetProvider);
        SourceMariaDb = string.Equals(schema.SourceProvider, "mariadb", StringComparison.OrdinalIgnoreCase);
        TargetMariaDb = string.Equals(options.TargetProvider, "mariadb", StringComparison.OrdinalIgnoreCase);
        CaseInsensitiveCollation = schema.CaseInsensitive && !options.CaseSensitive;
        // The natural style is lower case for PostgreSQL, which folds unquoted names to lower case,
        // and the source's own names everywhere else. MySQL has no schemas inside a database, so
        // its default schema keeps the source's name.
        var style = options.Names ?? (Target == Dialect.PostgreSql ? NameStyle.Lower : NameStyle.Keep);
        targetDefaultSchema = Target == Dialect.MySql ? schema.DefaultSchema : DefaultSchemaOf(Target);
        Names = new NameMapper(schema.DefaultSchema, targetDefaultSchema, style);
    }

    private readonly string targetDefaultSchema;

    /// <summary>The source schema being converted.</summary>
    public PortableSchema Schema { get; }

    /// <summary>The target provider as given, e.g. "mariadb".</summary>
    public string TargetProvider { get; }

    public Dialect Source { get; }

    public Dialect Target { get; }

    /// <summary>Whether the source is MariaDB rather than MySQL.</summary>
    public bool SourceMariaDb { get; }

    /// <summary>Whether the target is MariaDB rather than MySQL.</summary>
    public bool TargetMariaDb { get; }

    /// <summary>The source compares text case-insensitively and --case-sensitive was not given.</summary>
    public bool CaseInsensitiveCollation { get; }

    /// <summary>How source names become target names.</summary>
    public NameMapper Names { get; }

    /// <summary>SQLite and MySQL have one namespace for tables: there are no schemas to put them in.</summary>
    public bool FlatTarget => Target is Dialect.Sqlite or Dialect.MySql;

    public string SourceDisplay => Display(Source, SourceMariaDb);

    public string TargetDisplay => Display(Target, TargetMariaDb);

    /// <summary>Everything the conversion noticed but could not do exactly right.</summary>
    public List<ConversionIssue> Issues { get; } = [];

    /// <summary>Each source type met, and the target type it became.</summary>
    public SortedDictionary<string, string> TypeMappings { get; } = new(StringComparer.Ordinal);

    public void Issue(string owner, string message) => Issues.Add(new ConversionIssue(owner, message));

    /// <summary>The schema every target has without creating it.</summary>
    public static string DefaultSchemaOf(Dialect dialect) => dialect switch
    {
        Dialect.SqlServer => "dbo",
        Dialect.Sqlite => "main",
        _ => "public",
    };

    private static Dialect DialectOf(string provider) => provider.ToLowerInvariant() switch
    {
        "sqlserver" => Dialect.SqlServer,
        "postgresql" => Dialect.PostgreSql,
        "sqlite" => Dialect.Sqlite,
        "mysql" or "mariadb" => Dialect.MySql,
        _ => throw new MigrationException($"Converting {provider} databases is not supported."),
    };

    private static string Display(Dialect dialect, bool mariaDb) => dialect switch
    {
        Dialect.SqlServer => "SQL Server",
        Dialect.PostgreSql => "PostgreSQL",
        Dialect.Sqlite => "SQLite",
        _ => mariaDb ? "MariaDB" : "MySQL",
    };

    /// <summary>The target name of a source object. On a flat target a table outside the default
    /// schema is named schema_table.</summary>
    public PortableName TargetName(PortableName name) => TargetName(name.Schema, name.Name);

    public PortableName TargetName(string schema, string name)
    {
        name = Declared(name, Objects.Where(n => string.Equals(n.Schema, schema, StringComparison.OrdinalIgnoreCase)).Select(n => n.Name));
        var targetSchema = Names.Schema(Declared(schema, Schema.Schemas));
        if (!FlatTarget) return new PortableName(targetSchema, Names.Name(name));
        return new PortableName(targetDefaultSchema, targetSchema == targetDefaultSchema ? Names.Name(name) : targetSchema + "_" + Names.Name(name));
    }

    /// <summary>An identifier quoted for the target.</summary>
    public string Quote(string name) => Target switch
    {
        Dialect.SqlServer => TSqlQuote(name),
        Dialect.MySql => "`" + name.Replace("`", "``", StringComparison.Ordinal) + "`",
        _ => "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"",
    };

    public static string TSqlQuote(string name) => "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";

    /// <summary>A source column or other unqualified name, mapped and quoted for the target.</summary>
    public string Ident(string name) =>
        Quote(Names.Name(Declared(name, Schema.Tables.SelectMany(t => t.Columns).Select(c => c.Name).Concat(Objects.Select(n => n.Name)))));

    private IEnumerable<PortableName> Objects => Schema.Tables.Select(t => t.Name).Concat(Schema.Code.Select(c => c.Name));

    /// <summary>
    /// The spelling a name was declared with. A parser folds unquoted names to lower case and
    /// SQLite, MySQL and SQL Server resolve names ignoring case, so a reference that differs from
    /// the declaration only by case takes the declared spelling, which the name style then maps.
    /// </summary>
    private static string Declared(string name, IEnumerable<string> declared) =>
        declared.FirstOrDefault(d => d == name) ?? declared.FirstOrDefault(d => string.Equals(d, name, StringComparison.OrdinalIgnoreCase)) ?? name;

    /// <summary>A source object's target name, with its schema where the target has schemas.</summary>
    public string Qualified(PortableName name)
    {
        var target = TargetName(name);
        return QualifiedTarget(target.Schema, target.Name);
    }

    /// <summary>A name already mapped for the target, quoted and qualified.</summary>
    public string QualifiedTarget(string schema, string name) =>
        FlatTarget ? Quote(name) : Quote(schema) + "." + Quote(name);

    /// <summary>A string literal for the target.</summary>
    public string Literal(string text) => Target switch
    {
        Dialect.SqlServer => "N'" + text.Replace("'", "''", StringComparison.Ordinal) + "'",
        Dialect.MySql => MySqlLiteral(text),
        _ => "'" + text.Replace("'", "''", StringComparison.Ordinal) + "'",
    };

    /// <summary>MySQL reads a backslash in a string as an escape, so it is doubled too.</summary>
    public static string MySqlLiteral(string text) =>
        "'" + text.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>The utf8mb4 collation of the target server that ignores case, or that respects it.</summary>
    public string MySqlCollation(bool caseInsensitive) => TargetMariaDb
        ? (caseInsensitive ? "utf8mb4_uca1400_ai_ci" : "utf8mb4_uca1400_as_cs")
        : (caseInsensitive ? "utf8mb4_unicode_ci" : "utf8mb4_bin");

    /// <summary>The source domain of that name, or null.</summary>
    public PortableDomain? Domain(string schema, string name) =>
        Schema.Domains.FirstOrDefault(d => d.Name.Key == new PortableName(schema, name).Key);

    /// <summary>The source enumeration of that name, or null.</summary>
    public PortableEnum? Enum(string schema, string name) =>
        Schema.Enums.FirstOrDefault(e => e.Name.Key == new PortableName(schema, name).Key);

    /// <summary>What a source column type holds, judged by the type it maps to.</summary>
    public ColumnKind KindOf(string type)
    {
        var mapping = TypeMapper.Map(type, this);
        if (mapping.Type.ToUpperInvariant() is "BOOLEAN" or "BIT" or "TINYINT(1)") return ColumnKind.Boolean;
        return mapping.IsText ? ColumnKind.Text : ColumnKind.Other;
    }

    /// <summary>What the source columns of that name hold; Other when none has it or they disagree.</summary>
    public ColumnKind ColumnKindOf(string column)
    {
        var kinds = Schema.Tables.SelectMany(t => t.Columns)
            .Where(c => c.Name.Equals(column, StringComparison.OrdinalIgnoreCase))
            .Select(c => KindOf(c.Type)).Distinct().ToList();
        return kinds.Count == 1 ? kinds[0] : ColumnKind.Other;
    }
}
