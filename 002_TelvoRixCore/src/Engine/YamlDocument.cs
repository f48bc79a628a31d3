using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace TelvoRix.Core.Engine;

/// <summary>
/// YAML text as a plain tree: mappings become Dictionary&lt;string, object?&gt;, sequences
/// List&lt;object?&gt; and scalars strings, with plain empty, "~" and "null" scalars as null. The
/// same conversion backs <see cref="YamlMap"/>.
/// </summary>
public sealed class YamlDocument
{
    private YamlDocument(IReadOnlyList<object?> documents) => Documents = documents;

    /// <summary>The trees of a stream holding several documents ("---" separated).</summary>
    internal IReadOnlyList<object?> Documents { get; }

    /// <summary>
    /// Returns the tree of a single document, a <see cref="YamlDocument"/> for several, and null for
    /// empty text or when the text does not parse (then <paramref name="error"/> holds why).
    /// </summary>
    public static object? Load(string text, out string? error)
    {
        IReadOnlyList<object?>? documents = Parse(text, out error);
        return documents?.Count switch
        {
            null or 0 => null,
            1 => documents[0],
            _ => new YamlDocument(documents),
        };
    }

    /// <summary>Every document of the stream as a tree, or null with the parser's message.</summary>
    internal static IReadOnlyList<object?>? Parse(string text, out string? error)
    {
        error = null;
        var stream = new YamlStream();
        try
        {
            stream.Load(new StringReader(text));
        }
        catch (YamlException ex)
        {
            error = $"{ex.Message} (line {ex.Start.Line})";
            return null;
        }

        // Aliases load as the very node they point to; converting each node once keeps an
        // alias-heavy file from expanding into an exponentially large tree.
        var converted = new Dictionary<YamlNode, object?>(ReferenceEqualityComparer.Instance);
        return stream.Documents.Select(document => ToTree(document.RootNode, converted)).ToList();
    }

    private static object? ToTree(YamlNode node, Dictionary<YamlNode, object?> converted)
    {
        if (converted.TryGetValue(node, out object? done))
        {
            return done;
        }

        switch (node)
        {
            case YamlMappingNode mapping:
                var map = new Dictionary<string, object?>(StringComparer.Ordinal);
                converted[node] = map;
                foreach (KeyValuePair<YamlNode, YamlNode> entry in mapping.Children)
                {
                    // Only scalar keys are addressable by a path; complex keys are left out.
                    if (entry.Key is YamlScalarNode { Value: not null } key)
                    {
                        map[key.Value] = ToTree(entry.Value, converted);
                    }
                }

                return map;
            case YamlSequenceNode sequence:
                var list = new List<object?>(sequence.Children.Count);
                converted[node] = list;
                list.AddRange(sequence.Children.Select(child => ToTree(child, converted)));
                return list;
            case YamlScalarNode scalar:
                return scalar.Style == ScalarStyle.Plain && scalar.Value is "" or "~" or "null" or "Null" or "NULL"
                    ? null
                    : scalar.Value;
            default:
                return null;
        }
    }
}
