/*
 * Internal enum naming seven token categories, from whitespace and comments to punctuation.
 */
using System;

namespace Lanrafen.Trek.Providers.Sqlite;

internal enum TokenKind
{
	Space,
	Comment,
	String,
	QuotedIdentifier,
	Word,
	Number,
	Punctuation
}
