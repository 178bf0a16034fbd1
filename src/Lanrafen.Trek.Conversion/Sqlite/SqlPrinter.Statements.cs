namespace Lanrafen.Trek.Conversion.Sqlite;

using System;
using System.Collections.Generic;
using System.Linq;
using Lanrafen.Trek.Conversion.PgToTSql;

// The From clause, its operators, and DML statements.
internal sealed partial class SqlPrinter
{
  public string From(PgFrom f)
  {
    switch (f)
    {
    case PgTableRef t:
      // Only PostgreSQL keeps table column aliases; on other targets they are dropped, with a
      // warning.
      if (t.ColumnAliases.Count > 0 && !toPg)
        this.issues.Add($"column aliases on table {string.Join('.', t.Name.Parts)} are not supported in {(this.toMySql ? this.TargetDisplay : "SQLite")}; they were dropped");
      // A single-part name that has a table replacement is aliased with its original name, so
      // column references that qualify it by that name still resolve.
      var renamed = t.Name.Parts.Count == 1 && this.TableReplacements.ContainsKey(t.Name.Last) ? t.Name.Last : null;
      var as_ = t.Alias ?? renamed;
      return Table(t.Name) + (as_ == null ? string.Empty : " AS " + this.ctx.Ident(as_)) + (toPg ? Alias(null, t.ColumnAliases) : string.Empty);
    case PgSubqueryRef q:
      if (q.Lateral && (toSqlite || toMariaDb))
        issues.Add("LATERAL is not supported in " + (toSqlite ? "SQLite" : "MariaDB") + "; rewrite as a correlated subquery");
      // MariaDB cannot name derived-table columns in the alias, so the body is handed to
      // MariaDbColumnAliases together with the alias and column list.
      if (toMariaDb && q.Alias is not null && q.ColumnAliases.Count > 0)
        return MariaDbColumnAliases(q.Alias, q.ColumnAliases, Query(q.Query));
      // SQLite gets the alias without column names, because it does not accept a column list after
      // a table alias.
      return (q.Lateral && !toSqlite && !toMariaDb ? "LATERAL " : string.Empty) + "(" + Query(q.Query) + ")" + Alias(q.Alias, toSqlite ? Array.Empty<string>() : q.ColumnAliases);
    case PgValuesRef v:
      if (toMariaDb && v.Alias is not null && v.ColumnAliases.Count > 0)
        return MariaDbColumnAliases(v.Alias, v.ColumnAliases, "VALUES " + ValuesRows(v.Rows));
      return "(VALUES " + ValuesRows(v.Rows) + ")" + Alias(v.Alias, toSqlite ? Array.Empty<string>() : v.ColumnAliases);
    case PgFunctionRef fr:
      // generate_series becomes a recursive CTE on both targets, since neither has it.
      if ((toSqlite || toMySql) && fr.Call.Function.Last.Equals("generate_series", StringComparison.OrdinalIgnoreCase))
      {
        // The output column name comes from the first column alias, else the table alias, else
        // "value", which matches how PostgreSQL names the column of a single-column function.
        var col = fr.ColumnAliases.Count > 0 ? fr.ColumnAliases[0] : fr.Alias ?? "value";
        var args = fr.Call.Args.Select(Expr).ToList();
        if (toMySql)
          issues.Add((toMariaDb
            ? "generate_series() became a recursive CTE: MariaDB stops it after max_recursive_iterations rows"
            : "generate_series() became a recursive CTE: MySQL stops it after cte_max_recursion_depth (1000) rows unless that is raised"));
        // The series stops once the next step would pass the stop value. For example, arguments 1,
        // 10, 3 give 1, 4, 7, 10. This assumes a positive step, and a missing step defaults to 1.
        return $"(WITH RECURSIVE trek_series(value) AS (SELECT {args[0]} UNION ALL SELECT value + {(args.Count > 2 ? args[2] : "1")} FROM trek_series WHERE value + {(args.Count > 2 ? args[2] : "1")} <= {args[1]}) SELECT value AS {this.ctx.Ident(col)} FROM trek_series){Alias(fr.Alias ?? "generate_series", Array.Empty<string>())}";
      }
      // No other function can be a set-returning FROM item on a target without its set-returning
      // functions (MySQL, MariaDB): rendering it as a bare expression would be invalid.
      if (toMySql)
        return Unsupported("set-returning function in FROM has no " + TargetDisplay + " counterpart", Show(fr.Call), string.Empty);
      return (fr.Lateral && !toSqlite ? "LATERAL " : string.Empty) + Call(fr.Call) + (fr.Ordinality && !toSqlite ? " WITH ORDINALITY" : string.Empty) + Alias(fr.Alias, toSqlite ? Array.Empty<string>() : fr.ColumnAliases);
    case PgJoin j:
      if (toSqlite && j.Kind == "right")
      {
        var condition = j.On is not null ? " ON " + Expr(j.On) : j.Using.Count > 0 ? " USING (" + string.Join(", ", j.Using.Select(this.ctx.Ident)) + ")" : string.Empty;
        // SQLite has no RIGHT JOIN (until 3.39); a left join with the sides exchanged is equivalent.
        var left = j.Left is PgJoin ? "(" + From(j.Left) + ")" : From(j.Left);
        // The ON or USING condition is kept unchanged, since swapping the sides does not change
        // which columns it compares.
        return From(j.Right) + " " + (j.Natural ? "NATURAL " : string.Empty) + "LEFT JOIN " + left + condition;
      }
      var kind = j.Kind switch { "left" => "LEFT JOIN", "right" => "RIGHT JOIN", "full" => "FULL JOIN", "cross" => "CROSS JOIN", _ => "JOIN" };
      var on = j.On is not null ? " ON " + Expr(j.On) : j.Using.Count > 0 ? " USING (" + string.Join(", ", j.Using.Select(this.ctx.Ident)) + ")" : string.Empty;
      // The warning is appended after the join condition, and the FULL JOIN is still emitted so
      // the statement stays readable.
      if (toSqlite && j.Kind == "full")
        on += this.Note("FULL JOIN needs SQLite 3.39, newer than sqlite.minVersion (3.26): rewrite it as a LEFT JOIN plus the unmatched rows of the other side (UNION ALL), or raise sqlite.minVersion");
      if (toMySql && j.Kind == "full")
        on += this.Note(this.TargetDisplay + " has no FULL JOIN: rewrite it as a LEFT JOIN plus the unmatched rows of the other side (UNION ALL)");
      return From(j.Left) + " " + (j.Natural ? "NATURAL " : string.Empty) + kind + " " + From(j.Right) + on;
    default:
      return Unsupported("FROM item not translated", f.GetType().Name, string.Empty);
    }
  }

