using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Engine;
using TelvoRix.Core.Model;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace TelvoRix.Core.Sca;

/// <summary>
/// Dependency and vulnerability scanner that parses dependency manifests and lockfiles into
/// version-aware package identifiers, then matches them against an advisory database.
/// </summary>
public sealed class ScaScanner : IScanner
{
    private readonly ILogger _logger;

    public ScaScanner(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<ScaScanner>();
    }

    public string Id => "sca";
    public string DisplayName => "Dependencies";

    /// <summary>
    /// The scanner runs only when the request asks for dependency scanning.
    /// </summary>
    public bool IsEnabled(ScanRequest request) => request.ScanDependencies;

    public async Task<ScannerResult> ScanAsync(ScanContext context, CancellationToken cancellationToken)
    {
        // Files are matched by name alone, and the size of this list is the total used in progress
        // reports.
        var manifests = context.Files.Where(IsManifest).ToList();
        var findings = new ConcurrentBag<Finding>();
        var diagnostics = new ConcurrentBag<ScanDiagnostic>();
        var components = new ConcurrentBag<DependencyComponent>();
        var completed = 0;

        // Parallelism is capped by the request's job count and stops on cancellation; the callback
        // does no awaiting, so it returns a completed ValueTask.
        await Parallel.ForEachAsync(manifests, new ParallelOptions { MaxDegreeOfParallelism = context.Request.Jobs, CancellationToken = cancellationToken }, (file, token) =>
        {
            token.ThrowIfCancellationRequested();
            // A parser's diagnostics go into this private list first and are copied into the
            // shared bag only after parsing returns.
            var localDiagnostics = new List<ScanDiagnostic>();
            try
            {
                var text = TextContent.TryRead(context.FileSystem, file.AbsolutePath, file.RelativePath, context.Request.MaxFileSizeBytes);
                // A file that cannot be read within the size limit yields null and is skipped
                // without a diagnostic, yet the finally block still counts it toward progress.
                if (text is null)
                {
                    return ValueTask.CompletedTask;
                }
                var parsed = Parse(file, text, localDiagnostics);
                foreach (var component in parsed)
                {
                    components.Add(component);
                }
                foreach (var diagnostic in localDiagnostics)
                {
                    diagnostics.Add(diagnostic);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Only I/O, access and invalid-operation errors become a per-file warning; any
                // other exception escapes and ends the parallel loop.
                diagnostics.Add(ScanDiagnostic.Warning("6S-SCA-ERR", "Dependency parsing failed: " + exception.Message, file.RelativePath));
            }
            finally
            {
                // Interlocked keeps the shared counter correct across workers; with 60 manifests,
                // reports fire at 25, 50 and 60.
                var done = Interlocked.Increment(ref completed);
                if (done % 25 == 0 || done == manifests.Count)
                {
                    context.Progress?.Report(new ScanProgress("dependencies", done, manifests.Count, file.RelativePath));
                }
            }
            return ValueTask.CompletedTask;
        }).ConfigureAwait(false);

        // Merging waits until all workers finish, because the same package may appear in several
        // manifests.
        var deduplicated = Deduplicate(components);
        foreach (var component in deduplicated)
        {
            // Each advisory that matches ecosystem, name and version produces its own finding.
            foreach (var advisory in context.Vulnerabilities.Find(component.Ecosystem, component.Name, component.Version))
            {
                findings.Add(BuildVulnerabilityFinding(component, advisory));
            }
            var licenseFinding = BuildLicenseFinding(component, context.Licenses);
            if (licenseFinding is not null)
            {
                findings.Add(licenseFinding);
            }
        }

        return new ScannerResult(findings.ToArray(), diagnostics.ToArray(), deduplicated);
    }

    /// <summary>
    /// Matching on the lowercased name lets "Cargo.lock" and "cargo.lock" reach the same parser,
    /// and only some parsers take the diagnostics list. The .csproj suffix arm is tried after all
    /// exact names, and a name with no arm gives an empty list.
    /// </summary>
    private IReadOnlyList<DependencyComponent> Parse(SourceFile file, TextContent text, List<ScanDiagnostic> diagnostics)
    {
        var name = Path.GetFileName(file.AbsolutePath).ToLowerInvariant();
        var path = file.RelativePath;
        return name switch
        {
            "packages.lock.json" => DotnetManifests.ParsePackagesLock(text.Text, path, diagnostics),
            "packages.config" => DotnetManifests.ParsePackagesConfig(text.Text, path, diagnostics),
            "project.assets.json" => DotnetManifests.ParseProjectAssets(text.Text, path, diagnostics),
            "package.json" => NpmManifests.ParsePackageJson(text.Text, path, diagnostics),
            "package-lock.json" => NpmManifests.ParsePackageLock(text.Text, path, diagnostics),
            "yarn.lock" => NpmManifests.ParseYarnLock(text.Text, path),
            "pnpm-lock.yaml" => NpmManifests.ParsePnpmLock(text.Text, path),
            "requirements.txt" => PythonManifests.ParseRequirements(text.Text, path),
            "poetry.lock" => PythonManifests.ParsePoetryLock(text.Text, path),
            "pyproject.toml" => PythonManifests.ParsePyProject(text.Text, path),
            "pipfile.lock" => PythonManifests.ParsePipfileLock(text.Text, path, diagnostics),
            "pom.xml" => JvmManifests.ParsePom(text.Text, path, diagnostics),
            "build.gradle" or "build.gradle.kts" => JvmManifests.ParseGradle(text.Text, path),
            "go.mod" => PolyglotManifests.ParseGoMod(text.Text, path),
            "cargo.lock" => PolyglotManifests.ParseCargoLock(text.Text, path),
            "cargo.toml" => PolyglotManifests.ParseCargoToml(text.Text, path),
            "composer.lock" => PolyglotManifests.ParseComposerLock(text.Text, path, diagnostics),
            "composer.json" => PolyglotManifests.ParseComposerJson(text.Text, path, diagnostics),
            "gemfile.lock" => PolyglotManifests.ParseGemfileLock(text.Text, path),
            _ when name.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase) => DotnetManifests.ParseCsproj(text.Text, path, diagnostics),
            _ => Array.Empty<DependencyComponent>()
        };
    }

