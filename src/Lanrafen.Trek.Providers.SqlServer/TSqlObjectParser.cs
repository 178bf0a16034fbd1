/*
 * Splits a T-SQL script into per-statement descriptions for import: each statement's object kind,
 * its schema-qualified target, a script that undoes it, the objects, principals and partitions it
 * refers to, and, for tables, its foreign keys as separate text edits. Parse masks SQLCMD
 * variables, parses the whole script once with ScriptDom, and hands each statement of each batch
 * to a Reader over the unmasked text. Reader first walks the statement with its References
 * visitor, then classifies it in Describe, and finally filters the gathered references against the
 * statement's own target and its CTE names.
 */
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Import;
using Microsoft.SqlServer.TransactSql.ScriptDom;
namespace Lanrafen.Trek.Providers.SqlServer;
public sealed partial class TSqlObjectParser : ISqlObjectParser
{
   public SqlParseResult Parse(string script)
   {
      // Each $(Name) variable becomes a run of x of the same length, so the parser sees a plain
      // identifier and every offset it reports still indexes the unmasked script; $(Db) at offset
      // 20 becomes xxxxx at offsets 20 to 24.
      string cleaned = SqlCmdVariableRegex().Replace(script, match => new string('x', match.Length));
      // With quoted identifiers on, double-quoted names parse as identifiers, the form that Value
      // unwraps.
      TSql170Parser parser = new(initialQuotedIdentifiers: true);
      using StringReader reader = new(cleaned);
      TSqlFragment fragment = parser.Parse(reader, out IList<ParseError> errors);
      // Any parse error discards the whole script: no statements come back, only one message per
      // error, prefixed with its line.
      if (errors.Count > 0 || fragment is not TSqlScript tsqlScript)
      {
         return new(Array.Empty<SqlStatementInfo>(), errors.Select(e => $"line {e.Line}: {e.Message}").ToList());
      }
      List<SqlStatementInfo> statements = [];
      for (int batch = 0; batch < tsqlScript.Batches.Count; batch++)
      {
         foreach (TSqlStatement statement in tsqlScript.Batches[batch].Statements)
         {
            // Reader gets the original script, not the masked copy, so names and revert scripts
            // keep the SQLCMD variables as written.
            statements.Add(new Reader(script).Read(statement, batch));
         }
      }
      return new(statements, Array.Empty<string>());
   }
   /// <summary>
   /// Matches $( then a letter or underscore, then letters, digits, underscores or dots, then );
   /// $(Env.Name) matches but $(1x) does not.
   /// </summary>
   [GeneratedRegex(@"\$\([A-Za-z_][A-Za-z0-9_.]*\)")]
   private static partial Regex SqlCmdVariableRegex();
   private sealed class Reader(string text)
   {
      public SqlStatementInfo Read(TSqlStatement statement, int batch)
      {
         SqlStatementInfo info = new()
         {
            Kind = SqlObjectKind.Other,
            Offset = statement.StartOffset,
            Length = statement.FragmentLength,
            Batch = batch,
         };
         // The walk must finish before the filters below, because it fills CteNames at the same
         // time as Found.
         References collector = new(this);
         statement.Accept(collector);
         info = Describe(statement, info);
         SqlObjectName? self = info.Target;
         // The created name is itself visited as a SchemaObjectName, so object references equal to
         // the target are dropped; kinds ordered at or after Index in the enum keep it, since for
         // an index the target is the table it depends on. Unqualified names matching a CTE are
         // dropped next, and Distinct removes repeats by SqlReference equality.
         List<SqlReference> references = collector.Found
            .Where(r => r.Kind != SqlReferenceKind.Object || self == null || info.Kind >= SqlObjectKind.Index || !r.Name.Equals(self))
            .Where(r => r.Kind != SqlReferenceKind.Object || r.Name.Schema != null || !collector.CteNames.Contains(r.Name.Name))
            .Distinct().ToList();
         return info with { References = references };
      }
      /// <summary>
      /// Returns the fragment's exact source text, with brackets, quotes and case as written; every
      /// generated SQL snippet pastes names through this.
      /// </summary>
      private string Text(TSqlFragment fragment) => text.Substring(fragment.StartOffset, fragment.FragmentLength);

