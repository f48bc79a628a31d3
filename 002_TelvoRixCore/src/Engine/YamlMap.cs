using System.Globalization;

namespace TelvoRix.Core.Engine;

/// <summary>
/// Read-only view of a YAML mapping with typed lookups; a key that is absent or holds another
/// shape reads as null (or an empty collection).
/// </summary>
public sealed class YamlMap
{
    private readonly IReadOnlyDictionary<string, object?> _values;

    internal YamlMap(IReadOnlyDictionary<string, object?> values) => _values = values;

    public IEnumerable<string> Keys => _values.Keys;

    /// <summary>
    /// The first document of <paramref name="text"/> as a map. Empty text gives an empty map; text
    /// that does not parse, or whose root is not a mapping, gives null and a diagnostic.
    /// </summary>
    public static YamlMap? FromText(string text, out string? diagnostic)
    {
        IReadOnlyList<object?>? documents = YamlDocument.Parse(text, out diagnostic);
        if (documents is null)
        {
            return null;
        }

        switch (documents.Count > 0 ? documents[0] : null)
        {
            case null:
                return new YamlMap(new Dictionary<string, object?>());
            case Dictionary<string, object?> map:
                return new YamlMap(map);
            default:
                diagnostic = "The YAML document is not a mapping.";
                return null;
        }
    }

    public bool Has(string key) => _values.ContainsKey(key);

    /// <summary>The scalar under <paramref name="key"/>; null for maps and lists.</summary>
    public string? GetString(string key) => _values.GetValueOrDefault(key) as string;

    public int? GetInt(string key)
        => int.TryParse(GetString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : null;

    /// <summary>True or false in any letter case; anything else is null.</summary>
    public bool? GetBool(string key) => bool.TryParse(GetString(key), out bool value) ? value : null;

    /// <summary>The scalar items of a list; non-scalar items are skipped.</summary>
    public IReadOnlyList<string> GetStringList(string key)
        => _values.GetValueOrDefault(key) is List<object?> list ? list.OfType<string>().ToList() : Array.Empty<string>();

    /// <summary>The scalar entries of a nested map; non-scalar entries are skipped.</summary>
    public IReadOnlyDictionary<string, string> GetStringMap(string key)
        => _values.GetValueOrDefault(key) is Dictionary<string, object?> map
            ? map.Where(entry => entry.Value is string).ToDictionary(entry => entry.Key, entry => (string)entry.Value!, StringComparer.Ordinal)
            : new Dictionary<string, string>();

    public YamlMap? GetMap(string key)
        => _values.GetValueOrDefault(key) is Dictionary<string, object?> map ? new YamlMap(map) : null;

    /// <summary>The map items of a list; other items are skipped.</summary>
    public IReadOnlyList<YamlMap> GetMapList(string key)
        => _values.GetValueOrDefault(key) is List<object?> list
            ? list.OfType<Dictionary<string, object?>>().Select(map => new YamlMap(map)).ToList()
            : Array.Empty<YamlMap>();
}
