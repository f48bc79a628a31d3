/*
 * Reads npm dependency manifests into DependencyComponent lists tagged with the npm ecosystem and
 * the caller's relative path. The two JSON formats are parsed with JsonDocument. A JsonException
 * there becomes a warning added to the caller's diagnostics list instead of propagating. The yarn
 * and pnpm lock files are scanned with multiline regexes, and lines that match nothing are skipped
 * without any diagnostic. Every version passes through ManifestUtil.CleanVersion, so a missing or
 * non-string version ends up as 0.0.0.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using TelvoRix.Core.Engine;
using TelvoRix.Core.Model;

namespace TelvoRix.Core.Sca;

/// <summary>npm ecosystem manifests: package.json, package-lock.json (v1-v3), yarn.lock, pnpm-lock.yaml.</summary>
internal static class NpmManifests
{
    public static IReadOnlyList<DependencyComponent> ParsePackageJson(string text, string relativePath, List<ScanDiagnostic> diagnostics)
    {
        var components = new List<DependencyComponent>();
        try
        {
            // The whole document is parsed here, before any component is built, so malformed JSON
            // or nesting beyond 64 levels yields the warning below and an empty list.
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, MaxDepth = 64 });
            if (!ManifestUtil.IsObject(document.RootElement)) return components;

            // Each section is read on its own, so a package listed in two sections produces two
            // components, and every entry from these sections is marked direct.
            foreach (var section in new[] { "dependencies", "devDependencies", "peerDependencies", "optionalDependencies" })
            {
                if (!document.RootElement.TryGetProperty(section, out var deps) || deps.ValueKind != JsonValueKind.Object)
                    continue;
                foreach (var property in deps.EnumerateObject())
                {
                    // A non-string value, such as an object, gives a null version, which
                    // CleanVersion turns into 0.0.0.
                    components.Add(new DependencyComponent
                    {
                        Name = property.Name,
                        Version = ManifestUtil.CleanVersion(ManifestUtil.JsonString(property.Value)),
                        Ecosystem = "npm",
                        IsDirect = true,
                        ManifestPath = relativePath,
                    });
                }
            }
        }
        catch (JsonException exception)
        {
            diagnostics.Add(ScanDiagnostic.Warning("6S-SCA-010", "Invalid package.json: " + exception.Message, relativePath));
        }

        return components;
    }

    public static IReadOnlyList<DependencyComponent> ParsePackageLock(string text, string relativePath, List<ScanDiagnostic> diagnostics)
    {
        var components = new List<DependencyComponent>();
        try
        {
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, MaxDepth = 128 });
            var root = document.RootElement;
            if (!ManifestUtil.IsObject(root)) return components;

            // lockfileVersion 2/3: "packages" map keyed by node_modules path.
            if (root.TryGetProperty("packages", out var packages) && packages.ValueKind == JsonValueKind.Object)
            {
                foreach (var entry in packages.EnumerateObject())
                {
                    var key = entry.Name;
                    if (key.Length == 0)
                        continue; // project root
                    if (entry.Value.ValueKind != JsonValueKind.Object)
                        continue;

                    string? name;
                    // An explicit name property wins over the path; a non-string name gives null,
                    // and the entry is skipped below.
                    if (entry.Value.TryGetProperty("name", out var explicitName))
                    {
                        name = ManifestUtil.JsonString(explicitName);
                    }
                    else
                    {
                        // Takes the text after the last "node_modules/", so
                        // "node_modules/a/node_modules/@s/b" yields "@s/b"; a key without that
                        // segment is kept whole.
                        var at = key.LastIndexOf("node_modules/", StringComparison.Ordinal);
                        name = at < 0 ? key : key[(at + "node_modules/".Length)..];
                    }

                    if (string.IsNullOrWhiteSpace(name))
                        continue;

                    var version = entry.Value.TryGetProperty("version", out var versionProp) ? ManifestUtil.JsonString(versionProp) : null;
                    string? license = null;
                    if (entry.Value.TryGetProperty("license", out var licenseProp))
                    {
                        // A string license is used as is; an object contributes its type property;
                        // any other shape leaves the license null.
                        license = licenseProp.ValueKind switch
                        {
                            JsonValueKind.String => licenseProp.GetString(),
                            JsonValueKind.Object when licenseProp.TryGetProperty("type", out var type) => type.GetString(),
                            _ => null,
                        };
                    }

                    // Direct means exactly one node_modules segment, at the start of the key:
                    // node_modules/a is direct, node_modules/a/node_modules/b is not, and a key
                    // outside node_modules is never direct.
                    var direct = key.StartsWith("node_modules/", StringComparison.Ordinal)
                        && !key["node_modules/".Length..].Contains("node_modules/", StringComparison.Ordinal);
                    components.Add(new DependencyComponent
                    {
                        Name = name,
                        Version = ManifestUtil.CleanVersion(version),
                        Ecosystem = "npm",
                        License = ManifestUtil.NormalizeLicense(license),
                        IsDirect = direct,
                        ManifestPath = relativePath,
                    });
                }

                // When a packages map exists, the v1 dependencies tree is never read, so the two
                // layouts cannot both add entries.
                return components;
            }

            // lockfileVersion 1: nested "dependencies" tree.
            if (root.TryGetProperty("dependencies", out var dependencies) && dependencies.ValueKind == JsonValueKind.Object)
                CollectV1(dependencies, components, relativePath, depth: 0);
        }
        catch (JsonException exception)
        {
            diagnostics.Add(ScanDiagnostic.Warning("6S-SCA-011", "Invalid package-lock.json: " + exception.Message, relativePath));
        }

        return components;
    }

    /// <summary>
    /// Walks the v1 tree depth first, adding each package before its children, and marks only
    /// depth-0 entries direct. Depths 0 to 12 are collected; deeper subtrees are dropped. A package
    /// nested in several places is added once per place.
    /// </summary>
    private static void CollectV1(JsonElement dependencies, List<DependencyComponent> components, string relativePath, int depth)
    {
        if (depth > 12 || dependencies.ValueKind != JsonValueKind.Object) return;
        foreach (var property in dependencies.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.Object) continue;
            var version = property.Value.TryGetProperty("version", out var versionProp) ? ManifestUtil.JsonString(versionProp) : null;
            components.Add(new DependencyComponent
            {
                Name = property.Name,
                Version = ManifestUtil.CleanVersion(version),
                Ecosystem = "npm",
                IsDirect = depth == 0,
                ManifestPath = relativePath,
            });
            if (property.Value.TryGetProperty("dependencies", out var nested))
                CollectV1(nested, components, relativePath, depth + 1);
        }
    }

    private static readonly Regex YarnEntry = SafeRegex.Create(
        "^\"?(?<name>@?[^\\s:\"']+?)@.*:\\s*$", RegexOptions.Multiline);
    /// <summary>
    /// Matches both the classic line version "1.2.3" and the form version: 1.2.3, provided the line
    /// is indented.
    /// </summary>
    private static readonly Regex YarnVersion = SafeRegex.Create(
        "^\\s+version:?\\s+\"?(?<version>[^\"\\s]+)\"?\\s*$", RegexOptions.Multiline);
    private static readonly Regex PnpmEntry = SafeRegex.Create(
        "^\\s{2}'?/?(?<name>@?[^@'\\s]+)@(?<version>[^:'\"\\s(]+)'?:\\s*$", RegexOptions.Multiline);

    /// <summary>yarn.lock (classic v1 and berry v2+ entry format).</summary>
    public static IReadOnlyList<DependencyComponent> ParseYarnLock(string text, string relativePath)
    {
        var components = new List<DependencyComponent>();
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        // Holds the entry header still waiting for its version line. It is cleared after one
        // version, so version-like lines are ignored until the next header, as are lines before
        // the first header.
        string? currentName = null;
        foreach (var line in lines)
        {
            var entry = YarnEntry.Match(line);
            if (entry.Success)
            {
                currentName = entry.Groups["name"].Value;
                continue;
            }

            if (currentName is null) continue;
            var version = YarnVersion.Match(line);
            if (version.Success)
            {
                // Yarn entries carry no license or directness here, so those properties are left
                // unset.
                components.Add(new DependencyComponent
                {
                    Name = currentName,
                    Version = ManifestUtil.CleanVersion(version.Groups["version"].Value),
                    Ecosystem = "npm",
                    ManifestPath = relativePath,
                });
                currentName = null;
            }
        }

        return components;
    }

    /// <summary>pnpm-lock.yaml package keys.</summary>
    public static IReadOnlyList<DependencyComponent> ParsePnpmLock(string text, string relativePath)
    {
        var components = new List<DependencyComponent>();
        // Each matching key yields one component, and the same name is not deduplicated across
        // keys.
        foreach (Match match in PnpmEntry.Matches(text))
        {
            var name = match.Groups["name"].Value.TrimStart('/');
            var version = match.Groups["version"].Value;
            // Names of 220 or more characters, or containing a space or tab, are dropped.
            if (!ManifestUtil.LooksLikePackageName(name)) continue;
            components.Add(new DependencyComponent
            {
                Name = name,
                Version = ManifestUtil.CleanVersion(version),
                Ecosystem = "npm",
                ManifestPath = relativePath,
            });
        }

        return components;
    }
}
