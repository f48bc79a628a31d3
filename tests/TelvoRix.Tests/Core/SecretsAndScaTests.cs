/*
 * Tests secret detection and dependency analysis: a secrets-only scan with redaction and
 * placeholder skipping, and a dependency scan across several manifest and lock formats with a
 * local advisory file and a license policy. It also covers cache reuse and recovery from a corrupt
 * cache, each SecretPatterns entry against its sample, and VulnerabilityDatabase loading from bad
 * files. Samples holds one value per secret rule id and is shared by the pattern test, the secrets
 * scan and the cache test.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging.Abstractions;
using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Model;
using TelvoRix.Core.Sca;
using TelvoRix.Core.Secrets;

namespace TelvoRix.Tests;

public class SecretsAndScaTests
{
    /// <summary>
    /// Filler that several samples append after their prefix.
    /// </summary>
    private const string Fake = "FakeTestTokenForUnitTests0123456789a";

    /// <summary>Real-shaped but fake values, assembled from pieces so they are plainly test data.</summary>
    private static readonly Dictionary<string, string> Samples = new()
    {
        ["6S-SEC-001"] = "AKIA" + "FAKETESTKEY12345",
        ["6S-SEC-002"] = "ghp_" + Fake,
        ["6S-SEC-003"] = "eyJhbGciOiJIUzI1NiIsInR5cCI6IkpXVCJ9" + "." + "eyJzdWIiOiJmYWtlLXRlc3QtdXNlciJ9" + ".FakeTestSignature0123",
        ["6S-SEC-004"] = "xoxb-" + "1234567890-FakeTestToken",
        ["6S-SEC-005"] = "sk_" + "live_" + "FakeTestKeyForUnitTests1234",
        ["6S-SEC-006"] = "AIza" + "FakeTestKeyForUnitTests_0123456789-",
        ["6S-SEC-007"] = "-----BEGIN RSA " + "PRIVATE KEY-----",
        ["6S-SEC-008"] = "SG." + "FakeTestKeyForUnitTest" + "." + "FakeTestSecretForUnitTests01234567890123456",
        ["6S-SEC-009"] = "npm_" + Fake,
        ["6S-SEC-010"] = "pypi-" + "AgEIcHlwaS5vcmc" + Fake + "FakeTestToken01",
    };

    [Fact]
    public async Task SecretsScan_FindsProviderKeys_RedactsSnippets_SkipsPlaceholder()
    {
        using var dir = new TempDir();
        string[] ids = ["6S-SEC-001", "6S-SEC-002", "6S-SEC-005", "6S-SEC-007"];
        // Each sample becomes its own line, in the order of ids, and a final line holds a
        // placeholder-looking api_key.
        dir.Write("src/settings.py", string.Join('\n', ids.Select(id => $"value = \"{Samples[id]}\"")) + "\napi_key = \"your_api_key_0123456789abcdef\"\n");

        var result = await TestEngines.NoRules().ScanAsync(new ScanRequest { Paths = [dir.Path], ScanSast = false, ScanDependencies = false, ScanIac = false, UseCache = false });

        // Exactly these four ids come back, in line order, so the placeholder line yields no
        // finding.
        Assert.Equal(ids, result.Findings.Select(f => f.RuleId));
        // Every snippet carries Redactor.Mask, and none contains its raw sample.
        Assert.All(result.Findings, f => Assert.Contains(Redactor.Mask, f.Snippet));
        Assert.All(result.Findings, f => Assert.DoesNotContain(Samples[f.RuleId], f.Snippet));
    }

    [Fact]
    public async Task ScaScan_ListsManifests_MatchesAdvisory_FlagsCopyleft()
    {
        using var dir = new TempDir();
        dir.Write("web/package.json", """{"name":"web","dependencies":{"lodash":"^4.17.20","express":"4.18.2"}}""");
        // The lock adds gpl-widget, agpl-widget and two entries outside node_modules, which keep
        // their path as their name; the root entry with an empty key adds no component.
        dir.Write("web/package-lock.json", """{"lockfileVersion":3,"packages":{"":{"name":"web"},"node_modules/lodash":{"version":"4.17.20","license":"MIT"},"node_modules/gpl-widget":{"version":"1.0.0","license":"GPL-3.0-only"},"node_modules/agpl-widget":{"version":"1.0.0","license":"AGPL-3.0-only"},"libs/some-local-package":{"version":"1.0.0"},"lib/a":{"version":"1.0.0"}}}""");
        var policy = dir.Write("policy.yml", "allowed_licenses: [MIT, UNKNOWN]\n");
        // One yarn.lock key lists two ranges for left-pad but resolves to a single version, which
        // gives one component.
        dir.Write("ui/yarn.lock", "__metadata:\n  version: 6\n\n\"left-pad@npm:^1.2.0, left-pad@npm:^1.3.0\":\n  version: 1.3.0\n");
        dir.Write("py/requirements.txt", "requests==2.31.0\n# pinned\nflask>=3.0\n");
        // The project's own name, version and description and a later table are not dependencies.
        dir.Write("svc/pyproject.toml", "[project]\nname = \"demo-service\"\nversion = \"0.1.0\"\ndescription = \"Demo\"\ndependencies = [\n  \"pydantic>=2.5.0\",\n  \"httpx\",\n]\n\n[tool.example]\nprofile = \"strict\"\n");
        dir.Write("app/App.csproj", """<Project Sdk="Microsoft.NET.Sdk"><ItemGroup><PackageReference Include="Newtonsoft.Json" Version="13.0.1" /></ItemGroup></Project>""");
        var advisories = dir.Write("db/advisories.json", """{"advisories":[{"id":"GHSA-test-0001","ecosystem":"NPM","package":"Lodash","affected":"<4.17.21","fixed":"4.17.21","severity":"high","summary":"Prototype pollution","cwe":["CWE-1321"],"references":["https://example.test/advisory"]}]}""");

        var result = await TestEngines.NoRules().ScanAsync(new ScanRequest { Paths = [dir.Path], ScanSast = false, ScanSecrets = false, ScanIac = false, UseCache = false, VulnerabilityDatabasePath = advisories, PolicyPath = policy });

        // Twelve names: lodash, found in both package.json and the lock, appears once; requests
        // and flask are read past the comment line; pyproject gives two names and the csproj one.
        // Ordering ignores case, so the mixed-case PackageReference name sorts among the rest.
        Assert.Equal(["agpl-widget", "express", "flask", "gpl-widget", "httpx", "left-pad", "lib/a", "libs/some-local-package", "lodash", "Newtonsoft.Json", "pydantic", "requests"], result.Components.Select(c => c.Name).Order(StringComparer.OrdinalIgnoreCase));
        Assert.Equal(["httpx", "pydantic"], result.Components.Where(c => c.ManifestPath!.EndsWith("pyproject.toml")).Select(c => c.Name).Order());
        var vulnerable = Assert.Single(result.Findings, f => f.Category == FindingCategory.Dependency);
        // The advisory's NPM ecosystem and Lodash name still match lodash 4.17.20, which falls
        // under <4.17.21; the rule id is the advisory id with 6S-SCA- in front.
        Assert.Equal(("6S-SCA-GHSA-test-0001", "lodash", Severity.High), (vulnerable.RuleId, vulnerable.PackageName, vulnerable.Severity));
        Assert.Contains("4.17.21", vulnerable.Remediation);
        Assert.Equal(["6S-LIC-001|agpl-widget", "6S-LIC-001|gpl-widget"], result.Findings.Where(f => f.Category == FindingCategory.License).Select(f => f.RuleId + "|" + f.PackageName).Order());
        // Each allowed_licenses failure message starts with name@version, which Split(' ')[0]
        // extracts; only the two copyleft packages fail.
        Assert.Equal(["agpl-widget@1.0.0", "gpl-widget@1.0.0"], result.Policy.Failures.Where(f => f.Rule == "allowed_licenses").Select(f => f.Message.Split(' ')[0]).Order());
    }

    [Fact]
    public async Task CachedScan_ServesUnchangedFiles_CorruptCacheStartsEmpty()
    {
        using var dir = new TempDir();
        dir.Write("src/settings.py", $"value = \"{Samples["6S-SEC-002"]}\"\n");
        dir.Write("src/clean.py", "print('hello')\n");
        var request = new ScanRequest { Paths = [dir.Path], ScanDependencies = false, ScanIac = false, UseCache = true };
        // Shape joins each finding's rule, location, snippet and fingerprint into one string, so
        // whole runs can be compared.
        static object Shape(ScanResult result) => string.Join(';', result.Findings.Select(f => $"{f.RuleId}|{f.Location}|{f.Snippet}|{f.Fingerprint}"));

        var first = await TestEngines.NoRules().ScanAsync(request);
        var second = await TestEngines.NoRules().ScanAsync(request);
        // The cache file lives under .6source/cache in the scanned folder; after it is overwritten
        // with broken JSON, the next scan must still succeed.
        File.WriteAllText(Path.Combine(dir.Path, ".6source", "cache", "scan-cache.json"), "{ not json");
        var third = await TestEngines.NoRules().ScanAsync(request);

        Assert.Single(first.Findings);
        Assert.Equal(0, first.Statistics.CacheHits);
        Assert.True(second.Statistics.CacheHits > 0);
        Assert.Equal(first.Statistics.FilesScanned, second.Statistics.FilesScanned);
        Assert.Equal(Shape(first), Shape(second));
        // The corrupt cache counts as empty: no hits, yet the same findings as the first run.
        Assert.Equal(0, third.Statistics.CacheHits);
        Assert.Equal(Shape(first), Shape(third));
    }

    [Fact]
    public void EachSecretPattern_MatchesAndValidatesARealShapedValue()
    {
        // Assert.Equal compares the sequences in order, so Samples must list its ids in the same
        // order as SecretPatterns.All.
        Assert.Equal(Samples.Keys, SecretPatterns.All.Select(p => p.Id));
        foreach (var pattern in SecretPatterns.All)
        {
            var match = new Regex(pattern.Regex).Match($"key = \"{Samples[pattern.Id]}\";");
            // When the pattern's first capture group succeeds, that group is the secret; otherwise
            // the whole match is the value.
            var value = match.Groups.Count > 1 && match.Groups[1].Success ? match.Groups[1].Value : match.Value;
            Assert.True(match.Success && value == Samples[pattern.Id], pattern.Id + " did not match its sample");
            // The value must pass both the placeholder check and the pattern's own validator.
            Assert.True(!SecretValidators.IsPlaceholder(value) && SecretValidators.Validate(pattern.Validator, value, match), pattern.Id + " rejected its sample");
        }
    }

    [Fact]
    public void AdvisoryDatabase_UnreadableOrInvalidFile_IsEmpty()
    {
        using var dir = new TempDir();
        var invalid = dir.Write("advisories.json", "{ \"advisories\": [ not json");

        // Unparsable JSON and a missing file both give a database with no matches instead of an
        // exception; NullLogger discards anything logged.
        Assert.Empty(VulnerabilityDatabase.LoadFromFile(new PhysicalFileSystem(), invalid, NullLogger.Instance).Find("npm", "lodash", "1.0.0"));
        Assert.Empty(VulnerabilityDatabase.LoadFromFile(new PhysicalFileSystem(), Path.Combine(dir.Path, "missing.json"), NullLogger.Instance).Find("npm", "lodash", "1.0.0"));
    }
}
