namespace TelvoRix.Core.Engine;

/// <summary>Keeps paths inside the scan root and in one relative form.</summary>
public static class PathGuard
{
    /// <summary>
    /// The path relative to <paramref name="root"/> with forward slashes, or null when it lies
    /// outside the root (or on another drive).
    /// </summary>
    public static string? TryGetRelative(string root, string path)
    {
        string relative = NormalizeRelative(Path.GetRelativePath(root, path));
        return relative == ".." || relative.StartsWith("../", StringComparison.Ordinal) || Path.IsPathRooted(relative)
            ? null
            : relative;
    }

    /// <summary>True for a non-empty, non-rooted path with no ".." segment and no NUL.</summary>
    public static bool IsSafeRelativePath(string relativePath) =>
        !string.IsNullOrEmpty(relativePath)
        && !Path.IsPathRooted(relativePath)
        && !relativePath.Contains('\0')
        && !relativePath.Replace('\\', '/').Split('/').Contains("..");

    /// <summary>Forward slashes, with any leading "./" and "/" removed.</summary>
    public static string NormalizeRelative(string relativePath)
    {
        string normalized = relativePath.Replace('\\', '/');
        while (normalized.StartsWith("./", StringComparison.Ordinal))
        {
            normalized = normalized[2..];
        }

        return normalized.TrimStart('/');
    }
}
