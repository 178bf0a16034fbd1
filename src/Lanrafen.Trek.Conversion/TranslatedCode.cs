/*
 * Immutable record of translated script text with its source, output folder, file name and issues.
 */
#nullable enable
using System.Collections.Generic;
using Lanrafen.Trek.Core.Conversion;

namespace Lanrafen.Trek.Conversion
{
    public sealed record TranslatedCode(
        PortableCode Source,
        string Folder,
        string FileName,
        string Script,
        IReadOnlyList<string> Issues);
}