    /// <summary>
    /// This list must name the same files that Parse handles; a name in one but not the other is
    /// either never read or parsed to nothing.
    /// </summary>
    private static bool IsManifest(SourceFile file)
    {
        var name = Path.GetFileName(file.AbsolutePath).ToLowerInvariant();
        return name is "packages.lock.json" or "packages.config" or "project.assets.json" or "package.json" or "pipfile.lock" or "build.gradle" or "gemfile.lock" or "package-lock.json" or "yarn.lock" or "pnpm-lock.yaml" or "pyproject.toml" or "requirements.txt" or "build.gradle.kts" or "poetry.lock" or "pom.xml" or "go.mod" or "cargo.lock" or "cargo.toml" or "composer.lock" or "composer.json" || name.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sorting by Purl, manifest path, name and version first makes the surviving record for each
    /// Purl independent of the bag's arbitrary order. Later copies only contribute to it: IsDirect
    /// becomes true if any copy is direct, the first non-null license wins, and a longer dependency
    /// list replaces a shorter one, with ties keeping the earlier list. All other fields,
    /// ManifestPath included, come from the first copy, and Purl keys compare case-insensitively.
    /// </summary>
    private static IReadOnlyList<DependencyComponent> Deduplicate(ConcurrentBag<DependencyComponent> components)
    {
        var map = new Dictionary<string, DependencyComponent>(StringComparer.OrdinalIgnoreCase);
        foreach (var component in components.OrderBy(item => item.Purl, StringComparer.OrdinalIgnoreCase).ThenBy(item => item.ManifestPath ?? string.Empty, StringComparer.OrdinalIgnoreCase).ThenBy(item => item.Name, StringComparer.Ordinal).ThenBy(item => item.Version, StringComparer.Ordinal))
        {
            var key = component.Purl;
            if (map.TryGetValue(key, out var existing))
            {
                map[key] = existing with
                {
                    IsDirect = existing.IsDirect || component.IsDirect,
                    License = existing.License ?? component.License,
                    Dependencies = existing.Dependencies.Count >= component.Dependencies.Count ? existing.Dependencies : component.Dependencies
                };
            }
            else
            {
                map[key] = component;
            }
        }
        var list = new List<DependencyComponent>();
        // The result is ordered by ecosystem, then name, then version.
        list.AddRange(map.Values.OrderBy(component => component.Ecosystem, StringComparer.Ordinal).ThenBy(component => component.Name, StringComparer.OrdinalIgnoreCase).ThenBy(component => component.Version, StringComparer.Ordinal));
        return list;
    }

    /// <summary>
    /// The location and the fingerprint use the manifest path, or "unknown" when it is missing; the
    /// fingerprint is computed from the rule id, that path and the Purl.
    /// </summary>
    private static Finding BuildVulnerabilityFinding(DependencyComponent component, Advisory advisory)
    {
        var path = component.ManifestPath ?? "unknown";
        // When the advisory names no fixed version, the remediation gives only generic upgrade
        // advice.
        var remediation = advisory.Fixed is null ? $"Upgrade {component.Name} to a patched version." : $"Upgrade {component.Name} to {advisory.Fixed} or later.";
        return new Finding
        {
            RuleId = $"6S-SCA-{advisory.Id}",
            Title = $"Vulnerable dependency: {component.Name} {component.Version}",
            Category = FindingCategory.Dependency,
            Severity = advisory.Severity,
            Confidence = Confidence.High,
            Location = new Location(path, 1, 1, 1, 1),
            Message = $"{advisory.Id}: {advisory.Summary}",
            Snippet = $"{component.Ecosystem}:{component.Name}@{component.Version}",
            Remediation = remediation,
            Cwe = advisory.Cwe,
            References = advisory.References,
            Tags = ["sca", component.Ecosystem, advisory.Id],
            PackageName = component.Name,
            PackageVersion = component.Version,
            Fingerprint = Fingerprint.Compute($"6S-SCA-{advisory.Id}", path, component.Purl)
        };
    }

    /// <summary>
    /// Returns null when the component has no license, when the expression splits into no
    /// identifiers, or when every identifier is known and none is copyleft. Copyleft takes
    /// precedence over unknown: a component with one copyleft and one unknown identifier gets a
    /// Medium 6S-LIC-001 finding that names only the copyleft ones.
    /// </summary>
    private static Finding? BuildLicenseFinding(DependencyComponent component, LicenseDatabase licenses)
    {
        if (component.License is null)
        {
            return null;
        }
        var identifiers = LicenseDatabase.SplitExpression(component.License);
        if (identifiers.Count == 0)
        {
            return null;
        }
        var unknown = identifiers.Where(id => !licenses.IsKnown(id)).ToList();
        var copyleft = identifiers.Where(id => licenses.Find(id)?.Copyleft == true).ToList();
        if (unknown.Count == 0 && copyleft.Count == 0)
        {
            return null;
        }
        var severity = copyleft.Count > 0 ? Severity.Medium : Severity.Low;
        var message = copyleft.Count > 0
            ? $"{component.Name} uses copyleft license {string.Join(", ", copyleft)}; verify distribution obligations."
            : $"{component.Name} declares an unrecognized license '{component.License}'.";
        var path = component.ManifestPath ?? "unknown";
        // The fingerprint also includes the license text, so a changed license produces a
        // different fingerprint.
        return new Finding
        {
            RuleId = copyleft.Count > 0 ? "6S-LIC-001" : "6S-LIC-002",
            Title = copyleft.Count > 0 ? "Copyleft dependency license" : "Unknown dependency license",
            Category = FindingCategory.License,
            Severity = severity,
            Confidence = Confidence.Medium,
            Location = new Location(path, 1, 1, 1, 1),
            Message = message,
            Snippet = $"{component.Name}@{component.Version} -> {component.License}",
            Remediation = "Review the license with legal, or replace the dependency with a permissive alternative.",
            Tags = ["license", component.Ecosystem],
            PackageName = component.Name,
            PackageVersion = component.Version,
            Fingerprint = Fingerprint.Compute(copyleft.Count > 0 ? "6S-LIC-001" : "6S-LIC-002", path, component.Purl + "|" + component.License)
        };
    }
}
