/*
 * Tests the scanning core beneath the CLI: git history and diff scanning through a full engine
 * run, then FileEnumerator, GlobMatcher, TextContent, LexicalAnalyzer, RuleMatcher and GitRunner
 * called directly. Tests that need files build them in a TempDir. The engine tests switch off
 * SAST, dependency and IaC scanning and the cache, so the secret findings they check come from a
 * fresh run.
 */
using System.Text;
using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Engine;
using TelvoRix.Core.Model;
using TelvoRix.Core.Rules;

namespace TelvoRix.Tests;

public sealed class EngineTests
{
    // Split so the fixture itself does not look like a committed key.
    private const string AwsKey = "AKIA" + "Q3EGRN7XKJ2HVZ5T";

    private static Task<ScanResult> ScanAsync(ScanRequest request) =>
        TestEngines.NoRules().ScanAsync(request);

    [Fact]
    public async Task GitHistory_FindsSecretAddedThenRemoved()
    {
        using var dir = new TempDir();
        dir.Git("init");
        dir.Write("settings.txt", "name = demo\nid = " + AwsKey + "\n");
        dir.Git("add", ".");
        dir.Git("commit", "-qm", "add settings");
        dir.Write("settings.txt", "name = demo\n");
        dir.Git("commit", "-qam", "remove key");

        var result = await ScanAsync(new ScanRequest
        {
            Paths = [dir.Path], ScanGitHistory = true, ScanSast = false, ScanDependencies = false, ScanIac = false, UseCache = false,
        });

        // The working tree is clean, so the only finding comes from the first commit.
        var finding = Assert.Single(result.Findings);
        Assert.Equal("6S-SEC-001", finding.RuleId);
        Assert.Equal(("settings.txt", 2), (finding.Location.File, finding.Location.StartLine));
        Assert.Contains("git-history", finding.Tags);
        // The finding comes from history, yet its snippet must still hide the raw key.
        Assert.DoesNotContain(AwsKey, finding.Snippet);
    }

    [Fact]
    public async Task DiffReference_ScansOnlyFilesChangedUnderTheRoot()
    {
        using var dir = new TempDir();
        dir.Git("init");
        dir.Write("app/a.cs", "var id = \"" + AwsKey + "\";\n");
        dir.Write("app/b.cs", "var x = 1;\n");
        dir.Git("add", ".");
        dir.Git("commit", "-qm", "one");
        // a.cs holds the key only in committed content, while b.cs gains it only in the working
        // tree, so a diff against HEAD should report b.cs alone.
        dir.Write("app/b.cs", "var id = \"" + AwsKey + "\";\n");

        // The root is a subfolder of the repository, so git's paths must come back relative to it.
        var result = await ScanAsync(new ScanRequest
        {
            Paths = [Path.Combine(dir.Path, "app")], DiffReference = "HEAD", ScanSast = false, ScanDependencies = false, ScanIac = false, UseCache = false,
        });

        // b.cs appears without an app/ prefix because paths are relative to the scanned root, not
        // to the repository.
        Assert.Equal(["b.cs"], result.Findings.Select(finding => finding.Location.File).Distinct());
        Assert.Contains(result.Diagnostics, diagnostic => diagnostic.Code == "6S-GIT-011");
    }

