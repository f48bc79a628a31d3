/*
 * Runs whole scans with the YAML-rule engine over small folder fixtures to check IaC rules, inline
 * 6source-ignore suppressions, baselines and policy files. The Scan helper builds a request
 * without the cache and lets each test change it with a with expression before scanning.
 * Assertions read the findings, diagnostics and policy outcome from the returned ScanResult.
 */
using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Model;

namespace TelvoRix.Tests;

/// <summary>IaC, suppressions, baseline and policy through the scan engine.</summary>
public class PipelineTests
{
    private static Task<ScanResult> Scan(string path, Func<ScanRequest, ScanRequest>? configure = null)
    {
        // With the cache off, a run cannot reuse results from an earlier run on the same folder.
        var request = new ScanRequest { Paths = [path], UseCache = false };
        var engine = TestEngines.Yaml();
        // configure gets the base request and returns a changed copy; when it is null the request
        // is used as built.
        return engine.ScanAsync(configure is null ? request : configure(request));
    }

    [Fact]
    public async Task Iac_ChecksDockerfileComposeKubernetesAndWorkflow()
    {
        using var dir = new TempDir();
        dir.Write("Dockerfile", "FROM alpine:latest\nRUN apk add curl\n");
        dir.Write("docker-compose.yml", "services:\n  web:\n    image: nginx:1.25\n    privileged: true\n    volumes:\n      - /var/run/docker.sock:/var/run/docker.sock\n");
        dir.Write("k8s/deploy.yaml", "apiVersion: apps/v1\nkind: Deployment\nspec:\n  template:\n    spec:\n      hostNetwork: true\n      containers:\n        - name: app\n          image: app:latest\n          securityContext:\n            privileged: true\n");
        dir.Write(".github/workflows/ci.yml", "on: pull_request_target\npermissions: write-all\njobs:\n  build:\n    runs-on: ubuntu-latest\n    steps:\n      - uses: actions/checkout@v4\n      - run: echo \"${{ github.event.pull_request.title }}\"\n");
        dir.Write("web/Dockerfile", "FROM node:20.11\nUSER root\nRUN apt-get update\nUSER node\n");
        dir.Write("k8s/pod.yaml", "apiVersion: v1\nkind: Pod\nspec:\n  containers:\n    - name: app\n      image: registry.local:5000/app\n");
        dir.Write(".env", "DB_JFHXHCZX=Upg9dC6qyxnSltod\n");

        // Only IaC scanning stays on, yet the .env password still raises 6S-CFG-001 below, so that
        // rule does not depend on ScanSecrets.
        var result = await Scan(dir.Path, r => r with { ScanSast = false, ScanSecrets = false, ScanDependencies = false });

        var rules = result.Findings.Where(f => f.Category == FindingCategory.Iac).Select(f => f.RuleId).ToHashSet();
        Assert.Contains("6S-IAC-001", rules);
        Assert.Contains("6S-IAC-006", rules);
        Assert.Contains("6S-IAC-008", rules);
        Assert.Contains("6S-IAC-009", rules);
        Assert.Contains("6S-IAC-014", rules);
        Assert.Contains("6S-IAC-019", rules);
        Assert.Contains("6S-IAC-020", rules);
        Assert.Contains("6S-IAC-021", rules);
        Assert.Contains("6S-IAC-023", rules);
        // 6S-IAC-001 must not fire on web/Dockerfile, whose base image carries a version tag.
        Assert.DoesNotContain(result.Findings, f => f.RuleId == "6S-IAC-001" && f.Location.File == "web/Dockerfile");
        // The image in pod.yaml names a registry host and port but carries no tag.
        Assert.Contains(result.Findings, f => f.RuleId == "6S-IAC-012" && f.Location.File == "k8s/pod.yaml");
        Assert.Contains(result.Findings, f => f.RuleId == "6S-CFG-001" && f.Location.File == ".env");
    }

