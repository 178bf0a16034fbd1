/*
 * Builds a syntax tree from PL/pgSQL, SQL, SQLite and MySQL source by recursive descent over a
 * token list made once in the constructor. A single cursor, pos, is shared by every method: each
 * reads its construct starting at pos and leaves pos just past it, looking ahead with Peek and
 * setting pos back to a saved value where it must backtrack. Problems surface as PgParseException.
 * SafeStatement and Declaration catch them, rewind, skip to the next semicolon and keep the
 * skipped source text. Public entry points read a whole body, query, expression, routine header,
 * SQLite trigger or view, or MySQL view, and the expression methods are chained from loosest to
 * tightest binding.
 */
using System.Globalization;

namespace Lanrafen.Trek.Conversion.PgToTSql;

/// <summary>A recursive-descent parser for PL/pgSQL and SQL, with SQLite and MySQL variants.
/// Statements it cannot model are kept as raw text rather than failing the whole body.</summary>
internal sealed class PgParser
{
	/// <summary>
	/// Kept so SourceFrom can slice the exact source text between token offsets, which keeps the
	/// spelling and spacing of raw and skipped parts.
	/// </summary>
	private readonly string text;
	private readonly List<Token> tokens;
	/// <summary>
	/// Index of the next unread token; methods advance it, and some save and restore it to
	/// backtrack.
	/// </summary>
	private int pos;
	/// <summary>
	/// At most one of sqlite and mysql is set, because both come from one ParseMode; when neither
	/// is set the dialect is PostgreSQL.
	/// </summary>
	private readonly bool sqlite;
	private readonly bool mysql;

	/// <summary>
	/// The boolean form chooses only between SQLite and PostgreSQL; MySQL needs the ParseMode
	/// overload.
	/// </summary>
	public PgParser(string text, bool sqlite = false) : this(text,
		sqlite ? ParseMode.Sqlite : ParseMode.PostgreSql)
	{
	}

	public PgParser(string text, ParseMode mode)
	{
		this.text = text;
		this.sqlite = mode == ParseMode.Sqlite;
		this.mysql = mode == ParseMode.MySql;
		// Tokenizing happens once, with the same mode, and all later parsing works on this list.
		tokens = PgLexer.Tokenize(text, mode);
	}

	/// <summary>
	/// An index past the end is clamped to the last token, so lookahead beyond the input repeats
	/// that token instead of throwing, and AtEnd keeps reporting the end.
	/// </summary>
	private Token Peek(int ahead = 0) => tokens[Math.Min(pos + ahead, tokens.Count - 1)];
	/// <summary>
	/// pos still advances past the end here, so it may exceed Count; Peek and the Math.Max in
	/// SourceFrom keep later reads in range.
	/// </summary>
	private Token Next() => tokens[Math.Min(pos++, tokens.Count - 1)];
	private bool AtEnd => Peek().Kind == TokenKind.End;
	private bool IsWord(string word, int ahead = 0) => Peek(ahead).Is(word);
	private bool IsPunct(string p, int ahead = 0) => Peek(ahead).IsPunct(p);

	private bool AcceptWord(string word)
	{
		if (IsWord(word))
		{
			pos++;
			return true;
		}

		return false;
	}

	/// <summary>
	/// All or nothing: every word is checked at consecutive lookahead positions before any is
	/// consumed, so AcceptWords("not", "null") facing NOT DEFERRABLE consumes nothing.
	/// </summary>
	private bool AcceptWords(params string[] words)
	{
		for (int i = 0; i < words.Length; i++)
		{
			if (!IsWord(words[i], i))
			{
				return false;
			}
		}

		pos += words.Length;
		return true;
	}

	private bool AcceptPunct(string p)
	{
		if (IsPunct(p))
		{
			pos++;
			return true;
		}

		return false;
	}

	private void ExpectWord(string word)
	{
		if (!AcceptWord(word))
		{
			throw Error($"expected {word.ToUpperInvariant()}");
		}
	}

	private void ExpectPunct(string p)
	{
		if (!AcceptPunct(p))
		{
			throw Error($"expected '{p}'");
		}
	}

	/// <summary>
	/// The message quotes the token where reading stopped, and the exception carries that token's
	/// start offset.
	/// </summary>
	private PgParseException Error(string message) => new PgParseException($"{message} near '{Peek().Text}'", Peek().Start);

	/// <summary>
	/// Any word is accepted, reserved or not; only callers that check IsIdentifierStart avoid
	/// taking a keyword as a name.
	/// </summary>
	private string Identifier()
	{
		Token token = Peek();

		if (token.Kind == TokenKind.QuotedIdent)
		{
			pos++;
			return token.Value;
		}

		if (token.Kind == TokenKind.Word)
		{
			pos++;
			return token.Value;
		}

		throw Error("expected a name");
	}

	/// <summary>
	/// Used where a name is optional, mainly for implicit aliases: in SELECT a FROM t the word FROM
	/// is reserved, so it is not read as the alias of a.
	/// </summary>
	private bool IsIdentifierStart => Peek().Kind == TokenKind.QuotedIdent ||
		Peek().Kind == TokenKind.Word && !Reserved.Contains(Peek().Value);

	private static readonly HashSet<string> Reserved = new(StringComparer.Ordinal)
	{
		"from", "where", "group", "having", "order", "limit", "offset", "union", "except", "intersect",
		"into", "on", "using", "join", "inner", "left", "right", "full", "cross", "natural", "window",
		"returning", "set", "values", "fetch", "for", "and", "or", "not", "as", "lateral", "when", "then",
		"else", "end", "loop", "with", "select", "is", "in", "like", "ilike", "between", "similar",
		"case", "asc", "desc", "nulls", "collate", "do", "elsif", "elseif", "exception", "begin", "declare",
		"if", "strict", "outer", "default", "all", "distinct", "escape", "within", "filter", "over",
		"isnull", "notnull", "reverse"
	};

	/// <summary>
	/// A dot is taken only when a name follows it, so t.* stops after t and leaves the dot and star
	/// for the caller.
	/// </summary>
	private PgName QualifiedName()
	{
		List<string> parts = [Identifier()];

		while (IsPunct(".") && (Peek(1).Kind == TokenKind.Word || Peek(1).Kind == TokenKind.QuotedIdent))
		{
			pos++;
			parts.Add(Identifier());
		}

		return new PgName(parts);
	}

	/// <summary>
	/// Returns the source text from the start of token startToken to the end of the last consumed
	/// token. If nothing has been consumed since startToken, Math.Max makes it the text of that one
	/// token. A start past the list gives an empty string.
	/// </summary>
	private string SourceFrom(int startToken)
	{
		return startToken >= tokens.Count ? string.Empty : text.Substring(tokens[startToken].Start,
			tokens[Math.Max(startToken, pos - 1)].End - tokens[startToken].Start);
	}

	// ---------------------------------------------------------------------
	// Blocks and statements
	// ---------------------------------------------------------------------

	public PgBlock PlpgsqlBody()
	{
		PgBlock block = Block(label: null);
		AcceptPunct(";");
		return block;
	}

	/// <summary>
	/// With BEGIN ATOMIC the statements run up to END, which is left unconsumed; otherwise
	/// statements run to the end of input and stray semicolons between them are skipped.
	/// </summary>
	public List<PgStatement> SqlBody()
	{
		var body = new List<PgStatement>();

		// BEGIN ATOMIC wraps the statements; without it they are just statements.
		if (AcceptWords("begin", "atomic"))
		{
			while (!AtEnd && !IsWord("end"))
			{
				body.Add(SafeStatement());
			}
		}
		else
		{
			while (!AtEnd)
			{
				if (!AcceptPunct(";"))
				{
					body.Add(SafeStatement());
				}
			}
		}

		return body;
	}

	/// <summary>
	/// The whole input must be one query, with at most one trailing semicolon; leftover text is an
	/// error instead of being ignored.
	/// </summary>
	public PgQuery QueryOnly()
	{
		PgQuery query = Query();
		AcceptPunct(";");

		if (!AtEnd)
		{
			throw Error("unexpected text after the query");
		}

		return query;
	}

	public PgExpr ExpressionOnly()
	{
		PgExpr expression = Expr();

		if (!AtEnd)
		{
			throw Error("unexpected text after the expression");
		}

		return expression;
	}

	/// <summary>A PL/pgSQL block with its optional DECLARE section.</summary>
	private PgBlock Block(string label)
	{
		// Declarations are read until BEGIN; each Declaration call consumes tokens through the
		// next semicolon even when it falls back to raw text.
		var declarations = new List<PgDeclaration>();

		if (AcceptWord("declare"))
		{
			while (!AtEnd && !IsWord("begin"))
			{
				declarations.Add(Declaration());
			}
		}

		ExpectWord("begin");
		// The body stops at EXCEPTION when the block has handlers, otherwise at END.
		List<PgStatement> statements = Statements(["end", "exception"]);
		var handlers = new List<PgHandler>();

		if (AcceptWord("exception"))
		{
			// Each WHEN starts a handler whose condition names are joined by OR; an SQLSTATE code
			// is kept as "sqlstate " plus the code's value, and the handler body runs until the
			// next WHEN or the block's END.
			while (AcceptWord("when"))
			{
				var names = new List<string>();
				do
				{
					if (AcceptWord("sqlstate"))
					{
						names.Add("sqlstate " + Next().Value);
					}
					else
					{
						names.Add(Identifier());
					}
				} while (AcceptWord("or"));

				ExpectWord("then");
				handlers.Add(new PgHandler(names, Statements(["when", "end"])));
			}
		}

		ExpectWord("end");

		// An optional label may follow END; a word there is consumed only when it equals the
		// block's own label.
		if (Peek().Kind == TokenKind.Word && !IsPunct(";"))
		{
			AcceptWord(label ?? "\0");
		}

		return new PgBlock(label, declarations, statements, handlers);
	}

