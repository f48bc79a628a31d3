using Microsoft.Extensions.Logging.Abstractions;
using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Engine;
using TelvoRix.Core.Model;
using TelvoRix.Core.Rules;

namespace TelvoRix.Tests;

/// <summary>Scan engines over the real file system, as the command builds them.</summary>
public static class TestEngines
{
    /// <summary>Rules from the embedded pack, or from a request's rule folder.</summary>
    public static ScanEngine Yaml() => Create(new YamlRuleProvider(new PhysicalFileSystem()));

    /// <summary>No rules: only the built-in scanners find anything.</summary>
    public static ScanEngine NoRules() => Create(new EmptyRules());

    public static ScanEngine Create(IRuleProvider rules) => new(rules, new PhysicalFileSystem(), TimeProvider.System, NullLoggerFactory.Instance);

    private sealed class EmptyRules : IRuleProvider
    {
        public Task<RulePack> LoadAsync(string? path, CancellationToken cancellationToken)
            => Task.FromResult(new RulePack("test", "1.0.0", "test-pack-hash", false, "test", []));
    }
}

/// <summary>A temporary folder that is deleted on dispose.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "telvorix-test-" + Guid.NewGuid().ToString("N"));

    public TempDir() => Directory.CreateDirectory(Path);

    /// <summary>Writes a file below the folder, creating its parent folders, and returns its full path.</summary>
    public string Write(string relativePath, string content)
    {
        var full = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
        return full;
    }

    /// <summary>Runs git in the folder (after "init" it sets a local identity) and fails the test when git fails.</summary>
    public string Git(params string[] arguments)
    {
        var startInfo = new System.Diagnostics.ProcessStartInfo("git") { WorkingDirectory = Path, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"git {string.Join(' ', arguments)} failed: {error}");
        if (arguments[0] == "init")
        {
            Git("config", "user.name", "Test");
            Git("config", "user.email", "test@example.invalid");
            Git("config", "commit.gpgsign", "false");
        }

        return output;
    }

    public void Dispose()
    {
        if (Directory.Exists(Path))
        {
            Directory.Delete(Path, recursive: true);
        }
    }
}