    [Fact]
    public async Task Suppressions_HideInlineIgnoredFindingsAndFlagExpiredOnes()
    {
        using var dir = new TempDir();
        // An ignore with a rule id and a reason hides the finding on the next line and reports
        // 6S-SUP-001 with that reason; one with an expiry in the past keeps the finding and adds
        // 6S-SUP-002. The api and old files show that an ignore without a rule id behaves the same
        // way.
        dir.Write("Dockerfile", "# 6source-ignore 6S-IAC-001 reason=base image\nFROM alpine:3.20\n");
        dir.Write("web/Dockerfile", "# 6source-ignore 6S-IAC-001 expires=2001-01-01\nFROM alpine:3.20\n");
        dir.Write("api/Dockerfile", "# 6source-ignore reason=fixture\nFROM alpine:3.20\n");
        dir.Write("old/Dockerfile", "# 6source-ignore expires=2020-01-01\nFROM alpine:3.20\n");
        dir.Write("src/a.js", "eval(a);\n");
        dir.Write("Src/a.js", "// 6source-ignore\neval(b);\n");

        var result = await Scan(dir.Path, r => r with { ScanSecrets = false, ScanDependencies = false });

        // Order() sorts the file names, so the order of findings across files is left out of the
        // check.
        Assert.Equal(["old/Dockerfile", "web/Dockerfile"], result.Findings.Where(f => f.RuleId == "6S-IAC-001").Select(f => f.Location.File).Order());
        Assert.Equal(["src/a.js"], result.Findings.Where(f => f.RuleId == "6S-JS-001").Select(f => f.Location.File));
        Assert.Contains(result.Diagnostics, d => d.Code == "6S-SUP-001" && d.Message.Contains("base image"));
        Assert.Contains(result.Diagnostics, d => d.Code == "6S-SUP-001" && d.Message.Contains("fixture"));
        Assert.Contains(result.Diagnostics, d => d.Code == "6S-SUP-002" && d.File == "web/Dockerfile");
        Assert.Contains(result.Diagnostics, d => d.Code == "6S-SUP-002" && d.File == "old/Dockerfile");
    }

    [Fact]
    public async Task Baseline_HidesAcceptedFindingsButNotNewOnes()
    {
        using var dir = new TempDir();
        dir.Write("src/Dockerfile", "FROM alpine:3.20\n");
        var baselinePath = Path.Combine(dir.Path, "baseline.json");
        var first = await Scan(dir.Path);
        Assert.NotEmpty(first.Findings);
        // The saved baseline holds the findings of the first scan, which all come from
        // src/Dockerfile.
        TelvoRix.Core.Baseline.Baseline.Save(new PhysicalFileSystem(), baselinePath, first);

        dir.Write("api/Dockerfile", "FROM alpine:3.20\n");
        var second = await Scan(dir.Path, r => r with { BaselinePath = baselinePath });

        // Assert.All passes on an empty list, so the NotEmpty check below confirms the new file's
        // findings do come through.
        Assert.All(second.Findings, f => Assert.Equal("api/Dockerfile", f.Location.File));
        Assert.NotEmpty(second.Findings);
        Assert.Contains(second.Diagnostics, d => d.Code == "6S-BASE-000");
    }

    [Fact]
    public async Task Policy_FromConfigFolderFailsTheScan()
    {
        using var dir = new TempDir();
        dir.Write("Dockerfile", "FROM alpine:3.20\n");
        // No PolicyPath is set, so the policy comes from .6source/policy.yml in the scanned
        // folder; the override lifts 6S-IAC-001 to critical, so fail_on: critical and
        // max_findings: 0 both fail.
        dir.Write(".6source/policy.yml", "fail_on: critical\nmax_findings: 0\nseverity_overrides:\n  6S-IAC-001: critical\n");

        var result = await Scan(dir.Path);

        Assert.False(result.Policy.Passed);
        Assert.Equal(["fail_on", "max_findings"], result.Policy.Failures.Select(f => f.Rule).Order());
    }

    [Fact]
    public async Task Policy_IgnoredRulesPassAndInvalidFileIsADiagnostic()
    {
        using var dir = new TempDir();
        dir.Write("Dockerfile", "FROM alpine:3.20\n");
        var policy = dir.Write("policy.yml", "fail_on: low\nmax_new_findings: 0\nignore_rules: [6S-IAC-001]\n");
        // With 6S-IAC-001 ignored, this Dockerfile trips neither fail_on: low nor
        // max_new_findings: 0.
        Assert.True((await Scan(dir.Path, r => r with { PolicyPath = policy })).Policy.Passed);

        File.WriteAllText(policy, "fail_on: [unclosed\n");
        var invalid = await Scan(dir.Path, r => r with { PolicyPath = policy });
        // A policy file that does not parse leaves no policy path and becomes a 6S-POL-001
        // diagnostic, while the scan still finishes.
        Assert.Null(invalid.Policy.PolicyPath);
        Assert.Contains(invalid.Diagnostics, d => d.Code == "6S-POL-001");
    }
}