	/// <summary>One DECLARE item, up to and including its semicolon.</summary>
	private PgDeclaration Declaration()
	{
		// start is saved so that a failed declaration can be rewound and read again as raw text up
		// to its semicolon.
		int start = pos;

		try
		{
			// A label here means a nested block, which this method does not read; throwing sends
			// it to the raw-text fallback below.
			if (IsPunct("<<"))
			{
				throw Error("label in DECLARE");
			}

			string name = Identifier();

			// ALIAS FOR renames a parameter, which is where the OLD/NEW of a trigger become new names.
			if (AcceptWord("alias"))
			{
				ExpectWord("for");
				// The alias target is kept as its token text, as written.
				string target = Next().Text;
				ExpectPunct(";");
				return new PgDeclaration(name, null, null) {Special = "alias " + target};
			}

			bool constant = AcceptWord("constant");

			// A cursor's options and query are not modelled.
			if (IsWord("cursor") || IsWord("no") && IsWord("scroll", 1) || IsWord("scroll"))
			{
				SkipTo(";");
				return new PgDeclaration(name, null, null) {Special = "cursor"};
			}

			string type = TypeName();
			string special = null;

			// %TYPE and %ROWTYPE refer to another type.
			if (IsPunct("%") && (IsWord("type", 1) || IsWord("rowtype", 1)))
			{
				pos++;
				special = type + "%" + Next().Value;
			}
			// record takes its shape from the statement that assigns it.
			else if (type == "record")
			{
				special = "record";
			}

			if (AcceptWord("collate"))
			{
				Identifier();
			}

			// NOT NULL needs both words; a lone NOT is left unconsumed, so the semicolon check
			// fails and the fallback takes over.
			bool notNull = AcceptWords("not", "null");

			PgExpr defaultValue = null;
			if (AcceptPunct(":=") || AcceptPunct("=") || AcceptWord("default"))
			{
				defaultValue = Expr();
			}

			ExpectPunct(";");
			return new PgDeclaration(name, type, defaultValue, constant, notNull) {Special = special};
		}
		catch (PgParseException)
		{
			// Recovery: rewind, take the first token's value as the name, skip to the semicolon
			// outside parentheses, and keep the declaration's whole text after an "unparsed: "
			// prefix.
			pos = start;
			string name = Peek().Value;
			SkipTo(";");
			return new PgDeclaration(name, null, null) {Special = "unparsed: " + SourceFrom(start)};
		}
	}

	/// <summary>
	/// Consumes tokens through the first matching punctuation at parenthesis depth zero or below,
	/// so one inside a nested (...) does not stop it; at the end of input it stops without error.
	/// </summary>
	private void SkipTo(string punct)
	{
		int depth = 0;

		while (!AtEnd)
		{
			Token t = Next();

			if (t.IsPunct("("))
			{
				depth++;
			}
			else if (t.IsPunct(")"))
			{
				depth--;
			}
			else if (depth <= 0 && t.IsPunct(punct))
			{
				return;
			}
		}
	}

	/// <summary>
	/// ELSE, ELSIF and ELSEIF end a list besides the given terminators, which is how If reads each
	/// branch with Statements("end") and stops at the next branch keyword.
	/// </summary>
	private List<PgStatement> Statements(params string[] terminators)
	{
		var statements = new List<PgStatement>();

		while (!AtEnd && !terminators.Any(t => IsWord(t)) && !IsWord("else") && !IsWord("elsif") && !IsWord("elseif"))
		{
			statements.Add(SafeStatement());
		}

		return statements;
	}

	/// <summary>Statements until the predicate says the block has ended.</summary>
	private List<PgStatement> StatementsUntil(Func<bool> stop)
	{
		var statements = new List<PgStatement>();

		while (!AtEnd && !stop())
		{
			statements.Add(SafeStatement());
		}

		return statements;
	}

	/// <summary>
	/// Every statement of a body goes through here. An unreadable statement becomes a PgRaw holding
	/// the error message and its source text, and parsing carries on after it. On success the
	/// statement's own source text is attached with a with-expression.
	/// </summary>
	private PgStatement SafeStatement()
	{
		int start = pos;

		try
		{
			PgStatement statement = Statement();
			return statement with {Source = SourceFrom(start)};
		}
		catch (PgParseException ex)
		{
			// Skip the statement and keep it as raw text with the reason it could not be read.
			pos = start;
			SkipStatement();
			return new PgRaw(ex.Message) {Source = SourceFrom(start)};
		}
	}

	/// <summary>
	/// Skips one statement by counting BEGIN, LOOP, IF and CASE openers against END, so semicolons
	/// inside an unreadable block do not stop it early. For IF x THEN y; END IF; depth reaches 1 at
	/// IF, the inner semicolon is passed over, END brings depth to 0 and consumes IF, and the final
	/// semicolon ends the skip.
	/// </summary>
	private void SkipStatement()
	{
		int depth = 0;

		while (!AtEnd)
		{
			Token t = Next();

			// Block openers count unless they follow END, as in END IF or END CASE.
			if (t.Is("begin") || t.Is("loop") || t.Is("if") && (pos < 2 || !Peek(-2).Is("end")) ||
				t.Is("case") && (pos < 2 || !Peek(-2).Is("end")))
			{
				depth++;
			}
			else if (t.Is("end"))
			{
				depth--;

				// END IF / END LOOP / END CASE close what opened the block.
				if (Peek().Is("if") || Peek().Is("loop") || Peek().Is("case"))
				{
					pos++;
				}
			}
			else if (t.IsPunct(";") && depth <= 0)
			{
				return;
			}
		}
	}

	private PgStatement Statement()
	{
		// An optional label that exists for EXIT and CONTINUE.
		string label = null;

		// A <<label>> prefix is read once and passed to the block or loop it comes before; other
		// statements ignore it.
		if (IsPunct("<<"))
		{
			pos++;
			label = Identifier();
			ExpectPunct(">>");
		}

		// Keyword dispatch. Forms this parser does not model throw here, and SafeStatement keeps
		// them as raw statements with the thrown message.
		Token token = Peek();

		if (token.Kind == TokenKind.Word)
		{
			switch (token.Value)
			{
				case "declare":
				case "begin":
				{
					PgBlock block = Block(label);
					ExpectPunct(";");
					return block;
				}
				case "if":
					return If();
				case "loop":
				{
					pos++;
					List<PgStatement> body = Statements("end");
					ExpectWord("end");
					ExpectWord("loop");
					AcceptLabel();
					ExpectPunct(";");
					return new PgLoop(label, body);
				}
				case "while":
				{
					pos++;
					PgExpr condition = Expr();
					ExpectWord("loop");
					List<PgStatement> body = Statements("end");
					ExpectWord("end");
					ExpectWord("loop");
					AcceptLabel();
					ExpectPunct(";");
					return new PgWhile(label, condition, body);
				}
				case "for":
					return For(label);
				case "exit":
				case "continue":
				{
					pos++;
					// EXIT and CONTINUE take an optional loop label and an optional WHEN
					// condition; a word other than WHEN right after the keyword is the label.
					string name = Peek().Kind == TokenKind.Word && !IsWord("when") ? Identifier() : null;
					PgExpr when = AcceptWord("when") ? Expr() : null;
					ExpectPunct(";");
					return new PgExit(token.Value == "continue", name, when);
				}
				case "return":
					return Return();
				case "raise":
					return Raise();
				case "perform":
				{
					pos++;
					PgQuery query = QueryAfterSelectKeyword();
					ExpectPunct(";");
					return new PgPerform(query);
				}
				case "execute":
				{
					pos++;
					PgExpr command = Expr();
					var into = new List<PgExpr>();
					var usingArguments = new List<PgExpr>();

					// INTO and USING may come in either order and may repeat; their expression
					// lists accumulate.
					while (true)
					{
						if (AcceptWord("into"))
						{
							AcceptWord("strict");
							into.AddRange(ExprList());
						}
						else if (AcceptWord("using"))
						{
							usingArguments.AddRange(ExprList());
						}
						else
						{
							break;
						}
					}

					ExpectPunct(";");
					return new PgExecute(command, into, usingArguments);
				}
				case "get":
				{
					pos++;
					AcceptWord("current");

					if (AcceptWord("stacked"))
					{
						throw Error("GET STACKED DIAGNOSTICS");
					}

					ExpectWord("diagnostics");
					var assignments = new List<(PgExpr Target, string Item)>();

					do
					{
						// Each item is target := ITEM or target = ITEM, with the item name read as
						// an identifier.
						PgExpr target = Primary();

						if (!AcceptPunct(":="))
						{
							ExpectPunct("=");
						}

						assignments.Add((target, Identifier()));
					} while (AcceptPunct(","));

					ExpectPunct(";");
					return new PgGetDiagnostics(assignments);
				}
				case "call":
				{
					pos++;

					// CALL accepts only an expression that parses as a function call; a bare name
					// or any other expression is an error.
					if (Primary() is not PgCall call)
					{
						throw Error("expected a procedure call");
					}

					ExpectPunct(";");
					return new PgCallStatement(call);
				}
				case "case":
					throw Error("CASE statement");
				case "null":
				{
					pos++;
					ExpectPunct(";");
					return new PgNull();
				}
				case "open":
				case "fetch":
				case "close":
				case "move":
					throw Error(token.Value.ToUpperInvariant() + " statement");
				// REPLACE starts a SQL statement only in SQLite, where REPLACE INTO is an insert;
				// in other dialects it falls through to the assignment path.
				case "replace" when sqlite:
				case "with":
				case "select":
				case "values":
				case "insert":
				case "update":
				case "delete":
				{
					// The trailing semicolon is optional for SQL statements, unlike the PL/pgSQL
					// forms above, so the last statement of a SQL body may omit it.
					PgStatement sql = SqlStatement();
					AcceptPunct(";");
					return sql;
				}
				case "assert":
				{
					// ASSERT cond [, message] becomes IF NOT cond THEN RAISE EXCEPTION message.
					pos++;
					PgExpr condition = Expr();
					PgExpr message = AcceptPunct(",") ? Expr() : null;
					ExpectPunct(";");
					// Example: ASSERT x > 0; gives one branch, NOT (x > 0), holding a RAISE
					// EXCEPTION with the default message "assertion failed" and no arguments or
					// options.
					return new PgIf(
						[(new PgUnary("not", condition), [new PgRaise("exception", message ?? new PgLiteral(LiteralKind.String, "assertion failed"),
							[], new Dictionary<string, PgExpr>())])], null);
				}
				case "foreach":
					throw Error("FOREACH statement");

				case "rollback":
				case "commit":
					throw Error(token.Value.ToUpperInvariant() + " statement");
			}
		}

		// An assignment to a variable, record, field or array element.
		{
			// Anything not matched above is read as an assignment: a dotted name with optional
			// subscripts and casts through Postfix, so r.f := 1 and a[2] = 3 both parse. A word
			// with no := or = after it fails here and becomes raw text.
			PgExpr target = Postfix(PrimaryName());

			if (!AcceptPunct(":="))
			{
				ExpectPunct("=");
			}

			PgExpr value = Expr();
			ExpectPunct(";");
			return new PgAssign(target, value);
		}
	}

	/// <summary>
	/// Consumes an optional label after END LOOP; any word before the semicolon is taken, without
	/// comparing it to the loop's label.
	/// </summary>
	private void AcceptLabel()
	{
		if (Peek().Kind == TokenKind.Word && !IsPunct(";"))
		{
			pos++;
		}
	}

	/// <summary>
	/// Limits assignment targets to names, so a statement that starts with a number or punctuation
	/// reports "expected a statement".
	/// </summary>
	private PgExpr PrimaryName()
	{
		TokenKind kind = Peek().Kind;

		if (kind != TokenKind.Word && kind != TokenKind.QuotedIdent)
		{
			throw Error("expected a statement");
		}

		return QualifiedName();
	}