  public string Statement(PgStatement s) => s switch
  {
    PgSelectStatement sel => Query(sel.Query) + ";",
    PgInsert i => Insert(i),
    PgUpdate u => Update(u),
    PgDelete d => Delete(d),
    _ => Review.Comment("statement not translated", s.Source),
  };

  private string Returning(IReadOnlyList<PgTarget> returning)
  {
    if (returning.Count == 0)
      return string.Empty;
    // On targets other than SQLite, RETURNING is rendered in full, keeping any output aliases.
    if (!this.toSqlite)
      return " RETURNING " + string.Join(", ", returning.Select(t => Expr(t.Expr) + (t.Alias is null ? string.Empty : " AS " + this.ctx.Ident(t.Alias))));
    // SQLite raises "cannot use RETURNING in a trigger", so a table that has one cannot offer it.
    return this.Note("RETURNING was left out: it needs SQLite 3.35, and SQLite does not allow it in a trigger");
  }

  // The WITH clause alone: a query with an empty SELECT is rendered and cut where the SELECT begins.
  private string WithPrefix(IReadOnlyList<PgCte> with)
  {
    if (with.Count == 0)
      return string.Empty;
    var query = this.Query(new PgQuery(with, false, new PgSelectCore(false, null, [], [], null, [], null), [], null, null));

    // This relies on the empty select core rendering as " SELECT NULL". If that rendering changes,
    // the split finds nothing and the whole query is returned instead of the WITH clause.
    return query.Split(" SELECT NULL", 2, StringSplitOptions.None)[0] + " ";
  }

  public string Insert(PgInsert i, string? guard = null)
  {
    var columns = i.Columns.Count == 0 ? string.Empty : " (" + string.Join(", ", i.Columns.Select(this.ctx.Ident)) + ")";
    var keyword = "INSERT";
    var conflict = string.Empty;
    if (i.OnConflict is { } oc)
    {
      // "OR ..." conflict clauses use the SQLite spelling (INSERT OR IGNORE and similar). Anything
      // else is passed on as an ON CONFLICT clause verbatim.
      if (oc.StartsWith("OR ", StringComparison.Ordinal))
      {
        if (this.toSqlite)
          keyword = "INSERT " + oc;
        else if (this.toMySql && oc == "OR IGNORE")
          keyword = "INSERT IGNORE";
        else
          conflict = oc == "OR IGNORE" ? " ON CONFLICT DO NOTHING" : this.Note("INSERT " + oc + " has no direct counterpart: use ON CONFLICT (...) DO UPDATE");
      }
      else
        conflict = " " + oc;
    }
    // VALUES rows cannot be guarded: select the row with a guarded SELECT.
    string source;
    if (i.DefaultValues)
      source = "DEFAULT VALUES";
    else if (guard is not null)
      source = i.Rows.Body is PgValuesBody { Rows: [var row] }
        ? "SELECT " + string.Join(", ", row.Select(Expr)) + " WHERE " + guard
        : "SELECT * FROM (" + Query(i.Rows) + ") WHERE " + guard;
    else
      source = Query(i.Rows);
    return $"{this.WithPrefix(i.With)}{keyword} INTO {Table(i.Table)}{(i.Alias is null ? string.Empty : " AS " + this.ctx.Ident(i.Alias))}{columns} {source}{conflict}{Returning(i.Returning)};";
  }

