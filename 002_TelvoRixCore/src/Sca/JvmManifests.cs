/*
 * Extracts Maven coordinates from pom.xml and Gradle build scripts as direct "maven" components
 * named "group:artifact". The POM is parsed as XML with DTDs prohibited, and a parse failure
 * becomes a warning in the caller's diagnostics. Gradle text is only matched line by line with a
 * regex, not parsed.
 */
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using TelvoRix.Core.Engine;
using TelvoRix.Core.Model;

namespace TelvoRix.Core.Sca;

internal static class JvmManifests
{
    public static IReadOnlyList<DependencyComponent> ParsePom(string text, string relativePath, List<ScanDiagnostic> diagnostics)
    {
        var components = new List<DependencyComponent>();

        try
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersFromEntities = 1024,
                IgnoreComments = true
            };

            using var reader = XmlReader.Create(new StringReader(text), settings);
            var document = XDocument.Load(reader);

            // Descendants matches every "dependency" element anywhere, including those under
            // dependencyManagement or plugins. A missing version, or a property reference such as
            // ${lib.version}, is handed to CleanVersion unchanged.
            foreach (var dependency in document.Descendants().Where(element => element.Name.LocalName == "dependency"))
            {
                var groupId = dependency.Elements().FirstOrDefault(child => child.Name.LocalName == "groupId")?.Value;
                var artifactId = dependency.Elements().FirstOrDefault(child => child.Name.LocalName == "artifactId")?.Value;
                var version = dependency.Elements().FirstOrDefault(child => child.Name.LocalName == "version")?.Value;

                // Both groupId and artifactId must be non-blank, because they form the component
                // name.
                if (string.IsNullOrWhiteSpace(groupId) || string.IsNullOrWhiteSpace(artifactId))
                {
                    continue;
                }

                components.Add(new DependencyComponent
                {
                    Name = $"{groupId}:{artifactId}",
                    Version = ManifestUtil.CleanVersion(version),
                    Ecosystem = "maven",
                    IsDirect = true,
                    ManifestPath = relativePath
                });
            }
        }
        catch (XmlException exception)
        {
            diagnostics.Add(ScanDiagnostic.Warning("6S-SCA-030", $"Invalid pom.xml: {exception.Message}", relativePath));
        }

        return components;
    }

    /// <summary>
    /// Matches a line starting with one of the listed configurations, an optional parenthesis, and
    /// a quoted "group:artifact:version" string. For example,
    /// implementation("com.squareup.okhttp3:okhttp:4.12.0") gives group com.squareup.okhttp3,
    /// artifact okhttp, and version 4.12.0. Map notation and coordinates without a version do not
    /// match.
    /// </summary>
    private static readonly Regex GradleDependency = SafeRegex.Create(
        @"(?m)^\s*(?:implementation|api|compile|compileOnly|runtimeOnly|testImplementation|kapt|annotationProcessor)\s*\(?\s*[""'](?<group>[^:""'\s]+):(?<artifact>[^:""'\s]+):(?<version>[^""'\s\)]+)[""']");

    /// <summary>
    /// Takes no diagnostics list, since a regex scan has no parse failure to report; unmatched
    /// lines are simply absent from the result.
    /// </summary>
    public static IReadOnlyList<DependencyComponent> ParseGradle(string text, string relativePath)
    {
        var components = new List<DependencyComponent>();

        foreach (Match match in GradleDependency.Matches(text))
        {
            components.Add(new DependencyComponent
            {
                Name = $"{match.Groups["group"].Value}:{match.Groups["artifact"].Value}",
                Version = ManifestUtil.CleanVersion(match.Groups["version"].Value),
                Ecosystem = "maven",
                IsDirect = true,
                ManifestPath = relativePath
            });
        }

        return components;
    }
}
