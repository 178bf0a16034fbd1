/*
 * Converts the first document of a YAML text into System.Text.Json nodes: mappings become objects,
 * sequences become arrays, and scalars become typed values. Plain scalars are tested for null,
 * boolean, integer and floating-point forms in that order before falling back to a string. Quoted
 * or block scalars stay strings.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using YamlDotNet.RepresentationModel;

namespace Lanrafen.Trek.Cli;

/// <summary>
/// Converts YAML to JSON nodes so project files can be read with the same code whatever format they use.
/// </summary>
public static class YamlJson
{
    public static JsonNode Parse(string yaml)
    {
        var stream = new YamlStream();
        stream.Load(new StringReader(yaml));
        // Later documents in the stream are ignored, and text with no document yields null.
        return stream.Documents.Count == 0 ? null : Convert(stream.Documents[0].RootNode);
    }

    /// <summary>
    /// Mapping keys are taken as scalar text, with a null key becoming an empty string; a
    /// non-scalar key fails the cast and throws.
    /// </summary>
    private static JsonNode Convert(YamlNode node) => node switch
    {
        YamlMappingNode mapping => new JsonObject(mapping.Children.Select(kv =>
            KeyValuePair.Create(((YamlScalarNode)kv.Key).Value ?? string.Empty, Convert(kv.Value)))),
        YamlSequenceNode sequence => new JsonArray(sequence.Children.Select(Convert).ToArray()),
        YamlScalarNode scalar => ConvertScalar(scalar),
        _ => null
    };

    private static JsonNode ConvertScalar(YamlScalarNode scalar)
    {
        var text = scalar.Value ?? string.Empty;

        // Quoted scalars stay text.
        if (scalar.Style != YamlDotNet.Core.ScalarStyle.Plain)
        {
            return JsonValue.Create(text);
        }

        switch (text)
        {
            case "~" or "null" or "Null" or "NULL" or "":
                return null;
            case "true" or "True" or "TRUE":
                return JsonValue.Create(true);
            case "false" or "False" or "FALSE":
                return JsonValue.Create(false);
        }

        // long is tried first, so '42' stays integral, while '1.5' or '1e3' fall through to
        // double.
        if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integer))
        {
            return JsonValue.Create(integer);
        }

        // The digit check keeps words that double.TryParse accepts, such as 'NaN' or 'Infinity',
        // as strings.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var floating) &&
            text.Any(char.IsDigit))
        {
            return JsonValue.Create(floating);
        }

        return JsonValue.Create(text);
    }
}