  public string Update(PgUpdate u, string? guard = null) => this.WithoutTargetAlias(u.Alias, u.Table, @alias => this.Update(u, guard, @alias));

  private string Update(PgUpdate u, string? guard, string? @alias)
  {
    if (this.toSqlite && u.From.Count > 0)
    {
      // SQLite has no UPDATE ... FROM: a correlated subquery in each SET plus an EXISTS in the
      // WHERE match exactly the target rows that PostgreSQL would update.
      var sources = string.Join(", ", u.From.Select(this.From));
      var match = u.Where is null ? string.Empty : " WHERE " + Expr(u.Where);
      var sets = string.Join(", ", u.Sets.Select(s => this.ctx.Ident(s.Column) + " = (SELECT " + Expr(s.Value) + " FROM " + sources + match + ")"));
      var existence = "EXISTS (SELECT 1 FROM " + sources + match + ")";
      // The EXISTS limits the update to rows that have a match. Without it, unmatched rows would
      // be set to NULL by the correlated subqueries.
      return $"{this.WithPrefix(u.With)}UPDATE {Table(u.Table)}{@alias} SET {sets}{this.Where(new PgRawExpr(existence), guard, existence)}{Returning(u.Returning)};";
    }
    var pairs = string.Join(", ", u.Sets.Select(s => this.ctx.Ident(s.Column) + " = " + Expr(s.Value)));
    var where = this.Where(u.Where, guard);
    var from = u.From.Count == 0 ? string.Empty : " FROM " + string.Join(", ", u.From.Select(this.From));
    return $"{this.WithPrefix(u.With)}UPDATE {Table(u.Table)}{@alias} SET {pairs}{from}{where}{Returning(u.Returning)};";
  }

  public string Delete(PgDelete d, string? guard = null) => this.WithoutTargetAlias(d.Alias, d.Table, @alias => this.Delete(d, guard, @alias));

  private string Delete(PgDelete d, string? guard, string? alias)
  {
    if (d.Using.Count > 0 && this.toSqlite)
    {
      // The USING tables and the WHERE condition move into one EXISTS, which is equivalent because
      // SQLite has no DELETE ... USING.
      var existence = "EXISTS (SELECT 1 FROM " + string.Join(", ", d.Using.Select(this.From)) + (d.Where is null ? string.Empty : " WHERE " + Expr(d.Where)) + ")";
      return $"{this.WithPrefix(d.With)}DELETE FROM {Table(d.Table)}{alias}{this.Where(new PgRawExpr(existence), guard, existence)}{Returning(d.Returning)};";
    }
    var from = d.Using.Count == 0 ? string.Empty : " USING " + string.Join(", ", d.Using.Select(this.From));
    return $"{this.WithPrefix(d.With)}DELETE FROM {Table(d.Table)}{alias}{from}{Where(d.Where, guard)}{Returning(d.Returning)};";
  }

  private string Where(PgExpr? where, string? guard, string? raw = null)
  {
    var source = raw ?? (where is null ? null : Expr(where));
    // The source condition is parenthesized before AND-ing the guard, so an OR inside it cannot
    // take the guard in as one of its branches.
    return source is null ? guard is null ? string.Empty : " WHERE " + guard : guard is null ? " WHERE " + source : " WHERE (" + source + ") AND " + guard;
  }

  private bool MySqlCaseInsensitive
  {
    get
    {
      var collation = this.ctx.Schema.Collation;
      // With no collation known, comparisons are taken as case-insensitive. Only names ending in
      // _bin or _cs count as case-sensitive.
      return !(collation is not null && (collation.EndsWith("_bin", StringComparison.OrdinalIgnoreCase) || collation.EndsWith("_cs", StringComparison.OrdinalIgnoreCase)));
    }
  }