	/// <summary>
	/// The first branch and each ELSIF or ELSEIF branch pair a condition with the statements read
	/// until END or the next branch keyword; ELSE collects the final list.
	/// </summary>
	private PgStatement If()
	{
		ExpectWord("if");
		var branches = new List<(PgExpr Condition, IReadOnlyList<PgStatement> Body)>();

		PgExpr first = Expr();
		ExpectWord("then");
		branches.Add((first, Statements("end")));

		List<PgStatement> elseBody = null;

		while (true)
		{
			if (AcceptWord("elsif") || AcceptWord("elseif"))
			{
				PgExpr condition = Expr();
				ExpectWord("then");
				branches.Add((condition, Statements("end")));
			}
			else if (AcceptWord("else"))
			{
				elseBody = Statements("end");
			}
			else
			{
				break;
			}
		}

		ExpectWord("end");
		ExpectWord("if");
		ExpectPunct(";");
		return new PgIf(branches, elseBody);
	}

	/// <summary>
	/// Picks one of three loop forms by what follows IN: a query keyword, EXECUTE, or else a
	/// numeric range.
	/// </summary>
	private PgStatement For(string label)
	{
		ExpectWord("for");
		string variable = Identifier();

		if (AcceptPunct(","))
		{
			throw Error("FOR with several targets");
		}

		ExpectWord("in");
		bool reverse = AcceptWord("reverse");

		// FOR row IN query LOOP
		if (IsWord("select") || IsWord("with") || IsWord("values"))
		{
			PgQuery query = Query();
			ExpectWord("loop");
			List<PgStatement> body = Statements("end");
			ExpectWord("end");
			ExpectWord("loop");
			AcceptLabel();
			ExpectPunct(";");
			return new PgForQuery(label, variable, query, null, body);
		}

		// FOR row IN EXECUTE 'query' [USING ...] LOOP
		if (AcceptWord("execute"))
		{
			PgExpr dynamicQuery = Expr();

			// The USING arguments are read only to move past them.
			if (AcceptWord("using"))
			{
				ExprList();
			}

			ExpectWord("loop");
			List<PgStatement> body = Statements("end");
			ExpectWord("end");
			ExpectWord("loop");
			AcceptLabel();
			ExpectPunct(";");
			return new PgForQuery(label, variable, null, dynamicQuery, body);
		}

		// FOR x IN [REVERSE] lo..hi [BY step] LOOP, with the bounds read at the additive level.
		PgExpr from = Additive();
		// Example: FOR i IN 1..n BY 2 LOOP gives from 1, to n and step 2.
		ExpectPunct("..");
		PgExpr to = Additive();
		PgExpr by = AcceptWord("by") ? Additive() : null;
		ExpectWord("loop");
		List<PgStatement> rangeBody = Statements("end");
		ExpectWord("end");
		ExpectWord("loop");
		AcceptLabel();
		ExpectPunct(";");
		return new PgForRange(label, variable, from, to, by, reverse, rangeBody);
	}

	/// <summary>
	/// Three forms: RETURN QUERY with a static query, RETURN NEXT with an optional value, and plain
	/// RETURN with an optional value; RETURN QUERY EXECUTE is rejected into the raw fallback.
	/// </summary>
	private PgStatement Return()
	{
		ExpectWord("return");

		if (AcceptWord("query"))
		{
			if (IsWord("execute"))
			{
				throw Error("RETURN QUERY EXECUTE");
			}

			PgQuery query = Query();
			ExpectPunct(";");
			return new PgReturnQuery(query);
		}

		if (AcceptWord("next"))
		{
			PgExpr value = IsPunct(";") ? null : Expr();
			ExpectPunct(";");
			return new PgReturnNext(value);
		}

		PgExpr result = IsPunct(";") ? null : Expr();
		ExpectPunct(";");
		return new PgReturn(result);
	}

	private PgStatement Raise()
	{
		ExpectWord("raise");
		string level = "exception";

		// Without one of these level words the level stays exception, so RAISE 'oops'; raises at
		// exception level.
		if (Peek().Kind == TokenKind.Word && new[] { "debug", "log", "info", "notice", "warning", "exception" }
			.Contains(Peek().Value))
		{
			level = Next().Value;
		}

		PgExpr message = null;
		var arguments = new List<PgExpr>();
		var options = new Dictionary<string, PgExpr>(StringComparer.Ordinal);

		// A string literal is the format message and each comma after it adds an argument; a
		// leading word other than USING is a condition name or SQLSTATE code, stored as the
		// errcode option.
		if (Peek().Kind == TokenKind.String)
		{
			message = new PgLiteral(LiteralKind.String, Next().Value);

			while (AcceptPunct(","))
			{
				arguments.Add(Expr());
			}
		}
		else if (Peek().Kind == TokenKind.Word && !IsWord("using"))
		{
			// RAISE division_by_zero;
			if (AcceptWord("sqlstate"))
			{
				options["errcode"] = new PgLiteral(LiteralKind.String, Next().Value);
			}
			else
			{
				options["errcode"] = new PgLiteral(LiteralKind.String, Identifier());
			}
		}

		// USING options such as MESSAGE = ... or HINT := ... go into the map under the option
		// word; a repeated option replaces the earlier value.
		if (AcceptWord("using"))
		{
			do
			{
				string option = Identifier();

				if (!AcceptPunct("="))
				{
					ExpectPunct(":=");
				}

				options[option] = Expr();
			} while (AcceptPunct(","));
		}

		ExpectPunct(";");
		return new PgRaise(level, message, arguments, options);
	}

	// ---------------------------------------------------------------------
	// SQL
	// ---------------------------------------------------------------------

	private PgStatement SqlStatement()
	{
		// A leading WITH is read once and handed to whichever statement follows, so data-changing
		// statements and queries share the same CTE handling.
		List<PgCte> with = [];
		bool recursive = false;

		if (IsWord("with"))
		{
			(with, recursive) = With();
		}

		// INSERT, SQLite REPLACE INTO, UPDATE and DELETE take the WITH list; anything else is read
		// as a query, which also carries the RECURSIVE flag.
		if (IsWord("insert") || sqlite && IsWord("replace") && IsWord("into", 1))
		{
			return Insert(with);
		}
		if (IsWord("update"))
		{
			return Update(with);
		}
		if (IsWord("delete"))
		{
			return Delete(with);
		}

		return new PgSelectStatement(QueryAfterWith(with, recursive));
	}

	/// <summary>
	/// Each CTE may name its columns and may carry [NOT] MATERIALIZED, which is accepted and
	/// dropped. Its body may be a data-changing statement or a query, and the text from after the
	/// opening parenthesis is attached as its source.
	/// </summary>
	private (List<PgCte> With, bool Recursive) With()
	{
		ExpectWord("with");
		bool recursive = AcceptWord("recursive");
		var with = new List<PgCte>();

		do
		{
			string name = Identifier();
			List<string> columns = IsPunct("(") ? NameList() : [];
			ExpectWord("as");
			AcceptWords("not", "materialized");
			AcceptWord("materialized");
			ExpectPunct("(");
			int start = pos;
			PgStatement query = IsWord("insert") || IsWord("update") || IsWord("delete") ? SqlStatement() : new PgSelectStatement(Query());
			ExpectPunct(")");
			with.Add(new PgCte(name, columns, query with {Source = SourceFrom(start)}));
		} while (AcceptPunct(","));

		return (with, recursive);
	}

	private List<string> NameList()
	{
		ExpectPunct("(");
		var names = new List<string>();

		do
		{
			names.Add(Identifier());
		} while (AcceptPunct(","));

		ExpectPunct(")");
		return names;
	}

	/// <summary>
	/// In SQLite, REPLACE INTO records "OR REPLACE", and INSERT OR followed by a word records "OR "
	/// plus that word upper-cased, so INSERT OR IGNORE gives "OR IGNORE".
	/// </summary>
	private PgStatement Insert(List<PgCte> with)
	{
		string conflict = null;

		if (AcceptWord("replace"))
		{
			conflict = "OR REPLACE";
		}
		else
		{
			ExpectWord("insert");

			if (AcceptWord("or"))
			{
				conflict = "OR " + Next().Value.ToUpperInvariant();
			}
		}

		ExpectWord("into");
		PgName table = QualifiedName();
		string alias = AcceptWord("as") ? Identifier() : null;

		// A column list, distinguished from a parenthesised query.
		List<string> columns = IsPunct("(") && !IsWord("select", 1) && !IsWord("with", 1) && !IsWord("values", 1) ? NameList() : [];

		// Either OVERRIDING ... VALUE form is skipped; which one appeared is not kept.
		AcceptWords("overriding", "system", "value");
		AcceptWords("overriding", "user", "value");

		PgQuery source = null;
		bool defaultValues = false;

		if (AcceptWords("default", "values"))
		{
			defaultValues = true;
		}
		else
		{
			source = Query();
		}

		// ON CONFLICT is kept as text.
		string onConflict = null;

		// ON CONFLICT is copied as source text up to RETURNING or the semicolon; when present it
		// takes precedence over an SQLite OR clause in OnConflict.
		if (IsWord("on") && IsWord("conflict", 1))
		{
			int start = pos;

			while (!AtEnd && !IsPunct(";") && !IsWord("returning"))
			{
				Next();
			}

			onConflict = SourceFrom(start);
		}

		(List<PgTarget> Returning, List<PgExpr> Into) returning = Returning();

		return new PgInsert(with, table, alias, columns, source, defaultValues, returning.Returning, returning.Into) {OnConflict = onConflict ?? conflict};
	}

	/// <summary>
	/// Shared by INSERT, UPDATE and DELETE: RETURNING targets plus an optional INTO list of
	/// variables, both lists empty when RETURNING is absent.
	/// </summary>
	private (List<PgTarget> Returning, List<PgExpr> Into) Returning()
	{
		var returning = new List<PgTarget>();
		var into = new List<PgExpr>();

		if (AcceptWord("returning"))
		{
			returning.AddRange(Targets());

			if (AcceptWord("into"))
			{
				AcceptWord("strict");
				into.AddRange(ExprList());
			}
		}

		return (returning, into);
	}

