/*
 * Parses loosely formatted version strings into comparable values and checks constraint
 * expressions against them. PackageVersion strips leading v characters and build metadata, then
 * splits the rest into numeric components, padded to at least three, and dot-separated prerelease
 * identifiers, ordering versions in the semver style. VersionRange turns a constraint string into
 * a list of operator and bound pairs, expanding caret and tilde forms into a lower and an upper
 * bound. Contains accepts a version only if it satisfies every pair.
 */
using System.Globalization;

namespace TelvoRix.Core.Sca;

/// <summary>
/// Comparable semver-like version. Accepts an optional leading "v" (common in go.mod and manifests)
/// and prerelease suffixes after '-'.
/// </summary>
public sealed class PackageVersion : IComparable<PackageVersion>, IEquatable<PackageVersion>
{
    /// <summary>
    /// ToString returns this value, and the caret and tilde helpers parse it again to work out
    /// their bounds.
    /// </summary>
    private readonly string _original;
    /// <summary>
    /// The numeric components, at least three long; any part that is not an integer becomes 0.
    /// </summary>
    private readonly int[] _numbers;
    private readonly string[] _prerelease;

    private PackageVersion(string original, int[] numbers, string[] prerelease)
    {
        _original = original;
        _numbers = numbers;
        _prerelease = prerelease;
    }

