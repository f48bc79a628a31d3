/*
 * Turns the text of four NuGet manifest formats into lists of DependencyComponent records tagged
 * with the "nuget" ecosystem and the manifest's relative path. The two JSON formats are read with
 * System.Text.Json. The two XML formats go through the shared LoadXml, which forbids DTDs and
 * external resolution. Each parser returns a fresh list of what it collected. It does not throw on
 * malformed text: it catches the parse exception and appends a warning with its own diagnostic
 * code to the caller's list.
 */
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using TelvoRix.Core.Model;

namespace TelvoRix.Core.Sca;

internal static class DotnetManifests
{
    /// <summary>
    /// Reads the "dependencies" object, whose keys are target frameworks that each map package
    /// names to entries. A package listed under two frameworks yields two components, because
    /// nothing here merges duplicates.
    /// </summary>
    public static IReadOnlyList<DependencyComponent> ParsePackagesLock(string text, string relativePath, List<ScanDiagnostic> diagnostics)
    {
        var components = new List<DependencyComponent>();

        try
        {
            // MaxDepth 64 caps nesting, and comments are skipped rather than rejected, so a lock
            // file containing comments still parses.
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 64, CommentHandling = JsonCommentHandling.Skip });

            // A root that is not an object, or that lacks an object-valued "dependencies", returns
            // the empty list without adding any diagnostic.
            if (!ManifestUtil.IsObject(document.RootElement)
                || !document.RootElement.TryGetProperty("dependencies", out var dependencies)
                || dependencies.ValueKind != JsonValueKind.Object)
            {
                return components;
            }

            foreach (var framework in dependencies.EnumerateObject())
            {
                if (framework.Value.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                foreach (var package in framework.Value.EnumerateObject())
                {
                    if (package.Value.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    // Prefers "resolved" over "requested", and falls back to null when neither
                    // exists. For example, {"requested":"[13.0.1, )","resolved":"13.0.3"} gives
                    // "13.0.3" before CleanVersion.
                    var version = package.Value.TryGetProperty("resolved", out var resolved)
                        ? ManifestUtil.JsonString(resolved)
                        : package.Value.TryGetProperty("requested", out var requested) ? ManifestUtil.JsonString(requested) : null;

                    // Only a "type" equal to "Direct" in any letter case marks the package direct;
                    // "Transitive" or a missing type gives false.
                    var direct = package.Value.TryGetProperty("type", out var type) && string.Equals(ManifestUtil.JsonString(type), "Direct", StringComparison.OrdinalIgnoreCase);

                    components.Add(new DependencyComponent
                    {
                        Name = package.Name,
                        Version = ManifestUtil.CleanVersion(version),
                        Ecosystem = "nuget",
                        IsDirect = direct,
                        ManifestPath = relativePath
                    });
                }
            }
        }
        catch (JsonException exception)
        {
            diagnostics.Add(ScanDiagnostic.Warning("6S-SCA-001", $"Invalid packages.lock.json: {exception.Message}", relativePath));
        }

        return components;
    }

    /// <summary>
    /// Matches PackageReference elements at any depth by local name, so a namespaced project file
    /// works as well. Every hit is reported as direct.
    /// </summary>
    public static IReadOnlyList<DependencyComponent> ParseCsproj(string text, string relativePath, List<ScanDiagnostic> diagnostics)
    {
        var components = new List<DependencyComponent>();

        try
        {
            var doc = LoadXml(text);

            foreach (var element in doc.Descendants().Where(element => element.Name.LocalName == "PackageReference"))
            {
                // Include wins over Update, so an item carrying only Update is still reported. The
                // version comes from a Version attribute first, then from a child element named
                // Version, and may end up null.
                var name = element.Attribute("Include")?.Value ?? element.Attribute("Update")?.Value;
                var version = element.Attribute("Version")?.Value ?? element.Elements().FirstOrDefault(child => child.Name.LocalName == "Version")?.Value;

                // Items with neither attribute, or only whitespace in it, produce nothing.
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                components.Add(new DependencyComponent
                {
                    Name = name,
                    Version = ManifestUtil.CleanVersion(version),
                    Ecosystem = "nuget",
                    IsDirect = true,
                    ManifestPath = relativePath
                });
            }
        }
        catch (XmlException exception)
        {
            diagnostics.Add(ScanDiagnostic.Warning("6S-SCA-002", $"Invalid project file: {exception.Message}", relativePath));
        }

        return components;
    }