	private PgStatement Update(List<PgCte> with)
	{
		ExpectWord("update");

		// SQLite's UPDATE OR REPLACE / ABORT / ..., which has no T-SQL counterpart.
		if (sqlite && AcceptWord("or"))
		{
			// Only the conflict word is skipped; none of it is kept.
			Next();
		}

		AcceptWord("only");
		PgName table = QualifiedName();
		// An alias may follow with or without AS; without AS it must be a non-reserved word, so
		// SET after the table name is not taken as an alias.
		string alias = AcceptWord("as") ? Identifier() : IsIdentifierStart ? Identifier() : null;
		ExpectWord("set");

		var assignments = new List<(string Column, PgExpr Value)>();

		do
		{
			if (IsPunct("("))
			{
				// The form (a, b) = (x, y) is split into single assignments by pairing names and
				// values in order; Zip stops at the shorter list.
				List<string> columns = NameList();
				ExpectPunct("=");
				ExpectPunct("(");
				List<PgExpr> values = ExprList();
				ExpectPunct(")");
				assignments.AddRange(columns.Zip(values, (n, v) => (n, v)));
			}
			else
			{
				// Columns may be qualified by a table or target alias, which T-SQL does not allow.
				string column = Identifier();

				if (AcceptPunct("."))
				{
					column = Identifier();
				}

				ExpectPunct("=");
				assignments.Add((column, Expr()));
			}
		} while (AcceptPunct(","));

		var from = AcceptWord("from") ? FromList() : [];
		PgExpr where = AcceptWord("where") ? Expr() : null;
		(List<PgTarget> Returning, List<PgExpr> Into) returning = Returning();
		return new PgUpdate(with, table, alias, assignments, from, where, returning.Returning, returning.Into);
	}

	private PgStatement Delete(List<PgCte> with)
	{
		ExpectWord("delete");
		ExpectWord("from");
		AcceptWord("only");
		PgName table = QualifiedName();
		string alias = AcceptWord("as") ? Identifier() : IsIdentifierStart ? Identifier() : null;
		var using_ = AcceptWord("using") ? FromList() : [];
		PgExpr where = AcceptWord("where") ? Expr() : null;
		(List<PgTarget> Returning, List<PgExpr> Into) returning = Returning();
		return new PgDelete(with, table, alias, using_, where, returning.Returning, returning.Into);
	}

	/// <summary>
	/// Reads an optional WITH, then a full query with its set operators and tail clauses.
	/// </summary>
	private PgQuery Query()
	{
		List<PgCte> with = [];
		bool recursive = false;

		if (IsWord("with"))
		{
			(with, recursive) = With();
		}

		return QueryAfterWith(with, recursive);
	}

	/// <summary>A query whose SELECT keyword has already been read, as in PERFORM and SELECT ... INTO.</summary>
	private PgQuery QueryAfterSelectKeyword()
	{
		// PERFORM reads a SELECT without its keyword; there is no WITH list or set operator, only
		// the tail clauses.
		PgSelectCore core = SelectCore(selectKeywordConsumed: true);
		return Tail(new PgQuery([], false, core, [], null, null));
	}

	private PgQuery QueryAfterWith(List<PgCte> with, bool recursive)
	{
		// The set operators are read before the tail, so ORDER BY and LIMIT after a UNION apply to
		// the whole union.
		PgQueryBody body = SetExpression();
		return Tail(new PgQuery(with, recursive, body, [], null, null));
	}

	/// <summary>ORDER BY and LIMIT belong to the whole query, including SELECT ... INTO.</summary>
	private PgQuery Tail(PgQuery q)
	{
		// ORDER BY comes first; LIMIT, OFFSET, FETCH and locking clauses may follow in any order,
		// and a repeated clause replaces the earlier value.
		var orderBy = new List<PgOrder>();

		if (AcceptWords("order", "by"))
		{
			orderBy.AddRange(OrderList());
		}

		PgExpr limit = null, offset = null;
		bool locking = false;

		while (true)
		{
			if (AcceptWord("limit"))
			{
				// LIMIT ALL leaves the limit null, the same as having no limit.
				limit = AcceptWord("all") ? null : Expr();

				// MySQL limits by count and offset rather than offset and count.
				if (mysql && AcceptPunct(","))
				{
					// Example: LIMIT 10, 20 in MySQL gives offset 10 and limit 20.
					offset = limit;
					limit = Expr();
				}
			}
			else if (AcceptWord("offset"))
			{
				offset = Expr();
				_ = AcceptWord("rows") || AcceptWord("row");
			}
			else if (AcceptWord("fetch"))
			{
				_ = AcceptWord("first") || AcceptWord("next");
				// FETCH FIRST ROW ONLY has no count, so the limit becomes 1.
				limit = IsWord("row") || IsWord("rows") ? new PgLiteral(LiteralKind.Number, "1") : Expr();
				_ = AcceptWord("rows") || AcceptWord("row");

				// WITH TIES is accepted but not kept.
				if (!AcceptWord("only"))
				{
					AcceptWords("with", "ties");
				}
			}
			else if (IsWord("for") && (IsWord("update", 1) || IsWord("share", 1) || IsWord("no", 1) || IsWord("key", 1)))
			{
				locking = true;
				// The locking clause is only flagged; its tokens are skipped up to a semicolon, a
				// closing parenthesis or LOOP, the last one covering FOR r IN SELECT ... FOR
				// UPDATE LOOP.
				while (!AtEnd && !IsPunct(";") && !IsPunct(")") && !IsWord("loop"))
				{
					Next();
				}
			}
			else
			{
				break;
			}
		}

		// SELECT ... INTO returns into variables on the core rather than as a separate query form.
		if (q.Body is PgSelectCore core && IsWord("into"))
		{
			pos++;
			bool strict = AcceptWord("strict");
			q = q with {Body = core with {Into = ExprList(), IntoStrict = strict}};
		}

		return q with {OrderBy = orderBy, Limit = limit, Offset = offset, LockingClause = locking};
	}

	/// <summary>
	/// Set operators are read left to right at one level, so a UNION b EXCEPT c becomes (a UNION b)
	/// EXCEPT c; ALL is kept and DISTINCT is accepted and dropped.
	/// </summary>
	private PgQueryBody SetExpression()
	{
		PgQueryBody left = SetTerm();

		while (IsWord("union") || IsWord("except") || IsWord("intersect"))
		{
			string op = Next().Value;
			bool all = AcceptWord("all");
			AcceptWord("distinct");
			PgQueryBody right = SetTerm();
			left = new PgSetOp(op, all, left, right);
		}

		return left;
	}

	private PgQueryBody SetTerm()
	{
		// A parenthesised operand may carry its own clauses.
		if (IsPunct("("))
		{
			// A parenthesised operand is a full query, so (SELECT ... ORDER BY ... LIMIT 1) keeps
			// its own clauses inside the nested node.
			pos++;
			PgQuery inner = Query();
			ExpectPunct(")");
			return new PgNestedQuery(inner);
		}

		if (AcceptWord("values"))
		{
			return new PgValuesBody(ValuesRows());
		}

		return SelectCore();
	}

	private List<IReadOnlyList<PgExpr>> ValuesRows()
	{
		var rows = new List<IReadOnlyList<PgExpr>>();

		do
		{
			ExpectPunct("(");
			rows.Add(ExprList());
			ExpectPunct(")");
		} while (AcceptPunct(","));

		return rows;
	}

	/// <summary>
	/// Clauses are read in a fixed order: DISTINCT [ON], targets, INTO, FROM, WHERE, GROUP BY,
	/// HAVING; an absent clause leaves an empty list or null.
	/// </summary>
	private PgSelectCore SelectCore(bool selectKeywordConsumed = false)
	{
		if (!selectKeywordConsumed)
		{
			ExpectWord("select");
		}

		bool distinct = false;
		List<PgExpr> distinctOn = null;

		if (AcceptWord("distinct"))
		{
			distinct = true;

			if (AcceptWord("on"))
			{
				ExpectPunct("(");
				distinctOn = ExprList();
				ExpectPunct(")");
			}
		}
		else
		{
			AcceptWord("all");
		}

		// An empty target list is allowed before FROM, a semicolon or the end of input, as in
		// SELECT FROM t.
		var targets = IsWord("from") || IsPunct(";") || AtEnd ? [] : Targets();
		var into = new List<PgExpr>();
		bool strict = false;

		if (AcceptWord("into"))
		{
			strict = AcceptWord("strict");
			into = ExprList();
		}

		var from = AcceptWord("from") ? FromList() : [];
		PgExpr where = AcceptWord("where") ? Expr() : null;
		var groupBy = new List<PgExpr>();

		if (AcceptWords("group", "by"))
		{
			groupBy = ExprList();
		}

		PgExpr having = AcceptWord("having") ? Expr() : null;

		// A WINDOW clause is not supported.
		if (IsWord("window"))
		{
			throw Error("WINDOW clause");
		}

		return new PgSelectCore(distinct, distinctOn, targets, from, where, groupBy, having)
			{Into = into, IntoStrict = strict};
	}

	/// <summary>
	/// A bare * is a star target; qualified stars such as t.* come through Expr and NameOrCall
	/// instead. Any other target may take an alias with AS, or as a following non-reserved word.
	/// </summary>
	private List<PgTarget> Targets()
	{
		var targets = new List<PgTarget>();

		do
		{
			if (IsPunct("*"))
			{
				pos++;
				targets.Add(new PgTarget(new PgStar(null), null));
			}
			else
			{
				PgExpr expression = Expr();
				string alias = null;

				if (AcceptWord("as"))
				{
					alias = Identifier();
				}
				else if (IsIdentifierStart)
				{
					alias = Identifier();
				}

				targets.Add(new PgTarget(expression, alias));
			}
		} while (AcceptPunct(","));

		return targets;
	}

	/// <summary>
	/// Each item is an expression, then ASC or DESC, then USING op, then NULLS with its word; USING
	/// &gt; sets descending and any other operator clears it.
	/// </summary>
	private List<PgOrder> OrderList()
	{
		var items = new List<PgOrder>();

		do
		{
			PgExpr expression = Expr();
			bool descending = false;

			if (AcceptWord("desc"))
			{
				descending = true;
			}
			else
			{
				AcceptWord("asc");
			}

			// USING is a comparison operator, of which only greater-than is meaningful.
			if (AcceptWord("using"))
			{
				descending = Next().Text == ">";
			}

			string nulls = null;

			if (AcceptWord("nulls"))
			{
				nulls = Next().Value;
			}

			items.Add(new PgOrder(expression, descending, nulls));
		} while (AcceptPunct(","));

		return items;
	}

	/// <summary>
	/// Comma-separated items stay separate list entries; only explicit JOIN syntax builds PgJoin
	/// nodes.
	/// </summary>
	private List<PgFrom> FromList()
	{
		var items = new List<PgFrom>();

		do
		{
			items.Add(FromItemWithJoins());
		} while (AcceptPunct(","));

		return items;
	}

