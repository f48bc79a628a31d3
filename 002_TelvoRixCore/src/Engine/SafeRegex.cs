using System.Text.RegularExpressions;

namespace TelvoRix.Core.Engine;

/// <summary>
/// Every scanner regex goes through here. Patterns that need backtracking constructs such
/// as lookarounds or back-references run as compiled regexes; everything else gets
/// <see cref="RegexOptions.NonBacktracking"/> which makes ReDoS structurally impossible.
/// </summary>
public static class SafeRegex
{
    /// <summary>
    /// The timeout also applies to the NonBacktracking engine.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMilliseconds(250);

    /// <summary>Constructs that NonBacktracking does not support.</summary>
    private static readonly string[] BacktrackingOnlyMarkers =
    [
        "(?=", "(?!", "(?<=", "(?<!", "(?>", "\\1", "\\2", "\\k<",
    ];

    public static bool RequiresBacktracking(string pattern)
        => BacktrackingOnlyMarkers.Any(marker => pattern.Contains(marker, StringComparison.Ordinal));

    public static Regex Create(string pattern, RegexOptions options = RegexOptions.None, TimeSpan? timeout = null)
    {
        TimeSpan effectiveTimeout = timeout ?? DefaultTimeout;
        // RightToLeft cannot be combined with NonBacktracking, so it always takes the compiled
        // path.
        if (!RequiresBacktracking(pattern) && !options.HasFlag(RegexOptions.RightToLeft))
        {
            // Linear-time engine. Any leftover construct we missed throws NotSupportedException.
            try
            {
                return new Regex(pattern, options | RegexOptions.NonBacktracking, effectiveTimeout);
            }
            catch (NotSupportedException)
            {
                // fall through to the compiled backtracking engine
            }
        }

        // A pattern that is actually invalid throws ArgumentException from here, not
        // NotSupportedException, and TryCreate reports it as an error.
        return new Regex(pattern, options | RegexOptions.Compiled, effectiveTimeout);
    }

    public static bool TryCreate(string pattern, RegexOptions options, out Regex? regex, out string? error)
    {
        try
        {
            regex = Create(pattern, options);
            error = null;
            return true;
        }
        catch (ArgumentException ex)
        {
            regex = null;
            error = ex.Message;
            return false;
        }
    }
}
