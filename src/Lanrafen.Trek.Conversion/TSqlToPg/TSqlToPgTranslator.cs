/*
 * Translates one T-SQL view, function, procedure or trigger into PostgreSQL text by parsing it
 * with ScriptDom and walking the tree, and also translates standalone expressions and predicates
 * for other callers. Code parses the definition and hands its first statement to a routine
 * builder. Each builder sends statements through Statement into a Body, which collects indented
 * PL/pgSQL lines and declarations until Routine wraps them in CREATE ... AS $body$. The scope
 * field holds the current object's variables, issues, trigger context and whether @@ROWCOUNT was
 * read; Code, Expression and Predicate replace it, and Trigger swaps it for each event, so calls
 * must not interleave. Intermediate calls Code and then returns either the trigger's function and
 * trigger pairs or one rewritten copy of the input.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

using Lanrafen.Trek.Conversion.PgToTSql;
using Lanrafen.Trek.Core.Conversion;

using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Lanrafen.Trek.Conversion.TSqlToPg;

/// <summary>T-SQL to PostgreSQL/PL-pgSQL translation backed by the ScriptDom AST.</summary>
internal sealed partial class TSqlToPgTranslator: IIntermediateTranslator, ITranslator
{
  private const string RowCountMarker = "\u0001ROWCOUNT\u0001";

  // the function and trigger pairs a trigger was split into, one pair per event
  private readonly List<(PortableCode function, PortableCode trigger)> triggerParts = [];
  /// <summary>
  /// Source of name mapping, quoting, literals, schema metadata, column kinds and the issue sink
  /// used by every helper below.
  /// </summary>
  private ConversionContext context;
  /// <summary>
  /// State that nearly every helper reads or writes; Code, Expression and Predicate each install a
  /// fresh one before translating.
  /// </summary>
  private Scope scope;

  public TSqlToPgTranslator(ConversionContext ctx) {
    context = ctx;
    // A starting scope so helpers that read scope.Issues or scope.Variables find an object even
    // before the first entry point runs.
    scope = new Scope("expression");
  }

  /// <summary>
  /// Calls Code first, which reports the issues and, for a trigger, fills triggerParts; a trigger
  /// split by event then comes back as function/trigger pairs, while anything else comes back as
  /// one copy of the input with a mapped name and table and its leading comment lines removed.
  /// </summary>
  public IReadOnlyList<PortableCode> Intermediate(PortableCode code, IReadOnlyList<PortableCode> all)
  {
    var translated = Code(code, all);

    if (code.Kind == PortableCodeKind.Trigger && triggerParts.Count > 0)
    {
      // Each pair yields the function before its trigger, since the CREATE TRIGGER text calls that
      // function by name in EXECUTE FUNCTION.
      return triggerParts.SelectMany(p => new[] { p.function, p.trigger }).ToList();
    }

    // Drops every leading line that starts with --; from the first line that does not, all lines
    // are kept, comments included.
    var definition = string.Join('\n', translated.Script.Split('\n')
      .SkipWhile(l => l.StartsWith("--", StringComparison.Ordinal)));
    // \A anchors the match at the very start, so only a definition that opens with CREATE OR
    // REPLACE VIEW is changed to CREATE VIEW; functions and procedures keep CREATE OR REPLACE.
    definition = Regex.Replace(definition, "\\ACREATE OR REPLACE VIEW", "CREATE VIEW");

    var result = code with
    {
      Name = context.TargetName(code.Name),
      Definition = definition,
      // The Table carries the target name rather than the source name.
      Table = code.Table is { } table ? context.TargetName(table) : null,
      Language = code.Kind == PortableCodeKind.View ? "sql" : "plpgsql",
    };
    return [result];
  }

  /// <summary>
  /// Parses the definition, builds the PostgreSQL text for its first statement, reports each
  /// distinct issue against the source name, and returns the text with a header in a file named
  /// schema.name.sql under a folder chosen by kind.
  /// </summary>
  public TranslatedCode Code(PortableCode code, IReadOnlyList<PortableCode> all)
  {
    // A fresh scope per object keeps variables and issues from leaking into the next one, and
    // the trigger parts are those of this object only.
    scope = new Scope(code.Name.ToString());
    triggerParts.Clear();
    // The qualified target name that the routine builders put after CREATE; Trigger builds its own
    // names instead.
    var target = context.Qualified(code.Name);

    // Only the first statement of all batches is translated; any statements after it in the
    // definition are not looked at.
    var parsed = Parser().Parse(new StringReader(code.Definition), out var errors);
    var statement = (parsed as TSqlScript)?.Batches.SelectMany(b => b.Statements).FirstOrDefault();
    string definition;
    // On any parse error the whole source is kept but commented out, with the first parser message
    // as the issue, so a result file is still written.
    if (errors.Count > 0 || statement == null)
    {
      scope.Issues.Add("could not parse: " + (errors.FirstOrDefault()?.Message ?? "no statement"));
      definition = Review.CommentedOut(code.Definition, Review.Comment("not translated; rewrite it for PostgreSQL"));
    }
    else
    {
      definition = statement switch
      {
        CreateViewStatement v => View(v, target),
        CreateFunctionStatement f => Function(f, target, code),
        CreateProcedureStatement p => Procedure(p, target),
        CreateTriggerStatement t => Trigger(t, code),
        _ => Review.CommentedOut(code.Definition, Review.Comment("not translated; rewrite it for PostgreSQL"))
          + Track(statement.GetType().Name.Replace("Statement", "", StringComparison.Ordinal) + " not translated"),
      };
    }

    // The same note can be raised many times, for example once per TRY_CAST, so duplicates are
    // removed before reporting and before the header lists them.
    var issues = scope.Issues.Distinct().ToList();
    foreach (var issue in issues)
    {
      context.Issue(code.Name.ToString(), issue);
    }

    var name = context.TargetName(code.Name);
    // Function and any other kind not listed share the functions folder.
    var folder = code.Kind switch
    {
      PortableCodeKind.View => "views",
      PortableCodeKind.Procedure => "procedures",
      PortableCodeKind.Trigger => "triggers",
      _ => "functions",
    };
    // Trailing whitespace of the definition is trimmed and exactly one newline added, so each file
    // ends with a single line break.
    return new TranslatedCode(code, folder, name.Schema + "." + name.Name + ".sql",
      Sqlite.SqliteToPgTranslator.Header(context.SourceDisplay, code, issues) + definition.TrimEnd() + "\n", issues);
  }

  // ====  routines  ====

  private string View(CreateViewStatement v, string target)
  {
    // An empty column list leaves the view's columns to the names of the query's select list.
    var columns = v.Columns.Count == 0 ? "" : " (" + string.Join(", ", v.Columns.Select(Id)) + ")";
    var query = SelectStatementText(v.SelectStatement);
    // WITH CHECK OPTION goes after the query text and before the closing semicolon, where
    // PostgreSQL expects it.
    return $"CREATE OR REPLACE VIEW {target}{columns} AS\n{query}{(v.WithCheckOption ? "\nWITH CHECK OPTION" : "")};\n";
  }

  /// <summary>
  /// The CTE prefix from With already ends in a space, so it is simply put in front of the query.
  /// </summary>
  private string SelectStatementText(SelectStatement s) =>
    With(s.WithCtesAndXmlNamespaces) + Query(s.QueryExpression);

  /// <summary>
  /// Returns one PostgreSQL parameter declaration per T-SQL parameter, in order, and registers each
  /// under its T-SQL name (with @) in scope.Variables, so later references resolve through Var and
  /// IsString/IsBit see its kind.
  /// </summary>
  private List<string> Parameters(IList<ProcedureParameter> parameters, bool procedure)
  {
    var list = new List<string>();

    foreach (var parameter in parameters)
    {
      // The @ is removed and the rest passed through the name style with the p_ prefix, so
      // parameters cannot collide with v_ variables or t_ temporary tables.
      var name = VariableName(parameter.VariableName.Value, "p_");
      var type = Type(parameter.DataType);
      scope.Variables[parameter.VariableName.Value] = (context.Quote(name), type, KindOfTarget(type));

      // OUTPUT becomes INOUT in a procedure, since a PostgreSQL procedure returns values only
      // through INOUT, and OUT in a function, where it adds to the result.
      var mode = parameter.Modifier == ParameterModifier.Output ? (procedure ? "INOUT " : "OUT ") : "";

      // A READONLY parameter is a table-valued one; it is still written with its mapped type, and
      // only an issue marks it.
      if (parameter.Modifier == ParameterModifier.ReadOnly)
      {
        scope.Issues.Add($"table-valued parameter {parameter.VariableName.Value} is not translated");
      }

      // An existing default is translated with 0/1 turned into false/true for a boolean type; a
      // procedure output parameter without a default gets DEFAULT NULL so a CALL may leave it out.
      var defaultValue = parameter.Value == null
        ? (mode.Length > 0 & procedure ? " DEFAULT NULL" : "")
        : " DEFAULT " + Value(parameter.Value, type == "boolean");

      list.Add($"{mode}{context.Quote(name)} {type}{defaultValue}");
    }

    return list;
  }

  /// <summary>
  /// Classifies a mapped PostgreSQL type by its name: "boolean" is Boolean, "text" or anything
  /// starting with varchar or char is Text, and everything else, such as numeric(10,2), is Other.
  /// The result feeds IsString and IsBit through scope.Variables.
  /// </summary>
  private static ConversionContext.ColumnKind KindOfTarget(string pgType)
  {
    if (pgType == "boolean")
    {
      return ConversionContext.ColumnKind.Boolean;
    }

    return pgType == "text" || pgType.StartsWith("varchar", StringComparison.Ordinal) || pgType.StartsWith("char", StringComparison.Ordinal)
      ? ConversionContext.ColumnKind.Text
      : ConversionContext.ColumnKind.Other;
  }

  /// <summary>
  /// Picks the RETURNS clause from the ScriptDom return type, then translates the body into a Body
  /// and hands both to Routine, except for an inline table-valued function, which is written
  /// directly as a LANGUAGE sql function around its single SELECT.
  /// </summary>
  private string Function(CreateFunctionStatement f, string target, PortableCode code)
  {
    var parameters = Parameters(f.Parameters, false);
    var body = new Body { Kind = "function" };
    string returns;

    switch (f.ReturnType)
    {
      case SelectFunctionReturnType inline:
        // The result columns come from the PortableCode metadata, not from the query; when there
        // are none, SETOF record is written and a note asks for the table to be declared.
        var table = code.ResultColumns.Count == 0
          ? "SETOF record" + Note("the result columns are unknown; declare RETURNS TABLE (...)")
          : "TABLE (" + string.Join(", ", code.ResultColumns.Select(c => context.Ident(c.Name) + " " + TypeMapper.TSqlToPg(c.Type, context).Type)) + ")";
        return $"CREATE OR REPLACE FUNCTION {target}({string.Join(", ", parameters)})\nRETURNS {table}\nLANGUAGE sql\nAS $body$\n{SelectStatementText(inline.SelectStatement)};\n$body$;\n";

      case TableValuedFunctionReturnType tvf:
        // The T-SQL result table variable is remembered so that Insert turns INSERT INTO @result
        // ... into RETURN QUERY; it never becomes a temporary table.
        body.ResultVariable = tvf.DeclareTableVariableBody.VariableName.Value;
        body.Kind = "tvf";
        returns = "TABLE (" + ColumnList(tvf.DeclareTableVariableBody.Definition) + ")";
        // RETURNS TABLE makes its columns PL/pgSQL variables, and use_column makes a name that is
        // both such a variable and a table column in a query resolve to the column instead of
        // raising an ambiguity error.
        body.Declarations.Add("#variable_conflict use_column");
        break;

      case ScalarFunctionReturnType scalar:
        returns = Type(scalar.DataType);
        body.Kind = "scalar";
        break;

      default:
        return Review.CommentedOut(code.Definition, Review.Comment("this kind of function is not translated") + Track("CLR or unknown function kind"));
    }

    // Statements runs after the return type is set, because body.Kind decides how SELECT and
    // RETURN are translated.
    Statements(f.StatementList, body);
    return Routine("FUNCTION", target, parameters, "RETURNS " + returns + "\n", body);
  }

  private string Procedure(CreateProcedureStatement p, string target)
  {
    // True marks procedure parameters, so OUTPUT ones become INOUT and get DEFAULT NULL.
    var parameters = Parameters(p.Parameters, true);
    var body = new Body { Kind = "procedure" };
    Statements(p.StatementList, body);
    return Routine("PROCEDURE", target, parameters, "", body);
  }

  /// <summary>
  /// Assembles the routine: header, compiler options, DECLARE section, BEGIN, optional prologue,
  /// body lines and END. It reads scope.UsesRowCount, so it must be called while the scope the body
  /// was translated under is still current.
  /// </summary>
  private string Routine(string kind, string target, List<string> parameters, string returns, Body body, string? prologue = null)
  {
    var text = new StringBuilder($"CREATE OR REPLACE {kind} {target}({string.Join(", ", parameters)})\n{returns}LANGUAGE plpgsql\nAS $body$\n");
    // A copy, so adding v_rowcount does not change the Body's own declaration list.
    var declarations = new List<string>(body.Declarations);

    if (scope.UsesRowCount)
    {
      // One variable serves every @@ROWCOUNT read; each row-count marker in the body refreshes it.
      declarations.Add("v_rowcount bigint := 0;");
    }

    // compiler options such as #variable_conflict go before DECLARE
    var options = declarations.Where(d => d.StartsWith('#')).ToList();

    foreach (var option in options)
    {
      text.Append(option).Append('\n');
    }

    // Except works as a set difference, so a declaration line repeated verbatim, for example the
    // same DECLARE translated twice, appears only once in the DECLARE section.
    var variables = declarations.Except(options).ToList();

    // With no variables the DECLARE keyword is left out entirely.
    if (variables.Count > 0)
    {
      text.Append("DECLARE\n");
      foreach (var variable in variables)
      {
        text.Append("    ").Append(variable).Append('\n');
      }
    }

    text.Append("BEGIN\n");

    if (prologue != null)
    {
      // The prologue is the first statement after BEGIN; only Trigger passes one.
      text.Append("    ").Append(prologue).Append('\n');
    }

    text.Append(body.Render(scope.UsesRowCount));
    text.Append("END\n$body$;\n");
    return text.ToString();
  }

  /// <summary>
  /// Splits one T-SQL trigger into one PostgreSQL trigger function plus one AFTER ... FOR EACH
  /// STATEMENT trigger per DML event, translating the body once per event under a scope that knows
  /// which transition tables exist. The text of all pairs is returned, and each pair is also kept
  /// in triggerParts.
  /// </summary>
  private string Trigger(CreateTriggerStatement t, PortableCode code)
  {
    var table = ObjectName(t.TriggerObject.Name);

    // An unqualified trigger table takes its schema from the PortableCode's table when that is
    // known.
    if (t.TriggerObject.Name.SchemaIdentifier == null && code.Table is { } codeTable)
    {
      table = context.Qualified(codeTable);
    }

    var schema = context.Quote(context.Names.Schema(code.Name.Schema));
    var name = context.Names.Name(code.Name.Name);

    if (t.TriggerType == TriggerType.InsteadOf)
    {
      scope.Issues.Add("INSTEAD OF trigger: PostgreSQL runs INSTEAD OF triggers per row (FOR EACH ROW, on views only); rewrite the body using NEW and OLD");
      return Review.CommentedOut(code.Definition, Review.Comment("INSTEAD OF trigger not translated"));
    }

    // Only INSERT, UPDATE and DELETE count, each once; for example FOR INSERT, UPDATE gives two
    // events, in the order written.
    var actions = t.TriggerActions
      .Where(a => a.TriggerActionType is TriggerActionType.Delete or TriggerActionType.Insert or TriggerActionType.Update)
      .Select(a => a.TriggerActionType)
      .Distinct()
      .ToList();

    // No DML event means a database or DDL trigger, which is commented out whole.
    if (actions.Count == 0)
    {
      scope.Issues.Add("database or DDL trigger is not translated; consider an event trigger");
      return Review.CommentedOut(code.Definition, Review.Comment("trigger not translated"));
    }

    var text = new StringBuilder();

    // a trigger on several events becomes one statement-level trigger per event, because each
    // event has its own transition tables
    foreach (var action in actions)
    {
      // A single-event trigger keeps its mapped name; with several, each gets _ins, _upd or _del,
      // so an INSERT, DELETE trigger named audit yields audit_ins with function audit_ins_fn and
      // audit_del with function audit_del_fn.
      var suffix = actions.Count == 1 ? "" : action switch
      {
        TriggerActionType.Insert => "_ins",
        TriggerActionType.Update => "_upd",
        _ => "_del",
      };

      // The outer scope is set aside and a per-event scope installed, so flags and issues of one
      // event do not reach the next; it is restored after Routine and the issue merge below.
      var outer = scope;
      scope = new Scope(outer.Owner)
      {
        TriggerTable = table,
        HasInserted = action is TriggerActionType.Insert or TriggerActionType.Update,
        HasDeleted = action is TriggerActionType.Delete or TriggerActionType.Update,
      };

      // Parameters or variables already known to the outer scope stay visible inside each event.
      foreach (var (key, value) in outer.Variables)
      {
        scope.Variables[key] = value;
      }

      var body = new Body { Kind = "trigger" };
      Statements(t.StatementList, body);
      // RETURN NULL ends the function; PostgreSQL ignores the return value of an AFTER
      // statement-level trigger, but the function must still return.
      body.Line("RETURN NULL;");

      // At the start of a T-SQL trigger @@ROWCOUNT is the number of rows the event touched, so it
      // is seeded from the transition table: inserted for INSERT and UPDATE, deleted for DELETE.
      var prologue = scope.UsesRowCount
        ? $"v_rowcount := (SELECT count(*) FROM {(scope.HasInserted ? "inserted" : "deleted")});"
        : null;
      var function = $"{schema}.{context.Quote(name + suffix + "_fn")}";
      // Called while the per-event scope is current, so v_rowcount is declared only when this
      // event's body uses it.
      var routine = Routine("FUNCTION", function, [], "RETURNS trigger\n", body, prologue);
      text.Append(routine).Append('\n');

      var trigger = context.Quote(name + suffix);
      // Each event names only the transition tables it has; a reference to the other one is
      // handled by TableRef as an empty relation.
      var referencing = action switch
      {
        TriggerActionType.Delete => "REFERENCING OLD TABLE AS deleted",
        TriggerActionType.Insert => "REFERENCING NEW TABLE AS inserted",
        _ => "REFERENCING NEW TABLE AS inserted OLD TABLE AS deleted",
      };
      // The enum name upper-cased gives INSERT, UPDATE or DELETE for the AFTER clause.
      var create = $"CREATE TRIGGER {trigger} AFTER {action.ToString().ToUpperInvariant()} ON {table}\n    {referencing}\n    FOR EACH STATEMENT EXECUTE FUNCTION {function}();";
      // The DROP lets the script be run again over an existing trigger of the same name.
      text.Append($"DROP TRIGGER IF EXISTS {trigger} ON {table};\n");
      text.Append(create).Append("\n\n");

      // The function name uses the mapped schema of the trigger itself, which is the schema of
      // both the function and its trigger in the parts.
      var functionName = new PortableName(context.Names.Schema(code.Name.Schema), name + suffix + "_fn");
      triggerParts.Add((
        new PortableCode(PortableCodeKind.Function, functionName, routine) { Language = "plpgsql" },
        new PortableCode(PortableCodeKind.Trigger, new PortableName(functionName.Schema, name + suffix), create)
        {
          Language = "plpgsql",
          Table = code.Table is { } target ? context.TargetName(target) : null,
          TriggerFunction = functionName,
        }));

      // Issues and the row-count flag of the event flow back to the outer scope before it is
      // reinstated, so Code still reports them.
      outer.Issues.AddRange(scope.Issues);
      outer.UsesRowCount |= scope.UsesRowCount;
      scope = outer;
    }

    return text.ToString();
  }

  // ====  statements  ====

  private void Statements(StatementList? list, Body body)
  {
    // A routine without a statement list adds nothing to the body.
    if (list == null)
    {
      return;
    }

    var statements = list.Statements;

    // Walks the list with an index so that an INSERT and the identity assignment right after it
    // can be consumed as one pair.
    for (var i = 0; i < statements.Count; i++)
    {
      // INSERT followed by SET @id = SCOPE_IDENTITY() becomes INSERT ... RETURNING ... INTO
      if (statements[i] is InsertStatement insert && i + 1 < statements.Count
        && IdentityAssignment(statements[i + 1]) is { } variable
        && IdentityColumn(insert) is { } column)
      {
        // The pair INSERT INTO t (...) VALUES (...); SET @id = SCOPE_IDENTITY(); becomes one
        // INSERT ... RETURNING idcol INTO v_id, and i++ skips the consumed assignment; when the
        // identity column cannot be found, both statements are translated separately.
        Insert(insert, body, " RETURNING " + context.Ident(column) + " INTO " + Var(variable));
        i++;
        continue;
      }

      Statement(statements[i], body);
    }
  }

  // the variable a statement sets to SCOPE_IDENTITY() or @@IDENTITY, if it is one
  private static string? IdentityAssignment(TSqlStatement statement) => statement switch
  {
    SetVariableStatement { Expression: { } expression } set when IsIdentityCall(expression) => set.Variable.Name,
    SelectStatement { QueryExpression: QuerySpecification { FromClause: null, SelectElements: { Count: 1 } elements } }
      when elements[0] is SelectSetVariable assignment && IsIdentityCall(assignment.Expression) => assignment.Variable.Name,
    _ => null,
  };

  /// <summary>
  /// Finds the identity column of a plain named insert target by looking up the table in the schema
  /// metadata, with the default schema when the name has none and names compared
  /// case-insensitively. Returns null for variable targets, for an insert with OUTPUT, for an
  /// unknown table or for a table without an identity column.
  /// </summary>
  private string? IdentityColumn(InsertStatement insert)
  {
    if (insert.InsertSpecification.Target is not NamedTableReference target || insert.InsertSpecification.OutputClause != null)
    {
      return null;
    }

    var name = target.SchemaObject;
    var schema = name.SchemaIdentifier?.Value ?? context.Schema.DefaultSchema;
    var table = context.Schema.Tables.FirstOrDefault(t =>
      t.Name.Schema.Equals(schema, StringComparison.OrdinalIgnoreCase)
      && t.Name.Name.Equals(name.BaseIdentifier.Value, StringComparison.OrdinalIgnoreCase));

    return table?.Columns.FirstOrDefault(c => c.Identity != null)?.Name;
  }

  internal static bool IsIdentityCall(ScalarExpression e) => Unwrap(e) switch
  {
    FunctionCall f => f.FunctionName.Value.Equals("SCOPE_IDENTITY", StringComparison.OrdinalIgnoreCase),
    GlobalVariableExpression g => g.Name.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase),
    CastCall c => IsIdentityCall(c.Parameter),
    ConvertCall c => IsIdentityCall(c.Parameter),
    _ => false,
  };

  /// <summary>
  /// Translates one statement into body lines. Constructs without a PostgreSQL counterpart become a
  /// comment with the source text plus an issue, so the routine still compiles where possible.
  /// </summary>
  private void Statement(TSqlStatement s, Body body)
  {
    switch (s)
    {
      // BEGIN ... END only groups statements; its contents go straight into the enclosing body at
      // the same depth, since the routine is already one PL/pgSQL block.
      case BeginEndBlockStatement block:
        Statements(block.StatementList, body);
        return;

      // Every variable goes into the routine's single DECLARE section, so a DECLARE inside a loop
      // or branch is declared once for the whole routine, while its initializer runs as an
      // assignment where the DECLARE stood.
      case DeclareVariableStatement declare:
        foreach (var element in declare.Declarations)
        {
          var variableName = context.Quote(VariableName(element.VariableName.Value, "v_"));
          var variableType = Type(element.DataType);
          scope.Variables[element.VariableName.Value] = (variableName, variableType, KindOfTarget(variableType));
          body.Declarations.Add(variableName + " " + variableType + ";");

          if (element.Value != null)
          {
            body.Line(variableName + " := " + Value(element.Value, variableType == "boolean") + ";");
          }
        }
        return;

      // A table variable becomes a session temporary table with the t_ prefix; ON COMMIT DROP
      // removes it at commit, and the DROP before it clears one left from an earlier call in the
      // same transaction.
      case DeclareTableVariableStatement tableVariable:
        var tempName = context.Quote(VariableName(tableVariable.Body.VariableName.Value, "t_"));
        body.Line("DROP TABLE IF EXISTS " + tempName + ";");
        body.Line($"CREATE TEMP TABLE {tempName} ({ColumnList(tableVariable.Body.Definition)}) ON COMMIT DROP;");
        scope.Issues.Add($"table variable {tableVariable.Body.VariableName.Value} became the temporary table {tempName}");
        return;

      // Compound assignments are spelled out; += uses || when either side is known text, so SET @s
      // += 'x' with an nvarchar @s becomes v_s := v_s || 'x'.
      case SetVariableStatement { Expression: not null } setVariable:
        var assigned = Var(setVariable.Variable.Name);
        var assignedValue = Value(setVariable.Expression, IsBit(setVariable.Variable));
        body.Line(setVariable.AssignmentKind switch
        {
          AssignmentKind.AddEquals =>
            $"{assigned} := {assigned} {(IsString(setVariable.Variable) || IsString(setVariable.Expression) ? "||" : "+")} {assignedValue};",
          AssignmentKind.SubtractEquals => $"{assigned} := {assigned} - {assignedValue};",
          AssignmentKind.MultiplyEquals => $"{assigned} := {assigned} * {assignedValue};",
          AssignmentKind.DivideEquals => $"{assigned} := {assigned} / {assignedValue};",
          _ => assigned + " := " + assignedValue + ";",
        });
        return;

      case SelectStatement selectStatement:
        Select(selectStatement, body);
        return;

      case InsertStatement insertStatement:
        Insert(insertStatement, body);
        return;

      case UpdateStatement updateStatement:
        Update(updateStatement, body);
        return;

      case DeleteStatement deleteStatement:
        Delete(deleteStatement, body);
        return;

      // An ELSE whose statement is itself an IF is folded into ELSIF, so IF a ... ELSE IF b ...
      // ELSE ... becomes one IF/ELSIF/ELSE/END IF with no nested blocks.
      case IfStatement ifStatement:
        body.Line("IF " + Bool(ifStatement.Predicate) + " THEN");
        Branch(ifStatement.ThenStatement, body);

        var rest = ifStatement.ElseStatement;
        while (rest is IfStatement elseIf)
        {
          body.Line("ELSIF " + Bool(elseIf.Predicate) + " THEN");
          Branch(elseIf.ThenStatement, body);
          rest = elseIf.ElseStatement;
        }

        if (rest != null)
        {
          body.Line("ELSE");
          Branch(rest, body);
        }

        body.Line("END IF;");
        return;

      case WhileStatement loop:
        body.Line("WHILE " + Bool(loop.Predicate) + " LOOP");
        Branch(loop.Statement, body);
        body.Line("END LOOP;");
        return;

      case BreakStatement:
        body.Line("EXIT;");
        return;

      case ContinueStatement:
        body.Line("CONTINUE;");
        return;

      // The translation depends on the routine kind: a scalar function returns its value or NULL,
      // a trigger returns NULL, and a procedure or table-valued function ends with a bare RETURN,
      // dropping any return status with a note.
      case ReturnStatement ret:
        body.Line(body.Kind switch
        {
          "scalar" => "RETURN " + (ret.Expression != null ? Expr(ret.Expression) : "NULL") + ";",
          "trigger" => "RETURN NULL;",
          _ when ret.Expression != null =>
            "RETURN;" + Note($"the return value {Text(ret.Expression)} is dropped (PostgreSQL procedures return no status; use an INOUT parameter)"),
          _ => "RETURN;",
        });
        return;

      // TRY/CATCH becomes a nested block with EXCEPTION WHEN OTHERS; PL/pgSQL rolls back the work
      // of the block itself when it enters the handler.
      case TryCatchStatement tryCatch:
        body.Line("BEGIN");
        body.Indent();
        Statements(tryCatch.TryStatements, body);
        body.Outdent();
        body.Line("EXCEPTION WHEN OTHERS THEN");
        body.Indent();
        Statements(tryCatch.CatchStatements, body);
        body.Outdent();
        body.Line("END;");
        return;

      // THROW without arguments re-raises the current error; with arguments the message is kept
      // and the error number goes into DETAIL, while the state argument is not used.
      case ThrowStatement throwStatement:
        body.Line(throwStatement.Message == null
          ? "RAISE;"
          : $"RAISE EXCEPTION USING MESSAGE = {Expr(throwStatement.Message)}, DETAIL = 'error ' || {Expr(throwStatement.ErrorNumber)};");
        return;

      case RaiseErrorStatement raise:
        // severity 11 and above is an error; below that RAISERROR only informs
        var severity = Unwrap(raise.SecondParameter) is IntegerLiteral level && int.TryParse(level.Value, out var parsedSeverity)
          ? parsedSeverity
          : 16;
        var message = Unwrap(raise.FirstParameter) is StringLiteral format
          ? context.Literal(Regex.Replace(format.Value, "%[-+ 0#]*[0-9]*(?:\\.[0-9]+)?(?:h|l|I64)?[diouxXs]", "%s"))
          : Expr(raise.FirstParameter);
        var raised = raise.OptionalParameters.Count == 0
          ? message
          : $"format({message}, {string.Join(", ", raise.OptionalParameters.Select(Expr))})";
        body.Line(severity >= 11 ? "RAISE EXCEPTION '%', " + raised + ";" : "RAISE NOTICE '%', " + raised + ";");
        return;

      case PrintStatement print:
        // The '%' format keeps any % characters inside the printed value from being read as
        // placeholders.
        body.Line("RAISE NOTICE '%', " + Expr(print.Expression) + ";");
        return;

      case ExecuteStatement execute:
        Execute(execute, body);
        return;

      // session options are dropped
      case PredicateSetStatement:
      case SetOnOffStatement:
      case SetTransactionIsolationLevelStatement:
      case SetCommandStatement:
      case SetErrorLevelStatement:
        return;

      case BeginTransactionStatement:
      case CommitTransactionStatement:
      case RollbackTransactionStatement:
      case SaveTransactionStatement:
        body.Line(Review.Comment("transaction control removed: the routine runs in the caller's transaction, and an EXCEPTION block undoes its own work", Text(s)));
        scope.Issues.Add("transaction control (BEGIN TRAN / COMMIT / ROLLBACK) was removed");
        return;

      case TruncateTableStatement truncate:
        // ObjectName drops the # of a temporary table, so TRUNCATE TABLE #work writes the bare
        // temporary name.
        body.Line("TRUNCATE TABLE " + ObjectName(truncate.TableName) + ";");
        return;

      // Only tables named with # become TEMP tables; other CREATE TABLE statements fall to the
      // default branch.
      case CreateTableStatement createTable when createTable.SchemaObjectName.BaseIdentifier.Value.StartsWith('#'):
        var tempTable = ObjectName(createTable.SchemaObjectName);
        scope.TempTables.Add(tempTable);
        body.Line("DROP TABLE IF EXISTS " + tempTable + ";");
        body.Line($"CREATE TEMP TABLE {tempTable} ({ColumnList(createTable.Definition)}) ON COMMIT DROP;");
        return;

      case DropTableStatement drop:
        // IF EXISTS is always added, so dropping a table that is already gone does not raise an
        // error.
        body.Line("DROP TABLE IF EXISTS " + string.Join(", ", drop.Objects.Select(ObjectName)) + ";");
        return;

      case WaitForStatement waitFor:
        body.Line(Review.Comment("WAITFOR not translated; use pg_sleep()", Text(waitFor)));
        scope.Issues.Add("WAITFOR was not translated");
        return;

      default:
        // The issue carries the statement text collapsed to one line of at most 120 characters,
        // while the comment keeps it in full.
        body.Line(Review.Comment(s.GetType().Name.Replace("Statement", "", StringComparison.Ordinal) + " not translated", Text(s)));
        scope.Issues.Add("not translated: " + Collapse(Text(s)));
        return;
    }
  }

  /// <summary>
  /// Translates a single statement one level deeper; a BEGIN ... END branch lands entirely at that
  /// depth.
  /// </summary>
  private void Branch(TSqlStatement statement, Body body)
  {
    body.Indent();
    Statement(statement, body);
    body.Outdent();
  }

  /// <summary>
  /// Only each column's name and mapped type are written; constraints, defaults and nullability in
  /// the definition are left out.
  /// </summary>
  private string ColumnList(TableDefinition definition) =>
    string.Join(", ", definition.ColumnDefinitions.Select(c => Id(c.ColumnIdentifier) + " " + Type(c.DataType)));

  /// <summary>
  /// Translates a SELECT into one of four shapes: SELECT ... INTO variables, CREATE TABLE AS,
  /// RETURN QUERY inside a table-valued function, or a commented-out query with an issue, since a
  /// PL/pgSQL procedure cannot return a result set.
  /// </summary>
  private void Select(SelectStatement statement, Body body)
  {
    var with = With(statement.WithCtesAndXmlNamespaces);

    // a SELECT that only assigns variables becomes SELECT ... INTO
    if (statement.QueryExpression is QuerySpecification spec && spec.SelectElements.All(e => e is SelectSetVariable))
    {
      // SELECT @a = x, @b = y FROM t becomes SELECT x, y INTO v_a, v_b FROM t, each value
      // translated as boolean when its variable is a bit; a mix of assignments and plain columns
      // falls through to the other cases.
      var assignments = spec.SelectElements.Cast<SelectSetVariable>().ToList();
      var values = string.Join(", ", assignments.Select(v => Value(v.Expression, IsBit(v.Variable))));
      var variables = string.Join(", ", assignments.Select(v => Var(v.Variable.Name)));
      body.Line(with + Query(spec, values + " INTO " + variables) + ";");
      body.Line(RowCountMarker);
      return;
    }

    var query = with + Query(statement.QueryExpression);

    // SELECT ... INTO a table becomes CREATE TABLE ... AS; a # target is a TEMP table, dropped
    // first so that a second run in the same session does not fail.
    if (statement.Into is { } into)
    {
      var table = ObjectName(into);
      var temporary = into.BaseIdentifier.Value.StartsWith('#');
      body.Line(temporary ? "DROP TABLE IF EXISTS " + table + ";" : "");
      body.Line($"CREATE {(temporary ? "TEMP " : "")}TABLE {table} AS {query};");
      body.Line(RowCountMarker);
      return;
    }

    // In a multi-statement table-valued function, every plain SELECT adds its rows to the result.
    if (body.Kind == "tvf")
    {
      body.Line("RETURN QUERY " + query + ";");
      return;
    }

    scope.Issues.Add("returns a result set: PostgreSQL procedures cannot; make it a function RETURNS TABLE (...) or return a refcursor");
    body.Line(Review.Comment("result set not returned; make this a function RETURNS TABLE (...) or use a refcursor"));
    // Each line of the query is prefixed with -- so the whole statement stays a comment.
    body.Line("-- " + query.Replace("\n", "\n-- ", StringComparison.Ordinal) + ";");
  }

  /// <summary>
  /// Turns OUTPUT into a RETURNING suffix for the same statement; OUTPUT ... INTO is not translated
  /// and yields a comment plus issue, and no OUTPUT yields an empty string.
  /// </summary>
  private string Output(OutputClause? output, OutputIntoClause? into)
  {
    if (into != null)
    {
      scope.Issues.Add("OUTPUT ... INTO is not translated; use RETURNING ... INTO or a CTE");
      return " " + Review.Comment("OUTPUT INTO not translated", Text(into));
    }

    if (output == null)
    {
      return "";
    }

    // inserted.x and deleted.x lose their qualifier because RETURNING names the written row's
    // columns directly; OUTPUT inserted.Id AS NewId becomes RETURNING id AS NewId with both names
    // passed through Ident.
    var columns = output.SelectColumns.Select(c =>
    {
      // inserted.x and deleted.x become the bare column of the written row
      if (c is SelectScalarExpression { Expression: ColumnReferenceExpression { MultiPartIdentifier.Identifiers: { Count: 2 } parts } } scalar
        && parts[0].Value is { } qualifier
        && (qualifier.Equals("inserted", StringComparison.OrdinalIgnoreCase) || qualifier.Equals("deleted", StringComparison.OrdinalIgnoreCase)))
      {
        return Id(parts[1]) + (scalar.ColumnName != null ? " AS " + context.Ident(scalar.ColumnName.Value) : "");
      }

      return SelectElement(c);
    });

    // A plain text search, so any mention of deleted. in an output column raises the issue, even
    // inside an expression.
    if (output.SelectColumns.Any(c => Text(c).Contains("deleted.", StringComparison.OrdinalIgnoreCase)))
    {
      scope.Issues.Add("OUTPUT deleted.* returns the new values with RETURNING; select the old row first if you need it");
    }

    return " RETURNING " + string.Join(", ", columns);
  }

  /// <summary>
  /// Writes one INSERT, or RETURN QUERY when the target is a table-valued function's result
  /// variable; returningInto, when given, replaces the OUTPUT translation and carries the RETURNING
  /// ... INTO built by Statements.
  /// </summary>
  private void Insert(InsertStatement insert, Body body, string? returningInto = null)
  {
    var spec = insert.InsertSpecification;
    var with = With(insert.WithCtesAndXmlNamespaces);
    // Boolean kinds are looked up by the bare column name only, so with columns (Name, IsActive)
    // and IsActive a boolean column, VALUES ('a', 1) becomes VALUES ('a', true).
    var columns = spec.Columns.Select(c => c.MultiPartIdentifier.Identifiers[^1].Value).ToList();
    var bits = columns.Select(c => context.ColumnKindOf(c) == ConversionContext.ColumnKind.Boolean).ToList();

    // Values are matched to columns by position; a value beyond the column list, as with an INSERT
    // without columns, is translated as written.
    var source = spec.InsertSource switch
    {
      ValuesInsertSource { IsDefaultValues: true } => "DEFAULT VALUES",
      ValuesInsertSource values => "VALUES " + string.Join(", ", values.RowValues.Select(r =>
        "(" + string.Join(", ", r.ColumnValues.Select((x, n) => Value(x, n < bits.Count && bits[n]))) + ")")),
      SelectInsertSource selectSource => Query(selectSource.Select),
      _ => Unsupported(spec.InsertSource, "INSERT ... EXEC is not translated; call a function that RETURNS TABLE", "SELECT NULL WHERE false"),
    };

    // in a multi-statement table-valued function, the rows put into the result table are returned
    if (body.ResultVariable is { } result && spec.Target is VariableTableReference resultTable
      && resultTable.Variable.Name.Equals(result, StringComparison.OrdinalIgnoreCase))
    {
      // The target's column list is not carried over, so the source must produce the result
      // table's columns in their declared order.
      body.Line("RETURN QUERY " + with + source + ";");
      return;
    }

    var target = spec.Target switch
    {
      NamedTableReference named => ObjectName(named.SchemaObject),
      VariableTableReference variable => context.Quote(VariableName(variable.Variable.Name, "t_")),
      _ => Unsupported(spec.Target, "INSERT target not translated", "untranslated"),
    };

    // The column list uses the last part of each column name, so t.Col and Col are both written as
    // the bare column.
    var columnList = columns.Count == 0 ? "" : " (" + string.Join(", ", spec.Columns.Select(c => Id(c.MultiPartIdentifier.Identifiers[^1]))) + ")";

    body.Line($"{with}INSERT INTO {target}{columnList} {source}{returningInto ?? Output(spec.OutputClause, spec.OutputIntoClause)};");
    // Written after every INSERT, so a later @@ROWCOUNT sees this statement's row count.
    body.Line(RowCountMarker);
  }

  // the table a DML statement writes and the name its rows go by, which is the alias when the
  // target names an alias of the FROM clause
  private (string table, string alias) DmlTarget(TableReference target, FromClause? from)
  {
    // Returns the written table and the name its rows go by; when the two strings are equal,
    // callers read that as the target having no alias.
    if (target is NamedTableReference named)
    {
      var bare = named.SchemaObject.BaseIdentifier.Value;

      // UPDATE o ... FROM dbo.Orders o makes o an alias, so the table written is dbo.Orders and
      // the rows go by o.
      if (named.SchemaObject.SchemaIdentifier == null && from != null && FindAlias(from.TableReferences, bare) is { } aliased)
      {
        return (ObjectName(aliased.SchemaObject), context.Ident(bare));
      }

      var table = ObjectName(named.SchemaObject);
      // Without an alias, the alias equals the table text, and Update and Delete then write no AS.
      return (table, named.Alias == null ? table : context.Ident(named.Alias.Value));
    }

    if (target is VariableTableReference variable)
    {
      // A table variable is the t_ temporary table made by its DECLARE, and is its own alias.
      var name = context.Quote(VariableName(variable.Variable.Name, "t_"));
      return (name, name);
    }

    return (Unsupported(target, "DML target not translated", "untranslated"), "untranslated");
  }

  /// <summary>
  /// Searches depth-first through joins and parenthesised joins and returns the first named table
  /// whose alias matches, case-insensitively, or null.
  /// </summary>
  private static NamedTableReference? FindAlias(IEnumerable<TableReference> references, string alias)
  {
    foreach (var reference in references)
    {
      switch (reference)
      {
        case NamedTableReference named when named.Alias?.Value.Equals(alias, StringComparison.OrdinalIgnoreCase) ?? false:
          return named;
        case JoinTableReference join when FindAlias([join.FirstTableReference, join.SecondTableReference], alias) is { } inJoin:
          return inJoin;
        case JoinParenthesisTableReference parenthesis when FindAlias([parenthesis.Join], alias) is { } inParenthesis:
          return inParenthesis;
      }
    }

    return null;
  }

  // true when the FROM clause names the table itself without an alias
  private static bool NamesTable(IEnumerable<TableReference> references, string name) =>
    references.Any(reference => reference switch
    {
      NamedTableReference named => named.Alias == null && named.SchemaObject.BaseIdentifier.Value.Equals(name, StringComparison.OrdinalIgnoreCase),
      JoinTableReference join => NamesTable([join.FirstTableReference, join.SecondTableReference], name),
      JoinParenthesisTableReference parenthesis => NamesTable([parenthesis.Join], name),
      _ => false,
    });

  // true when the FROM clause names the target again: through an alias, or by the table's own name
  private static bool RepeatsTarget(TableReference target, FromClause from, string table, string alias) =>
    alias != table || target is not NamedTableReference named
      || NamesTable(from.TableReferences, named.SchemaObject.BaseIdentifier.Value);

  /// <summary>
  /// Writes one UPDATE with SET assignments, an optional FROM and WHERE, and RETURNING for OUTPUT,
  /// followed by a row-count marker.
  /// </summary>
  private void Update(UpdateStatement update, Body body)
  {
    var spec = update.UpdateSpecification;
    var with = With(update.WithCtesAndXmlNamespaces);
    var (table, alias) = DmlTarget(spec.Target, spec.FromClause);
    var assignments = new List<string>();

    foreach (var clause in spec.SetClauses)
    {
      // Only column assignments are translated, each with 0/1 turned into false/true for a boolean
      // column; a SET clause that also assigns a variable or calls a method goes to Unsupported.
      if (clause is AssignmentSetClause { Column: { } column, Variable: null } assignment)
      {
        var name = column.MultiPartIdentifier.Identifiers[^1];
        var value = Value(assignment.NewValue, context.ColumnKindOf(name.Value) == ConversionContext.ColumnKind.Boolean);
        assignments.Add(assignment.AssignmentKind switch
        {
          AssignmentKind.AddEquals => $"{Id(name)} = {Id(name)} + {value}",
          AssignmentKind.SubtractEquals => $"{Id(name)} = {Id(name)} - {value}",
          AssignmentKind.MultiplyEquals => $"{Id(name)} = {Id(name)} * {value}",
          AssignmentKind.DivideEquals => $"{Id(name)} = {Id(name)} / {value}",
          _ => Id(name) + " = " + value,
        });
        continue;
      }

      // The placeholder is an empty block comment plus the review comment, trimmed so the
      // assignment list stays tidy.
      assignments.Add(Unsupported(clause, "SET clause not translated", "/* */").Trim());
    }

    // PostgreSQL's UPDATE ... FROM must not list the target table again or it becomes a self-join;
    // so UPDATE o SET qty = 0 FROM Orders o JOIN Items i ON ... WHERE i.x = 1 becomes UPDATE
    // Orders AS trek_target SET qty = 0 FROM Orders AS o JOIN Items AS i ON ... WHERE
    // trek_target.ctid = o.ctid AND (i.x = 1).
    if (spec.FromClause != null)
    {
      // when the FROM clause names the target again, the written row is matched to it by ctid
      var repeated = RepeatsTarget(spec.Target, spec.FromClause, table, alias);
      var from = " FROM " + string.Join(", ", spec.FromClause.TableReferences.Select(TableRef));
      var where = (repeated ? " WHERE trek_target.ctid = " + alias + ".ctid" : "")
        + (spec.WhereClause?.SearchCondition is { } condition ? (repeated ? " AND (" : " WHERE (") + Bool(condition) + ")" : "");
      body.Line($"{with}UPDATE {table}{(repeated ? " AS trek_target" : "")} SET {string.Join(", ", assignments)}{from}{where}{Output(spec.OutputClause, spec.OutputIntoClause)};");
    }
    else
    {
      var where = spec.WhereClause?.SearchCondition is { } condition ? " WHERE " + Bool(condition) : "";
      // Without FROM, an alias of the target is kept as AS alias, so qualified column references
      // in WHERE still resolve.
      body.Line($"{with}UPDATE {table}{(alias != table ? " AS " + alias : "")} SET {string.Join(", ", assignments)}{where}{Output(spec.OutputClause, spec.OutputIntoClause)};");
    }

    if (spec.TopRowFilter != null)
    {
      // The statement is still written, limited by nothing but its WHERE.
      body.Line(Review.Comment("UPDATE TOP (n) is not translated: every matching row is updated"));
      scope.Issues.Add("UPDATE TOP (n) is not translated");
    }

    body.Line(RowCountMarker);
  }

  /// <summary>
  /// Same target handling as Update, with the FROM clause written as USING and the same ctid match
  /// when the target is named again.
  /// </summary>
  private void Delete(DeleteStatement delete, Body body)
  {
    var spec = delete.DeleteSpecification;
    var with = With(delete.WithCtesAndXmlNamespaces);
    var (table, alias) = DmlTarget(spec.Target, spec.FromClause);

    if (spec.FromClause != null)
    {
      var repeated = RepeatsTarget(spec.Target, spec.FromClause, table, alias);
      var where = (repeated ? " WHERE trek_target.ctid = " + alias + ".ctid" : "")
        + (spec.WhereClause?.SearchCondition is { } condition ? (repeated ? " AND (" : " WHERE (") + Bool(condition) + ")" : "");
      body.Line($"{with}DELETE FROM {table}{(repeated ? " AS trek_target" : "")} USING {string.Join(", ", spec.FromClause.TableReferences.Select(TableRef))}{where}{Output(spec.OutputClause, spec.OutputIntoClause)};");
    }
    else
    {
      var where = spec.WhereClause?.SearchCondition is { } condition ? " WHERE " + Bool(condition) : "";
      body.Line($"{with}DELETE FROM {table}{(alias != table ? " AS " + alias : "")}{where}{Output(spec.OutputClause, spec.OutputIntoClause)};");
    }

    body.Line(RowCountMarker);
  }

  /// <summary>
  /// Translates EXEC: sp_executesql and EXEC(string) become dynamic EXECUTE, other sp_ and xp_
  /// procedures a comment, and any other procedure a CALL with its arguments.
  /// </summary>
  private void Execute(ExecuteStatement execute, Body body)
  {
    switch (execute.ExecuteSpecification.ExecutableEntity)
    {
      case ExecutableProcedureReference procedure when procedure.ProcedureReference?.ProcedureReference?.Name is { } name:
        var bare = name.BaseIdentifier.Value;

        if (bare.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
          // Only the first argument, the statement text, is executed; the parameter definitions
          // and values are not passed, as the note says.
          body.Line("EXECUTE " + (procedure.Parameters.Count > 0 ? Expr(procedure.Parameters[0].ParameterValue) : "''") + ";"
            + Note("dynamic SQL: the statement text is still T-SQL, and its parameters are not passed"));
          return;
        }

        // Any procedure whose name starts with sp_ or xp_ is treated as a system procedure,
        // including one defined in the database under that prefix.
        if (bare.StartsWith("sp_", StringComparison.OrdinalIgnoreCase) || bare.StartsWith("xp_", StringComparison.OrdinalIgnoreCase))
        {
          body.Line(Review.Comment($"system procedure {bare} has no PostgreSQL counterpart", Text(execute)));
          scope.Issues.Add($"system procedure {bare} is not translated");
          return;
        }

        // A named argument @Id = 5 becomes p_id => 5 with the same p_ naming that Parameters uses,
        // so the name matches a procedure translated under the same style; positional arguments
        // stay positional.
        var arguments = procedure.Parameters.Select(a =>
          (a.Variable == null ? "" : context.Quote(VariableName(a.Variable.Name, "p_")) + " => ") + Expr(a.ParameterValue));

        // EXEC @rc = proc loses the return status: CALL is written without it and an issue records
        // that.
        if (execute.ExecuteSpecification.Variable != null)
        {
          scope.Issues.Add($"the return status of {bare} is not captured");
        }

        body.Line($"CALL {ObjectName(name)}({string.Join(", ", arguments)});");
        return;

      // The strings are joined with ||, so EXEC('SELECT ' + @cols) becomes one EXECUTE of the
      // concatenation.
      case ExecutableStringList strings:
        body.Line("EXECUTE " + string.Join(" || ", strings.Strings.Select(Expr)) + ";" + Note("dynamic SQL: the statement text is still T-SQL"));
        return;

      default:
        body.Line(Review.Comment("EXEC not translated", Text(execute)));
        scope.Issues.Add("not translated: " + Collapse(Text(execute)));
        return;
    }
  }

  // ====  expression sites  ====

  public string Expression(string expression, ExpressionSite site)
  {
    // Each call gets its own scope named by the site's owner; Flush then reports the issues under
    // that owner.
    scope = new Scope(site.Owner);

    ScalarExpression? parsed = Parser().ParseExpression(
      new StringReader(expression), out var errors);

    if (errors.Count > 0 || parsed == null)
    {
      this.context.Issue(site.Owner, $"could not parse {expression}: {errors.FirstOrDefault()?.Message}");
      return $"NULL {Review.Comment("could not translate", expression)}";
    }

    var text = Expr(Unwrap(parsed));

    // For a boolean target column, a bare 0 or 1 becomes false or true; any other value is
    // translated as written.
    if (site.TargetType == "boolean" && Unwrap(parsed) is IntegerLiteral { Value: "0" or "1" } literal)
    {
      text = literal.Value == "1" ? "true" : "false";
    }

    Flush();
    return text;
  }

  public string Predicate(string predicate, ExpressionSite site)
  {
    // Like Expression, but a parse failure yields true plus a comment, so the predicate still
    // compiles and allows every row.
    scope = new Scope(site.Owner);

    BooleanExpression? parsed = Parser().ParseBooleanExpression(
      new StringReader(predicate), out var errors);

    if (errors.Count > 0 || parsed == null)
    {
      this.context.Issue(site.Owner, $"could not parse {predicate}: {errors.FirstOrDefault()?.Message}");
      return $"true {Review.Comment("could not translate", predicate)}";
    }

    var text = Bool(UnwrapBool(parsed));
    Flush();
    return text;
  }

  /// <summary>
  /// Sends the current scope's issues to the context under the scope owner; unlike Code, duplicates
  /// are not removed.
  /// </summary>
  private void Flush()
  {
    foreach (var issue in scope.Issues)
    {
      this.context.Issue(scope.Owner, issue);
    }
  }

  /// <summary>
  /// The true argument sets QUOTED_IDENTIFIER on, so double-quoted text parses as identifiers
  /// rather than strings.
  /// </summary>
  internal static TSql170Parser Parser() => new(true);

  /// <summary>
  /// Peels every layer of parentheses, so ((1)) is treated as the literal 1.
  /// </summary>
  private static ScalarExpression Unwrap(ScalarExpression e) =>
    e is ParenthesisExpression p ? Unwrap(p.Expression) : e;

  private static BooleanExpression UnwrapBool(BooleanExpression e) =>
    e is BooleanParenthesisExpression p ? UnwrapBool(p.Expression) : e;

  // ----- plumbing -----

  private static string Text(TSqlFragment fragment)
  {
    // A fragment with no token stream, for example one built rather than parsed, has no text;
    // otherwise the source tokens are concatenated, keeping whitespace and comments as written.
    if (fragment.ScriptTokenStream == null || fragment.FirstTokenIndex < 0)
    {
      return "";
    }

    var builder = new StringBuilder();
    for (var t = fragment.FirstTokenIndex; t <= fragment.LastTokenIndex; t++)
    {
      builder.Append(fragment.ScriptTokenStream[t].Text);
    }

    return builder.ToString();
  }

  /// <summary>
  /// Records an issue with the collapsed source text and returns the placeholder followed by a
  /// review comment with the full text; an empty placeholder yields only the comment.
  /// </summary>
  private string Unsupported(TSqlFragment fragment, string why, string placeholder = "NULL")
  {
    this.scope.Issues.Add($"{why}: {Collapse(Text(fragment))}");
    return (placeholder.Length == 0 ? "" : placeholder + " ") + Review.Comment(why, Text(fragment));
  }

  /// <summary>
  /// Records the message as an issue and returns it as a review comment with a leading space, so it
  /// can be appended directly after SQL text.
  /// </summary>
  private string Note(string message)
  {
    this.scope.Issues.Add(message);
    return $" {Review.Comment(message)}";
  }

  private static string Collapse(string text)
  {
    var collapsed = WhitespaceRegex().Replace(text, " ").Trim();
    // Text of at most 120 characters is kept; longer text keeps 117 characters plus ..., so the
    // result is at most 120.
    return collapsed.Length <= 120 ? collapsed : collapsed[..117] + "...";
  }

  [GeneratedRegex("\\s+")]
  private static partial Regex WhitespaceRegex();

  private string Id(Identifier identifier) => context.Ident(identifier.Value);

  /// <summary>
  /// Maps a T-SQL object name to its PostgreSQL form: database and server parts are dropped with an
  /// issue, a # temporary table loses its # and has no schema, and an explicit schema goes through
  /// the schema mapping.
  /// </summary>
  private string ObjectName(SchemaObjectName name)
  {
    if (name.DatabaseIdentifier != null || name.ServerIdentifier != null)
    {
      this.scope.Issues.Add($"cross-database reference {Text(name)}: the database part was dropped");
    }

    var bare = name.BaseIdentifier.Value;

    // A temporary table, SQL Server's `#name`, belongs to the session, not to a schema, so it
    // is named without one.
    if (bare.StartsWith('#'))
    {
      return context.Ident(bare.TrimStart('#'));
    }

    // An unqualified name stays unqualified, leaving resolution to the search path.
    return name.SchemaIdentifier != null
      ? $"{context.Quote(context.Names.Schema(name.SchemaIdentifier.Value))}.{context.Ident(bare)}"
      : context.Ident(bare);
  }

  /// <summary>
  /// A variable or parameter registered in the scope uses its registered name, such as p_id; any
  /// other name falls back to the v_ form, so a variable never declared in this body still gets a
  /// consistent name.
  /// </summary>
  private string Var(string tsqlName) =>
    scope.Variables.TryGetValue(tsqlName, out var v) ? v.name : context.Quote(VariableName(tsqlName, "v_"));

  /// <summary>
  /// The Keep style is treated as Lower for variables; @ signs are removed before the prefix is
  /// added.
  /// </summary>
  private string VariableName(string tsqlName, string prefix) =>
    prefix + NameMapper.Apply(tsqlName.TrimStart('@'),
      this.context.Names.Style == NameStyle.Keep ? NameStyle.Lower : this.context.Names.Style);

  // ====  expressions  ====

  private string Expr(ScalarExpression e)
  {
    // Translates a scalar expression by node type. Literals mostly pass through: money loses its
    // $, and a binary literal such as 0x1F becomes '\x1F'::bytea. CURRENT_TIMESTAMP becomes
    // LOCALTIMESTAMP and NEXT VALUE FOR becomes nextval with the unquoted sequence name as a
    // string literal. Anything unknown becomes NULL with a comment and issue.
    return e switch
    {
      ParenthesisExpression p => $"({Expr(p.Expression)})",
      IntegerLiteral i => i.Value,
      NumericLiteral n => n.Value,
      RealLiteral r => r.Value,
      MoneyLiteral m => m.Value.TrimStart('$'),
      StringLiteral s => context.Literal(s.Value),
      NullLiteral => "NULL",
      DefaultLiteral => "DEFAULT",
      BinaryLiteral b => "'\\x" + b.Value[2..] + "'::bytea",
      IdentifierLiteral i => i.Value,
      VariableReference v => Var(v.Name),
      GlobalVariableExpression g => GlobalVariable(g),
      ColumnReferenceExpression c => Column(c),
      FunctionCall f => Function(f),
      BinaryExpression b => Binary(b),
      UnaryExpression u => (u.UnaryExpressionType == UnaryExpressionType.Negative ? "-"
        : u.UnaryExpressionType == UnaryExpressionType.BitwiseNot ? "~" : "+") + Expr(u.Expression),
      TryCastCall c =>
        $"CAST({Expr(c.Parameter)} AS {Type(c.DataType)})" + Note("TRY_CAST becomes CAST: a value that does not convert now raises an error instead of returning NULL"),
      CastCall c => $"CAST({Expr(c.Parameter)} AS {Type(c.DataType)})",
      TryConvertCall c => Convert(c.DataType, c.Parameter, c.Style) + Note("TRY_CONVERT becomes a conversion that raises an error instead of returning NULL"),
      ConvertCall c => Convert(c.DataType, c.Parameter, c.Style),
      SearchedCaseExpression c => "CASE " + string.Concat(
        c.WhenClauses.Select(w => $"WHEN {Bool(w.WhenExpression)} THEN {Expr(w.ThenExpression)} ")) +
        (c.ElseExpression == null ? "" : $"ELSE {Expr(c.ElseExpression)} ") + "END",
      SimpleCaseExpression c => "CASE " + Expr(c.InputExpression) + " " + string.Concat(
        c.WhenClauses.Select(w => $"WHEN {Expr(w.WhenExpression)} THEN {Expr(w.ThenExpression)} ")) +
        (c.ElseExpression == null ? "" : $"ELSE {Expr(c.ElseExpression)} ") + "END",
      CoalesceExpression c => "COALESCE(" + string.Join(", ", c.Expressions.Select(Expr)) + ")",
      NullIfExpression n => $"NULLIF({Expr(n.FirstExpression)}, {Expr(n.SecondExpression)})",
      IIfCall c => $"CASE WHEN {Bool(c.Predicate)} THEN {Expr(c.ThenExpression)} ELSE {Expr(c.ElseExpression)} END",
      ScalarSubquery s => "(" + Query(s.QueryExpression) + ")",
      LeftFunctionCall f => "left(" + string.Join(", ", f.Parameters.Select(Expr)) + ")",
      RightFunctionCall f => "right(" + string.Join(", ", f.Parameters.Select(Expr)) + ")",
      NextValueForExpression n =>
        "nextval(" + context.Literal(Unquoted(ObjectName(n.SequenceName))) + ")",
      ParameterlessCall p => p.ParameterlessCallType switch
      {
        ParameterlessCallType.SessionUser => "session_user",
        ParameterlessCallType.SystemUser => "session_user",
        ParameterlessCallType.CurrentTimestamp => "LOCALTIMESTAMP",
        _ => "current_user",
      },
      AtTimeZoneCall a =>
        $"({Expr(a.DateValue)} AT TIME ZONE {Expr(a.TimeZone)})" + Note("AT TIME ZONE: SQL Server takes Windows time zone names, PostgreSQL IANA names"),
      _ => Unsupported(e, "expression not translated"),
    };
  }

  // a qualified object name can go straight into a literal for regclass, which happens when
  // a sequence is handed to a function that wants a plain string
  private static string Unquoted(string qualified) => qualified.Replace("\"", "", StringComparison.Ordinal);

  private string GlobalVariable(GlobalVariableExpression g)
  {
    switch (g.Name.ToUpperInvariant())
    {
      case "@@ROWCOUNT":
        scope.UsesRowCount = true;
        return "v_rowcount";
      case "@@IDENTITY":
        return "lastval()" + Note("@@IDENTITY becomes lastval(): the last value of any sequence this session used");
      case "@@SPID":
        return "pg_backend_pid()";
      case "@@VERSION":
        return "version()";
      case "@@SERVERNAME":
        return "inet_server_addr()::text";
      case "@@TRANCOUNT":
        // PL/pgSQL code always runs inside a transaction, so the value is a constant 1, with a
        // note.
        return "1" + Note("@@TRANCOUNT has no PostgreSQL counterpart");
      default:
        return Unsupported(g, $"{g.Name} has no PostgreSQL counterpart");
    }
  }

  /// <summary>
  /// Translates a column reference: wildcards keep their qualifier as t.*, $IDENTITY and $ROWGUID
  /// are not translated, and other references go through Parts.
  /// </summary>
  private string Column(ColumnReferenceExpression c)
  {
    if (c.ColumnType == ColumnType.Wildcard)
    {
      return c.MultiPartIdentifier != null ? $"{Parts(c.MultiPartIdentifier.Identifiers)}.*" : "*";
    }

    if (c.ColumnType is ColumnType.IdentityCol or ColumnType.RowGuidCol)
    {
      return Unsupported(c, "$IDENTITY / $ROWGUID column references are not translated");
    }

    return Parts(c.MultiPartIdentifier.Identifiers);
  }

  /// <summary>
  /// Maps a multi-part name: four or more parts keep the last three, three parts are read as
  /// schema.table.column with the schema mapped, and shorter names map each part, dropping the # of
  /// a temporary table.
  /// </summary>
  private string Parts(IList<Identifier> parts)
  {
    var list = parts.ToList();

    // four parts carry a database (or server) prefix
    if (list.Count >= 4)
    {
      // For example db.dbo.Orders.Id reports the dropped database and continues as dbo.Orders.Id.
      this.scope.Issues.Add($"cross-database reference {string.Join(".", list.Select(p => p.Value))}: the database part was dropped");
      list = [.. list.Skip(list.Count - 3)]; // keep only the last three parts
    }

    if (list.Count == 3)
    {
      return $"{context.Quote(context.Names.Schema(list[0].Value))}.{Id(list[1])}.{Id(list[2])}";
    }

    // a temporary table's `#` prefix is dropped, as in ObjectName
    return string.Join('.', list.Select(p => p.Value.StartsWith('#') ? context.Ident(p.Value.TrimStart('#')) : Id(p)));
  }

  private string Binary(BinaryExpression b)
  {
    // + on strings is concatenation in T-SQL; PostgreSQL writes it ||
    var op = b.BinaryExpressionType switch
    {
      BinaryExpressionType.Add when IsString(b.FirstExpression) || IsString(b.SecondExpression) => "||",
      BinaryExpressionType.Add => "+",
      BinaryExpressionType.Subtract => "-",
      BinaryExpressionType.Multiply => "*",
      BinaryExpressionType.Divide => "/",
      BinaryExpressionType.Modulo => "%",
      BinaryExpressionType.BitwiseAnd => "&",
      BinaryExpressionType.BitwiseOr => "|",
      BinaryExpressionType.BitwiseXor => "#",
      _ => "+",
    };

    return $"{Expr(b.FirstExpression)} {op} {Expr(b.SecondExpression)}";
  }

  // true when the expression is certainly a string, which decides whether + is ||
  private bool IsString(ScalarExpression e)
  {
    // Judges text only from what is known in the tree and metadata: literals, string functions,
    // casts to text types, text variables and text columns looked up by bare name. Anything
    // unknown counts as not text, so + stays +. ISNULL and COALESCE count only when one argument
    // is text.
    return e switch
    {
      StringLiteral => true,
      ParenthesisExpression p => IsString(p.Expression),
      BinaryExpression { BinaryExpressionType: BinaryExpressionType.Add } b =>
        IsString(b.FirstExpression) || IsString(b.SecondExpression),
      FunctionCall f => StringFunctions.Contains(f.FunctionName.Value)
        || (f.FunctionName.Value.Equals("ISNULL", StringComparison.OrdinalIgnoreCase)
          || f.FunctionName.Value.Equals("COALESCE", StringComparison.OrdinalIgnoreCase))
          && f.Parameters.Any(IsString),
      LeftFunctionCall or RightFunctionCall => true,
      CoalesceExpression c => c.Expressions.Any(IsString),
      CastCall c => IsTextType(c.DataType),
      ConvertCall c => IsTextType(c.DataType),
      SearchedCaseExpression c => c.WhenClauses.Any(w => IsString(w.ThenExpression))
        || (c.ElseExpression != null && IsString(c.ElseExpression)),
      SimpleCaseExpression c => c.WhenClauses.Any(w => IsString(w.ThenExpression))
        || (c.ElseExpression != null && IsString(c.ElseExpression)),
      IIfCall c => IsString(c.ThenExpression) || IsString(c.ElseExpression),
      VariableReference v => scope.Variables.TryGetValue(v.Name, out var info)
        && info.kind == ConversionContext.ColumnKind.Text,
      ColumnReferenceExpression { ColumnType: ColumnType.Regular } c =>
        context.ColumnKindOf(c.MultiPartIdentifier.Identifiers[^1].Value) == ConversionContext.ColumnKind.Text,
      _ => false,
    };
  }

  // true when an expression is a bit, which an = in T-SQL relates to a number and in PostgreSQL relates to a boolean
  private bool IsBit(ScalarExpression e)
  {
    // A bit is recognised from registered boolean variables, boolean columns by bare name, and
    // CAST(... AS bit); anything else is not, so a comparison with it keeps 0 and 1 as numbers.
    return e switch
    {
      ParenthesisExpression p => IsBit(p.Expression),
      VariableReference v => scope.Variables.TryGetValue(v.Name, out var info)
        && info.kind == ConversionContext.ColumnKind.Boolean,
      ColumnReferenceExpression { ColumnType: ColumnType.Regular } c =>
        context.ColumnKindOf(c.MultiPartIdentifier.Identifiers[^1].Value) == ConversionContext.ColumnKind.Boolean,
      CastCall c => Text(c.DataType).Trim('[', ']').Equals("bit", StringComparison.OrdinalIgnoreCase),
      _ => false,
    };
  }

  /// <summary>
  /// Only the char, varchar and text families in both their plain and n forms count as text.
  /// </summary>
  private static bool IsTextType(DataTypeReference type) => type is SqlDataTypeReference { SqlDataTypeOption:
    SqlDataTypeOption.Char or SqlDataTypeOption.NChar or SqlDataTypeOption.VarChar or SqlDataTypeOption.NVarChar
    or SqlDataTypeOption.Text or SqlDataTypeOption.NText };

  /// <summary>
  /// With boolean set, a bare 0 or 1 becomes false or true, so Value(1, true) gives true; any other
  /// value, including 2 or a variable, is translated as written.
  /// </summary>
  private string Value(ScalarExpression value, bool boolean)
  {
    return boolean && Unwrap(value) is IntegerLiteral { Value: "0" or "1" } lit
      ? (lit.Value == "1" ? "true" : "false")
      : Expr(value);
  }

  /// <summary>
  /// Square brackets are removed before mapping, so [nvarchar](50) is passed to TypeMapper as
  /// nvarchar(50); a mapping note becomes an issue prefixed with that type text.
  /// </summary>
  private string Type(DataTypeReference type)
  {
    var name = Text(type).Replace("[", "").Replace("]", "");
    var mapped = TypeMapper.TSqlToPg(name, this.context);

    if (mapped.Note != null)
    {
      this.scope.Issues.Add($"{name}: {mapped.Note}");
    }

    return mapped.Type;
  }

  private string Convert(DataTypeReference type, ScalarExpression value, ScalarExpression? style)
  {
    if (style == null)
    {
      return $"CAST({Expr(value)} AS {Type(type)})";
    }

    if (IsTextType(type) && Unwrap(style) is IntegerLiteral s
      && DateStyles.TryGetValue(int.Parse(s.Value, CultureInfo.InvariantCulture), out var format))
    {
      return $"to_char({Expr(value)}, {context.Literal(format)})";
    }

    return $"CAST({Expr(value)} AS {Type(type)})" + Note($"CONVERT style {Text(style)} is not translated");
  }

  // CONVERT(varchar, value, style) formats a date with a numbered style
  private static readonly Dictionary<int, string> DateStyles = new()
  {
    [23] = "YYYY-MM-DD",
    [112] = "YYYYMMDD",
    [120] = "YYYY-MM-DD HH24:MI:SS",
    [121] = "YYYY-MM-DD HH24:MI:SS.MS",
    [126] = "YYYY-MM-DD\"T\"HH24:MI:SS.MS",
    [127] = "YYYY-MM-DD\"T\"HH24:MI:SS.MS",
    [101] = "MM/DD/YYYY",
    [103] = "DD/MM/YYYY",
    [104] = "DD.MM.YYYY",
    [108] = "HH24:MI:SS",
    [111] = "YYYY/MM/DD",
  };

  /// <summary>
  /// Translates a function call by its T-SQL name: some become PostgreSQL calls or expressions,
  /// some become NULL with a note, some are Unsupported, and unknown names are kept as written with
  /// a note; an OVER clause is appended in every case.
  /// </summary>
  private string Function(FunctionCall f)
  {
    // dbo.fn_something(...) and similar are calls into code that was itself converted, so the
    // schema is remapped the same way as the routine's own
    if (f.CallTarget is MultiPartIdentifierCallTarget target)
    {
      // The last part of the call target is taken as the schema, so dbo.fn_total(x) becomes the
      // mapped dbo schema, then fn_total(x).
      var schema = target.MultiPartIdentifier.Identifiers[^1].Value;
      return $"{context.Quote(context.Names.Schema(schema))}.{Id(f.FunctionName)}({string.Join(", ", f.Parameters.Select(Expr))})" + Over(f);
    }

    // Any other call target, such as a method on a column, is not translated.
    if (f.CallTarget != null)
    {
      return Unsupported(f, "method call not translated");
    }

    var name = f.FunctionName.Value.ToUpperInvariant();
    var distinct = f.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
    // Translates parameter i on demand, so only the arguments a mapping uses are translated and
    // can raise issues.
    var arg = (int i) => Expr(f.Parameters[i]);
    // Notes on the mappings: LEN trims trailing spaces as T-SQL LEN ignores them; three-argument
    // CHARINDEX('b', 'abcb', 3) searches 'cb', finds 2 and adds 3 - 1 to give 4; SQUARE(x) becomes
    // power(x, 2); ROUND with three arguments truncates; LOG(x, b) becomes log(b, x); and in
    // DATEPART the week day adds 1 because PostgreSQL counts Sunday as 0.
    var text = name switch
    {
      "ISNULL" => "COALESCE(" + string.Join(", ", f.Parameters.Select(Expr)) + ")",
      "GETDATE" or "SYSDATETIME" => "LOCALTIMESTAMP",
      "GETUTCDATE" or "SYSUTCDATETIME" => "(now() AT TIME ZONE 'utc')",
      "SYSDATETIMEOFFSET" => "now()",
      "NEWID" => "gen_random_uuid()",
      "NEWSEQUENTIALID" => "gen_random_uuid()" + Note("NEWSEQUENTIALID becomes gen_random_uuid(): values are not sequential"),
      "LEN" => $"char_length(rtrim({arg(0)}))",
      "DATALENGTH" => $"octet_length({arg(0)})",
      "CHARINDEX" => f.Parameters.Count == 2 ? $"strpos({arg(1)}, {arg(0)})"
        : $"(strpos(substr({arg(1)}, {arg(2)}), {arg(0)}) + CASE WHEN strpos(substr({arg(1)}, {arg(2)}), {arg(0)}) > 0 THEN {arg(2)} - 1 ELSE 0 END)",
      "PATINDEX" => Unsupported(f, "PATINDEX uses T-SQL patterns; rewrite with a regular expression"),
      "SUBSTRING" => $"substring({arg(0)}, {arg(1)}, {arg(2)})",
      "REPLICATE" => $"repeat({arg(0)}, {arg(1)})",
      "SPACE" => $"repeat(' ', {arg(0)})",
      "STUFF" => $"overlay({arg(0)} placing {arg(3)} from {arg(1)} for {arg(2)})",
      "STR" => $"CAST({arg(0)} AS text)",
      "NCHAR" or "CHAR" => $"chr({arg(0)})",
      "UNICODE" or "ASCII" => $"ascii({arg(0)})",
      "QUOTENAME" => $"quote_ident({arg(0)})",
      "CONCAT" or "SQUARE" or "REPLACE" or "REVERSE" or "DEGREES" or "RADIANS" or "FIRST_VALUE"
        or "ROW_NUMBER" or "DENSE_RANK" or "LAST_VALUE" or "LOWER" or "POWER" or "LEAST" or "UPPER" or "LTRIM" or "RTRIM" or "FLOOR" or "NTILE"
        or "STDEV" or "ABS" or "EXP" or "SIN" or "MIN" or "COS" or "TAN" or "MAX" or "LAG"
        or "VAR" or "SUM" or "AVG" or "TRANSLATE" or "CONCAT_WS" or "CUME_DIST" or "GREATEST"
        or "TRIM" or "SIGN" or "SQRT" or "ASIN" or "ACOS" or "ATAN" or "RANK" or "LEAD" or "PI" or "PERCENT_RANK"
        => $"{(name == "SQUARE" ? "power" : name == "STDEV" ? "stddev_samp" : name == "VAR" ? "var_samp" : name.ToLowerInvariant())}({distinct}{string.Join(", ", f.Parameters.Select(Expr))}{(name == "SQUARE" ? ", 2" : "")})",
      "COUNT" or "COUNT_BIG" =>
        f.Parameters.Count == 1 && f.Parameters[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard } ? "count(*)"
          : $"count({distinct}{string.Join(", ", f.Parameters.Select(Expr))})",
      "CEILING" => $"ceil({arg(0)})",
      "ROUND" => f.Parameters.Count >= 3 ? $"trunc({arg(0)}, {arg(1)})" : $"round({string.Join(", ", f.Parameters.Select(Expr))})",
      "LOG" => f.Parameters.Count == 2 ? $"log({arg(1)}, {arg(0)})" : $"ln({arg(0)})",
      "LOG10" => $"log({arg(0)})",
      "ATN2" => $"atan2({arg(0)}, {arg(1)})",
      "RAND" => "random()",
      "STRING_AGG" => $"string_agg({arg(0)}, {arg(1)}{WithinGroup(f)})",
      "DB_NAME" => "current_database()",
      "SUSER_SNAME" or "SUSER_NAME" or "ORIGINAL_LOGIN" or "USER_NAME" => "current_user",
      "HOST_NAME" => "inet_client_addr()::text",
      "SCOPE_IDENTITY" or "IDENT_CURRENT" =>
        "lastval()" + Note($"{name} becomes lastval(): the last sequence value this session used; prefer INSERT ... RETURNING"),
      "MONTH" or "DAY" or "YEAR" => $"CAST(date_part('{name.ToLowerInvariant()}', {arg(0)}) AS integer)", // the T-SQL date functions reduce to date_part, whose fields are lowercase
      "DATEPART" => DatePart(f.Parameters[0], f) is var part // DATEPART, DATENAME, DATEADD and DATEDIFF all take the date part as their first argument
        ? part == "milliseconds"
          ? "(CAST(floor(date_part('milliseconds', " + arg(1) + ")) AS integer) % 1000)"
          : "CAST(date_part('" + part + "', " + arg(1) + ")" + (part == "dow" ? " + 1" : "") + " AS integer)"
        : "",
      "DATENAME" => DateName(f.Parameters.ToList(), f),
      "DATEADD" => $"({arg(2)} + ({arg(1)}) * interval '1 {DatePart(f.Parameters[0], f)}')",
      "DATEDIFF" or "DATEDIFF_BIG" => DateDiff(DatePart(f.Parameters[0], f), arg(1), arg(2)),
      "EOMONTH" => $"CAST(date_trunc('month', {arg(0)}) + interval '1 month' - interval '1 day' AS date)",
      "DATEFROMPARTS" => $"make_date({string.Join(", ", f.Parameters.Select(Expr))})", // SQL Server DATEFROMPARTS is (year, month, day).
      "DATETIMEFROMPARTS" or "DATETIME2FROMPARTS" => $"make_timestamp({arg(0)}, {arg(1)}, {arg(2)}, {arg(3)}, {arg(4)}, {arg(5)})",
      "ISNUMERIC" => $"CASE WHEN CAST({arg(0)} AS text) ~ '^\\s*[-+]?([0-9]+\\.?[0-9]*|\\.[0-9]+)\\s*$' THEN 1 ELSE 0 END",
      "ISJSON" => $"CASE WHEN ({arg(0)}) IS JSON THEN 1 ELSE 0 END" + Note("IS JSON needs PostgreSQL 16"),
      "JSON_VALUE" => $"(jsonb_path_query_first(CAST({arg(0)} AS jsonb), CAST({arg(1)} AS jsonpath)) #>> '{{}}')",
      "JSON_QUERY" => $"CAST(jsonb_path_query_first(CAST({arg(0)} AS jsonb), CAST({arg(1)} AS jsonpath)) AS text)",
      "FORMAT" => $"to_char({arg(0)}, {(f.Parameters.Count > 1 ? arg(1) : "''")})" + Note("FORMAT uses .NET format strings; check the to_char pattern"),
      "CHOOSE" => "CASE " + arg(0) + string.Concat(f.Parameters.Skip(1).Select((a, i) => $" WHEN {i + 1} THEN {Expr(a)}")) + " END",
      "OBJECT_ID" => "to_regclass(" + arg(0) + ")" + Note("OBJECT_ID becomes to_regclass, which returns an oid, not an int"),
      "ERROR_MESSAGE" => "SQLERRM",
      "ERROR_NUMBER" => "SQLSTATE" + Note("ERROR_NUMBER becomes SQLSTATE, a five-character code"),
      "ERROR_STATE" or "ERROR_LINE" or "ERROR_SEVERITY" or "ERROR_PROCEDURE"
        => "NULL" + Note($"{name} has no PostgreSQL counterpart"),
      "CONVERT" or "CAST" => Unsupported(f, "conversion not translated"),
      "@@ERROR" or "OBJECT_NAME" or "XACT_STATE" or "SERVERPROPERTY" or "OBJECTPROPERTY" or "COLUMNPROPERTY"
        or "COLLATIONPROPERTY" or "HAS_PERMS_BY_NAME" or "SESSION_CONTEXT" or "IS_MEMBER" or "CONTEXT_INFO"
        or "DATABASEPROPERTYEX" or "IS_SRVROLEMEMBER" => Unsupported(f, $"{name} has no PostgreSQL counterpart"),
      _ => $"{context.Ident(f.FunctionName.Value)}({distinct}{string.Join(", ", f.Parameters.Select(Expr))})"
        + Note($"{f.FunctionName.Value} was kept as written; check that PostgreSQL has it"),
    };

    // OVER is added after whatever text the name produced, including untranslated placeholders.
    return text + Over(f);
  }

  // STRING_AGG takes its ordering by WITHIN GROUP, which PostgreSQL writes as ORDER BY after
  // the separator, so a lost ordering would change the result of a SQL Server view
  private string WithinGroup(FunctionCall f) =>
    f.WithinGroupClause?.OrderByClause is { } order ? " " + OrderBy(order) : "";

  /// <summary>
  /// Rebuilds OVER from partitions and ORDER BY; a window frame clause is copied as written, since
  /// its syntax is the same in PostgreSQL.
  /// </summary>
  private string Over(FunctionCall f)
  {
    var o = f.OverClause;

    if (o == null)
    {
      return "";
    }

    var parts = new List<string>();

    if (o.Partitions.Count > 0)
    {
      parts.Add("PARTITION BY " + string.Join(", ", o.Partitions.Select(Expr)));
    }

    if (o.OrderByClause != null)
    {
      parts.Add(OrderBy(o.OrderByClause));
    }

    if (o.WindowFrameClause != null)
    {
      parts.Add(Text(o.WindowFrameClause));
    }

    return " OVER (" + string.Join(' ', parts) + ")";
  }

  /// <summary>
  /// Normalises a T-SQL date part, given as a keyword, a string or a bracketed name, to a
  /// PostgreSQL field name: yy gives year, dw gives dow, iso_week gives week. An unknown part is
  /// returned lower-cased with an issue.
  /// </summary>
  private string DatePart(ScalarExpression part, TSqlFragment owner)
  {
    var p = Text(part).Trim('\'', '[', ']').ToLowerInvariant();

    return p switch
    {
      "year" or "yyyy" or "yy" => "year",
      "qq" or "quarter" or "q" => "quarter",
      "mm" or "month" or "m" => "month",
      "dy" or "dayofyear" or "y" => "doy",
      "dd" or "day" or "d" => "day",
      "wk" or "week" or "ww" => "week",
      "isowk" or "isoww" or "iso_week" => "week",
      "dw" or "weekday" => "dow",
      "hh" or "hour" => "hour",
      "mi" or "minute" or "n" => "minute",
      "ss" or "second" or "s" => "second",
      "ms" or "millisecond" => "milliseconds",
      "mcs" or "microsecond" => "microseconds",
      _ => Fallback()
    };

    string Fallback()
    {
      this.scope.Issues.Add($"date part {p} in {Collapse(Text(owner))} is not translated");
      return p;
    }
  }

  // DATENAME returns text: a month or weekday by name, anything else as the number read out
  // of the date, so DATENAME(month, x) cannot be written as date_part (it is an integer).
  private string DateName(List<ScalarExpression> args, FunctionCall f)
  {
    var part = DatePart(args[0], f);

    // to_char pads month and day names to a fixed width, so they are trimmed; milliseconds keeps
    // only the part below one second, so 12.345 seconds gives 345.
    return part switch
    {
      "month" => $"trim(to_char({Expr(args[1])}, 'Month'))",
      "dow" => $"trim(to_char({Expr(args[1])}, 'Day'))",
      "milliseconds" => $"CAST(CAST(floor(date_part('milliseconds', {Expr(args[1])})) AS integer) % 1000 AS text)",
      _ => $"CAST(date_part('{part}', {Expr(args[1])}) AS text)",
    };
  }

  /// <summary>
  /// Counts boundaries crossed rather than elapsed time: for year and month only the calendar
  /// fields are subtracted, so the last day of one year to the first day of the next is 1 year, and
  /// 1 month for December to January. Hours, minutes and seconds truncate both ends first; an
  /// unknown part gives seconds.
  /// </summary>
  private static string DateDiff(string part, string a, string b) => part switch
  {
    "year" => $"CAST(date_part('year', {b}) - date_part('year', {a}) AS integer)",
    "quarter" => $"CAST((date_part('year', {b}) - date_part('year', {a})) * 4 + date_part('quarter', {b}) - date_part('quarter', {a}) AS integer)",
    "month" => $"CAST((date_part('year', {b}) - date_part('year', {a})) * 12 + date_part('month', {b}) - date_part('month', {a}) AS integer)",
    "day" or "doy" => $"(CAST({b} AS date) - CAST({a} AS date))",
    "week" => $"CAST(floor((CAST({b} AS date) - CAST({a} AS date)) / 7.0) AS integer)",
    "hour" => $"CAST(floor(extract(epoch FROM date_trunc('hour', {b}) - date_trunc('hour', {a})) / 3600) AS integer)",
    "minute" => $"CAST(floor(extract(epoch FROM date_trunc('minute', {b}) - date_trunc('minute', {a})) / 60) AS integer)",
    "second" => $"CAST(floor(extract(epoch FROM date_trunc('second', {b}) - date_trunc('second', {a}))) AS integer)",
    "milliseconds" => $"CAST(floor(extract(epoch FROM {b} - {a}) * 1000) AS bigint)",
    "microseconds" => $"CAST(floor(extract(epoch FROM {b} - {a}) * 1000000) AS bigint)",
    _ => $"CAST(extract(epoch FROM {b} - {a}) AS bigint)",
  };

  // ====  conditions  ====

  private string Bool(BooleanExpression b)
  {
    // Translates a condition by node type; UPDATE(col) becomes true with a comment and issue, and
    // any other unknown condition becomes true with a comment.
    return b switch
    {
      BooleanParenthesisExpression p => $"({Bool(p.Expression)})",
      BooleanBinaryExpression c => $"{Bool(c.FirstExpression)} {(c.BinaryExpressionType == BooleanBinaryExpressionType.And ? "AND" : "OR")} {Bool(c.SecondExpression)}",
      BooleanNotExpression n => $"NOT {Bool(n.Expression)}",
      BooleanComparisonExpression c => Comparison(c),
      BooleanIsNullExpression n => $"{Expr(n.Expression)} IS {(n.IsNot ? "NOT " : "")}NULL",
      InPredicate i => InList(i),
      LikePredicate l => Like(l),
      BooleanTernaryExpression t =>
        $"{Expr(t.FirstExpression)} {(t.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? "NOT " : "")}BETWEEN {Expr(t.SecondExpression)} AND {Expr(t.ThirdExpression)}",
      ExistsPredicate e => "EXISTS (" + Query(e.Subquery.QueryExpression) + ")",
      SubqueryComparisonPredicate s => SubqueryComparison(s),
      DistinctPredicate d => $"{Expr(d.FirstExpression)} IS {(d.IsNot ? "NOT " : "")}DISTINCT FROM {Expr(d.SecondExpression)}",
      UpdateCall u => "true " + Review.Comment($"UPDATE({u.Identifier.Value}) is always true here; compare inserted and deleted to see whether the column changed") + Track($"UPDATE({u.Identifier.Value}) needs rewriting"),
      _ => Unsupported(b, "condition not translated", "true"),
    };
  }

  /// <summary>
  /// Records an issue and returns an empty string, so it can be concatenated into generated text
  /// without changing it.
  /// </summary>
  private string Track(string issue)
  {
    this.scope.Issues.Add(issue);
    return "";
  }

  /// <summary>
  /// Maps comparison operators, treating !&lt; as &gt;= and !&gt; as &lt;=; the old *= outer-join
  /// forms have no operator and become true with a comment.
  /// </summary>
  private string Comparison(BooleanComparisonExpression c)
  {
    var op = c.ComparisonType switch
    {
      BooleanComparisonType.Equals => "=",
      BooleanComparisonType.NotEqualToBrackets or BooleanComparisonType.NotEqualToExclamation => "<>",
      BooleanComparisonType.GreaterThan => ">",
      BooleanComparisonType.LessThan => "<",
      BooleanComparisonType.GreaterThanOrEqualTo or BooleanComparisonType.NotLessThan => ">=",
      BooleanComparisonType.LessThanOrEqualTo or BooleanComparisonType.NotGreaterThan => "<=",
      _ => null,
    };

    if (op == null)
    {
      return Unsupported(c, "outer-join comparison (*=) is not translated", "true");
    }

    // If either side is a bit, both sides are translated as booleans, so IsActive = 1 becomes
    // is_active = true.
    var boolean = IsBit(c.FirstExpression) || IsBit(c.SecondExpression);

    return $"{Value(c.FirstExpression, boolean)} {op} {Value(c.SecondExpression, boolean)}";
  }

  private string SubqueryComparison(SubqueryComparisonPredicate s)
  {
    var op = s.ComparisonType switch
    {
      BooleanComparisonType.Equals => "=",
      BooleanComparisonType.NotEqualToBrackets or BooleanComparisonType.NotEqualToExclamation => "<>",
      BooleanComparisonType.GreaterThan => ">",
      BooleanComparisonType.LessThan => "<",
      BooleanComparisonType.GreaterThanOrEqualTo => ">=",
      _ => "<=",
    };
    // T-SQL SOME and ANY both become ANY.
    var quantifier = s.SubqueryComparisonPredicateType == SubqueryComparisonPredicateType.All ? "ALL" : "ANY";

    return $"{Expr(s.Expression)} {op} {quantifier} ({Query(s.Subquery.QueryExpression)})";
  }

  /// <summary>
  /// A bit operand turns 0 and 1 in the list into false and true; a subquery is translated as its
  /// own query.
  /// </summary>
  private string InList(InPredicate p)
  {
    var boolean = IsBit(p.Expression);
    var target = p.Subquery != null ? Query(p.Subquery.QueryExpression)
      : string.Join(", ", p.Values.Select(v => Value(v, boolean)));

    return $"{Expr(p.Expression)} {(p.NotDefined ? "NOT " : "")}IN ({target})";
  }

  /// <summary>
  /// A [ in a literal pattern only raises a note, since the pattern is passed through unchanged; a
  /// case-insensitive source collation switches LIKE to ILIKE and puts the default collation on the
  /// left operand.
  /// </summary>
  private string Like(LikePredicate l)
  {
    var note = Unwrap(l.SecondExpression) is StringLiteral s && s.Value.Contains('[')
      ? Note("LIKE pattern uses [...] character classes, which PostgreSQL LIKE does not support; use SIMILAR TO or ~")
      : "";
    var value = context.CaseInsensitiveCollation ? Expr(l.FirstExpression) + " COLLATE \"default\"" : Expr(l.FirstExpression);
    var op = context.CaseInsensitiveCollation ? "ILIKE" : "LIKE";

    return $"{value} {(l.NotDefined ? "NOT " : "")}{op} {Expr(l.SecondExpression)}{(l.EscapeExpression == null ? "" : " ESCAPE " + Expr(l.EscapeExpression))}{note}";
  }

  /// <summary>
  /// Translates a query expression and then appends ORDER BY, TOP as LIMIT or FETCH FIRST,
  /// OFFSET/FETCH and FOR in that order, which puts each after the whole query as PostgreSQL
  /// requires.
  /// </summary>
  private string Query(QueryExpression q, string? selectList = null)
  {
    var text = new StringBuilder();

    switch (q)
    {
      case QuerySpecification s:
        text.Append(Select(s, selectList));
        break;
      // A UNION, EXCEPT or INTERSECT is translated side by side; ALL follows the operator.
      case BinaryQueryExpression b:
        // normally a query specification, unless a parenthesised query expression was the left operand
        text.Append(Query(b.FirstQueryExpression));
        text.Append(b.BinaryQueryExpressionType switch
        {
          BinaryQueryExpressionType.Except => " EXCEPT ",
          BinaryQueryExpressionType.Intersect => " INTERSECT ",
          _ => " UNION ",
        });
        if (b.All)
        {
          text.Append("ALL ");
        }
        text.Append(Query(b.SecondQueryExpression));
        break;
      case QueryParenthesisExpression p:
        text.Append('(').Append(Query(p.QueryExpression)).Append(')');
        break;
      default:
        return Unsupported(q, "query not translated", "SELECT NULL");
    }

    if (q.OrderByClause != null)
    {
      // ORDER BY binds to a union of query specifications, not to each one inside
      text.Append(' ').Append(OrderBy(q.OrderByClause));
    }

    // TOP n becomes LIMIT n; TOP n WITH TIES becomes FETCH FIRST n ROWS WITH TIES, which
    // PostgreSQL accepts only together with ORDER BY.
    if (q is QuerySpecification { TopRowFilter: { } top })
    {
      if (top.Percent)
      {
        text.Append(' ').Append(Review.Comment("TOP ... PERCENT is not translated", Text(top)));
        scope.Issues.Add("TOP ... PERCENT is not translated");
      }
      else if (top.WithTies)
      {
        text.Append($" FETCH FIRST {Expr(top.Expression)} ROWS WITH TIES");
      }
      else
      {
        text.Append($" LIMIT {Expr(top.Expression)}");
      }
    }

    if (q.OffsetClause != null)
    {
      // OFFSET without FETCH returns every row after the offset.
      text.Append($" OFFSET {Expr(q.OffsetClause.OffsetExpression)} ROWS");
      if (q.OffsetClause.FetchExpression != null)
      {
        text.Append($" FETCH NEXT {Expr(q.OffsetClause.FetchExpression)} ROWS ONLY");
      }
    }

    if (q.ForClause != null)
    {
      // The empty placeholder leaves only the review comment after the query.
      text.Append(' ').Append(Unsupported(q.ForClause, "FOR XML / FOR JSON is not translated; use xmlagg / json_agg", ""));
    }

    return text.ToString();
  }

  /// <summary>
  /// Builds the SELECT list, FROM, WHERE, GROUP BY and HAVING; selectList, when given, replaces the
  /// translated select list, which SELECT ... INTO variables uses.
  /// </summary>
  private string Select(QuerySpecification s, string? selectList)
  {
    var text = new StringBuilder("SELECT ");

    if (s.UniqueRowFilter == UniqueRowFilter.Distinct)
    {
      text.Append("DISTINCT ");
    }

    text.Append(selectList ?? string.Join(", ", s.SelectElements.Select(SelectElement)));

    if (s.FromClause != null)
    {
      text.Append(" FROM ").Append(string.Join(", ", s.FromClause.TableReferences.Select(TableRef)));
    }

    if (s.WhereClause != null)
    {
      // A WHERE with no search condition is a cursor's WHERE CURRENT OF, written as true with a
      // comment.
      text.Append(" WHERE ").Append(s.WhereClause.SearchCondition == null
        ? Unsupported(s.WhereClause, "cursor WHERE CURRENT OF is not translated", "true")
        : Bool(s.WhereClause.SearchCondition));
    }

    if (s.GroupByClause != null)
    {
      text.Append(" GROUP BY ").Append(string.Join(", ", s.GroupByClause.GroupingSpecifications.Select(g => g switch
      {
        ExpressionGroupingSpecification e => Expr(e.Expression),
        _ => Unsupported(g, "grouping not translated"),
      })));
      // The old WITH ROLLUP and WITH CUBE options only raise a note; the plain GROUP BY is still
      // written.
      if (s.GroupByClause.GroupByOption != GroupByOption.None)
      {
        text.Append(Note($"GROUP BY ... WITH {s.GroupByClause.GroupByOption} is not translated; use ROLLUP(...) or CUBE(...)"));
      }
    }

    if (s.HavingClause != null)
    {
      text.Append(" HAVING ").Append(Bool(s.HavingClause.SearchCondition));
    }

    return text.ToString();
  }

  /// <summary>
  /// A column alias is always written with AS; a qualified star keeps its qualifier through Parts.
  /// </summary>
  private string SelectElement(SelectElement element)
  {
    return element switch
    {
      SelectScalarExpression s =>
        Expr(s.Expression) + (s.ColumnName == null ? "" : " AS " + context.Ident(s.ColumnName.Value)),
      SelectStarExpression s => s.Qualifier == null ? "*" : Parts(s.Qualifier.Identifiers) + ".*",
      _ => Unsupported(element, "select element not translated"),
    };
  }

  /// <summary>
  /// Ascending order is the default in both dialects, so only DESC is written.
  /// </summary>
  private string OrderBy(OrderByClause order) =>
    "ORDER BY " + string.Join(", ", order.OrderByElements.Select(o => Expr(o.Expression) + (o.SortOrder == SortOrder.Descending ? " DESC" : "")));

  private string Alias(Identifier? alias) => alias == null ? "" : " AS " + context.Ident(alias.Value);

  /// <summary>
  /// Translates one FROM item: inserted and deleted inside a trigger, named tables, joins, APPLY,
  /// derived tables, VALUES, table functions, table variables and STRING_SPLIT; anything else
  /// becomes a placeholder with a comment.
  /// </summary>
  private string TableRef(TableReference t)
  {
    switch (t)
    {
      // Only an unqualified inserted or deleted while a trigger is being translated is treated as
      // a transition table.
      case NamedTableReference n when n.SchemaObject.BaseIdentifier.Value is var bare
        && n.SchemaObject.SchemaIdentifier == null && scope.TriggerTable is { } trigger
        && (bare.Equals("inserted", StringComparison.OrdinalIgnoreCase) || bare.Equals("deleted", StringComparison.OrdinalIgnoreCase)):
        // inside a trigger, inserted and deleted are the transition tables; one that the event
        // does not have reads as an empty copy of the trigger's table
        var relevant = bare.Equals("inserted", StringComparison.OrdinalIgnoreCase) ? scope.HasInserted : scope.HasDeleted;
        var alias = n.Alias?.Value ?? bare.ToLowerInvariant();
        // The transition table the event has is used by its lower-case name; the other becomes an
        // empty relation with the trigger table's columns, so in an INSERT trigger on orders FROM
        // deleted d gives (SELECT * FROM orders WHERE false) AS d.
        return relevant
          ? $"{bare.ToLowerInvariant()}{(n.Alias == null ? "" : " AS " + context.Ident(alias))}"
          : $"(SELECT * FROM {trigger} WHERE false) AS {context.Ident(alias)}";

      case NamedTableReference n:
        return ObjectName(n.SchemaObject) + Alias(n.Alias);

      case QualifiedJoin j:
        var op = j.QualifiedJoinType switch
        {
          QualifiedJoinType.LeftOuter => "LEFT JOIN",
          QualifiedJoinType.RightOuter => "RIGHT JOIN",
          QualifiedJoinType.FullOuter => "FULL JOIN",
          _ => "JOIN",
        };
        return $"{TableRef(j.FirstTableReference)} {op} {TableRef(j.SecondTableReference)} ON {Bool(j.SearchCondition)}";

      case UnqualifiedJoin j:
        // CROSS APPLY becomes CROSS JOIN LATERAL, and OUTER APPLY becomes LEFT JOIN LATERAL ... ON
        // true, which keeps left rows with no match as APPLY does.
        return j.UnqualifiedJoinType switch
        {
          UnqualifiedJoinType.CrossApply => TableRef(j.FirstTableReference) + " CROSS JOIN LATERAL " + TableRef(j.SecondTableReference),
          UnqualifiedJoinType.OuterApply => TableRef(j.FirstTableReference) + " LEFT JOIN LATERAL " + TableRef(j.SecondTableReference) + " ON true",
          _ => TableRef(j.FirstTableReference) + " CROSS JOIN " + TableRef(j.SecondTableReference),
        };

      case JoinParenthesisTableReference p:
        return "(" + TableRef(p.Join) + ")";

      case QueryDerivedTable q:
        // The alias and optional column names follow the parenthesised query, as PostgreSQL
        // requires.
        return $"({Query(q.QueryExpression)}){Alias(q.Alias)}{Columns(q.Columns)}";

      case InlineDerivedTable i:
        return $"(VALUES {string.Join(", ", i.RowValues.Select(r => "(" + string.Join(", ", r.ColumnValues.Select(Expr)) + ")"))}){Alias(i.Alias)}{Columns(i.Columns)}";

      case SchemaObjectFunctionTableReference f:
        return $"{ObjectName(f.SchemaObject)}({string.Join(", ", f.Parameters.Select(Expr))}){Alias(f.Alias)}{Columns(f.Columns)}";

      case VariableTableReference v:
        return context.Quote(VariableName(v.Variable.Name, "t_")) + Alias(v.Alias);

      // STRING_SPLIT(@s, ',') becomes unnest(string_to_array(v_s, ',')) AS string_split(value),
      // keeping the single value column T-SQL returns; the given alias replaces string_split.
      case GlobalFunctionTableReference g when g.Name.Value.Equals("STRING_SPLIT", StringComparison.OrdinalIgnoreCase):
        // STRING_SPLIT returns one column named value
        return $"unnest(string_to_array({Expr(g.Parameters[0])}, {Expr(g.Parameters[1])})){(g.Alias == null ? " AS string_split" : Alias(g.Alias))}(value)";

      default:
        return Unsupported(t, "table source not translated", "(SELECT NULL) AS untranslated");
    }
  }

  private string Columns(IList<Identifier>? columns) =>
    columns == null || columns.Count == 0 ? "" : "(" + string.Join(", ", columns.Select(Id)) + ")";

  /// <summary>
  /// Writes the WITH prefix for all CTEs, ending in a space, or an empty string when there are
  /// none.
  /// </summary>
  private string With(WithCtesAndXmlNamespaces? with)
  {
    if (with == null || with.CommonTableExpressions.Count == 0)
    {
      return "";
    }

    // RECURSIVE is needed when any CTE refers to itself
    var recursive = with.CommonTableExpressions.Any(c =>
      Regex.IsMatch(Text(c.QueryExpression), "\\b" + Regex.Escape(c.ExpressionName.Value) + "\\b", RegexOptions.IgnoreCase));

    // RECURSIVE applies to the whole WITH in PostgreSQL, so one CTE whose text mentions its own
    // name as a whole word, case-insensitively, marks them all.
    return "WITH " + (recursive ? "RECURSIVE " : "") + string.Join(", ", with.CommonTableExpressions.Select(c =>
      $"{Id(c.ExpressionName)}{Columns(c.Columns)} AS ({Query(c.QueryExpression)})")) + " ";
  }

  // functions whose arguments mark the result as text, so + between them is concatenation
  private static readonly HashSet<string> StringFunctions = new(StringComparer.OrdinalIgnoreCase)
  {
    "CONCAT", "CONCAT_WS", "SUBSTRING", "UPPER", "LOWER", "LTRIM", "RTRIM", "TRIM",
    "REPLACE", "REPLICATE", "STUFF", "FORMAT", "STR", "CHAR", "NCHAR", "SPACE", "QUOTENAME",
    "REVERSE", "STRING_AGG", "DATENAME", "TRANSLATE", "STRING_ESCAPE", "JSON_VALUE", "JSON_QUERY",
  };

  // the PL/pgSQL statements of a routine body, indented by nesting depth
  private sealed class Body
  {
    /// <summary>
    /// Statement lines already indented, in order; declarations are kept apart so Routine can put
    /// them in DECLARE.
    /// </summary>
    private readonly List<string> lines = [];
    /// <summary>
    /// Starts at one level, so body statements sit four spaces inside BEGIN.
    /// </summary>
    private int depth = 1;

    public List<string> Declarations { get; } = [];

    /// <summary>
    /// Values in use are procedure, function, scalar, tvf and trigger; Statement and Select branch
    /// on them for RETURN and for result sets.
    /// </summary>
    public string Kind { get; set; } = "procedure";

    /// <summary>
    /// The T-SQL name of a multi-statement table-valued function's result table; null for every
    /// other kind.
    /// </summary>
    public string? ResultVariable { get; set; }

    /// <summary>
    /// Multi-line text is split so every line gets the current indentation, for example a
    /// commented-out query.
    /// </summary>
    public void Line(string text)
    {
      foreach (var line in text.Split('\n'))
      {
        lines.Add(new string(' ', depth * 4) + line);
      }
    }

    public void Indent() => depth++;

    public void Outdent() => depth--;

    // the row-count marker becomes GET DIAGNOSTICS only when the body reads @@ROWCOUNT
    public string Render(bool rowCount)
    {
      // Lines holding the row-count marker are replaced with GET DIAGNOSTICS when rowCount is true
      // and left out entirely otherwise.
      var text = new StringBuilder();

      foreach (var line in lines)
      {
        if (line.Contains(RowCountMarker, StringComparison.Ordinal))
        {
          if (rowCount)
          {
            text.Append(line.Replace(RowCountMarker, "GET DIAGNOSTICS v_rowcount = ROW_COUNT;", StringComparison.Ordinal)).Append('\n');
          }
        }
        else
        {
          text.Append(line).Append('\n');
        }
      }

      return text.ToString();
    }
  }

  /// <summary>
  /// Per-object translation state: the owner name used for issues, collected issues, known
  /// variables, the row-count flag and, while a trigger event is translated, its table and
  /// transition tables.
  /// </summary>
  private sealed class Scope
  {
    public Scope(string owner)
    {
      Owner = owner;
      Issues = [];
      // Keys are the T-SQL names with their @ and compare case-insensitively, so @Total and @total
      // find the same entry.
      Variables = new(StringComparer.OrdinalIgnoreCase);
      TempTables = new(StringComparer.OrdinalIgnoreCase);
    }

    public string Owner { get; }

    public List<string> Issues { get; }

    /// <summary>
    /// For each T-SQL variable or parameter: its PostgreSQL name, mapped type and kind, which
    /// IsString and IsBit consult.
    /// </summary>
    public Dictionary<string, (string name, string type, ConversionContext.ColumnKind kind)> Variables { get; }

    public bool UsesRowCount { get; set; }

    public string? TriggerTable { get; set; }

    public bool HasInserted { get; set; }

    public bool HasDeleted { get; set; }

    public HashSet<string> TempTables { get; }
  }
}