	/// <summary>
	/// Joins fold left to right, so a JOIN b JOIN c becomes (a JOIN b) JOIN c. A bare JOIN counts
	/// as inner, and NATURAL or CROSS joins take no ON or USING.
	/// </summary>
	private PgFrom FromItemWithJoins()
	{
		PgFrom left = FromItem();

		while (true)
		{
			bool natural = AcceptWord("natural");
			string kind = null;

			if (AcceptWord("cross"))
			{
				kind = "cross";
			}
			else if (AcceptWord("inner"))
			{
				kind = "inner";
			}
			else if (AcceptWord("left"))
			{
				AcceptWord("outer");
				kind = "left";
			}
			else if (AcceptWord("right"))
			{
				AcceptWord("outer");
				kind = "right";
			}
			else if (AcceptWord("full"))
			{
				AcceptWord("outer");
				kind = "full";
			}
			else if (IsWord("join"))
			{
				kind = "inner";
			}

			// No join keyword ends the chain; NATURAL with no join keyword after it is an error.
			if (kind == null)
			{
				if (natural)
				{
					throw Error("NATURAL without JOIN");
				}

				return left;
			}

			ExpectWord("join");
			PgFrom right = FromItem();

			PgExpr on = null;
			var using_ = new List<string>();

			if (kind != "cross" && !natural)
			{
				if (AcceptWord("on"))
				{
					on = Expr();
				}
				else if (AcceptWord("using"))
				{
					using_ = NameList();
				}
			}

			left = new PgJoin(left, right, kind, on, using_, natural);
		}
	}

	/// <summary>
	/// A parenthesised column list is read only after a table alias, as in AS v(a, b).
	/// </summary>
	private (string Alias, List<string> Columns) AliasClause()
	{
		string alias = null;

		if (AcceptWord("as"))
		{
			alias = Identifier();
		}
		else if (IsIdentifierStart)
		{
			alias = Identifier();
		}

		List<string> columns = alias != null && IsPunct("(") ? NameList() : [];
		return (alias, columns);
	}

	/// <summary>
	/// Tells apart, by the next tokens, a parenthesised subquery, a parenthesised join group, a
	/// VALUES list, a function call and a table. LATERAL is recorded for subqueries and functions;
	/// before a table or VALUES it is accepted and dropped.
	/// </summary>
	private PgFrom FromItem()
	{
		bool lateral = AcceptWord("lateral");

		if (IsPunct("("))
		{
			pos++;

			// Inside parentheses a query keyword means a subquery with an alias; anything else is
			// a bracketed join tree returned without a wrapper.
			if (IsWord("select") || IsWord("with") || IsWord("values"))
			{
				PgQuery query = Query();
				ExpectPunct(")");
				(string Alias, List<string> Columns) aliasing = AliasClause();
				return new PgSubqueryRef(query, aliasing.Alias, aliasing.Columns, lateral);
			}

			PgFrom group = FromItemWithJoins();
			ExpectPunct(")");
			return group;
		}

		if (AcceptWord("values"))
		{
			List<IReadOnlyList<PgExpr>> rows = ValuesRows();
			(string Alias, List<string> Columns) aliasing = AliasClause();
			return new PgValuesRef(rows, aliasing.Alias, aliasing.Columns);
		}

		AcceptWord("only");
		PgName name = QualifiedName();

		if (IsPunct("("))
		{
			// A name followed by ( is a function in FROM, which may take WITH ORDINALITY before
			// its alias.
			PgCall call = (PgCall) CallAfterName(name);
			bool ordinality = AcceptWords("with", "ordinality");
			(string Alias, List<string> Columns) aliasing = AliasClause();
			return new PgFunctionRef(call, aliasing.Alias, aliasing.Columns, lateral, ordinality);
		}

		// table * is PostgreSQL's way of including inherited rows.
		AcceptPunct("*");
		(string Alias, List<string> Columns) table = AliasClause();
		return new PgTableRef(name, table.Alias, table.Columns);
	}

	/// <summary>
	/// At least one expression is required; an empty list fails at the first Expr.
	/// </summary>
	private List<PgExpr> ExprList()
	{
		var expressions = new List<PgExpr> {Expr()};

		while (AcceptPunct(","))
		{
			expressions.Add(Expr());
		}

		return expressions;
	}

	// ---------------------------------------------------------------------
	// Expressions, in order of increasing binding strength.
	// ---------------------------------------------------------------------

	public PgExpr Expr()
	{
		// Precedence, loosest first: OR, AND, NOT, IS tests, comparisons, IN/BETWEEN/LIKE, other
		// operators, + and -, * / %, ^, unary signs, then postfix forms on a primary. Each level
		// reads its operands from the next tighter one.
		return Or();
	}

	private PgExpr Or()
	{
		PgExpr left = And();

		// In MySQL, || and && are logical OR and AND, so they are read here and kept out of Other.
		while (AcceptWord("or") || mysql && AcceptPunct("||"))
		{
			left = new PgBinary("or", left, And());
		}

		return left;
	}

	private PgExpr And()
	{
		PgExpr left = Not();

		while (AcceptWord("and") || mysql && AcceptPunct("&&"))
		{
			left = new PgBinary("and", left, Not());
		}

		return left;
	}

	private PgExpr Not()
	{
		// NOT recurses, so NOT NOT x nests two negations; it binds looser than comparisons, so NOT
		// a = b negates the comparison.
		return AcceptWord("not") ? new PgUnary("not", Not()) : IsTest();
	}

	private PgExpr IsTest()
	{
		PgExpr operand = Comparison();

		while (true)
		{
			// ISNULL and NOTNULL are postfix forms of IS [NOT] NULL, and the loop allows chained
			// tests such as x IS NULL IS FALSE.
			if (AcceptWord("isnull"))
			{
				operand = new PgIs(operand, "null", false);
			}
			else if (AcceptWord("notnull"))
			{
				operand = new PgIs(operand, "null", true);
			}
			else if (AcceptWord("is"))
			{
				bool negated = AcceptWord("not");

				// IS [NOT] DISTINCT FROM reads its right side at the comparison level; negated
				// means IS NOT DISTINCT FROM.
				if (AcceptWords("distinct", "from"))
				{
					operand = new PgIsDistinct(operand, Comparison(), negated);
				}
				else if (sqlite && !IsWord("null") && !IsWord("true") && !IsWord("false") && !IsWord("unknown"))
				{
					// SQLite's IS compares values, the same as PostgreSQL's IS NOT DISTINCT FROM.
					operand = new PgIsDistinct(operand, Comparison(), !negated);
				}
				else
				{
					string test = Next().Value;

					if (test is not ("null" or "true" or "false" or "unknown"))
					{
						throw Error("IS " + test.ToUpperInvariant());
					}

					operand = new PgIs(operand, test, negated);
				}
			}
			else
			{
				return operand;
			}
		}
	}

	private static readonly HashSet<string> ComparisonOps = new(StringComparer.Ordinal)
		{"=", "==", "<>", "!=", "<", ">", "<=", ">="};

	private PgExpr Comparison()
	{
		PgExpr left = Pattern();

		// Comparisons are left-associative in this loop, so a < b = c parses as (a < b) = c.
		while (Peek().Kind == TokenKind.Operator && (ComparisonOps.Contains(Peek().Text) || mysql && Peek().Text == "<=>"))
		{
			string op = Next().Text;

			if (op == "<=>")
			{
				// MySQL's null-safe equals.
				left = new PgIsDistinct(left, Pattern(), true);
				continue;
			}

			if (op == "!=")
			{
				op = "<>";
			}
			else if (op == "==")
			{
				op = "=";
			}

			// A quantifier after the operator takes a parenthesised query or array expression;
			// SOME is stored as any.
			if (IsWord("any") || IsWord("all") || IsWord("some"))
			{
				string quantifier = Next().Value == "all" ? "all" : "any";
				ExpectPunct("(");

				if (IsWord("select") || IsWord("with"))
				{
					PgQuery query = Query();
					ExpectPunct(")");
					left = new PgQuantified(left, op, quantifier, null, query);
				}
				else
				{
					PgExpr array = Expr();
					ExpectPunct(")");
					left = new PgQuantified(left, op, quantifier, array, null);
				}
			}
			else
			{
				left = new PgBinary(op, left, Pattern());
			}
		}

		return left;
	}

	/// <summary>IN, BETWEEN and the pattern matches, at the level where IN (list) and BETWEEN sit in PostgreSQL.</summary>
	private PgExpr Pattern()
	{
		PgExpr operand = Other();

		while (true)
		{
			// mark lets a consumed NOT be handed back when no pattern keyword follows, leaving NOT
			// for the caller.
			int mark = pos;
			bool negated = AcceptWord("not");

			if (AcceptWord("like") || AcceptWord("ilike"))
			{
				// Peek(-1) is the keyword just accepted, so kind is like or ilike.
				string kind = Peek(-1).Value;
				PgExpr pattern = Other();
				PgExpr escape = AcceptWord("escape") ? Other() : null;
				operand = new PgLike(operand, kind, pattern, escape, negated);
			}
			else if (sqlite && (AcceptWord("glob") || AcceptWord("regexp")))
			{
				string kind = Peek(-1).Value;
				operand = new PgLike(operand, kind, Other(), null, negated);
			}
			else if (mysql && (AcceptWord("regexp") || AcceptWord("rlike")))
			{
				operand = new PgLike(operand, "regexp", Other(), null, negated);
			}
			else if (AcceptWords("similar", "to"))
			{
				PgExpr pattern = Other();
				PgExpr escape = AcceptWord("escape") ? Other() : null;
				operand = new PgLike(operand, "similar", pattern, escape, negated);
			}
			else if (AcceptWord("between"))
			{
				AcceptWord("symmetric");
				// BETWEEN bounds are read at the Other level, tighter than AND, so the AND between
				// them is not taken as a logical operator; SYMMETRIC is accepted and not recorded.
				PgExpr from = Other();
				ExpectWord("and");
				operand = new PgBetween(operand, from, Other(), negated);
			}
			else if (AcceptWord("in"))
			{
				ExpectPunct("(");

				if (IsWord("select") || IsWord("with") || IsWord("values"))
				{
					PgQuery query = Query();
					ExpectPunct(")");
					operand = new PgInQuery(operand, query, negated);
				}
				else
				{
					List<PgExpr> items = ExprList();
					ExpectPunct(")");
					operand = new PgInList(operand, items, negated);
				}
			}
			else
			{
				pos = mark;
				return operand;
			}
		}
	}

	/// <summary>The other PostgreSQL operators, which bind tighter than comparison.</summary>
	private PgExpr Other()
	{
		PgExpr left = Additive();

		// In MySQL the loop stops at || and &&, which Or and And read as logical operators.
		while (Peek().Kind == TokenKind.Operator && OtherOps.Contains(Peek().Text) && (!mysql ||
			Peek().Text is not ("||" or "&&")))
		{
			// The ~~ family becomes LIKE or ILIKE and the ~ family becomes regular-expression
			// matches, with the ! forms negated; every other operator stays a binary node.
			string op = Next().Text;
			PgExpr right = Additive();

			// The LIKE and regular expression operators become pattern matches.
			left = op switch
			{
				"~~" => new PgLike(left, "like", right, null, false),
				"!~~" => new PgLike(left, "like", right, null, true),
				"~~*" => new PgLike(left, "ilike", right, null, false),
				"!~~*" => new PgLike(left, "ilike", right, null, true),
				"~" or "~*" => new PgLike(left, op, right, null, false),
				"!~" => new PgLike(left, "~", right, null, true),
				"!~*" => new PgLike(left, "~*", right, null, true),
				_ => new PgBinary(op, left, right)
			};
		}

		return left;
	}

