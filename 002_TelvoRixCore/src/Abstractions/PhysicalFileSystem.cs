namespace TelvoRix.Core.Abstractions;

/// <summary>
/// Deterministic, testable file system surface. Walking uses explicit enumeration loops,
/// not recursion, so there is no recursion path to bound.
/// </summary>
public sealed class PhysicalFileSystem : IFileSystem
{
    public bool FileExists(string path) => File.Exists(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    /// <summary>
    /// Non-recursive, skips reparse points and silently drops entries it cannot access, so a
    /// caller's walk never follows links or fails on one denied folder.
    /// </summary>
    public IEnumerable<string> EnumerateFiles(string path) =>
        Directory.EnumerateFiles(path, "*", new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            ReturnSpecialDirectories = false,
        });

    public IEnumerable<string> EnumerateDirectories(string path) =>
        Directory.EnumerateDirectories(path, "*", new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            ReturnSpecialDirectories = false,
        });

    /// <summary>
    /// FileInfo reports Length lazily, so a missing file throws here rather than returning zero.
    /// </summary>
    public long GetFileSize(string path) => new FileInfo(path).Length;

    public DateTimeOffset GetLastWriteTimeUtc(string path) => new FileInfo(path).LastWriteTimeUtc;

    public string GetFullPath(string path) => Path.GetFullPath(path);

    public string ReadAllText(string path) => File.ReadAllText(path);

    public Stream OpenRead(string path) => File.OpenRead(path);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public void WriteAllText(string path, string content) => File.WriteAllText(path, content);

    public void WriteAllBytes(string path, byte[] content) => File.WriteAllBytes(path, content);

    public void Delete(string path) => File.Delete(path);

    /// <summary>
    /// Fails closed: an access error reports a link so callers refuse the path, while an I/O error
    /// such as a missing path reports no link.
    /// </summary>
    public bool IsReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (IOException)
        {
            // Path does not exist: not a link.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            // Existence cannot be confirmed, so treat it as a link and refuse to operate.
            return true;
        }
    }
}
