/*
 * Declares every file operation the engine and scanners perform, from existence checks,
 * enumeration, sizes, timestamps and full-path resolution to reading, writing, creating folders,
 * deleting and reparse-point checks, so each call goes to whichever implementation is supplied.
 */
namespace TelvoRix.Core.Abstractions;

/// <summary>The file system surface the engine and scanners go through.</summary>
public interface IFileSystem
{
    bool FileExists(string path);

    bool DirectoryExists(string path);

    IEnumerable<string> EnumerateFiles(string path);

    IEnumerable<string> EnumerateDirectories(string path);

    long GetFileSize(string path);

    DateTimeOffset GetLastWriteTimeUtc(string path);

    string GetFullPath(string path);

    string ReadAllText(string path);

    Stream OpenRead(string path);

    void CreateDirectory(string path);

    void WriteAllText(string path, string content);

    void WriteAllBytes(string path, byte[] content);

    void Delete(string path);

    bool IsReparsePoint(string path);
}