	private PgExpr Additive()
	{
		PgExpr left = Multiplicative();

		while (IsPunct("+") || IsPunct("-"))
		{
			// Left-associative: a - b + c is (a - b) + c.
			left = new PgBinary(Next().Text, left, Multiplicative());
		}

		return left;
	}

	private PgExpr Multiplicative()
	{
		PgExpr left = Power();

		while (IsPunct("*") || IsPunct("/") || IsPunct("%") || mysql && (IsWord("div") || IsWord("mod")))
		{
			// MySQL's MOD keyword is stored as %, while DIV keeps its own name.
			string text = Next().Value;
			string op = text switch
			{
				"div" => "div",
				"mod" => "%",
				_ => text
			};

			left = new PgBinary(op, left, Power());
		}

		return left;
	}

	private PgExpr Power()
	{
		PgExpr left = Unary();

		while (IsPunct("^"))
		{
			pos++;
			// In MySQL ^ is bitwise XOR, stored under PostgreSQL's XOR operator #; in other
			// dialects it is exponentiation. Both are left-associative here.
			left = new PgBinary(mysql ? "#" : "^", left, Unary());
		}

		return left;
	}

	private PgExpr Unary()
	{
		// MySQL's ! is logical NOT but binds at the unary level, unlike the NOT keyword.
		if (mysql && IsPunct("!"))
		{
			pos++;
			return new PgUnary("not", Unary());
		}

		if (IsPunct("-") || IsPunct("+") || IsPunct("~"))
		{
			string op = Next().Text;
			PgExpr operand = Unary();

			// Keep negative literals as literals rather than negations, to match PostgreSQL's numeric types.
			if (op == "-" && operand is PgLiteral {Kind: LiteralKind.Number} number)
			{
				// Example: -5 becomes the literal -5, and -(-5), whose operand is the literal -5,
				// becomes the literal 5.
				return new PgLiteral(LiteralKind.Number, number.Value.StartsWith('-') ? number.Value[1..] : "-" + number.Value);
			}

			return new PgUnary(op, operand);
		}

		return Postfix(Primary());
	}

	/// <summary>
	/// Postfix forms repeat in any order, as in a[1]::text COLLATE c; AT TIME ZONE reads its zone
	/// at the unary level, and a collation name keeps its dots.
	/// </summary>
	private PgExpr Postfix(PgExpr e)
	{
		while (true)
		{
			if (AcceptPunct("::"))
			{
				e = new PgCast(e, TypeName());
			}
			else if (IsPunct("["))
			{
				pos++;
				PgExpr index = Expr();

				if (AcceptPunct(":"))
				{
					// Array slices cannot be mapped to T-SQL.
					Expr();
					ExpectPunct("]");
					throw Error("array slice");
				}

				ExpectPunct("]");
				e = new PgSubscript(e, index);
			}
			else if (IsPunct(".") && e is PgSubscript or PgCall &&
				(Peek(1).Kind == TokenKind.Word || Peek(1).Kind == TokenKind.QuotedIdent))
			{
				// A field of a function result or an array element, not a field access TSQL can express.
				throw Error("field selection from an expression");
			}
			else if (AcceptWords("at", "time", "zone"))
			{
				e = new PgAtTimeZone(e, Unary());
			}
			else if (AcceptWord("collate"))
			{
				e = new PgCollate(e, QualifiedName().Parts.Aggregate((a, b) => a + "." + b));
			}
			else
			{
				return e;
			}
		}
	}

	/// <summary>A type name as written: numeric(5,2), character varying(10), timestamp with time zone, ...</summary>
	private string TypeName()
	{
		var parts = new List<string>();
		Token first = Peek();

		// A quoted type keeps its token text, quotes included, where Identifier would give the
		// value.
		if (first.Kind == TokenKind.QuotedIdent)
		{
			parts.Add(first.Text);
			pos++;
		}
		else
		{
			parts.Add(Identifier());
		}

		string head = parts[0];

		// Two-word type heads are joined into one name; MySQL's SIGNED and UNSIGNED drop a
		// following INT or INTEGER.
		if (head == "double" && AcceptWord("precision"))
		{
			parts[0] = "double precision";
		}
		else if ((head == "character" || head == "char" || head == "bit") && AcceptWord("varying"))
		{
			parts[0] = head + " varying";
		}
		else if (mysql && (head == "signed" || head == "unsigned"))
		{
			_ = AcceptWord("integer") || AcceptWord("int");
		}

		while (IsPunct(".") && (Peek(1).Kind == TokenKind.Word || Peek(1).Kind == TokenKind.QuotedIdent))
		{
			pos++;
			parts.Add(Peek().Kind == TokenKind.QuotedIdent ? Next().Text : Identifier());
		}

		string type = string.Join('.', parts);

		if (IsPunct("("))
		{
			pos++;
			var arguments = new List<string>();

			// Modifiers are kept as token text and joined with commas, so numeric(5, 2) becomes
			// numeric(5,2); each modifier must be a single token.
			do
			{
				arguments.Add(Next().Text);
			} while (AcceptPunct(","));

			ExpectPunct(")");
			type += "(" + string.Join(",", arguments) + ")";
		}

		if (mysql && (AcceptWord("charset") || AcceptWords("character", "set")))
		{
			Identifier();
		}

		if (AcceptWords("with", "time", "zone"))
		{
			type += " with time zone";
		}
		else if (AcceptWords("without", "time", "zone"))
		{
			type += " without time zone";
		}

		// Array types are written with brackets after.
		while (IsPunct("[") && IsPunct("]", 1))
		{
			// Example: text[][] appends two pairs of brackets; a bracket that holds a size is left
			// for the caller.
			pos += 2;
			type += "[]";
		}

		return type;
	}

	// The operators PostgreSQL defines besides the usual comparisons.
	private static readonly HashSet<string> OtherOps = new(StringComparer.Ordinal)
	{
		"||", "->", "->>", "#>", "#>>", "@>", "<@", "~", "~*", "!~", "!~*", "~~", "~~*", "!~~", "!~~*",
		"&&", "<<", ">>", "?", "?|", "?&", "@@", "&", "|", "#"
	};

	// Keywords that come before a string and make it into a typed literal.
	private static readonly HashSet<string> TypedLiteralTypes = new(StringComparer.Ordinal)
	{
		"interval", "date", "timestamp", "timestamptz", "time", "timetz", "json", "jsonb",
		"uuid", "numeric", "boolean"
	};

	// The units of MySQL's INTERVAL, each with the parts its value is written in.
	private static readonly Dictionary<string, string[]> MySqlIntervalUnits = new(StringComparer.Ordinal)
	{
		["microsecond"] = ["microsecond"],
		["second"] = ["second"],
		["minute"] = ["minute"],
		["hour"] = ["hour"],
		["day"] = ["day"],
		["week"] = ["week"],
		["month"] = ["month"],
		["quarter"] = ["quarter"],
		["year"] = ["year"],
		["second_microsecond"] = ["second", "microsecond"],
		["minute_microsecond"] = ["minute", "second", "microsecond"],
		["minute_second"] = ["minute", "second"],
		["hour_microsecond"] = ["hour", "minute", "second", "microsecond"],
		["hour_second"] = ["hour", "minute", "second"],
		["hour_minute"] = ["hour", "minute"],
		["day_microsecond"] = ["day", "hour", "minute", "second", "microsecond"],
		["day_second"] = ["day", "hour", "minute", "second"],
		["day_minute"] = ["day", "hour", "minute"],
		["day_hour"] = ["day", "hour"],
		["year_month"] = ["year", "month"]
	};

	/// <summary>
	/// Dispatches on token kind: words go to WordPrimary and quoted identifiers straight to
	/// NameOrCall.
	/// </summary>
	private PgExpr Primary()
	{
		Token token = Peek();

		switch (token.Kind)
		{
			case TokenKind.Number:
				pos++;
				return new PgLiteral(LiteralKind.Number, token.Text);

			case TokenKind.String:
				// MySQL's hexadecimal string constants are values, not text.
				if (mysql && token.Text.StartsWith("x'", StringComparison.Ordinal))
				{
					pos++;
					return new PgTypedLiteral("bytea", "\\x" + token.Value.ToLowerInvariant());
				}

				pos++;
				return new PgLiteral(LiteralKind.String, token.Value);

			case TokenKind.Param:
				pos++;
				// A parameter such as $2 becomes PgParam(2), parsed from the text after its first
				// character.
				return new PgParam(int.Parse(token.Text[1..], CultureInfo.InvariantCulture));

			case TokenKind.Punct when token.Text == "(":
			{
				pos++;

				// A parenthesis starts a scalar subquery, a row constructor when a comma follows
				// the first expression, or a grouping.
				if (IsWord("select") || IsWord("with") || IsWord("values"))
				{
					PgQuery subquery = Query();
					ExpectPunct(")");
					return new PgSubquery(subquery);
				}

				PgExpr first = Expr();

				if (AcceptPunct(","))
				{
					var items = new List<PgExpr> {first};
					items.AddRange(ExprList());
					ExpectPunct(")");
					return new PgRow(items);
				}

				ExpectPunct(")");

				// Parentheses around a compound expression are kept as a call named "(".
				if (first is not (PgName or PgLiteral or PgParam or PgCall))
				{
					return new PgCall(new PgName(["("]), [first]);
				}

				return first;
			}

			case TokenKind.Operator when token.Text == "*":
				pos++;
				return new PgStar(null);

			case TokenKind.Word:
				return WordPrimary(token);

			case TokenKind.QuotedIdent:
				return NameOrCall();
		}

		throw Error("unexpected token");
	}

