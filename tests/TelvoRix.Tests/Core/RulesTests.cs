/*
 * Checks the YAML rule pack: the embedded pack through a full scan, folder packs loaded by
 * YamlRuleProvider, and YamlMap parsing on its own. A file that fails to parse, or a rule with an
 * unknown match kind, becomes a diagnostic or a warning while the valid rules still load and run.
 * A pack path that does not exist throws ScanInputException.
 */
using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Engine;
using TelvoRix.Core.Model;
using TelvoRix.Core.Rules;

namespace TelvoRix.Tests;

public sealed class RulesTests
{
    private static Task<RulePack> LoadAsync(string? path)
        => new YamlRuleProvider(new PhysicalFileSystem()).LoadAsync(path, CancellationToken.None);

    [Fact]
    public async Task ScanFolder_WithEmbeddedPack_RaisesRegexTaintYamlAndJsonRules()
    {
        using var dir = new TempDir();
        dir.Write("src/Repo.cs", "class Repo {\n  void Find(string name) {\n    var cmd = new SqlCommand(\"SELECT * FROM t WHERE n = '\" + name + \"'\", conn);\n  }\n}\n");
        dir.Write("web/app.js", "// eval(x) in a comment is fine\nconst out = eval(userInput);\n");
        dir.Write("api/views.py", "def run():\n    target = request.args.get('target')\n    os.system('ping ' + target)\n");
        dir.Write("deploy/web.yaml", "apiVersion: apps/v1\nkind: Deployment\nspec:\n  template:\n    spec:\n      containers:\n        - name: web\n          image: web:1.2.3\n          securityContext:\n            runAsUser: 0\n");
        dir.Write("appsettings.json", "{ \"DetailedErrors\": true }\n");

        var engine = TestEngines.Yaml();
        // No RulePackPath is given, so the embedded pack is used, as the Source check confirms.
        ScanResult result = await engine.ScanAsync(new ScanRequest { Paths = [dir.Path], UseCache = false });

        Assert.Equal("embedded", result.RulePack.Source);
        Finding Single(string ruleId) => Assert.Single(result.Findings, finding => finding.RuleId == ruleId);
        Assert.Equal(("src/Repo.cs", 3), (Single("6S-CS-001").Location.File, Single("6S-CS-001").Location.StartLine));
        Assert.Equal(2, Single("6S-JS-001").Location.StartLine);
        Assert.Equal(3, Single("6S-PY-001").Location.StartLine);
        Assert.Equal(10, Single("6S-K8S-001").Location.StartLine);
        Assert.Equal("appsettings.json", Single("6S-DOTNET-001").Location.File);
    }

    [Fact]
    public async Task Scan_WithABrokenRuleFile_WarnsAndRunsTheGoodRules()
    {
        using var dir = new TempDir();
        dir.Write("rules/good.yml", "- id: 6S-A-001\n  title: First\n  match:\n    pattern: TOKEN_[0-9]+\n");
        dir.Write("rules/broken.yml", "- id: BROKEN\n  title: [unclosed\n");
        dir.Write("src/a.cs", "var t = TOKEN_1;\n");

        var engine = TestEngines.Yaml();
        // Only src is scanned and the pack comes from the rules folder, so the one finding is the
        // good rule matching TOKEN_1.
        ScanResult result = await engine.ScanAsync(new ScanRequest { Paths = [Path.Combine(dir.Path, "src")], RulePackPath = Path.Combine(dir.Path, "rules"), UseCache = false });

        Assert.Equal("6S-A-001", Assert.Single(result.Findings).RuleId);
        ScanDiagnostic warning = Assert.Single(result.Diagnostics, diagnostic => diagnostic.Code == "6S-RULE-001");
        Assert.Equal(DiagnosticSeverity.Warning, warning.Severity);
        // The warning names the broken file by its path relative to the rules folder.
        Assert.StartsWith("broken.yml: cannot parse YAML", warning.Message);
    }

    [Fact]
    public async Task Folder_LoadsSortedRules_ReportsBrokenFilesAndKeepsAStableHash()
    {
        using var dir = new TempDir();
        dir.Write("b/taint.yaml", """
            - id: 6S-T-001
              title: Taint
              match:
                kind: taint_lite
                sources: ['input\(']
                sinks: ['exec\(']
                exclude_in: [test_files, comment]
                flags: [ignore_case]
              tests:
                must_match: ['exec(input())']
            - id: 6S-T-002
              title: Unknown kind
              match:
                kind: fuzzy
            """);
        // The severity is written in upper case yet still parses to Critical.
        dir.Write("a.yml", "- id: 6S-A-001\n  title: First\n  severity: CRITICAL\n  match:\n    pattern: x\n");
        dir.Write("c/broken.yml", "- id: [unclosed\n");
        // notes.txt adds no diagnostic, so a file without a YAML extension is not read as a rule
        // file.
        dir.Write("notes.txt", "not a rule");

        RulePack first = await LoadAsync(dir.Path);
        RulePack second = await LoadAsync(dir.Path);

        Assert.Equal(["6S-A-001", "6S-T-001"], first.Rules.Select(rule => rule.Id));
        Assert.Equal(Severity.Critical, first.Rules[0].Severity);
        MatchSpec taint = first.Rules[1].Match;
        Assert.Equal((MatchKind.TaintLite, RuleRegexOption.IgnoreCase), (taint.Kind, Assert.Single(taint.Flags)));
        Assert.Equal([ExclusionZone.TestFiles, ExclusionZone.Comment], taint.ExcludeIn);
        Assert.Equal(2, first.Diagnostics.Count);
        // The unknown kind drops rule #2 of b/taint.yaml, counted from 1, and the message names
        // the kind; the first rule in that file still loads.
        Assert.Contains(first.Diagnostics, message => message.StartsWith("b/taint.yaml: rule #2", StringComparison.Ordinal) && message.Contains("fuzzy", StringComparison.Ordinal));
        Assert.Contains(first.Diagnostics, message => message.StartsWith("c/broken.yml: cannot parse YAML", StringComparison.Ordinal));
        // The hash is 64 lowercase hex characters and is the same for two loads of the same files.
        Assert.Matches("^[0-9a-f]{64}$", first.Hash);
        Assert.Equal(first.Hash, second.Hash);
    }

    [Fact]
    public async Task MissingPath_ThrowsScanInputException()
    {
        using var dir = new TempDir();
        await Assert.ThrowsAsync<ScanInputException>(() => LoadAsync(Path.Combine(dir.Path, "absent")));
    }

    [Fact]
    public void YamlMap_KeepsScalarKeysAsText_AndReportsParseFailures()
    {
        YamlMap? workflow = YamlMap.FromText("on:\n  pull_request_target:\npermissions: write-all\n", out string? none);

        Assert.Null(none);
        // The key on stays the text on, and pull_request_target, which has no value, is still
        // present as a key.
        Assert.True(workflow!.GetMap("on")!.Has("pull_request_target"));
        Assert.Null(YamlMap.FromText("a: [1, 2\n", out string? error));
        Assert.NotNull(error);
        // An unclosed flow sequence and a document whose top level is a sequence both return null
        // with an error message.
        Assert.Null(YamlMap.FromText("- a\n- b\n", out error));
        Assert.NotNull(error);
    }
}
