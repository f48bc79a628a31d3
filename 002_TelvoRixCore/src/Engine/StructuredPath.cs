using System.Text.Json;

namespace TelvoRix.Core.Engine;

/// <summary>One value a path reached; a path that reaches nothing yields a single non-existing value.</summary>
public sealed record PathValue(bool Exists, object? Value);

/// <summary>
/// Evaluates dotted paths such as "a.b[0]" or "spec.containers[*].image" over a
/// <see cref="YamlDocument"/> tree or a <see cref="JsonElement"/>. "[*]" takes every list item,
/// and a "*" segment every value of a map.
/// </summary>
public static class StructuredPath
{
    private static readonly PathValue[] NotFound = [new(false, null)];

    public static IReadOnlyList<PathValue> Evaluate(object? document, string path)
    {
        if (document is YamlDocument stream)
        {
            return stream.Documents.SelectMany(tree => Evaluate(tree, path)).ToList();
        }

        List<object?> current = [document];
        foreach (string segment in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            int bracket = segment.IndexOf('[', StringComparison.Ordinal);
            string name = bracket < 0 ? segment : segment[..bracket];
            if (name.Length > 0)
            {
                current = current.SelectMany(node => Child(node, name)).ToList();
            }

            while (bracket >= 0)
            {
                int close = segment.IndexOf(']', bracket);
                if (close < 0)
                {
                    return NotFound;
                }

                string index = segment[(bracket + 1)..close];
                current = current.SelectMany(node => Item(node, index)).ToList();
                bracket = segment.IndexOf('[', close);
            }
        }

        return current.Count == 0 ? NotFound : current.Select(value => new PathValue(true, value)).ToList();
    }

    /// <summary>
    /// Compares a scalar with its text ignoring case, so YAML "True" and JSON true both equal
    /// "true"; a null value equals "null", and maps or lists equal nothing.
    /// </summary>
    public static bool ValueEquals(object? value, string expected)
    {
        string? text = value switch
        {
            null or JsonElement { ValueKind: JsonValueKind.Null } => "null",
            string scalar => scalar,
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString(),
            JsonElement { ValueKind: JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False } element => element.GetRawText(),
            _ => null,
        };
        return text is not null && string.Equals(text, expected, StringComparison.OrdinalIgnoreCase);
    }

    private static IEnumerable<object?> Child(object? node, string name) => node switch
    {
        Dictionary<string, object?> map when name == "*" => map.Values,
        Dictionary<string, object?> map => map.TryGetValue(name, out object? value) ? [value] : [],
        JsonElement { ValueKind: JsonValueKind.Object } element when name == "*" => element.EnumerateObject().Select(property => (object?)property.Value),
        JsonElement { ValueKind: JsonValueKind.Object } element => element.TryGetProperty(name, out JsonElement value) ? [value] : [],
        _ => [],
    };

    private static IEnumerable<object?> Item(object? node, string index)
    {
        bool all = index == "*";
        int position = all || !int.TryParse(index, out int parsed) ? -1 : parsed;
        return node switch
        {
            List<object?> list when all => list,
            List<object?> list => position >= 0 && position < list.Count ? [list[position]] : [],
            JsonElement { ValueKind: JsonValueKind.Array } element when all => element.EnumerateArray().Select(item => (object?)item),
            JsonElement { ValueKind: JsonValueKind.Array } element => position >= 0 && position < element.GetArrayLength() ? [element[position]] : [],
            _ => [],
        };
    }
}
