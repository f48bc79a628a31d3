using System.Text;
using System.Text.RegularExpressions;

namespace TelvoRix.Core.Engine;

/// <summary>
/// Matches relative paths against glob patterns: <c>**</c> spans folders (and "**/" also matches
/// no folder, so "**/bin/**" matches "bin/x"), <c>*</c> and <c>?</c> stay within one segment.
/// An empty pattern list matches nothing.
/// </summary>
public sealed class GlobMatcher
{
    private readonly Regex? _regex;

    /// <param name="patterns">Globs relative to the scan root; blank entries are ignored.</param>
    /// <param name="ignoreCase">Compare case-insensitively, as rule exclude paths do.</param>
    public GlobMatcher(IEnumerable<string> patterns, bool ignoreCase = false)
    {
        List<string> alternatives = patterns
            .Where(pattern => !string.IsNullOrWhiteSpace(pattern))
            .Select(pattern => ToRegex(PathGuard.NormalizeRelative(pattern.Trim())))
            .ToList();
        if (alternatives.Count > 0)
        {
            RegexOptions options = RegexOptions.CultureInvariant | (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
            _regex = SafeRegex.Create("^(?:" + string.Join('|', alternatives) + ")$", options);
        }
    }

    public bool IsMatch(string relativePath) =>
        _regex is not null && _regex.IsMatch(PathGuard.NormalizeRelative(relativePath));

    private static string ToRegex(string glob)
    {
        var builder = new StringBuilder();
        for (int i = 0; i < glob.Length; i++)
        {
            char c = glob[i];
            if (c == '*' && i + 1 < glob.Length && glob[i + 1] == '*')
            {
                i++;
                // "**/" may stand for no folder at all; a bare "**" spans anything.
                if (i + 1 < glob.Length && glob[i + 1] == '/')
                {
                    i++;
                    builder.Append("(?:.*/)?");
                }
                else
                {
                    builder.Append(".*");
                }
            }
            else
            {
                builder.Append(c switch
                {
                    '*' => "[^/]*",
                    '?' => "[^/]",
                    _ => Regex.Escape(c.ToString()),
                });
            }
        }

        return builder.ToString();
    }
}
