namespace Lanrafen.Trek.Core.Import;

/// <summary>
/// A text edit to apply to a <c>.sql</c> source file. <see cref="Offset"/> is the offset
/// in the original (pre-edit) file; <see cref="Length"/> is the length of the replaced span;
/// <see cref="Replacement"/> is substituted for that span.
/// </summary>
public sealed record SqlTextEdit(int Offset, int Length, string Replacement);