    public static PackageVersion Parse(string value)
    {
        // TrimStart removes every leading v or V, so "vV1.2" reads as "1.2", and a null value
        // becomes empty and parses to 0.0.0.
        var text = (value ?? string.Empty).Trim().TrimStart(['v', 'V']);
        // build metadata after a '+' carries no precedence
        var plus = text.IndexOf('+', StringComparison.Ordinal);
        if (plus >= 0)
        {
            text = text[..plus];
        }
        // Only the first dash starts the prerelease part, so "1.0.0-rc-1" has the single
        // prerelease identifier "rc-1".
        var dash = text.IndexOf('-', StringComparison.Ordinal);
        var core = dash >= 0 ? text[..dash] : text;
        var prerelease = dash >= 0 ? text[(dash + 1)..].Split('.') : [];
        var parts = core.Split('.');
        var numbers = new int[Math.Max(parts.Length, 3)];
        for (var index = 0; index < numbers.Length; index++)
        {
            numbers[index] = index < parts.Length && int.TryParse(parts[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 0;
        }
        // The caller's untrimmed value is stored, not the cleaned text.
        return new PackageVersion(value ?? string.Empty, numbers, prerelease);
    }

    public override string ToString() => _original;

    public int CompareTo(PackageVersion? other)
    {
        if (other is null)
        {
            return 1;
        }
        var length = Math.Max(_numbers.Length, other._numbers.Length);
        for (var index = 0; index < length; index++)
        {
            var left = index < _numbers.Length ? _numbers[index] : 0;
            var right = index < other._numbers.Length ? other._numbers[index] : 0;
            if (left != right)
            {
                return left.CompareTo(right);
            }
        }
        // A released version outranks any of its prereleases.
        if (_prerelease.Length == 0 && other._prerelease.Length == 0)
        {
            return 0;
        }
        if (_prerelease.Length == 0)
        {
            return 1;
        }
        if (other._prerelease.Length == 0)
        {
            return -1;
        }
        // Prerelease identifiers are compared pair by pair: two integers compare numerically, an
        // integer ranks below any non-integer, and two non-integers compare ordinally. For
        // example, 1.0.0-alpha.2 ranks below 1.0.0-alpha.10 because 2 is less than 10.
        var count = Math.Min(_prerelease.Length, other._prerelease.Length);
        for (var index = 0; index < count; index++)
        {
            var leftNumeric = int.TryParse(_prerelease[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out var leftInt);
            var rightNumeric = int.TryParse(other._prerelease[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rightInt);
            if (leftNumeric && rightNumeric)
            {
                if (leftInt != rightInt)
                {
                    return leftInt.CompareTo(rightInt);
                }
                continue;
            }
            if (leftNumeric)
            {
                return -1; // numeric identifiers sort below alphanumeric
            }
            if (rightNumeric)
            {
                return 1;
            }
            var cmp = string.Compare(_prerelease[index], other._prerelease[index], StringComparison.Ordinal);
            if (cmp != 0)
            {
                return cmp;
            }
        }
        // When one identifier list is a prefix of the other, the shorter one ranks lower, so
        // 1.0.0-alpha is below 1.0.0-alpha.1.
        return _prerelease.Length.CompareTo(other._prerelease.Length);
    }

    public bool Equals(PackageVersion? other) => other is not null && CompareTo(other) == 0;
    public override bool Equals(object? obj) => obj is PackageVersion other && Equals(other);

    public override int GetHashCode()
    {
        var significant = _numbers.Length;
        while (significant > 0 && _numbers[significant - 1] == 0)
        {
            significant--;
        }
        return HashCode.Combine(significant, _prerelease.Length);
    }

    /// <summary>
    /// The ordering operators call CompareTo on the left operand, so that operand must not be null.
    /// </summary>
    public static bool operator <(PackageVersion left, PackageVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(PackageVersion left, PackageVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(PackageVersion left, PackageVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(PackageVersion left, PackageVersion right) => left.CompareTo(right) >= 0;
    public static bool operator ==(PackageVersion? left, PackageVersion? right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(PackageVersion? left, PackageVersion? right) => !(left == right);
}

/// <summary>
/// A version constraint such as "&lt;1.8.2", "&gt;=2.0,&lt;2.5.1", "^4.17.20", or "~1.4.0".
/// </summary>
public sealed class VersionRange
{
    /// <summary>
    /// When this is set, Contains accepts every version and ignores the constraint list.
    /// </summary>
    private bool _any;
    /// <summary>
    /// A version must satisfy all of these constraints together.
    /// </summary>
    private readonly List<(string Op, PackageVersion Bound)> _constraints = [];

    /// <summary>
    /// A shared instance that matches every version.
    /// </summary>
    public static VersionRange Any { get; } = new() { _any = true };

    public static VersionRange Parse(string spec)
    {
        var range = new VersionRange();
        // A blank spec or "*" means any version.
        if (string.IsNullOrWhiteSpace(spec) || spec.Trim() == "*")
        {
            range._any = true;
            return range;
        }
        // Spaces and commas both separate constraints, and each token is read on its own, so
        // ">=2.0,<2.5.1" gives two constraints.
        foreach (var raw in spec.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var text = raw;
            // For example, "^1.2.3" becomes >=1.2.3 and <2.0.0.
            if (text.StartsWith('^'))
            {
                var bound = PackageVersion.Parse(text[1..]);
                range._constraints.Add((">=", bound));
                range._constraints.Add(("<", CaretUpperBound(bound)));
                continue;
            }
            if (text.StartsWith('~'))
            {
                // For example, "~1.4.0" becomes >=1.4.0 and <1.5.0.
                var bound = PackageVersion.Parse(text[1..]);
                range._constraints.Add((">=", bound));
                range._constraints.Add(("<", NextMinor(bound)));
                continue;
            }
            var op = "=";
            // Two-character operators are tried before their one-character prefixes, so ">=" is
            // not read as ">"; "==" is stored as "=", and a bare version gets "=".
            foreach (var candidate in new[] { ">=", "<=", "==", ">", "<", "=" })
            {
                if (text.StartsWith(candidate, StringComparison.Ordinal))
                {
                    op = candidate == "==" ? "=" : candidate;
                    text = text[candidate.Length..];
                    break;
                }
            }
            range._constraints.Add((op, PackageVersion.Parse(text)));
        }
        return range;
    }

    public bool Contains(string version) => Contains(PackageVersion.Parse(version));

    /// <summary>
    /// Returns false at the first constraint the version fails; if the list is empty and _any is
    /// not set, every version passes.
    /// </summary>
    public bool Contains(PackageVersion version)
    {
        if (_any)
        {
            return true;
        }
        foreach (var (op, bound) in _constraints)
        {
            var cmp = version.CompareTo(bound);
            var ok = op switch
            {
                ">=" => cmp >= 0,
                "<=" => cmp <= 0,
                ">" => cmp > 0,
                "<" => cmp < 0,
                _ => cmp == 0
            };
            if (!ok)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Raises the leftmost nonzero component: ^1.2.3 gives 2.0.0, ^0.2.3 gives 0.3.0 and ^0.0.3
    /// gives 0.0.4. It works on the original string, which is why the v prefix and anything after
    /// '-' or '+' are removed again here.
    /// </summary>
    private static PackageVersion CaretUpperBound(PackageVersion version)
    {
        var parts = version.ToString().TrimStart(['v', 'V']).Split('-', '+')[0].Split('.');
        var major = ParsePart(parts, 0);
        var minor = ParsePart(parts, 1);
        var patch = ParsePart(parts, 2);
        if (major > 0)
        {
            return PackageVersion.Parse($"{major + 1}.0.0");
        }
        if (minor > 0)
        {
            return PackageVersion.Parse($"0.{minor + 1}.0");
        }
        return PackageVersion.Parse($"0.0.{patch + 1}");
    }

    private static int ParsePart(string[] parts, int index) =>
        index < parts.Length && int.TryParse(parts[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>
    /// Keeps the major number, raises the minor and resets the patch to zero, so 1.4.7 gives 1.5.0.
    /// </summary>
    private static PackageVersion NextMinor(PackageVersion version)
    {
        var parts = version.ToString().TrimStart(['v', 'V']).Split('-', '+')[0].Split('.');
        var major = parts.Length > 0 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedMajor) ? parsedMajor : 0;
        var minor = parts.Length > 1 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedMinor) ? parsedMinor : 0;
        return PackageVersion.Parse($"{major}.{minor + 1}.0");
    }
}