    /// <summary>
    /// Each "package" element with a non-blank "id" becomes a direct component; a missing version
    /// attribute passes null to CleanVersion.
    /// </summary>
    public static IReadOnlyList<DependencyComponent> ParsePackagesConfig(string text, string relativePath, List<ScanDiagnostic> diagnostics)
    {
        var components = new List<DependencyComponent>();

        try
        {
            var doc = LoadXml(text);

            foreach (var element in doc.Descendants().Where(element => element.Name.LocalName == "package"))
            {
                var name = element.Attribute("id")?.Value;

                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                components.Add(new DependencyComponent
                {
                    Name = name,
                    Version = ManifestUtil.CleanVersion(element.Attribute("version")?.Value),
                    Ecosystem = "nuget",
                    IsDirect = true,
                    ManifestPath = relativePath
                });
            }
        }
        catch (XmlException exception)
        {
            diagnostics.Add(ScanDiagnostic.Warning("6S-SCA-003", $"Invalid packages.config: {exception.Message}", relativePath));
        }

        return components;
    }

    /// <summary>
    /// Reads the "libraries" map, whose keys are "Name/Version". IsDirect is never set here, so it
    /// keeps the default of DependencyComponent. MaxDepth 128 allows deeper nesting than the
    /// lock-file parser.
    /// </summary>
    public static IReadOnlyList<DependencyComponent> ParseProjectAssets(string text, string relativePath, List<ScanDiagnostic> diagnostics)
    {
        var components = new List<DependencyComponent>();

        try
        {
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 128, CommentHandling = JsonCommentHandling.Skip });

            if (!ManifestUtil.IsObject(document.RootElement) || !document.RootElement.TryGetProperty("libraries", out var libraries) || libraries.ValueKind != JsonValueKind.Object)
            {
                return components;
            }

            foreach (var library in libraries.EnumerateObject())
            {
                if (library.Value.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // Entries whose type is something other than "package", such as "project", are
                // skipped; entries with no "type" at all are kept.
                if (library.Value.TryGetProperty("type", out var type) && !string.Equals(ManifestUtil.JsonString(type), "package", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // For example, "Newtonsoft.Json/13.0.3" gives name "Newtonsoft.Json" and version
                // "13.0.3". A key with no slash gets "0.0.0", and segments after the second one
                // are ignored.
                var split = library.Name.Split('/');
                var name = split[0];
                var version = split.Length > 1 ? split[1] : "0.0.0";

                components.Add(new DependencyComponent
                {
                    Name = name,
                    Version = ManifestUtil.CleanVersion(version),
                    Ecosystem = "nuget",
                    ManifestPath = relativePath
                });
            }
        }
        catch (JsonException exception)
        {
            diagnostics.Add(ScanDiagnostic.Warning("6S-SCA-004", $"Invalid project.assets.json: {exception.Message}", relativePath));
        }

        return components;
    }

    /// <summary>
    /// A DOCTYPE makes the reader throw XmlException, which each caller turns into its warning. The
    /// null resolver and the 1024-character entity cap keep external and expanded content out, and
    /// comments are dropped from the tree.
    /// </summary>
    private static XDocument LoadXml(string text)
    {
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersFromEntities = 1024,
            IgnoreComments = true
        };

        using var reader = XmlReader.Create(new StringReader(text), settings);
        return XDocument.Load(reader);
    }
}