    [Fact]
    public void FileEnumerator_HonoursIncludesExcludesAndSizeLimit()
    {
        using var dir = new TempDir();
        dir.Write("src/a.cs", "class A {}");
        dir.Write("src/bin/x.cs", "class X {}");
        dir.Write("bin/y.cs", "class Y {}");
        dir.Write("gen/z.cs", "class Z {}");
        dir.Write("docs/readme.md", "# docs");
        dir.Write("logo.png", "not really a png");
        dir.Write("big.cs", new string('x', 200));

        // Includes keep *.png so logo.png reaches the binary check instead of being dropped by the
        // include filter, and a 100-byte limit rules out big.cs at 200 bytes.
        var result = new FileEnumerator(new PhysicalFileSystem()).Enumerate(new ScanRequest
        {
            Paths = [dir.Path],
            Includes = ["**/*.cs", "**/*.png"],
            Excludes = [.. ScanRequest.DefaultExcludes, "gen/"],
            MaxFileSizeBytes = 100,
        }, CancellationToken.None);

        var file = Assert.Single(result.Files);
        // The language is taken from the .cs extension.
        Assert.Equal(("src/a.cs", "csharp"), (file.RelativePath, file.Language));
        // bin/, src/bin/ and gen/ are pruned (their three files counted), readme.md is not included,
        // and the png (binary) and big.cs (over the limit) are skipped.
        Assert.Equal((3, 4, 2), (result.ExcludedDirectories, result.ExcludedFiles, result.Skipped));
    }

    [Fact]
    public void GlobMatcher_DoubleStarSpansZeroOrMoreFolders()
    {
        Assert.True(new GlobMatcher(["**/*"]).IsMatch("a.cs"));
        var bin = new GlobMatcher(["**/bin/**"]);
        Assert.True(bin.IsMatch("bin/x") && bin.IsMatch("src/bin/") && bin.IsMatch("a/b/bin/c/d.cs"));
        // bin must be a whole path segment followed by a slash: mybin and binary fail, and bare
        // bin, with nothing after it, fails too.
        Assert.False(bin.IsMatch("mybin/x") || bin.IsMatch("src/binary/x") || bin.IsMatch("bin"));
        var segment = new GlobMatcher(["src/*.c?"]);
        Assert.True(segment.IsMatch("src/a.cs"));
        // A single star stops at a slash and ? stands for exactly one character, so sub/a.cs and
        // a.css are both rejected.
        Assert.False(segment.IsMatch("src/sub/a.cs") || segment.IsMatch("src/a.css"));
        // The second constructor argument makes matching ignore case; without it Tests does not
        // match tests. An empty pattern list matches nothing.
        Assert.True(new GlobMatcher(["**/tests/**"], true).IsMatch("Tests/A.cs"));
        Assert.False(new GlobMatcher(["**/tests/**"]).IsMatch("Tests/A.cs"));
        Assert.False(new GlobMatcher([]).IsMatch("a.cs"));
    }

    [Fact]
    public void TextContent_MapsPositionsAndRejectsBinaryMissingAndOversized()
    {
        var text = TextContent.FromText("ab\r\ncd\n", "x.txt");
        Assert.Equal(2, text.LineCount);
        Assert.Equal((2, 2), text.GetLinePosition(5));
        Assert.Equal(("ab", 2), (text.GetLine(1), text.GetLineEnd(1)));
        Assert.Equal(string.Empty, text.GetLine(3));
        Assert.Equal(0, TextContent.FromText(string.Empty, "e.txt").LineCount);

        using var dir = new TempDir();
        var fileSystem = new PhysicalFileSystem();
        var binary = Path.Combine(dir.Path, "b.dat");
        File.WriteAllBytes(binary, [65, 0, 66]);
        var bom = Path.Combine(dir.Path, "bom.txt");
        File.WriteAllText(bom, "hello", new UTF8Encoding(true));
        // The NUL byte marks b.dat as binary; binary, missing and oversized files all give null
        // instead of an exception.
        Assert.Null(TextContent.TryRead(fileSystem, binary, "b.dat", 100));
        Assert.Null(TextContent.TryRead(fileSystem, Path.Combine(dir.Path, "missing.txt"), "missing.txt", 100));
        // The BOM file is 8 bytes, 3 of BOM plus 5 of text, so a 4-byte limit rejects it; with
        // room to spare, Text holds only hello, without the BOM.
        Assert.Null(TextContent.TryRead(fileSystem, bom, "bom.txt", 4));
        Assert.Equal("hello", TextContent.TryRead(fileSystem, bom, "bom.txt", 100)!.Text);
    }

