/*
 * Holds one shared System.Text.Json setup for archive data, indented camelCase output that leaves
 * out null properties, with thin wrappers for strings and streams.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MidaNex.Core.Archive;

public static class MidaNexJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
    /// <summary>
    /// Returns null when the JSON text is the literal null, while malformed input throws
    /// JsonException.
    /// </summary>
    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    public static T? Deserialize<T>(Stream stream) => JsonSerializer.Deserialize<T>(stream, Options);
}