  // The columns of the source schema with this name, in any table, compared without case.
  private List<Core.Conversion.PortableColumn> ColumnsNamed(string name) => this.ctx.Schema.Tables.SelectMany(t => t.Columns).Where(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();

  // Every column the reference could name is of the accepted type.
  private bool ColumnTypes(PgExpr e, Func<string, bool> test)
  {
    // A bare name is matched against every table's columns by name alone. It counts only if all
    // same-named columns pass the test; an unknown name fails.
    if (Unparen(e) is PgName n && this.ColumnsNamed(n.Last) is { Count: > 0 } columns)
      return columns.All(c => test(c.Type.Trim().ToLowerInvariant()));
    return false;
  }

  private bool IsIntegerType(string type)
  {
    // tinyint(1) is stored as BOOLEAN by MariaDB and MySQL.
    var display = type.Replace(" unsigned", string.Empty, StringComparison.Ordinal).Trim();
    var t = display.Split('(')[0].Trim();
    return this.ctx.Source == Dialect.MySql
      ? t is "tinyint" or "integer" or "smallint" or "mediumint" or "int" or "bigint" or "signed" && !display.StartsWith("tinyint(1)", StringComparison.Ordinal)
      : t is "smallint" or "integer" or "int" or "bigint" or "serial" or "signed" or "int2" or "int4" or "int8" or "bigserial" or "smallserial";
  }

  // An exact integer value.
  private bool IsInteger(PgExpr e) => Unparen(e) switch
  {
    PgLiteral { Kind: LiteralKind.Number } l => !l.Value.Contains('.', StringComparison.Ordinal) && !l.Value.Contains('e', StringComparison.OrdinalIgnoreCase),
    PgCast c => IsIntegerType(c.Type.ToLowerInvariant()),
    PgName c => this.ColumnTypes(c, this.IsIntegerType),
    PgCall { Function.Last: var f } => f.Equals("count", StringComparison.OrdinalIgnoreCase),
    PgUnary { Op: "-" or "+" } u => this.IsInteger(u.Operand),
    PgBinary { Op: "+" or "-" or "*" or "%" } b => this.IsInteger(b.Left) && this.IsInteger(b.Right),
    _ => false,
  };

  // A date expression, or a column of the source schema of type date.
  private bool IsDate(PgExpr e) => IsDateLike(e) || this.ColumnTypes(e, t => t == "date");

  // A cast or literal of a timestamp type, a function returning the current time, or a
  // timestamp or datetime column of the source schema.
  private bool IsTimestamp(PgExpr e)
  {
    switch (Unparen(e))
    {
      case PgCast c:
        return c.Type.StartsWith("timestamp", StringComparison.OrdinalIgnoreCase);
      case PgTypedLiteral l:
        return l.Type.StartsWith("timestamp", StringComparison.Ordinal);
      case PgCall { Function.Last: "now" or "current_timestamp" or "localtimestamp" or "clock_timestamp" or "transaction_timestamp" or "statement_timestamp" }:
        return true;
      default:
        return this.ColumnTypes(e, t => t.StartsWith("timestamp", StringComparison.Ordinal) || t.StartsWith("datetime", StringComparison.Ordinal));
    }
  }

  // Whether a value can be NULL.
  private bool MaybeNull(PgExpr e)
  {
    var unparen = Unparen(e);
    // A literal other than NULL is never NULL, and count never returns NULL.
    if (unparen is PgLiteral { Kind: not LiteralKind.Null }
        || unparen is PgCall { Function.Last: var call } && call.Equals("count", StringComparison.OrdinalIgnoreCase))
      return false;
    // Anything that is not a plain column name is assumed nullable. A column name is non-null only
    // if every same-named column in the schema is declared NOT NULL.
    return unparen is not PgName n || this.ColumnsNamed(n.Last) is not { Count: > 0 } columns || columns.Any(c => c.Nullable);
  }

  // A column the conversion context knows as boolean.
  private bool IsBooleanColumn(PgExpr e) => Unparen(e) is PgName n && this.ctx.ColumnKindOf(n.Last) == ConversionContext.ColumnKind.Boolean;

  // An ORDER BY term that keeps the placement of NULLs the source gave it.
  private string MySqlOrderTerm(PgOrder o, string term)
  {
    // From MySQL, the placement is spelled out: NULLs first in ascending order and last in
    // descending order, unless the term names it itself.
    if (this.fromMySql)
      return o.Nulls is null ? (this.MaybeNull(o.Expr) ? term + (o.Descending ? " NULLS LAST" : " NULLS FIRST") : term) : term + (o.Nulls.Equals("last", StringComparison.OrdinalIgnoreCase) ? " NULLS LAST" : " NULLS FIRST");
    // In descending order, NULLs are last by default in SQLite and MySQL, not in PostgreSQL.
    var nullsLast = o.Nulls is null ? !o.Descending : o.Nulls.Equals("last", StringComparison.OrdinalIgnoreCase);
    // Emitting "expr IS NULL" or "expr IS NOT NULL" as a leading sort key moves NULLs to the
    // wanted end on targets that lack NULLS FIRST/LAST. This is skipped when the value cannot be
    // NULL, so non-null columns sort on the term alone.
    if (nullsLast != o.Descending && this.MaybeNull(o.Expr))
      return $"{this.Expr(o.Expr)} IS {(nullsLast ? string.Empty : "NOT ")}NULL, {term}";
    return term;
  }
}
