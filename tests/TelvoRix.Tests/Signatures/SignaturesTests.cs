/*
 * Builds a signed rule pack from one YAML rule with a fresh ECDSA key, then checks that the pack
 * verifies as an archive and as an extracted folder, and that a wrong key, no key or an edited
 * rule file each give a specific message. A scan through SignedRulePackProvider reports the rule's
 * finding and marks the pack as signed, and it throws once an archive entry is rewritten. The
 * linter and the inline rule test runner are also run, on altered copies of the rule and on the
 * embedded pack. One test sets the public key environment variable and restores it in a finally
 * block.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Model;
using TelvoRix.Core.Rules;
using TelvoRix.Signatures;
using TelvoRix.Signatures.Pack;

namespace TelvoRix.Tests;

/// <summary>The only tests that set TELVORIX_PACK_PUBLIC_KEY; tests of one class never run in parallel.</summary>
public sealed class SignaturesTests
{
    /// <summary>
    /// The regex needs digits after the underscore, which is why "Use(TESTTOKEN);" must not match;
    /// two positive and two negative cases are exactly the minimum the linter asks for.
    /// </summary>
    private const string RuleYaml = """
        - id: 6S-TEST-HARDCODED-TOKEN
          title: Hard-coded test token
          message: A test token is written into the code.
          severity: high
          languages: [csharp]
          cwe: [CWE-798]
          remediation: Read the token from configuration.
          match:
            kind: regex
            pattern: 'TESTTOKEN_[0-9]+'
          tests:
            must_match: ['var t = "TESTTOKEN_1";', 'Use(TESTTOKEN_22);']
            must_not_match: ['var t = "token";', 'Use(TESTTOKEN);']
        """;

    /// <summary>
    /// Parsed once and shared; Single fails if the YAML yields anything other than one rule.
    /// </summary>
    private static readonly RuleDefinition Rule = YamlRuleProvider.Parse(RuleYaml, "token.yml", new List<string>()).Single();

    private static string BuildPack(TempDir dir, ECDsa key)
    {
        dir.Write("rules/token.yml", RuleYaml);
        // The pack is given the name "test-pack" and version "2.1.0", which later verifications
        // and the scan's pack info must report back.
        return PackBuilder.Build(new PhysicalFileSystem(), Path.Combine(dir.Path, "rules"), Path.Combine(dir.Path, "out", "token.pack"), key, "test-pack", "2.1.0").OutputPath;
    }

    [Fact]
    public void BuiltPack_VerifiesAsArchiveAndFolder_RefusesOtherKeyNoKeyAndChangedFile()
    {
        using var dir = new TempDir();
        using ECDsa key = PackBuilder.CreateKey();
        using ECDsa otherKey = PackBuilder.CreateKey();
        var fileSystem = new PhysicalFileSystem();
        string archive = BuildPack(dir, key);
        string publicKey = PackBuilder.ExportPublicKey(key);

        // PackVerification compares by value, so the valid result must carry the message, name and
        // version exactly.
        Assert.Equal(new PackVerification(true, "Signature valid.", "test-pack", "2.1.0"), PackVerifier.VerifyArchive(fileSystem, archive, publicKey));
        Assert.Equal("Signature mismatch.", PackVerifier.VerifyArchive(fileSystem, archive, PackBuilder.ExportPublicKey(otherKey)).Message);
        Assert.Equal("No trusted public key configured (set TELVORIX_PACK_PUBLIC_KEY).", PackVerifier.VerifyArchive(fileSystem, archive, null).Message);

        string unpacked = Path.Combine(dir.Path, "unpacked");
        // The extracted folder verifies with the same key; after appending to a rule file, the
        // hash check names that file by its forward-slash relative path.
        ZipFile.ExtractToDirectory(archive, unpacked);
        Assert.True(PackVerifier.VerifyDirectory(fileSystem, unpacked, publicKey).IsValid);
        File.AppendAllText(Path.Combine(unpacked, "rules", "token.yml"), "\n# changed\n");
        Assert.Equal(PackVerification.Invalid("Hash mismatch for rules/token.yml."), PackVerifier.VerifyDirectory(fileSystem, unpacked, publicKey));
    }

    [Fact]
    public async Task ScanWithSignedPack_ReportsItsFindingAndSigned_TamperedPackThrows()
    {
        using var dir = new TempDir();
        using ECDsa key = PackBuilder.CreateKey();
        string archive = BuildPack(dir, key);
        // The token sits on the second line of the file, which is why the finding's StartLine must
        // be 2.
        dir.Write("app/Client.cs", "class Client {\n  string token = \"TESTTOKEN_42\";\n}\n");
        var provider = new SignedRulePackProvider(new PhysicalFileSystem());
        // The previous value is saved so the finally block can restore it; the provider trusts the
        // pack only through this variable.
        string? saved = Environment.GetEnvironmentVariable(SignatureKeys.EnvironmentVariable);
        Environment.SetEnvironmentVariable(SignatureKeys.EnvironmentVariable, PackBuilder.ExportPublicKey(key));
        try
        {
            var engine = TestEngines.Create(provider);
            ScanResult result = await engine.ScanAsync(new ScanRequest { Paths = [Path.Combine(dir.Path, "app")], RulePackPath = archive, UseCache = false });

            Assert.Equal(2, Assert.Single(result.Findings, finding => finding.RuleId == Rule.Id).Location.StartLine);
            // The scan's pack info must show the name and version from the build, Signed true, and
            // one rule.
            Assert.Equal(("test-pack", "2.1.0", true, 1), (result.RulePack.Name, result.RulePack.Version, result.RulePack.Signed, result.RulePack.RuleCount));

            // Disposing the archive at the end of this block writes the changed entry back to disk
            // before the pack is loaded again.
            using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Update))
            {
                zip.GetEntry("rules/token.yml")!.Delete();
                using var writer = new StreamWriter(zip.CreateEntry("rules/token.yml").Open());
                writer.Write(RuleYaml.Replace("TESTTOKEN_", "OTHER_", StringComparison.Ordinal));
            }

            // Loading the changed archive surfaces the verifier's hash message through
            // RulePackIntegrityException.
            var error = await Assert.ThrowsAsync<RulePackIntegrityException>(() => provider.LoadAsync(archive, CancellationToken.None));
            Assert.Equal("Hash mismatch for rules/token.yml.", error.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable(SignatureKeys.EnvironmentVariable, saved);
        }
    }

    [Fact]
    public async Task RuleLinter_ReportsBadIdMissingCweAndTooFewTests_PassesEmbeddedPack()
    {
        // The with-copy keeps the rule's valid pattern but breaks the id format and removes the
        // CWE list and the tests, giving three issues in a fixed order.
        IReadOnlyList<string> issues = RuleLinter.Lint(new RulePack("t", "1", "", false, "t", [Rule with { Id = "bad-id", Cwe = [], Tests = [] }]));

        Assert.Equal(
            ["bad-id: id must match 6S-<AREA>-<NAME>.", "bad-id: no CWE mapping.", "bad-id: needs at least 2 positive and 2 negative inline tests."],
            issues);
        // A null path loads the embedded pack, which must lint with no issues.
        Assert.Empty(RuleLinter.Lint(await new SignedRulePackProvider(new PhysicalFileSystem()).LoadAsync(null, CancellationToken.None)));
    }

    [Fact]
    public async Task RuleTestRunner_ReportsUnmatchedPositiveCase_PassesEmbeddedPack()
    {
        // The added positive case has no token, so the regex cannot match it: the count rises to 3
        // positive and exactly one failure names that case.
        RuleTestResult result = RuleTestRunner.RunRule(Rule with { Tests = [.. Rule.Tests, new RuleTest("var t = Load();", true)] });

        Assert.Equal((Rule.Id, 3, 2), (result.RuleId, result.Positive, result.Negative));
        Assert.Equal(["Positive test did not match: var t = Load();"], result.Failures);
        // Marking the unchanged rule deprecated still gives no failures.
        Assert.Empty(RuleTestRunner.RunRule(Rule with { Deprecated = true }).Failures);
        RulePack embedded = await new SignedRulePackProvider(new PhysicalFileSystem()).LoadAsync(null, CancellationToken.None);
        Assert.All(RuleTestRunner.Run(embedded), rule => Assert.Empty(rule.Failures));
    }
}
