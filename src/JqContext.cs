using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegratedTestsTool.Console.Core;

/// <summary>
/// Provides JSON query helpers backed by Newtonsoft.Json, acting as a
/// lightweight jq-like API for test scripts.
/// </summary>
public sealed class JqContext
{
    private readonly JToken _root;

    /// <param name="json">A raw JSON string to parse and query against.</param>
    public JqContext(string json)
    {
        // An empty body becomes an empty object instead of throwing, so every path is treated as
        // absent.
        if (string.IsNullOrWhiteSpace(json))
        {
            _root = new JObject();
            return;
        }

        // Non-JSON bodies, such as HTML error pages, also become an empty object. getString then
        // throws KeyNotFoundException.
        try
        {
            _root = JToken.Parse(json);
        }
        catch (JsonException)
        {
            _root = new JObject();
        }
    }

    /// <summary>
    /// Returns the string value at the given JSON path, or <c>null</c> for a JSON null.
    /// </summary>
    /// <param name="path">A Newtonsoft.Json SelectToken path such as <c>"user.name"</c>.</param>
    /// <exception cref="KeyNotFoundException">Thrown when no token matches <paramref name="path"/>.</exception>
    public string? getString(string path)
    {
        // A missing path throws, while a JSON null returns null; this keeps "absent" and "null"
        // distinct.
        var token = _root.SelectToken(path) ?? throw new KeyNotFoundException(path);
        // A string token yields its raw value without quotes. Objects and arrays yield their JSON
        // text.
        return token.Type == JTokenType.Null ? null : token.ToString();
    }

    /// <summary>
    /// Returns all string values matching a JSON path expression as an array.
    /// Returns an empty array when no tokens match.
    /// </summary>
    public string[] getStringArray(string path)
    {
        var tokens = _root.SelectTokens(path).ToArray();
        if (tokens.Length == 0)
            return [];
        // A single array match is flattened, so "items" on [1,2] gives ["1","2"], the same as
        // "items[*]".
        if (tokens.Length == 1 && tokens[0] is JArray arr)
            return arr.Select(t => t.ToString()).ToArray();
        return tokens.Select(t => t.ToString()).ToArray();
    }

    /// <summary>
    /// Returns the integer value at the given JSON path, or <c>null</c> if absent.
    /// </summary>
    public int? getInt(string path)
    {
        var token = _root.SelectToken(path);
        // Unlike getString, a missing path returns null. A value that cannot convert to int throws
        // during conversion.
        return token?.Value<int>();
    }

    /// <summary>
    /// Returns the boolean value at the given JSON path, or <c>null</c> if absent.
    /// </summary>
    public bool? getBool(string path)
    {
        var token = _root.SelectToken(path);
        return token?.Value<bool>();
    }

    /// <summary>
    /// Returns the boolean value at the given JSON path.
    /// JSON null gives null.
    /// A token of any other type is converted with <see cref="JToken.Value{T}" />. No third option.
    /// Use this method to assert that a field is present in the response.
    /// </summary>
    /// <exception cref="KeyNotFoundException">Thrown when the JSON path cannot be found.</exception>
    public bool? getBoolean(string path)
    {
        var token = _root.SelectToken(path) ?? throw new KeyNotFoundException(path);
        // Differs from getBool in that a missing path throws instead of returning null.
        return token.Type == JTokenType.Null ? null : token.Value<bool>();
    }

    /// <summary>
    /// Returns the <see cref="DateTime"/> at the given JSON path, or <c>null</c> if absent.
    /// Accepts both native DateTime tokens and ISO-8601 strings.
    /// </summary>
    public DateTime? getDateTime(string path)
    {
        var token = _root.SelectToken(path);
        if (token is null)
            return null;
        // JToken.Parse turns ISO-like strings into Date tokens by default. Other strings are
        // parsed with the invariant culture, and RoundtripKind keeps a trailing "Z" as UTC.
        return token.Type == JTokenType.Date
            ? token.Value<DateTime>()
            : DateTime.Parse(token.Value<string>()!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }
}
