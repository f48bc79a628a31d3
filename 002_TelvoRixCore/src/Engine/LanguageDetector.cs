/*
 * Detection tries file-name rules first, then binary extensions, then the language table, and
 * falls back to "text". Because the name is lower-cased first, the Dockerfile and .env checks
 * ignore case, and both lookup sets compare case-insensitively too.
 */
namespace TelvoRix.Core.Engine;

/// <summary>
/// Maps a file path to a language id by its name and extension. Binary formats give "binary";
/// any other unknown file is "text".
/// </summary>
public static class LanguageDetector
{
    /// <summary>
    /// Besides source extensions this maps ".dockerfile", so "app.dockerfile" is detected even
    /// though its name does not start with "dockerfile".
    /// </summary>
    private static readonly Dictionary<string, string> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".cs"] = "csharp", [".csx"] = "csharp",
        [".js"] = "javascript", [".jsx"] = "javascript", [".mjs"] = "javascript", [".cjs"] = "javascript",
        [".ts"] = "typescript", [".tsx"] = "typescript", [".mts"] = "typescript", [".cts"] = "typescript",
        [".py"] = "python", [".pyw"] = "python",
        [".java"] = "java",
        [".kt"] = "kotlin", [".kts"] = "kotlin",
        [".go"] = "go",
        [".php"] = "php",
        [".rb"] = "ruby",
        [".c"] = "c", [".h"] = "c",
        [".cpp"] = "cpp", [".cc"] = "cpp", [".cxx"] = "cpp", [".hpp"] = "cpp", [".hh"] = "cpp", [".hxx"] = "cpp",
        [".rs"] = "rust",
        [".swift"] = "swift",
        [".sh"] = "shell", [".bash"] = "shell", [".zsh"] = "shell",
        [".ps1"] = "powershell", [".psm1"] = "powershell", [".psd1"] = "powershell",
        [".sql"] = "sql",
        [".tf"] = "terraform", [".tfvars"] = "terraform", [".hcl"] = "terraform",
        [".bicep"] = "bicep",
        [".yml"] = "yaml", [".yaml"] = "yaml",
        [".json"] = "json",
        [".xml"] = "xml", [".config"] = "xml", [".csproj"] = "xml", [".props"] = "xml", [".targets"] = "xml", [".xaml"] = "xml",
        [".html"] = "html", [".htm"] = "html",
        [".dockerfile"] = "dockerfile",
        [".md"] = "markdown", [".markdown"] = "markdown",
    };

    private static readonly HashSet<string> BinaryExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".ico", ".webp", ".tif", ".tiff", ".psd",
        ".zip", ".gz", ".tgz", ".tar", ".7z", ".rar", ".bz2", ".xz", ".jar", ".war", ".nupkg",
        ".exe", ".dll", ".so", ".dylib", ".bin", ".o", ".obj", ".a", ".lib", ".pdb", ".class", ".pyc",
        ".woff", ".woff2", ".ttf", ".otf", ".eot",
        ".mp3", ".mp4", ".wav", ".avi", ".mov", ".pdf",
    };

    public static string Detect(string path)
    {
        // GetFileName drops the folders, so "src/Dockerfile" yields "dockerfile". These name
        // checks run before extensions because "Dockerfile.prod" has the extension ".prod" and
        // would otherwise end as "text".
        string name = Path.GetFileName(path).ToLowerInvariant();
        if (name is "dockerfile" or "containerfile" || name.StartsWith("dockerfile.", StringComparison.Ordinal))
        {
            return "dockerfile";
        }

        // Without this check ".env" would reach the extension lookup as ".env", match neither set
        // and come out as "text".
        if (name == ".env" || name.StartsWith(".env.", StringComparison.Ordinal))
        {
            return "dotenv";
        }

        // GetExtension returns only the last dot segment, so "backup.tar.gz" gives ".gz" and is
        // binary. A name without a dot gives an empty string, which matches neither set and ends
        // as "text".
        string extension = Path.GetExtension(name);
        if (BinaryExtensions.Contains(extension))
        {
            return "binary";
        }

        return ByExtension.TryGetValue(extension, out string? language) ? language : "text";
    }
}