	private PgExpr WordPrimary(Token t)
	{
		switch (t.Value)
		{
			case "null":
				pos++;
				return new PgLiteral(LiteralKind.Null, "null");
			case "true":
				pos++;
				return new PgLiteral(LiteralKind.True, "true");
			case "false":
				pos++;
				return new PgLiteral(LiteralKind.False, "false");
			case "default":
				pos++;
				return new PgLiteral(LiteralKind.Default, "default");

			case "case":
				return Case();

			case "interval":
				// When the MySQL INTERVAL amount-unit form does not apply, control continues to
				// the typed-literal and name checks below.
				if (mysql)
				{
					PgExpr literal = MySqlInterval();
					if (literal != null)
					{
						return literal;
					}
				}

				break;

			// CONVERT(x, type) becomes a cast; CONVERT(x USING charset) returns x with the
			// character set dropped.
			case "convert" when mysql && IsPunct("(", 1):
			{
				pos += 2;
				PgExpr value = Expr();
				if (AcceptPunct(","))
				{
					string type = TypeName();
					ExpectPunct(")");
					return new PgCast(value, type);
				}

				ExpectWord("using");
				Identifier();
				ExpectPunct(")");
				return value;
			}

			case "cast":
			{
				pos++;
				ExpectPunct("(");
				PgExpr operand = Expr();
				ExpectWord("as");
				string type = TypeName();
				ExpectPunct(")");
				return new PgCast(operand, type);
			}

			case "exists":
			{
				pos++;
				ExpectPunct("(");
				PgQuery query = Query();
				ExpectPunct(")");
				return new PgExists(query);
			}

			case "array":
			{
				pos++;

				if (AcceptPunct("["))
				{
					List<PgExpr> items = IsPunct("]") ? [] : ExprList();
					ExpectPunct("]");
					return new PgArray(items);
				}

				// ARRAY (subquery)
				ExpectPunct("(");
				PgQuery subquery = Query();
				ExpectPunct(")");
				// ARRAY(subquery) is kept as a call named array over a subquery expression.
				return new PgCall(new PgName(["array"]), [new PgSubquery(subquery)]);
			}

			case "row" when IsPunct("(", 1):
			{
				pos += 2;
				List<PgExpr> items = IsPunct(")") ? [] : ExprList();
				ExpectPunct(")");
				return new PgRow(items);
			}

			case "extract" when IsPunct("(", 1):
			{
				pos += 2;
				// The field may be written as a word or a string.
				string field = Peek().Kind == TokenKind.String ? Next().Value : Next().Value;
				ExpectWord("from");
				PgExpr source = Expr();
				ExpectPunct(")");
				return new PgExtract(field.ToLowerInvariant(), source);
			}

			case "position" when IsPunct("(", 1):
			{
				pos += 2;
				// The needle is read at the Other level so its IN is not taken as an IN-list test;
				// the result is strpos with haystack first, so POSITION('a' IN s) becomes
				// strpos(s, 'a').
				PgExpr needle = Other();
				ExpectWord("in");
				PgExpr haystack = Expr();
				ExpectPunct(")");
				return new PgCall(new PgName(["strpos"]), [haystack, needle]);
			}

			case "substring" when IsPunct("(", 1):
			{
				int start = pos;
				pos += 2;
				PgExpr source = Expr();

				// SUBSTRING(x FROM i [FOR n]) becomes substring(x, i[, n]) and SUBSTRING(x FOR n)
				// gets a start of 1; any other form rewinds to start and is read as an ordinary
				// call.
				if (AcceptWord("from"))
				{
					PgExpr from = Expr();
					var arguments = new List<PgExpr> {source, from};

					if (AcceptWord("for"))
					{
						arguments.Add(Expr());
					}

					ExpectPunct(")");
					return new PgCall(new PgName(["substring"]), arguments);
				}

				if (AcceptWord("for"))
				{
					PgExpr length = Expr();
					ExpectPunct(")");
					return new PgCall(new PgName(["substring"]),
						[source, new PgLiteral(LiteralKind.Number, "1"), length]);
				}

				// Plain substring(x, i, n) or substring(x, pattern), which is not a keyword form.
				pos = start;
				return NameOrCall();
			}

			case "trim" when IsPunct("(", 1):
			{
				pos += 2;
				// Example: TRIM(LEADING 'x' FROM s) becomes ltrim(s, 'x'), TRIM(s) becomes
				// btrim(s), and TRIM(BOTH FROM s) becomes btrim(s).
				string how = "both";

				if (IsWord("both") || IsWord("leading") || IsWord("trailing"))
				{
					how = Next().Value;
				}

				PgExpr trimChars = null;

				// LEADING|TRAILING comes before FROM, and the single-argument form has no FROM at all.
				PgExpr subject;
				if (AcceptWord("from"))
				{
					subject = Expr();
				}
				else
				{
					PgExpr first = Expr();
					if (AcceptWord("from"))
					{
						trimChars = first;
						subject = Expr();
					}
					else if (AcceptPunct(","))
					{
						// SQLite's alternative two-argument form, which names the subject first.
						subject = first;
						trimChars = Expr();
					}
					else
					{
						subject = first;
					}
				}

				ExpectPunct(")");

				string name = how switch
				{
					"leading" => "ltrim",
					"trailing" => "rtrim",
					_ => "btrim"
				};

				return new PgCall(new PgName([name]), trimChars != null ? [subject, trimChars] : [subject]);
			}

			// Functions that SQL writes without parentheses.
			case "current_schema" or "user" when !IsPunct("(", 1):
			case "current_timestamp" or "localtimestamp" or "current_date" or "current_time" or "localtime" or
				"current_user" or "session_user" or "current_role" or "current_catalog":
			{
				pos++;

				// CURRENT_SCHEMA and USER are niladic only without a following parenthesis; the
				// others are read as niladic even when one follows. A precision such as
				// CURRENT_TIMESTAMP(3) is read and discarded, and MySQL's empty () is consumed.
				if (mysql && IsPunct("(") && IsPunct(")", 1))
				{
					pos += 2;
				}
				else if (IsPunct("(") && t.Value is "current_timestamp" or "localtimestamp" or "current_time" or "localtime")
				{
					pos++;
					Next();
					ExpectPunct(")");
				}

				return new PgCall(new PgName([t.Value]), []) {StarArg = false};
			}
		}

		// A typed literal: INTERVAL '1 day', DATE '2024-01-01', 'x'::date handled elsewhere.
		if (TypedLiteralTypes.Contains(t.Value) && Peek(1).Kind == TokenKind.String)
		{
			// The type keyword is skipped and the string's value becomes the text of the typed
			// literal.
			pos++;
			return new PgTypedLiteral(t.Value, Next().Value);
		}

		// A lookahead of four covers TIMESTAMP WITH TIME ZONE 'value': tokens one to three are the
		// modifier words and token four is the string, which TypeName leaves as the next token.
		if (t.Value is "timestamp" or "time" && (IsWord("with", 1) || IsWord("without", 1)) && Peek(4).Kind == TokenKind.String)
		{
			return new PgTypedLiteral(TypeName(), Next().Value);
		}

		// DOUBLE PRECISION 'value' becomes a cast of the string.
		if (t.Value == "double" && IsWord("precision", 1) && Peek(2).Kind == TokenKind.String)
		{
			pos += 2;
			return new PgCast(new PgLiteral(LiteralKind.String, Next().Value), "double precision");
		}

		return NameOrCall();
	}

	/// <summary>
	/// An operand before WHEN makes the simple form; without one each WHEN expression is a
	/// condition, and a missing ELSE leaves else_ null.
	/// </summary>
	private PgExpr Case()
	{
		ExpectWord("case");
		PgExpr operand = IsWord("when") ? null : Expr();
		var whens = new List<(PgExpr, PgExpr)>();

		while (AcceptWord("when"))
		{
			PgExpr condition = Expr();
			ExpectWord("then");
			whens.Add((condition, Expr()));
		}

		PgExpr else_ = AcceptWord("else") ? Expr() : null;
		ExpectWord("end");
		return new PgCase(operand, whens, else_);
	}

	/// <summary>
	/// Reads a dotted name: a dot then * gives a qualified star such as t.*, a dot then anything
	/// other than a name ends the name, and a following ( makes it a call.
	/// </summary>
	private PgExpr NameOrCall()
	{
		var parts = new List<string> {Identifier()};

		while (IsPunct("."))
		{
			if (IsPunct("*", 1))
			{
				pos += 2;
				return new PgStar(new PgName(parts));
			}

			if (Peek(1).Kind != TokenKind.Word && Peek(1).Kind != TokenKind.QuotedIdent)
			{
				break;
			}

			pos++;
			parts.Add(Identifier());
		}

		var name = new PgName(parts);

		if (!IsPunct("("))
		{
			return name;
		}

		return CallAfterName(name);
	}

	/// <summary>
	/// A lone * sets StarArg with no arguments, as in count(*). Otherwise DISTINCT, ALL and
	/// VARIADIC are accepted before the first argument, and each argument records its name or null
	/// so that ArgNames lines up with the arguments by index.
	/// </summary>
	private PgExpr CallAfterName(PgName name)
	{
		ExpectPunct("(");

		var arguments = new List<PgExpr>();
		var argumentNames = new List<string>();
		bool distinct = false;
		bool star = false;
		List<PgOrder> aggregateOrder = [];

		if (AcceptPunct("*"))
		{
			star = true;
		}
		else if (!IsPunct(")"))
		{
			distinct = AcceptWord("distinct");
			AcceptWord("all");
			AcceptWord("variadic");

			do
			{
				// Named arguments: name => value or name := value.
				if ((Peek().Kind == TokenKind.Word || Peek().Kind == TokenKind.QuotedIdent) &&
					(IsPunct("=>", 1) || IsPunct(":=", 1)))
				{
					argumentNames.Add(Identifier());
					// Skips the => or := after the argument name.
					pos++;
				}
				else
				{
					argumentNames.Add(null);
				}

				arguments.Add(Expr());
			} while (AcceptPunct(","));

			if (AcceptWords("order", "by"))
			{
				aggregateOrder = OrderList();
			}

			// A MySQL SEPARATOR clause, as in GROUP_CONCAT, is stored as a last argument named
			// separator.
			if (mysql && AcceptWord("separator"))
			{
				argumentNames.Add("separator");
				arguments.Add(Expr());
			}
		}

		ExpectPunct(")");

		// WITHIN GROUP is a separate position from the aggregate's own arguments.
		if (AcceptWords("within", "group"))
		{
			// The ORDER BY inside WITHIN GROUP replaces any ORDER BY read among the arguments.
			ExpectPunct("(");
			ExpectWords("order", "by");
			aggregateOrder = OrderList();
			ExpectPunct(")");
		}

		PgExpr filter = null;

		if (AcceptWord("filter"))
		{
			ExpectPunct("(");
			ExpectWord("where");
			filter = Expr();
			ExpectPunct(")");
		}

		PgWindow window = null;

		// An inline window reads PARTITION BY and ORDER BY, and a ROWS, RANGE or GROUPS frame is
		// kept as its source text.
		if (AcceptWord("over"))
		{
			// Named windows are not supported.
			if (!IsPunct("("))
			{
				throw Error("named window");
			}

			pos++;
			var partitionBy = new List<PgExpr>();
			var orderBy = new List<PgOrder>();
			string frame = null;

			if (AcceptWords("partition", "by"))
			{
				partitionBy = ExprList();
			}

			if (AcceptWords("order", "by"))
			{
				orderBy = OrderList();
			}

			if (IsWord("rows") || IsWord("range") || IsWord("groups"))
			{
				int frameStart = pos;
				int depth = 0;

				// Consumes frame tokens until the ) that closes OVER at depth zero, so a
				// parenthesised expression inside the frame does not end it early.
				while (!AtEnd && (depth != 0 || !IsPunct(")")))
				{
					Token t = Next();

					if (t.IsPunct("("))
					{
						depth++;
					}
					else if (t.IsPunct(")"))
					{
						depth--;
					}
				}

				frame = SourceFrom(frameStart);
			}

			ExpectPunct(")");
			window = new PgWindow(partitionBy, orderBy, frame);
		}

		return new PgCall(name, arguments)
		{
			Distinct = distinct,
			StarArg = star,
			OrderBy = aggregateOrder,
			Filter = filter,
			Over = window,
			ArgNames = argumentNames
		};
	}

