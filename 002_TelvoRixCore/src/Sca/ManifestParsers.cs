/*
 * Turns the text of Python, Go, Rust, PHP and Ruby manifests and lock files into lists of
 * DependencyComponent records, each tagged with an ecosystem name and the caller's relative path.
 * Line-based formats are read by normalizing CRLF to LF, splitting on '\n' and tracking a flag for
 * whether the current section holds dependencies. TOML lock files are cut into "[[package]]"
 * blocks and searched with name and version regexes. JSON formats go through JsonDocument with a
 * nesting limit of 64, and a JsonException becomes a warning appended to the caller's diagnostics
 * list rather than escaping. The methods are static and keep no state between calls.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using TelvoRix.Core.Engine;
using TelvoRix.Core.Model;

namespace TelvoRix.Core.Sca;

internal static class PythonManifests
{
    /// <summary>
    /// Only the start of the line is matched: a name beginning with a letter or digit, optional
    /// bracketed extras, an optional operator and an optional version beginning with a digit. For
    /// example, "requests[security] &gt;= 2.31.0 ; python_version&gt;'3'" yields name "requests"
    /// and version "2.31.0", and the trailing marker is ignored.
    /// </summary>
    private static readonly Regex RequirementLine = SafeRegex.Create("^\\s*(?<name>[A-Za-z0-9][A-Za-z0-9._\\-]*)\\s*(?:\\[[^\\]]*\\])?\\s*(?<operator>==|>=|<=|~=|!=|>|<)?\\s*(?<version>[0-9][0-9A-Za-z.\\-+]*)?");
    /// <summary>
    /// With Multiline, '^' anchors at each line of a block, and Match returns the first "name =
    /// ..." line found in it.
    /// </summary>
    private static readonly Regex TomlPackageName = SafeRegex.Create("^\\s*name\\s*=\\s*\"(?<name>[^\"]+)\"", RegexOptions.Multiline);
    private static readonly Regex TomlPackageVersion = SafeRegex.Create("^\\s*version\\s*=\\s*\"(?<version>[^\"]+)\"", RegexOptions.Multiline);

    public static IReadOnlyList<DependencyComponent> ParseRequirements(string text, string relativePath)
    {
        var components = new List<DependencyComponent>();
        foreach (var raw in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = raw.Trim();
            // Skips blank lines, comments, option lines such as "-r other.txt" or "-e .", URL
            // requirements and "name @ url" direct references.
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith('-') || line.Contains("://", StringComparison.Ordinal) || line.Contains(" @ ", StringComparison.Ordinal)) continue;
            // A line holding both '@' and '/' is treated as a direct reference even when it has no
            // spaces around the '@'.
            if (line.Contains('@', StringComparison.Ordinal) && line.Contains('/', StringComparison.Ordinal)) continue;
            var match = RequirementLine.Match(line);
            if (!match.Success) continue;
            var name = match.Groups["name"].Value;
            if (!ManifestUtil.LooksLikePackageName(name)) continue;
            // When no version follows the name, "0.0.0" is stored as is and is not passed through
            // CleanVersion.
            components.Add(new DependencyComponent { Name = name, Version = match.Groups["version"].Success ? ManifestUtil.CleanVersion(match.Groups["version"].Value) : "0.0.0", Ecosystem = "pypi", IsDirect = true, ManifestPath = relativePath });
        }
        return components;
    }

    /// <summary>
    /// Components from this lock file leave IsDirect unset; a block with no name line is skipped,
    /// and a missing version passes null to CleanVersion.
    /// </summary>
    public static IReadOnlyList<DependencyComponent> ParsePoetryLock(string text, string relativePath)
    {
        var components = new List<DependencyComponent>();
        foreach (var block in TomlBlocks(text))
        {
            var name = TomlPackageName.Match(block);
            var version = TomlPackageVersion.Match(block);
            if (!name.Success) continue;
            components.Add(new DependencyComponent { Name = name.Groups["name"].Value, Version = ManifestUtil.CleanVersion(version.Success ? version.Groups["version"].Value : null), Ecosystem = "pypi", ManifestPath = relativePath });
        }
        return components;
    }

    /// <summary>
    /// Splits on the literal "[[package]]" header and drops the text before the first header along
    /// with whitespace-only pieces. For example, "# head\n[[package]]\nname = \"x\"" gives one
    /// block. Each block runs to the next header, so it also carries any sub-tables that follow it.
    /// </summary>
    internal static IEnumerable<string> TomlBlocks(string text)
        => text.Split("[[package]]", StringSplitOptions.None).Skip(1).Where(block => block.Trim().Length > 0);

    /// <summary>
    /// Reads two layouts: Poetry's "key = value" entries under the dependency tables, and a
    /// top-level "dependencies = [...]" array of quoted requirement strings.
    /// </summary>
    public static IReadOnlyList<DependencyComponent> ParsePyProject(string text, string relativePath)
    {
        var components = new List<DependencyComponent>();
        var inDependencies = false;
        foreach (var raw in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = raw.TrimEnd().Trim();
            // Every table header resets the flag, so a sub-table such as
            // "[tool.poetry.dependencies.foo]" turns reading off, because its text does not start
            // with the bracketed main table name.
            if (line.StartsWith('['))
            {
                inDependencies = line.StartsWith("[tool.poetry.dependencies]", StringComparison.OrdinalIgnoreCase) || line.StartsWith("[tool.poetry.dev-dependencies]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (inDependencies && line.Contains('=', StringComparison.Ordinal) && !line.StartsWith('#'))
            {
                var parts = line.Split('=', 2);
                var name = parts[0].Trim();
                // The "python" key is the interpreter constraint, not a package.
                if (name.Length == 0 || name.Equals("python", StringComparison.OrdinalIgnoreCase)) continue;
                var versionText = parts[1].Trim().Trim('"', '\'');
                // For an inline table such as "requests = { version = \"^2.31\", optional = true
                // }", the quoted version "^2.31" is taken; a table with no version key, such as
                // one with only a git source, gets "0.0.0".
                if (versionText.StartsWith('{'))
                {
                    var version = Regex.Match(versionText, "version\\s*=\\s*\"([^\"]+)\"");
                    versionText = version.Success ? version.Groups[1].Value : "0.0.0";
                }
                components.Add(new DependencyComponent { Name = name, Version = ManifestUtil.CleanVersion(versionText), Ecosystem = "pypi", IsDirect = true, ManifestPath = relativePath });
                continue;
            }
            // The array regex below searches the whole text again, not just from this line. An
            // item such as "\"django>=4.2\"" yields name "django" and version "4.2".
            if (line.StartsWith("dependencies", StringComparison.OrdinalIgnoreCase) && line.Contains('[', StringComparison.Ordinal))
            {
                // Reads only the double-quoted items of the first "dependencies = [" array, up to
                // its closing ']' (one inside a quoted item does not end it); the loop then stops.
                foreach (Match match in Regex.Matches(Regex.Match(text, "(?m)^\\s*dependencies\\s*=\\s*\\[(?:\"[^\"]*\"|[^\\]\"])*").Value, "\"([A-Za-z0-9][A-Za-z0-9._\\-]*)\\s*(?:[<>=!~]+\\s*([0-9][^\"]*))?\""))
                    components.Add(new DependencyComponent { Name = match.Groups[1].Value, Version = ManifestUtil.CleanVersion(match.Groups[2].Success ? match.Groups[2].Value : null), Ecosystem = "pypi", IsDirect = true, ManifestPath = relativePath });
                break;
            }
        }
        return components;
    }

    /// <summary>
    /// Packages under "default" are marked direct and those under "develop" are not. A package
    /// whose value is not an object, or that has no "version" key, passes null to CleanVersion.
    /// </summary>
    public static IReadOnlyList<DependencyComponent> ParsePipfileLock(string text, string relativePath, List<ScanDiagnostic> diagnostics)
    {
        var components = new List<DependencyComponent>();
        try
        {
            // Parse reads the whole text before any component is added, so malformed or too deeply
            // nested input returns an empty list alongside the warning.
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 64 });
            // A root that is not an object, such as an array, returns an empty list without a
            // diagnostic.
            if (!ManifestUtil.IsObject(document.RootElement)) return components;
            foreach (var (sectionName, direct) in new[] { ("default", true), ("develop", false) })
            {
                if (!document.RootElement.TryGetProperty(sectionName, out var section) || section.ValueKind != JsonValueKind.Object) continue;
                foreach (var package in section.EnumerateObject())
                {
                    var version = package.Value.ValueKind == JsonValueKind.Object && package.Value.TryGetProperty("version", out var value) ? ManifestUtil.JsonString(value) : null;
                    components.Add(new DependencyComponent { Name = package.Name, Version = ManifestUtil.CleanVersion(version), Ecosystem = "pypi", IsDirect = direct, ManifestPath = relativePath });
                }
            }
        }
        catch (JsonException exception) { diagnostics.Add(ScanDiagnostic.Warning("6S-SCA-020", "Invalid Pipfile.lock: " + exception.Message, relativePath)); }
        return components;
    }
}

internal static class PolyglotManifests
{
    /// <summary>
    /// A module path, whitespace, then "v" and a version running up to whitespace or '#'. A
    /// trailing "// indirect" marks the entry as transitive. For example, "golang.org/x/text
    /// v0.14.0 // indirect" gives version "0.14.0" and IsDirect false.
    /// </summary>
    private static readonly Regex GoRequire = SafeRegex.Create("(?m)^\\s*(?<name>[a-zA-Z0-9_.\\-/]+)\\s+v(?<version>[0-9][^\\s#]*)(?<indirect>\\s*//\\s*indirect)?");
    private static readonly Regex TomlName = SafeRegex.Create("^\\s*name\\s*=\\s*\"(?<value>[^\"]+)\"", RegexOptions.Multiline);
    private static readonly Regex TomlVersion = SafeRegex.Create("^\\s*version\\s*=\\s*\"(?<value>[^\"]+)\"", RegexOptions.Multiline);
    /// <summary>
    /// Requires exactly four leading spaces followed directly by a name, so the six-space
    /// dependency lines under each spec, such as "      rack (&gt;= 2)", do not match. "    rack
    /// (3.0.8)" gives rack at "3.0.8".
    /// </summary>
    private static readonly Regex GemEntry = SafeRegex.Create("^\\s{4}(?<name>[A-Za-z0-9_.\\-]+)\\s+\\((?<version>[^)]+)\\)");

    public static IReadOnlyList<DependencyComponent> ParseGoMod(string text, string relativePath)
    {
        var result = new List<DependencyComponent>();
        var block = false;
        foreach (var raw in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = raw.Trim();
            // The block header is checked before the single-line form, so "require (" is never
            // parsed as a requirement itself. A ")" closing a replace or exclude block is ignored,
            // because the flag is already false.
            if (line.StartsWith("require (", StringComparison.Ordinal)) { block = true; continue; }
            if (block && line == ")") { block = false; continue; }
            if (!(block || line.StartsWith("require ", StringComparison.Ordinal))) continue;
            // The single-line form "require foo v1.2.3" has the keyword stripped so the same regex
            // handles both forms.
            var specification = block ? line : line["require ".Length..].Trim();
            var match = GoRequire.Match(specification);
            if (!match.Success) continue;
            result.Add(new DependencyComponent { Name = match.Groups["name"].Value, Version = ManifestUtil.CleanVersion(match.Groups["version"].Value), Ecosystem = "golang", IsDirect = !match.Groups["indirect"].Success, ManifestPath = relativePath });
        }
        return result;
    }

    /// <summary>
    /// Uses the same "[[package]]" block splitting as poetry.lock; lock entries leave IsDirect
    /// unset.
    /// </summary>
    public static IReadOnlyList<DependencyComponent> ParseCargoLock(string text, string relativePath)
    {
        var result = new List<DependencyComponent>();
        foreach (var block in PythonManifests.TomlBlocks(text))
        {
            var name = TomlName.Match(block);
            var version = TomlVersion.Match(block);
            if (name.Success) result.Add(new DependencyComponent { Name = name.Groups["value"].Value, Version = ManifestUtil.CleanVersion(version.Success ? version.Groups["value"].Value : null), Ecosystem = "cargo", ManifestPath = relativePath });
        }
        return result;
    }

    public static IReadOnlyList<DependencyComponent> ParseCargoToml(string text, string relativePath)
    {
        var result = new List<DependencyComponent>();
        var section = false;
        foreach (var raw in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('['))
            {
                // Any other header, including a target-specific dependency table, turns reading
                // off until one of these three tables appears again.
                section = line.StartsWith("[dependencies]", StringComparison.OrdinalIgnoreCase) || line.StartsWith("[dev-dependencies]", StringComparison.OrdinalIgnoreCase) || line.StartsWith("[build-dependencies]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!section || !line.Contains('=', StringComparison.Ordinal) || line.StartsWith('#')) continue;
            var parts = line.Split('=', 2);
            var name = parts[0].Trim();
            var value = parts[1].Trim().Trim('"', '\'');
            // "serde = { version = \"1.0\", features = [\"derive\"] }" yields "1.0"; a path-only
            // table such as "{ path = \"../foo\" }" yields "0.0.0".
            if (value.StartsWith('{')) { var match = Regex.Match(value, "version\\s*=\\s*\"([^\"]+)\""); value = match.Success ? match.Groups[1].Value : "0.0.0"; }
            result.Add(new DependencyComponent { Name = name, Version = ManifestUtil.CleanVersion(value), Ecosystem = "cargo", IsDirect = true, ManifestPath = relativePath });
        }
        return result;
    }

    /// <summary>
    /// Entries in "packages" are marked direct and those in "packages-dev" are not. A package with
    /// a missing or blank name is skipped.
    /// </summary>
    public static IReadOnlyList<DependencyComponent> ParseComposerLock(string text, string relativePath, List<ScanDiagnostic> diagnostics)
    {
        var result = new List<DependencyComponent>();
        try
        {
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 64 });
            if (!ManifestUtil.IsObject(document.RootElement)) return result;
            foreach (var sectionName in new[] { "packages", "packages-dev" })
            {
                if (!document.RootElement.TryGetProperty(sectionName, out var packages) || packages.ValueKind != JsonValueKind.Array) continue;
                foreach (var package in packages.EnumerateArray())
                {
                    var name = package.TryGetProperty("name", out var n) ? ManifestUtil.JsonString(n) : null;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    var version = package.TryGetProperty("version", out var v) ? ManifestUtil.JsonString(v) : null;
                    string? license = null;
                    if (package.TryGetProperty("license", out var raw) && raw.ValueKind == JsonValueKind.Array)
                        license = string.Join(" OR ", raw.EnumerateArray().Select(item => item.GetString()));
                    result.Add(new DependencyComponent { Name = name, Version = ManifestUtil.CleanVersion(version), Ecosystem = "composer", License = ManifestUtil.NormalizeLicense(license), IsDirect = string.Equals(sectionName, "packages", StringComparison.Ordinal), ManifestPath = relativePath });
                }
            }
        }
        catch (JsonException exception) { diagnostics.Add(ScanDiagnostic.Warning("6S-SCA-040", "Invalid composer.lock: " + exception.Message, relativePath)); }
        return result;
    }

    /// <summary>
    /// Both "require" and "require-dev" entries count as direct, and each value is the version
    /// constraint, for example "^7.4".
    /// </summary>
    public static IReadOnlyList<DependencyComponent> ParseComposerJson(string text, string relativePath, List<ScanDiagnostic> diagnostics)
    {
        var result = new List<DependencyComponent>();
        try
        {
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 64 });
            if (!ManifestUtil.IsObject(document.RootElement)) return result;
            foreach (var sectionName in new[] { "require", "require-dev" })
            {
                if (!document.RootElement.TryGetProperty(sectionName, out var section) || section.ValueKind != JsonValueKind.Object) continue;
                foreach (var property in section.EnumerateObject())
                {
                    // Skips "php" and any key without a vendor '/', such as "ext-json".
                    if (string.Equals(property.Name, "php", StringComparison.OrdinalIgnoreCase) || !property.Name.Contains('/')) continue;
                    result.Add(new DependencyComponent { Name = property.Name, Version = ManifestUtil.CleanVersion(ManifestUtil.JsonString(property.Value)), Ecosystem = "composer", IsDirect = true, ManifestPath = relativePath });
                }
            }
        }
        catch (JsonException exception) { diagnostics.Add(ScanDiagnostic.Warning("6S-SCA-041", "Invalid composer.json: " + exception.Message, relativePath)); }
        return result;
    }

    /// <summary>
    /// Spec lists begin at a line starting with exactly two spaces and "specs:". This can occur in
    /// several sections, and each one found adds its gems.
    /// </summary>
    public static IReadOnlyList<DependencyComponent> ParseGemfileLock(string text, string relativePath)
    {
        var result = new List<DependencyComponent>();
        var inSpecs = false;
        foreach (var raw in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            if (raw.StartsWith("  specs:", StringComparison.Ordinal)) { inSpecs = true; continue; }
            // A non-empty line that does not start with a space, such as the "PLATFORMS" header,
            // ends the list. Blank lines keep it open, and this check runs before matching so the
            // header line itself is skipped.
            if (inSpecs && raw.Length > 0 && !raw.StartsWith(' ')) inSpecs = false;
            if (!inSpecs) continue;
            var match = GemEntry.Match(raw);
            if (match.Success) result.Add(new DependencyComponent { Name = match.Groups["name"].Value, Version = ManifestUtil.CleanVersion(match.Groups["version"].Value), Ecosystem = "gem", ManifestPath = relativePath });
        }
        return result;
    }
}