      private string Value(Identifier id)
      {
         string raw = Text(id);
         // Removes one pair of enclosing brackets or double quotes and collapses doubled closers
         // inside, so [Order]]s] yields Order]s; an unquoted name is returned unchanged.
         return raw.Length >= 2 && ((raw[0] == '[' && raw[^1] == ']') || (raw[0] == '"' && raw[^1] == '"'))
            ? raw[1..^1].Replace("]]", "]", StringComparison.Ordinal).Replace("\"\"", "\"", StringComparison.Ordinal)
            : raw;
      }

      /// <summary>
      /// Names with a database or server part give null, so such names yield no target and no
      /// reference; a one-part name gets a null schema.
      /// </summary>
      private SqlObjectName? Name(SchemaObjectName? name) =>
         name?.BaseIdentifier != null && name.DatabaseIdentifier == null && name.ServerIdentifier == null
            ? new(name.SchemaIdentifier == null ? null : Value(name.SchemaIdentifier), Value(name.BaseIdentifier))
            : null;

      /// <summary>
      /// Arms are tried top to bottom, so AlterTableAddTableElementStatement must stay before the
      /// general AlterTableStatement arm; ALTER forms of modules match no arm and stay Other.
      /// Functions are deferred unless schema-bound, inline or CLR. An added table element is a
      /// Constraint only when it adds constraints and no columns, and gets a revert only for
      /// exactly one named constraint. sp_addrolemember reverts with bracket-quoted names, doubling
      /// any ], so role a]b becomes [a]]b]; unreadable arguments still give RoleMembership but no
      /// target.
      /// </summary>
      private SqlStatementInfo Describe(TSqlStatement statement, SqlStatementInfo info) => statement switch
      {
         CreateSchemaStatement schema => info with { Kind = SqlObjectKind.Schema, Target = new(null, Value(schema.Name)), Revert = $"DROP SCHEMA {Text(schema.Name)};" },
         CreateTableStatement table => Table(table, info),
         ViewStatementBody view and not AlterViewStatement => Module(view, info, SqlObjectKind.View, view.SchemaObjectName, "VIEW", view.ViewOptions.Any(o => o.OptionKind == ViewOptionKind.SchemaBinding), false),
         ProcedureStatementBody procedure and not AlterProcedureStatement => Module(procedure, info, SqlObjectKind.Procedure, procedure.ProcedureReference.Name, "PROCEDURE", false, true),
         FunctionStatementBody function and not AlterFunctionStatement => Module(function, info, SqlObjectKind.Function, function.Name, "FUNCTION", function.Options.Any(o => o.OptionKind == FunctionOptionKind.SchemaBinding), !function.Options.Any(o => o.OptionKind == FunctionOptionKind.SchemaBinding) && function.ReturnType is not SelectFunctionReturnType && function.MethodSpecifier == null),
         TriggerStatementBody trigger and not AlterTriggerStatement => Module(trigger, info, SqlObjectKind.Trigger, trigger.Name, "TRIGGER", false, true) with
         {
            Revert = $"DROP TRIGGER {Text(trigger.Name)}{(trigger.TriggerObject.TriggerScope == TriggerScope.AllServer ? " ON ALL SERVER" : trigger.TriggerObject.TriggerScope == TriggerScope.Database ? " ON DATABASE" : string.Empty)};"
         },
         CreateTypeStatement type => info with { Kind = SqlObjectKind.Type, Target = Name(type.Name), Revert = $"DROP TYPE {Text(type.Name)};" },
         CreateSequenceStatement sequence => info with { Kind = SqlObjectKind.Sequence, Target = Name(sequence.Name), Revert = $"DROP SEQUENCE {Text(sequence.Name)};" },
         CreateSynonymStatement synonym => info with { Kind = SqlObjectKind.Synonym, Target = Name(synonym.Name), Revert = $"DROP SYNONYM {Text(synonym.Name)};" },
         CreateFullTextIndexStatement fulltext => info with { Kind = SqlObjectKind.FullText, Target = Name(fulltext.OnName), Revert = $"DROP FULLTEXT INDEX ON {Text(fulltext.OnName)};" },
         CreateFullTextCatalogStatement catalog => info with { Kind = SqlObjectKind.FullText, Target = new(null, Value(catalog.Name)), Revert = $"DROP FULLTEXT CATALOG {Text(catalog.Name)};" },
         IndexStatement index when statement is CreateIndexStatement or CreateXmlIndexStatement or CreateSelectiveXmlIndexStatement or CreateSpatialIndexStatement => info with { Kind = SqlObjectKind.Index, Target = Name(index.OnName), ChildName = Value(index.Name), Revert = $"DROP INDEX {Text(index.Name)} ON {Text(index.OnName)};" },
         CreateColumnStoreIndexStatement store => info with { Kind = SqlObjectKind.Index, Target = Name(store.OnName), ChildName = Value(store.Name), Revert = $"DROP INDEX {Text(store.Name)} ON {Text(store.OnName)};" },
         AlterTableAddTableElementStatement added => info with
         {
            Kind = added.Definition.TableConstraints.Count > 0 && added.Definition.ColumnDefinitions.Count == 0 ? SqlObjectKind.Constraint : SqlObjectKind.Other,
            Target = Name(added.SchemaObjectName),
            ChildName = added.Definition.TableConstraints.Count == 1 ? added.Definition.TableConstraints[0].ConstraintIdentifier == null ? null : Value(added.Definition.TableConstraints[0].ConstraintIdentifier) : null,
            Revert = added.Definition.TableConstraints.Count == 1 && added.Definition.TableConstraints[0].ConstraintIdentifier != null && added.Definition.ColumnDefinitions.Count == 0 ? $"ALTER TABLE {Text(added.SchemaObjectName)} DROP CONSTRAINT {Text(added.Definition.TableConstraints[0].ConstraintIdentifier)};" : null,
         },
         AlterTableStatement altered => info with { Kind = altered is AlterTableConstraintModificationStatement ? SqlObjectKind.Constraint : SqlObjectKind.Other, Target = Name(altered.SchemaObjectName) },
         CreateUserStatement user => info with { Kind = SqlObjectKind.User, Target = new(null, Value(user.Name)), Revert = $"DROP USER {Text(user.Name)};" },
         CreateRoleStatement role => info with { Kind = SqlObjectKind.Role, Target = new(null, Value(role.Name)), Revert = $"DROP ROLE {Text(role.Name)};" },
         CreateApplicationRoleStatement applicationRole => info with { Kind = SqlObjectKind.Role, Target = new(null, Value(applicationRole.Name)), Revert = $"DROP APPLICATION ROLE {Text(applicationRole.Name)};" },
         AlterRoleStatement { Action: AddMemberAlterRoleAction member } alter => info with { Kind = SqlObjectKind.RoleMembership, Target = new(null, Value(alter.Name)), Revert = $"ALTER ROLE {Text(alter.Name)} DROP MEMBER {Text(member.Member)};" },
         SecurityStatement security => info with { Kind = SqlObjectKind.Permission, Target = security.SecurityTargetObject?.ObjectName?.MultiPartIdentifier is { } target ? MultiPart(target) : null },
         CreatePartitionFunctionStatement function => info with { Kind = SqlObjectKind.PartitionFunction, Target = new(null, Value(function.Name)), Revert = $"DROP PARTITION FUNCTION {Text(function.Name)};" },
         CreatePartitionSchemeStatement scheme => info with { Kind = SqlObjectKind.PartitionScheme, Target = new(null, Value(scheme.Name)), Revert = $"DROP PARTITION SCHEME {Text(scheme.Name)};" },
         CreateXmlSchemaCollectionStatement xml => info with { Kind = SqlObjectKind.XmlSchemaCollection, Target = Name(xml.Name), Revert = $"DROP XML SCHEMA COLLECTION {Text(xml.Name)};" },
         CreateAssemblyStatement assembly => info with { Kind = SqlObjectKind.Assembly, Target = new(null, Value(assembly.Name)), Revert = $"DROP ASSEMBLY {Text(assembly.Name)};" },
         ExecuteStatement { ExecuteSpecification.ExecutableEntity: ExecutableProcedureReference { ProcedureReference.ProcedureReference.Name: { } procedureName } call } =>
            procedureName.BaseIdentifier.Value switch
            {
               var name when name.Equals("sp_addextendedproperty", StringComparison.OrdinalIgnoreCase) => info with { Kind = SqlObjectKind.ExtendedProperty, Target = ExtendedPropertyTarget(call) },
               var name when name.Equals("sp_addrolemember", StringComparison.OrdinalIgnoreCase) && call.Parameters.Count == 2 && StringValue(call.Parameters[0]) is { } role && StringValue(call.Parameters[1]) is { } member =>
                  info with { Kind = SqlObjectKind.RoleMembership, Target = new(null, role), Revert = $"ALTER ROLE [{role.Replace("]", "]]", StringComparison.Ordinal)}] DROP MEMBER [{member.Replace("]", "]]", StringComparison.Ordinal)}];" },
               var name when name.Equals("sp_addrolemember", StringComparison.OrdinalIgnoreCase) && call.Parameters.Count == 2 => info with { Kind = SqlObjectKind.RoleMembership },
               _ => info,
            },
         _ => info,
      };

      /// <summary>
      /// For a plain CREATE, records a zero-length insert of " OR ALTER" right after the CREATE
      /// keyword; CREATE at offset 100 gives an insert at 106. CREATE OR ALTER statements,
      /// recognised by their ScriptDom type name, get no edit.
      /// </summary>
      private SqlStatementInfo Module(TSqlStatement statement, SqlStatementInfo info, SqlObjectKind kind, SchemaObjectName name, string keyword, bool schemaBound, bool deferred)
      {
         SqlTextEdit? orAlter = null;
         if (!statement.GetType().Name.StartsWith("CreateOrAlter", StringComparison.Ordinal))
         {
            // Token offsets index the masked text, which lines up with the original because
            // masking keeps lengths.
            TSqlParserToken token = statement.ScriptTokenStream[statement.FirstTokenIndex];
            if (token.TokenType == TSqlTokenType.Create)
            {
               orAlter = new(token.Offset + token.Text.Length, 0, " OR ALTER");
            }
         }
         return info with { Kind = kind, Target = Name(name), CreateOrAlter = orAlter, SchemaBound = schemaBound, Deferred = deferred, Revert = $"DROP {keyword} {Text(name)};" };
      }

      private SqlStatementInfo Table(CreateTableStatement table, SqlStatementInfo info)
      {
         string qualified = Text(table.SchemaObjectName);
         System.Text.StringBuilder revert = new();
         SystemVersioningTableOption? versioning = table.Options.OfType<SystemVersioningTableOption>().FirstOrDefault();
         // A system-versioned table cannot be dropped while versioning is on, so the revert turns
         // it off, drops the table, then drops the history table if one was named.
         if (versioning?.OptionState == OptionState.On)
         {
            revert.Append($"ALTER TABLE {qualified} SET (SYSTEM_VERSIONING = OFF);\n");
            revert.Append($"DROP TABLE {qualified};\n");
            if (versioning.HistoryTable != null)
            {
               revert.Append($"DROP TABLE {Text(versioning.HistoryTable)};\n");
            }
         }
         else
         {
            revert.Append($"DROP TABLE {qualified};\n");
         }
         List<SqlForeignKey> foreignKeys = [];
         TableDefinition? definition = table.Definition;
         if (definition != null)
         {
            // Table-level keys are listed first, then column-level keys in column order.
            foreach (ForeignKeyConstraintDefinition key in definition.TableConstraints.OfType<ForeignKeyConstraintDefinition>())
            {
               foreignKeys.Add(ForeignKey(table, key, null));
            }
            foreach (ColumnDefinition column in definition.ColumnDefinitions)
            {
               foreach (ForeignKeyConstraintDefinition key in column.Constraints.OfType<ForeignKeyConstraintDefinition>())
               {
                  foreignKeys.Add(ForeignKey(table, key, column));
               }
            }
         }
         // Lines are joined with \n and the last one trimmed, so a plain table yields the single
         // line DROP TABLE name;.
         return info with { Kind = SqlObjectKind.Table, Target = Name(table.SchemaObjectName), Revert = revert.ToString().TrimEnd('\n'), ForeignKeys = foreignKeys };
      }

      /// <summary>
      /// Describes one foreign key as an edit removing it from the CREATE TABLE text, an ALTER
      /// TABLE ADD statement re-creating it, and a revert dropping it.
      /// </summary>
      private SqlForeignKey ForeignKey(CreateTableStatement table, ForeignKeyConstraintDefinition fk, ColumnDefinition? column)
      {
         IList<TSqlParserToken> tokens = fk.ScriptTokenStream;
         int start = fk.StartOffset;
         int end = fk.StartOffset + fk.FragmentLength;
         SqlTextEdit remove;
         // For a table-level key, the walk steps back over whitespace and comments; if the
         // previous real token is the separating comma, removal starts there, so the comma and the
         // constraint go together and the element list stays valid. A column-level key is removed
         // alone, leaving its column.
         if (column == null)
         {
            int index = fk.FirstTokenIndex - 1;
            while (index >= 0 && tokens[index].TokenType is TSqlTokenType.WhiteSpace or TSqlTokenType.MultilineComment or TSqlTokenType.SingleLineComment)
            {
               index--;
            }
            int removeFrom = index >= 0 && tokens[index].TokenType == TSqlTokenType.Comma ? tokens[index].Offset : start;
            remove = new(removeFrom, end - removeFrom, string.Empty);
         }
         else
         {
            remove = new(start, end - start, string.Empty);
         }
         string? constraint = fk.ConstraintIdentifier == null ? null : Value(fk.ConstraintIdentifier);
         string qualified = Text(table.SchemaObjectName);
         // Column-level keys have no column list, so one is built from the column name plus the
         // text from REFERENCES onward: CustomerId REFERENCES dbo.Customers(Id) becomes FOREIGN
         // KEY (CustomerId) REFERENCES dbo.Customers(Id).
         string definition = column == null
            ? text[start..end]
            : $"{(fk.ConstraintIdentifier == null ? string.Empty : "CONSTRAINT " + Text(fk.ConstraintIdentifier) + " ")}FOREIGN KEY ({Text(column.ColumnIdentifier)}) {text[tokens[Enumerable.Range(fk.FirstTokenIndex, fk.LastTokenIndex - fk.FirstTokenIndex + 1).First(t => tokens[t].TokenType == TSqlTokenType.References)].Offset..end]}";
         // When the referenced table has a database or server part, only its base name is kept,
         // with no schema.
         SqlObjectName target = Name(fk.ReferenceTableName) ?? new(null, fk.ReferenceTableName.BaseIdentifier.Value);
         // An unnamed key gets a system name, so the revert looks it up in sys.foreign_keys by
         // both tables and drops it through dynamic SQL; TOP (1) drops one key per run when
         // several unnamed keys link the same pair.
         string revert = fk.ConstraintIdentifier != null ? $"ALTER TABLE {qualified} DROP CONSTRAINT {Text(fk.ConstraintIdentifier)};" : $"DECLARE @fk sysname = (SELECT TOP (1) name FROM sys.foreign_keys WHERE parent_object_id = OBJECT_ID(N'{Escape(qualified)}') AND referenced_object_id = OBJECT_ID(N'{Escape(Text(fk.ReferenceTableName))}') AND is_system_named = 1);\nIF @fk IS NOT NULL EXEC (N'ALTER TABLE {Escape(qualified)} DROP CONSTRAINT ' + QUOTENAME(@fk));";
         return new(constraint, target, remove, $"ALTER TABLE {qualified} ADD {definition};", revert);
      }
      /// <summary>
      /// Doubles single quotes so text fits inside an N'' literal: O'Brien becomes O''Brien.
      /// </summary>
      private static string Escape(string sql) => sql.Replace("'", "''", StringComparison.Ordinal);

      /// <summary>
      /// One part has no schema, two parts are schema and name, and longer names give null.
      /// </summary>
      private SqlObjectName? MultiPart(MultiPartIdentifier id) => id.Identifiers.Count switch
      {
         1 => new(null, Value(id.Identifiers[0])),
         2 => new(Value(id.Identifiers[0]), Value(id.Identifiers[1])),
         _ => null,
      };

      /// <summary>
      /// A string literal loses its N prefix and outer quotes and has doubled quotes collapsed, so
      /// N'db''x' gives db'x; a single bare identifier goes through Value; variables and other
      /// expressions give null.
      /// </summary>
      private string? StringValue(ExecuteParameter parameter) => parameter.ParameterValue switch
      {
         StringLiteral literal => Text(literal).TrimStart('N', 'n')[1..^1].Replace("''", "'", StringComparison.Ordinal),
         ColumnReferenceExpression { MultiPartIdentifier.Identifiers: [Identifier name] } => Value(name),
         _ => null,
      };

      /// <summary>
      /// Takes level0name as schema and level1name as object name; without a level1name the result
      /// is null.
      /// </summary>
      private SqlObjectName? ExtendedPropertyTarget(ExecutableProcedureReference call)
      {
         // Named arguments are keyed without @ and matched ignoring case; a repeated name makes
         // ToDictionary throw.
         Dictionary<string, string?> parameters = call.Parameters
            .Where(p => p.Variable != null)
            .ToDictionary(p => p.Variable.Name.TrimStart('@'), StringValue, StringComparer.OrdinalIgnoreCase);
         // Only when no argument is named are positions 3 and 5 read as level0name and level1name;
         // fewer than six arguments leave the dictionary empty.
         if (parameters.Count == 0 && call.Parameters.Count >= 6)
         {
            parameters = new(StringComparer.OrdinalIgnoreCase)
            {
               ["level0name"] = StringValue(call.Parameters[3]),
               ["level1name"] = StringValue(call.Parameters[5]),
            };
         }
         if (parameters.GetValueOrDefault("level1name") is not { } child)
         {
            return null;
         }
         return new(parameters.GetValueOrDefault("level0name"), child);
      }
      /// <summary>
      /// Found may hold repeats and the statement's own name; Read filters these afterwards.
      /// </summary>
      private sealed class References(Reader reader) : TSqlFragmentVisitor
      {
         public List<SqlReference> Found { get; } = new();
         public HashSet<string> CteNames { get; } = new(StringComparer.OrdinalIgnoreCase);
         public override void Visit(SchemaObjectName node)
         {
            // Temp tables (#) and table variables (@) are skipped.
            if (reader.Name(node) is { } name && !name.Name.StartsWith('#') && !name.Name.StartsWith('@'))
            {
               Found.Add(new(SqlReferenceKind.Object, name));
            }
         }
         /// <summary>
         /// Keyed by ScriptDom's unquoted value and compared ignoring case, so a FROM on the CTE is
         /// not reported as a table.
         /// </summary>
         public override void Visit(CommonTableExpression node) => CteNames.Add(node.ExpressionName.Value);
         public override void Visit(FunctionCall node)
         {
            // Only calls with exactly one qualifier, such as dbo.fn(), count; unqualified calls
            // are ignored.
            if (node.CallTarget is MultiPartIdentifierCallTarget { MultiPartIdentifier.Identifiers: [Identifier schema] })
            {
               Found.Add(new(SqlReferenceKind.Object, new(reader.Value(schema), reader.Value(node.FunctionName))));
            }
         }
         public override void Visit(SecurityPrincipal node)
         {
            if (node.Identifier is { } id)
            {
               Found.Add(new(SqlReferenceKind.Principal, new(null, reader.Value(id))));
            }
         }
         public override void Visit(CreateSchemaStatement node) => Principal(node.Owner);
         public override void Visit(CreateRoleStatement node) => Principal(node.Owner);
         public override void Visit(AlterRoleStatement node)
         {
            Principal(node.Name);
            if (node.Action is AddMemberAlterRoleAction member)
            {
               Principal(member.Member);
            }
         }
         public override void Visit(SecurityTargetObject node)
         {
            if (node.ObjectName?.MultiPartIdentifier is { } id && reader.MultiPart(id) is { } name)
            {
               // An assembly securable becomes an Assembly reference and any other an Object
               // reference; names longer than two parts are dropped.
               Found.Add(new(node.ObjectKind == SecurityObjectKind.Assembly ? SqlReferenceKind.Assembly : SqlReferenceKind.Object, name));
            }
         }
         public override void Visit(ExecutableProcedureReference node)
         {
            // Every readable argument, role and member alike, becomes a principal reference.
            if (string.Equals(node.ProcedureReference?.ProcedureReference?.Name?.BaseIdentifier?.Value, "sp_addrolemember", StringComparison.OrdinalIgnoreCase))
            {
               foreach (string principal in node.Parameters.Select(reader.StringValue).OfType<string>())
               {
                  Found.Add(new(SqlReferenceKind.Principal, new(null, principal)));
               }
            }
         }
         public override void Visit(FileGroupOrPartitionScheme node)
         {
            // The ON clause may name a filegroup or a partition scheme; both become Partition
            // references.
            if (node.Name?.Identifier is { } id)
            {
               Found.Add(new(SqlReferenceKind.Partition, new(null, reader.Value(id))));
            }
         }
         /// <summary>
         /// A partition scheme depends on the partition function it is built on.
         /// </summary>
         public override void Visit(CreatePartitionSchemeStatement node) => Found.Add(new(SqlReferenceKind.Partition, new(null, reader.Value(node.PartitionFunction))));
         private void Principal(Identifier? id)
         {
            if (id != null)
            {
               Found.Add(new(SqlReferenceKind.Principal, new(null, reader.Value(id))));
            }
         }
      }
   }
}
