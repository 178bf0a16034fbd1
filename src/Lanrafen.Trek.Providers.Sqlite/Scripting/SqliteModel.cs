using System.Globalization;
using Lanrafen.Trek.Core.Providers;
using Microsoft.Data.Sqlite;

namespace Lanrafen.Trek.Providers.Sqlite.Scripting;

internal sealed class SqliteModel
{
   /// <summary>
   /// First words, matched case-insensitively, that mark an item in a table's parenthesized list as
   /// a table constraint rather than a column.
   /// </summary>
   private static readonly HashSet<string> ConstraintStarts = new(StringComparer.OrdinalIgnoreCase)
      {"CONSTRAINT", "PRIMARY", "UNIQUE", "CHECK", "FOREIGN"};

   public Dictionary<string, SqliteTable> Tables { get; } = new(StringComparer.OrdinalIgnoreCase);
   /// <summary>
   /// Keyed by Key(type, name), so the object type is part of the key.
   /// </summary>
   public Dictionary<string, SqliteObject> Objects { get; } = new(StringComparer.OrdinalIgnoreCase);

   /// <summary>
   /// For example, Key("index", "ix_a") gives "index ix_a".
   /// </summary>
   public static string Key(string type, string name) => type + " " + name;

   public static async Task<SqliteModel> ReadAsync(IDatabaseSession session, string stateSchema, Func<string, bool> excluded, CancellationToken cancellationToken)
   {
      string prefix = SqliteStateStore.Prefix(stateSchema);
      // Full names of the state tables under the given schema prefix, so the model never includes
      // them.
      HashSet<string> stateTables = SqliteStateStore.Tables.Select(t => prefix + t)
         .ToHashSet(StringComparer.OrdinalIgnoreCase);
      SqliteModel model = new();
      // Rows with a null sql column are left out, and rowid order becomes each object's Order.
      var rows = await session.QueryAsync(
         "SELECT type, name, tbl_name, sql, rowid AS ord FROM main.sqlite_master WHERE sql IS NOT NULL ORDER BY rowid;",
         cancellationToken: cancellationToken).ConfigureAwait(false);
      // This is computed over the whole result before any filtering, so a shadow table is
      // recognised wherever it appears in the list.
      var shadows = ShadowTables(rows);
      bool Skip(string name) => name.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)
         || stateTables.Contains(name) || excluded("main." + name) || shadows.Contains(name);
      foreach (IReadOnlyDictionary<string, object> row in rows)
      {
         string type = (string)row["type"], name = (string)row["name"], table = (string)row["tbl_name"];
         // CRLF is turned into LF so the same definition compares equal whatever line endings it
         // was stored with.
         string sql = ((string)row["sql"]).Replace("\r\n", "\n", StringComparison.Ordinal);
         long order = Convert.ToInt64(row["ord"], CultureInfo.InvariantCulture);
         // Testing tbl_name as well drops indexes and triggers that belong to a skipped table.
         if (Skip(name) || Skip(table)) continue;
         if (type == "table") model.Tables[name] = await ReadTableAsync(session, name, sql, order, cancellationToken).ConfigureAwait(false);
         else if (type == "index" || type == "view" || type == "trigger")
         {
            var tokens = SqliteLexer.Tokenize(sql);
            // Every word and quoted identifier is lower-cased and kept, including keywords, so the
            // set is a superset of the names the object mentions.
            var referenced = tokens.Where(t => t.Kind is TokenKind.QuotedIdentifier or TokenKind.Word)
               .Select(t => SqliteLexer.Identifier(sql, t).ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);
            model.Objects[Key(type, name)] = new SqliteObject(type, name, table, sql,
               SqliteLexer.Normalize(sql, tokens), order, referenced);
         }
      }
      return model;
   }

   /// <summary>
   /// Only statements shaped like CREATE VIRTUAL TABLE ... USING module are considered, and only
   /// the listed modules add names. For example, "docs" using fts5 yields docs_data, docs_idx,
   /// docs_content, docs_docsize and docs_config.
   /// </summary>
   private static HashSet<string> ShadowTables(IEnumerable<IReadOnlyDictionary<string, object>> rows)
   {
      HashSet<string> result = new(StringComparer.OrdinalIgnoreCase);
      foreach (IReadOnlyDictionary<string, object> row in rows.Where(r => (string)r["type"] == "table"))
      {
         string sql = (string)row["sql"];
         List<Token> tokens = SqliteLexer.Tokenize(sql).Where(t => !t.IsTrivia).ToList();
         int usingIndex = tokens.FindIndex(t => SqliteLexer.IsWord(sql, t, "USING"));
         // This needs VIRTUAL as the second meaningful token and a token after USING; otherwise no
         // module name can be read.
         if (tokens.Count < 2 || !SqliteLexer.IsWord(sql, tokens[1], "VIRTUAL") || usingIndex < 0 || usingIndex + 1 >= tokens.Count) continue;
         string module = SqliteLexer.Identifier(sql, tokens[usingIndex + 1]).ToLowerInvariant();
         string[] suffixes = module switch
         {
            "fts3" or "fts4" => ["content", "segments", "segdir", "docsize", "stat"],
            "fts5" => ["data", "idx", "content", "docsize", "config"],
            "rtree" or "rtree_i32" or "geopoly" => ["node", "rowid", "parent"],
            _ => []
         };
         result.UnionWith(suffixes.Select(suffix => (string)row["name"] + "_" + suffix));
      }
      return result;
   }

   private static async Task<SqliteTable> ReadTableAsync(IDatabaseSession session, string name, string sql, long order, CancellationToken cancellationToken)
   {
      Dictionary<string, object?> baseParameters = new()
      {
         ["t"] = name
      };

      IReadOnlyList<IReadOnlyDictionary<string, object>> rows;
      // DISTINCT reduces a multi-column foreign key to one (table, on_delete) pair per referenced
      // table and action.
      rows = await session.QueryAsync(
            "SELECT DISTINCT \"table\" AS tbl, on_delete FROM pragma_foreign_key_list(@t);",
            baseParameters,
            cancellationToken)
         .ConfigureAwait(false);

      var references = rows
         .Select(reference => ((string)reference["tbl"], ((string?)reference["on_delete"] ?? "NO ACTION").ToUpperInvariant()))
         .ToList();

      List<Token> tokens = SqliteLexer.Tokenize(sql);
      // Take(2).LastOrDefault picks the second meaningful token, which is VIRTUAL for a virtual
      // table. With a single token it picks that token.
      Token last = tokens.Where(t => !t.IsTrivia).Take(2).LastOrDefault();
      if (SqliteLexer.IsWord(sql, last, "VIRTUAL"))
         return new SqliteTable(name, sql, "", [], [], "", true, order, references);

      rows = await session.QueryAsync("SELECT name, hidden FROM pragma_table_xinfo(@t);",
         baseParameters,
         cancellationToken)
         .ConfigureAwait(false);
      // Columns that are missing from this map get Hidden 0 through GetValueOrDefault.
      var hidden = rows.ToDictionary(r => (string)r["name"], r => Convert.ToInt32(r["hidden"], CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase);
      var (columns, constraints, options, optionStart) = ParseCreateTable(sql, tokens);
      // Options receives the raw text from the opening parenthesis onward. The normalized text
      // after the closing parenthesis goes into the Normalized field.
      return new SqliteTable(name, sql, optionStart < 0 ? "" : sql[optionStart..],
         columns.Select(c => c with { Hidden = hidden.GetValueOrDefault(c.Name) }).ToList(), constraints, options, false, order, references);
   }

   /// <summary>
   /// Splits the list at top-level commas. For "CREATE TABLE t(a INT, b INT CHECK(b&gt;0), PRIMARY
   /// KEY(a)) STRICT" it gives columns a and b, one PRIMARY KEY constraint, and options from
   /// "STRICT".
   /// </summary>
   internal static (List<SqliteColumn> Columns, List<string> Constraints, string Options, int OptionStart) ParseCreateTable(string sql, List<Token> tokens)
   {
      List<SqliteColumn> columns = new();
      List<string> constraints = new();
      int open = tokens.FindIndex(t => t.Kind == TokenKind.Punctuation && sql[t.Start] == '(');
      // Without a parenthesis, the whole statement is normalized as options and the start is -1.
      if (open < 0) return (columns, constraints, SqliteLexer.Normalize(sql, tokens), -1);
      // close starts past the end, so an unterminated list leaves the options empty.
      int depth = 0, close = tokens.Count;
      List<Token> item = new();
      for (int i = open + 1; i < tokens.Count; i++)
      {
         Token token = tokens[i];
         char punctuation = token.Kind == TokenKind.Punctuation ? sql[token.Start] : '\0';
         if (punctuation == '(') depth++;
         else if (punctuation == ')' && depth > 0) depth--;
         else if ((punctuation == ',' || punctuation == ')') && depth == 0)
         {
            Store(item);
            item = new();
            if (punctuation == ')') { close = i; break; }
            continue;
         }
         item.Add(token);
      }
      string options = SqliteLexer.Normalize(sql, tokens.Skip(close + 1));
      return (columns, constraints, options, tokens[open].Start);

      void Store(List<Token> part)
      {
         List<Token> meaningful = part.Where(t => !t.IsTrivia).ToList();
         if (meaningful.Count == 0) return;
         Token first = meaningful[0];
         if (first.Kind == TokenKind.Word && ConstraintStarts.Contains(sql.Substring(first.Start, first.Length)))
         { constraints.Add(SqliteLexer.Normalize(sql, meaningful)); return; }
         string name = SqliteLexer.Identifier(sql, first);
         // Normalized holds the whole item and Rest holds everything after the name. Hidden is
         // filled in later by ReadTableAsync.
         columns.Add(new(name, SqliteLexer.Normalize(sql, meaningful), SqliteLexer.Normalize(sql, meaningful.Skip(1)), 0));
      }
   }

   public string Dump()
   {
      List<string> parts = new();
      foreach (SqliteTable t in Tables.Values)
      {
         if (t.Virtual) { parts.Add("virtual table|main." + t.Name + "|" + t.Normalized); continue; }
         parts.Add("table|main." + t.Name + "|" + t.Options);
         // Column ordinals start at 1 and follow their order in the CREATE statement.
         for (int i = 0; i < t.Columns.Count; i++) parts.Add($"column|main.{t.Name}|{(i+1).ToString(CultureInfo.InvariantCulture)}|{t.Columns[i].Name}|{t.Columns[i].Rest}");
         parts.AddRange(t.Constraints.Select(c => "constraint|main." + t.Name + "|" + c));
      }
      foreach (SqliteObject o in Objects.Values)
         parts.Add(o.Type == "view" ? "view|main." + o.Name + "|" + o.Normalized : $"{o.Type}|main.{o.Table}|{o.Name}|{o.Normalized}");
      // Ordinal sorting makes the output independent of dictionary and rowid order. The Order
      // values are not part of the dump.
      parts.Sort(StringComparer.Ordinal);
      return string.Join('\n', parts);
   }
}