    [Fact]
    public void LexicalAnalyzer_MarksCommentsAndStringsPerLanguage()
    {
        var cs = "var s = \"a // b\\\" c\"; // note\n/* x */ ch = '\\'';";
        var mask = LexicalAnalyzer.Analyze(cs, "csharp");
        // The escaped quote keeps the string open past // b up to the closing quote, so both
        // probes fall inside the string, while note and the block comment are comments.
        Assert.True(mask.IsInString(cs.IndexOf("// b")) && mask.IsInString(cs.IndexOf(" c\"")));
        Assert.True(mask.IsInComment(cs.IndexOf("note")) && mask.IsInComment(cs.IndexOf("x */")));
        // The escaped quote inside the char literal must not leave the analyzer stuck in a string,
        // so ch and the final semicolon are code.
        Assert.False(mask.IsInString(cs.IndexOf("ch")) || mask.IsInString(cs.LastIndexOf(';')));

        var py = "s = \"\"\"doc\n# inside\"\"\"  # real";
        mask = LexicalAnalyzer.Analyze(py, "python");
        // The triple-quoted string spans the newline, so # inside is string text and only the #
        // after the closing quotes starts a comment.
        Assert.True(mask.IsInString(py.IndexOf("# inside")) && mask.IsInComment(py.IndexOf("# real")));

        var yaml = "url: http://h/#x # note";
        mask = LexicalAnalyzer.Analyze(yaml, "yaml");
        // A # that follows a non-space character, as in the URL fragment, does not start a YAML
        // comment.
        Assert.True(!mask.IsInComment(yaml.IndexOf("#x")) && mask.IsInComment(yaml.IndexOf("# note")));

        var sql = "select '--x' -- note";
        mask = LexicalAnalyzer.Analyze(sql, "sql");
        // The dashes inside single quotes are string text; only the pair outside them starts a
        // comment.
        Assert.True(mask.IsInString(sql.IndexOf("--x")) && mask.IsInComment(sql.IndexOf("-- note")));
    }

    [Fact]
    public void RuleMatcher_SkipsRootTestFoldersExcludedPathsAndComments()
    {
        var rule = new RuleDefinition
        {
            Id = "T-EVAL", Title = "eval", Languages = ["csharp"], ExcludePaths = ["**/generated/**"],
            Match = new MatchSpec { Pattern = @"eval\(", ExcludeIn = [ExclusionZone.TestFiles, ExclusionZone.Comment] },
        };
        var matcher = new RuleMatcher([rule]);
        IReadOnlyList<Finding> Match(string path, string code) =>
            matcher.Match(new SourceFile(path, path, code.Length, "csharp"), TextContent.FromText(code, path));

        var finding = Assert.Single(Match("src/a.cs", "x();\n  eval(y);"));
        // In the line '  eval(y);' the match starts at column 3 and EndColumn is 8, one past the
        // fifth matched character, with columns counted from 1.
        Assert.Equal((2, 3, 8), (finding.Location.StartLine, finding.Location.StartColumn, finding.Location.EndColumn));
        // The TestFiles zone drops a top-level tests folder, ExcludePaths drops Src/Generated
        // despite the different case, and the Comment zone drops the commented call.
        Assert.Empty(Match("tests/a.cs", "eval(y);"));
        Assert.Empty(Match("Src/Generated/a.cs", "eval(y);"));
        Assert.Empty(Match("src/a.cs", "// eval(y);"));
    }

    [Fact]
    public void GitRunner_ReportsFailuresInsteadOfThrowing()
    {
        using var dir = new TempDir();
        // The temp folder was never set up with git init, so git reports as unavailable, and
        // LogPatch returns nothing and sets an error instead of throwing.
        Assert.False(GitRunner.IsAvailable(dir.Path));
        Assert.Empty(GitRunner.LogPatch(dir.Path, 10, CancellationToken.None, out var error));
        Assert.NotNull(error);
    }
}
