using Lanrafen.Trek.Core.Conversion;


namespace Lanrafen.Trek.Conversion.PgToTSql;

/// <summary>
/// A translator that can also turn one stored object into any number of intermediate stored
/// objects in the target dialect, besides the final code it writes.
/// </summary>
internal interface IIntermediateTranslator : ITranslator
{
    /// <summary>
    /// May return an empty list; each returned object is already named and written for the target
    /// dialect.
    /// </summary>
    IReadOnlyList<PortableCode> Intermediate(PortableCode code, IReadOnlyList<PortableCode> all);
}
