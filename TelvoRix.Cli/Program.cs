using Microsoft.Extensions.Logging;
using TelvoRix.Core;
using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Baseline;
using TelvoRix.Core.Engine;
using TelvoRix.Core.Model;
using TelvoRix.Core.Rules;
using TelvoRix.Reporting;
using TelvoRix.Signatures;
using TelvoRix.Signatures.Pack;

namespace TelvoRix.Cli;

/// <summary>The <c>telvorix</c> command: scan, baseline and rule test over the libraries.</summary>
public static class Program
{
    private const string Usage = """
        usage: telvorix scan <path> [--out DIR] [--format f,...] [--rules PATH] [--baseline FILE] [--policy FILE] [--advisories FILE] [--diff REF] [--incremental] [--history]
               telvorix baseline <path> [--out FILE] [--rules PATH]
               telvorix rule test <path>
        """;

    private static readonly string[] Flags = ["--incremental", "--history"];
    private static readonly string[] ScanOptions = ["--out", "--format", "--rules", "--baseline", "--policy", "--advisories", "--diff", .. Flags];
    private static readonly string[] BaselineOptions = ["--out", "--rules"];

    public static async Task<int> Main(string[] args)
    {
        using var loggerFactory = LoggerFactory.Create(builder => builder
            .SetMinimumLevel(LogLevel.Warning)
            .AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace));
        try
        {
            return args switch
            {
                ["scan", var path, .. var rest] => await ScanAsync(path, Options(rest, ScanOptions), loggerFactory),
                ["baseline", var path, .. var rest] => await BaselineAsync(path, Options(rest, BaselineOptions), loggerFactory),
                ["rule", "test", var path] => await RuleTestAsync(path),
                _ => Fail(Usage),
            };
        }
        catch (Exception ex) when (ex is ScanInputException or RulePackIntegrityException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            return Fail(ex.Message);
        }
    }

    private static async Task<int> ScanAsync(string path, Dictionary<string, string?> options, ILoggerFactory loggerFactory)
    {
        var fileSystem = new PhysicalFileSystem();
        var result = await RunScanAsync(path, options, fileSystem, loggerFactory);
        var formats = options.GetValueOrDefault("--format")?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) ?? ["json", "html"];
        var artifacts = await new ReportService(fileSystem).WriteAsync(result, formats, options.GetValueOrDefault("--out") ?? Directory.GetCurrentDirectory(), new ReportOptions());

        foreach (var severity in Enum.GetValues<Severity>().Reverse())
        {
            Console.WriteLine($"{severity}: {result.Statistics.FindingsBySeverity.GetValueOrDefault(severity)}");
        }

        Console.WriteLine($"Files scanned: {result.Statistics.FilesScanned}");
        foreach (var artifact in artifacts)
        {
            Console.WriteLine($"Report ({artifact.Format}): {artifact.Path}");
        }

        foreach (var failure in result.Policy.Failures)
        {
            Console.WriteLine($"Policy failure [{failure.Rule}]: {failure.Message}");
        }

        return result.Policy.Passed ? 0 : 1;
    }

    private static async Task<int> BaselineAsync(string path, Dictionary<string, string?> options, ILoggerFactory loggerFactory)
    {
        var fileSystem = new PhysicalFileSystem();
        var result = await RunScanAsync(path, options, fileSystem, loggerFactory);
        var target = options.GetValueOrDefault("--out") ?? Path.Combine(ScanRoot(path), ".telvorix-baseline.json");
        Baseline.Save(fileSystem, target, result);
        Console.WriteLine($"Baseline of {result.Findings.Count} finding(s) written to {target}");
        return 0;
    }

    private static async Task<int> RuleTestAsync(string path)
    {
        var pack = await new SignedRulePackProvider(new PhysicalFileSystem()).LoadAsync(path, CancellationToken.None);
        var results = RuleTestRunner.Run(pack);
        foreach (var diagnostic in pack.Diagnostics)
        {
            Console.WriteLine(diagnostic);
        }

        foreach (var failure in results.SelectMany(r => r.Failures.Select(f => $"{r.RuleId}: {f}")))
        {
            Console.WriteLine(failure);
        }

        var failed = results.Count(r => r.Failures.Count > 0);
        Console.WriteLine($"{results.Count - failed} rule(s) passed, {failed} failed");
        return failed == 0 && pack.Diagnostics.Count == 0 ? 0 : 1;
    }

    private static Task<ScanResult> RunScanAsync(string path, Dictionary<string, string?> options, IFileSystem fileSystem, ILoggerFactory loggerFactory)
    {
        var request = new ScanRequest
        {
            Paths = [path],
            RulePackPath = options.GetValueOrDefault("--rules"),
            BaselinePath = options.GetValueOrDefault("--baseline"),
            PolicyPath = options.GetValueOrDefault("--policy"),
            VulnerabilityDatabasePath = options.GetValueOrDefault("--advisories"),
            DiffReference = options.GetValueOrDefault("--diff"),
            UseCache = options.ContainsKey("--incremental"),
            ScanGitHistory = options.ContainsKey("--history"),
        };
        var engine = new ScanEngine(new SignedRulePackProvider(fileSystem), fileSystem, TimeProvider.System, loggerFactory);
        return engine.ScanAsync(request);
    }

    private static string ScanRoot(string path) => File.Exists(path) ? Path.GetDirectoryName(Path.GetFullPath(path))! : path;

    /// <summary>Reads the command's <c>--name value</c> pairs and value-less flags; anything else is a bad command line.</summary>
    private static Dictionary<string, string?> Options(string[] args, string[] allowed)
    {
        var options = new Dictionary<string, string?>(StringComparer.Ordinal);
        for (var i = 0; i < args.Length; i++)
        {
            if (!allowed.Contains(args[i]))
            {
                throw new ArgumentException($"Unexpected argument '{args[i]}'.\n{Usage}");
            }

            if (Flags.Contains(args[i]))
            {
                options[args[i]] = null;
            }
            else if (i + 1 < args.Length)
            {
                options[args[i]] = args[++i];
            }
            else
            {
                throw new ArgumentException($"Option {args[i]} needs a value.\n{Usage}");
            }
        }

        return options;
    }

    private static int Fail(string message)
    {
        Console.Error.WriteLine(message);
        return 2;
    }
}
