using System.Text.Json.Nodes;

namespace Lanrafen.Trek.Core.Import;

/// <summary>Maps one imported connection to a config entry, adding any warnings to <paramref name="warnings"/>.</summary>
public delegate JsonObject ConnectionMapper(ConnectionToImport connection, List<string> warnings);
