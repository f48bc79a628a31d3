/*
 * Loads a case-insensitive map of license records, from an embedded JSON resource or a given
 * string, and answers id lookups and license-expression queries against it. A missing resource, a
 * null resource stream or a JsonException during parsing yields the shared Empty instance, whose
 * lookups return null.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TelvoRix.Core.Sca;

public sealed record LicenseInfo(string Id, string Name, bool Copyleft, bool OsiApproved);

/// <summary>Offline SPDX license database used to classify detected licenses.</summary>
public sealed class LicenseDatabase
{
    private readonly Dictionary<string, LicenseInfo> _licenses;
    private LicenseDatabase(Dictionary<string, LicenseInfo> licenses) => _licenses = licenses;

    public IReadOnlyCollection<LicenseInfo> All => _licenses.Values;

    public static LicenseDatabase LoadEmbedded(ILogger logger)
    {
        var assembly = typeof(LicenseDatabase).Assembly;
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(resource => resource.EndsWith("spdx.json", StringComparison.OrdinalIgnoreCase));
        if (resourceName is null)
        {
            logger.LogWarning("Embedded license database not found; license checks are disabled.");
            return Empty;
        }

        using var stream = assembly.GetManifestResourceStream(resourceName);
        // A null stream returns Empty without logging, unlike the missing-name case above.
        if (stream is null) return Empty;
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd(), logger);
    }

    public static LicenseDatabase Parse(string json, ILogger logger)
    {
        try
        {
            var document = JsonSerializer.Deserialize<LicenseDocument>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });
            // Keys compare case-insensitively, so mit and MIT find the same record; a later entry
            // with the same Id replaces an earlier one.
            var licenses = new Dictionary<string, LicenseInfo>(StringComparer.OrdinalIgnoreCase);
            // A JSON literal null, or a document without a licenses array, gives a new empty
            // database rather than Empty itself.
            foreach (var license in document?.Licenses ?? [])
                licenses[license.Id] = license;
            return new LicenseDatabase(licenses);
        }
        catch (JsonException exception)
        {
            logger.LogWarning("Invalid license database: {Message}", exception.Message);
            return Empty;
        }
    }

    public LicenseInfo? Find(string id)
        => string.IsNullOrWhiteSpace(id) ? null : _licenses.GetValueOrDefault(id.Trim());

    public bool IsKnown(string id) => Find(id) is not null;

    /// <summary>Splits an SPDX expression (<c>MIT OR ISC</c>, <c>(Apache-2.0 AND MIT)</c>) into individual license identifiers.</summary>
    public static IReadOnlyList<string> SplitExpression(string expression)
    {
        if (string.IsNullOrWhiteSpace(expression)) return [];
        // Parentheses become spaces so they split like separators. WITH is dropped but its
        // exception name stays as a token of its own. Example: "(Apache-2.0 AND MIT) OR mit"
        // yields Apache-2.0 and MIT, with the second mit removed as a case-insensitive duplicate.
        var cleaned = expression.Replace("(", " ", StringComparison.Ordinal).Replace(")", " ", StringComparison.Ordinal);
        return cleaned
            .Split([' ', '|'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(token => !token.Equals("OR", StringComparison.OrdinalIgnoreCase)
                && !token.Equals("AND", StringComparison.OrdinalIgnoreCase)
                && !token.Equals("WITH", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public bool AnyCopyleft(string expression)
        => SplitExpression(expression).Any(id => Find(id)?.Copyleft == true);

    public static LicenseDatabase Empty { get; } = new(new Dictionary<string, LicenseInfo>(StringComparer.OrdinalIgnoreCase));

    private sealed class LicenseDocument
    {
        public int Schema { get; set; }
        public List<LicenseInfo>? Licenses { get; set; }
    }
}
