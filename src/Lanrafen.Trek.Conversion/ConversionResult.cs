using Lanrafen.Trek.Core.Import;

namespace Lanrafen.Trek.Conversion;

/// <summary>
/// The full output of a Lanrafen Trek modernization run: the imported project
/// model, the conversion report, the conversion context, and any translated
/// code units.
/// </summary>
public sealed record ConversionResult(
    ImportedProject Project,
    string Report,
    ConversionContext Context,
    IReadOnlyList<TranslatedCode> Code);
