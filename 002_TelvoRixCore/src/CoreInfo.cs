using System.Reflection;

namespace TelvoRix.Core;

/// <summary>Static product identity. CoreInfo is the single source of truth for product identity.</summary>
public static class CoreInfo
{
    public const string ProductName = "6Source";
    public const string CliName = "telvorix";
    public const string ConfigDirectory = ".6source";
    public const string LegacyConfigDirectory = ".sentinel";
    public const string Author = "Alex Morgan";
    public const string AuthorUrl = "https://author.example";
    public const string CompanyUrl = "https://vendor.example";
    public const string Copyright = "© 2026 Alex Morgan";

    /// <summary>
    /// Evaluated on each access, but Version itself is resolved once at type initialization.
    /// </summary>
    public static string FullVersion => $"{ProductName} {Version}";

    /// <summary>App version, sourced from the assembly's informational version, falling back to its Version.</summary>
    public static string Version { get; } = ResolveVersion();

    /// <summary>Returns the version with any +build metadata stripped (e.g. "1.0.1-rc.1+build.20").</summary>
    private static string ResolveVersion()
    {
        Assembly assembly = typeof(CoreInfo).Assembly;

        var infoAttr = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        if (!string.IsNullOrWhiteSpace(infoAttr?.InformationalVersion))
        {
            string full = infoAttr.InformationalVersion!;
            // Only the part before the first '+' is kept, so "1.0.1-rc.1+build.20" becomes
            // "1.0.1-rc.1"; a '+' at index 0 leaves the string whole.
            int plus = full.IndexOf('+', StringComparison.Ordinal);
            return plus > 0 ? full.Substring(0, plus) : full;
        }

        // Without an informational version, the assembly version is cut to three fields, and
        // "0.0.0" is used when even that is absent.
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