	/// <summary>
	/// Unlike AcceptWords, this consumes word by word and throws at the first mismatch.
	/// </summary>
	private void ExpectWords(params string[] words)
	{
		foreach (string word in words)
		{
			ExpectWord(word);
		}
	}

	// ---------------------------------------------------------------------
	// SQLite CREATE TRIGGER and CREATE VIEW
	// ---------------------------------------------------------------------

	public SqliteTriggerDef SqliteTrigger()
	{
		// Reads CREATE [TEMP] TRIGGER [IF NOT EXISTS] name, timing, event [OF columns] ON table
		// [FOR EACH ROW] [WHEN cond] BEGIN ... END, keeping only the last part of the trigger
		// name.
		ExpectWord("create");
		_ = AcceptWord("temp") || AcceptWord("temporary");
		ExpectWord("trigger");
		AcceptWords("if", "not", "exists");

		string name = QualifiedName().Last;

		// BEFORE is the default timing.
		string timing = "BEFORE";

		if (AcceptWords("instead", "of"))
		{
			timing = "INSTEAD OF";
		}
		else if (AcceptWord("after"))
		{
			timing = "AFTER";
		}
		else
		{
			AcceptWord("before");
		}

		// The event word is taken as written and upper-cased; only UPDATE may be followed by OF
		// and a column list.
		string triggerEvent = Next().Value.ToUpperInvariant();

		var columns = new List<string>();

		if (triggerEvent == "UPDATE" && AcceptWord("of"))
		{
			do
			{
				columns.Add(Identifier());
			} while (AcceptPunct(","));
		}

		ExpectWord("on");
		PgName table = QualifiedName();
		AcceptWords("for", "each", "row");
		PgExpr when = AcceptWord("when") ? Expr() : null;

		ExpectWord("begin");
		// The body ends only at an END followed by a semicolon or the end of input; that END is
		// consumed and anything after it is left unread.
		List<PgStatement> body = StatementsUntil(() => IsWord("end") && (IsPunct(";", 1) || Peek(1).Kind == TokenKind.End));

		ExpectWord("end");
		return new SqliteTriggerDef(name, timing, triggerEvent, columns, table, when, body);
	}

	public (string Name, IReadOnlyList<string> Columns, PgQuery Query) SqliteView()
	{
		// Reads CREATE [TEMP] VIEW [IF NOT EXISTS] name [(columns)] AS query; QueryOnly requires
		// the query to end the input.
		ExpectWord("create");
		_ = AcceptWord("temp") || AcceptWord("temporary");
		ExpectWord("view");
		AcceptWords("if", "not", "exists");

		string name = QualifiedName().Last;
		List<string> columns = IsPunct("(") ? NameList() : [];
		ExpectWord("as");

		return (name, columns, QueryOnly());
	}

	// ---------------------------------------------------------------------
	// MySQL CREATE VIEW
	// ---------------------------------------------------------------------

	public MySqlViewDef MySqlView()
	{
		ExpectWord("create");
		AcceptWords("or", "replace");

		// Attributes between CREATE [OR REPLACE] and VIEW are skipped: ALGORITHM = x, DEFINER =
		// everything up to SQL or VIEW, and SQL SECURITY x; any other word is an error.
		while (!AtEnd && !IsWord("view"))
		{
			if (AcceptWord("algorithm"))
			{
				ExpectPunct("=");
				Next();
			}
			else if (AcceptWord("definer"))
			{
				ExpectPunct("=");

				while (!AtEnd && !IsWord("sql") && !IsWord("view"))
				{
					Next();
				}
			}
			else if (AcceptWords("sql", "security"))
			{
				Next();
			}
			else
			{
				throw Error("expected VIEW");
			}
		}

		ExpectWord("view");
		string name = QualifiedName().Last;
		List<string> columns = IsPunct("(") ? NameList() : [];
		ExpectWord("as");
		PgQuery query = Query();

		string check = null;

		if (AcceptWord("with"))
		{
			// WITH CHECK OPTION defaults to CASCADED, LOCAL is kept, and an explicit CASCADED word
			// is consumed.
			check = AcceptWord("local") ? "LOCAL" : "CASCADED";
			AcceptWord("cascaded");
			ExpectWords("check", "option");
		}

		AcceptPunct(";");

		if (!AtEnd)
		{
			throw Error("unexpected text after the view");
		}

		return new MySqlViewDef(name, columns, query, check);
	}

	private PgExpr MySqlInterval()
	{
		// Tries the MySQL form INTERVAL amount unit, with the amount read at the additive level
		// and a known unit word after it. On any failure pos returns to the INTERVAL token and
		// null is returned for WordPrimary to try other readings; a null from IntervalValue is
		// thrown and caught here to take the same path.
		int mark = pos;
		pos++;

		try
		{
			PgExpr amount = Additive();

			if (Peek().Kind == TokenKind.Word && MySqlIntervalUnits.TryGetValue(Peek().Value, out string[] units))
			{
				pos++;
				return IntervalValue(amount, units) ?? throw Error("INTERVAL value");
			}
		}
		catch (PgParseException)
		{
		}

		pos = mark;
		return null;
	}

	private static PgExpr IntervalValue(PgExpr amount, string[] units)
	{
		string literalAmount = amount is PgLiteral { Kind: LiteralKind.Number or LiteralKind.String } literal
			? literal.Value.Trim() : null;

		if (units.Length == 1)
		{
			bool quarter = units[0] == "quarter";

			// Example: INTERVAL 2 QUARTER gives interval '6 month' and INTERVAL 5 DAY gives
			// interval '5 day'.
			if (literalAmount != null && decimal.TryParse(literalAmount, NumberStyles.Number,
				CultureInfo.InvariantCulture, out decimal numericAmount))
			{
				return new PgTypedLiteral("interval", quarter
					? (numericAmount * 3).ToString(CultureInfo.InvariantCulture) + " month"
					: literalAmount + " " + units[0]);
			}

			// A non-literal amount x gives x * interval '1 day', with a compound amount first
			// wrapped in a call named "(" to keep its grouping.
			PgExpr expression = amount is PgName or PgLiteral or PgParam or PgCall ? amount : new PgCall(new PgName(["("]), [amount]);
			return new PgBinary("*", expression, new PgTypedLiteral("interval", quarter ? "3 month" : "1 " + units[0]));
		}

		if (literalAmount == null)
		{
			return null;
		}

		// Compound units take the digit groups of the literal and align them with the last units.
		// Example: '5:30' with HOUR_SECOND gives groups 5 and 30, matched to minute and second, so
		// interval '5 minute 30 second'; a leading minus goes on every part. No digits, or more
		// groups than units, returns null.
		bool negative = literalAmount.StartsWith('-');
		var values = System.Text.RegularExpressions.Regex.Matches(literalAmount, @"\d+")
			.Select(m => m.Value).ToList();

		if (values.Count == 0 || values.Count > units.Length)
		{
			return null;
		}

		var parts = values.Select((value, i) => (negative ? "-" : string.Empty) + value + " " + units[units.Length - values.Count + i]);
		return new PgTypedLiteral("interval", string.Join(' ', parts));
	}

	// ---------------------------------------------------------------------
	// CREATE FUNCTION ... header
	// ---------------------------------------------------------------------

	public RoutineHeader RoutineHeader()
	{
		// Reads CREATE [OR REPLACE] FUNCTION or PROCEDURE name(arguments), then the clauses after
		// it in any order until the input ends.
		ExpectWord("create");
		AcceptWords("or", "replace");
		bool procedure = AcceptWord("procedure");

		if (!procedure)
		{
			ExpectWord("function");
		}

		PgName name = QualifiedName();
		ExpectPunct("(");

		var arguments = new List<RoutineArg>();

		while (!IsPunct(")"))
		{
			string mode = "in";
			if (IsWord("in") || IsWord("out") || IsWord("inout") || IsWord("variadic"))
			{
				mode = Next().Value;
			}

			string argName = null;
			// A type written as two words looks like NAME TYPE, so it is not read as a name.
			bool typeLeadsArgument = IsWord("double") && IsWord("precision", 1) ||
				(IsWord("character") || IsWord("bit") || IsWord("char")) && IsWord("varying", 1) ||
				(IsWord("timestamp") || IsWord("time")) && (IsWord("with", 1) || IsWord("without", 1));

			// Example: a integer gives name a and type integer, while integer alone, followed by a
			// comma or ), is a type with no name.
			if (!typeLeadsArgument && Peek(1).Kind is TokenKind.Word or TokenKind.QuotedIdent && !IsWord("default", 1))
			{
				argName = Identifier();
			}

			string type = TypeName();

			PgExpr defaultValue = null;
			// A default comes after DEFAULT or =.
			if (AcceptWord("default") || AcceptPunct("="))
			{
				defaultValue = Expr();
			}

			arguments.Add(new RoutineArg(mode, argName, type, defaultValue));

			if (!AcceptPunct(","))
			{
				break;
			}
		}

		ExpectPunct(")");

		string returns = null;
		bool setOf = false;
		var table = new List<(string Name, string Type)>();
		string language = "sql";
		string body = null;

		// RETURNS TABLE collects column names and types, and RETURNS [SETOF] type keeps one type.
		// LANGUAGE accepts a word or a string and defaults to sql. Any other token is skipped one
		// at a time.
		while (!AtEnd)
		{
			if (AcceptWord("returns"))
			{
				if (AcceptWord("table"))
				{
					ExpectPunct("(");
					do
					{
						string columnName = Identifier();
						table.Add((columnName, TypeName()));
					} while (AcceptPunct(","));
					ExpectPunct(")");
				}
				else
				{
					setOf = AcceptWord("setof");
					returns = TypeName();
				}
			}
			else if (AcceptWord("language"))
			{
				language = Peek().Kind == TokenKind.String ? Next().Value.ToLowerInvariant() : Identifier();
			}
			else if (AcceptWord("as"))
			{
				// The body is the value of the token after AS, normally a string.
				body = Next().Value;

				// AS 'file', 'symbol' names a link symbol after the object file.
				if (AcceptPunct(","))
				{
					Next();
				}
			}
			else if (IsWord("begin") && IsWord("atomic", 1))
			{
				// BEGIN ATOMIC keeps the rest of the source text from BEGIN onward and ends clause
				// reading.
				body = text[Peek().Start..];
				break;
			}
			else
			{
				Next();
			}
		}

		// A header with neither AS nor BEGIN ATOMIC gets an empty body.
		return new RoutineHeader(name, procedure, arguments, returns, table, setOf, language, body ?? string.Empty);
	}
}
