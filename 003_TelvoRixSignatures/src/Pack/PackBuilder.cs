using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Rules;

namespace TelvoRix.Signatures.Pack;

/// <summary>
/// The result of building a signed pack archive.
/// </summary>
/// <param name="OutputPath">The path of the written archive.</param>
/// <param name="Name">The pack name recorded in the manifest.</param>
/// <param name="Version">The pack version recorded in the manifest.</param>
/// <param name="FileCount">The number of rule files in the pack.</param>
/// <param name="ManifestHash">The lower case hex SHA-256 of the canonical manifest.</param>
public sealed record PackBuildResult(
    string OutputPath,
    string Name,
    string Version,
    int FileCount,
    string ManifestHash);

/// <summary>
/// Builds and signs zip archives holding YAML rule files.
/// </summary>
public static class PackBuilder
{
    // A fixed timestamp keeps the archive entries byte stable: the signature covers the manifest
    // rather than the zip container, but a deterministic container is preferable.
    private static readonly DateTimeOffset FixedTimestamp = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a pack archive from every YAML rule file in <paramref name="rulesDirectory"/>
    /// and signs the manifest with <paramref name="signingKey"/>.
    /// </summary>
    public static PackBuildResult Build(
        IFileSystem fileSystem,
        string rulesDirectory,
        string outputPath,
        ECDsa signingKey,
        string name = "prirotor-pack",
        string version = "1.0.0",
        TimeProvider? timeProvider = null,
        string engineMin = "0.9.0")
    {
        // Files are sorted with an ordinal comparison so the manifest order, and therefore the
        // canonical bytes and signature, do not depend on enumeration order or culture.
        List<string> ruleFiles = EnumerateRuleFiles(fileSystem, rulesDirectory)
            .Where(path => path.EndsWith(".yml", StringComparison.OrdinalIgnoreCase) ||
                path.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase))
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToList();

        // An empty pack is refused before anything is written, so no archive is produced.
        if (ruleFiles.Count is 0)
        {
            throw new InvalidOperationException(
                "No YAML rule files found in '" + rulesDirectory + "'.");
        }

        List<PackFileEntry> entries = [];
        List<(string EntryPath, byte[] Content)> packedFiles = [];

        foreach (string absolutePath in ruleFiles)
        {
            // Backslashes become forward slashes so entry paths and manifest entries look the same
            // whatever the host path separator.
            string relative = Path.GetRelativePath(rulesDirectory, absolutePath).Replace('\\', '/');
            string entryPath = "rules/" + relative;
            // The path is checked with the same test the verifier uses, so the builder cannot
            // produce a pack that the verifier would reject for its paths.
            if (!PackVerifier.IsSafeRelativePath(entryPath))
            {
                throw new InvalidOperationException(
                    "Rule file resolves to an unsafe pack path: '" + absolutePath + "'.");
            }

            // Two source files must not map to the same pack entry.
            if (packedFiles.Any(entry => string.Equals(entry.EntryPath, entryPath, StringComparison.Ordinal)))
            {
                throw new InvalidOperationException("Duplicate pack entry '" + entryPath + "'.");
            }

            // The file is read as text and re-encoded as UTF-8, so the hashed and packed bytes are
            // the re-encoded text and may differ from the file's raw bytes.
            byte[] content = Encoding.UTF8.GetBytes(fileSystem.ReadAllText(absolutePath));
            string hash = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
            entries.Add(new PackFileEntry(entryPath, hash));
            packedFiles.Add((entryPath, content));
        }

        PackManifest manifest = new()
        {
            Name = name,
            Version = version,
            CreatedUtc = (timeProvider ?? TimeProvider.System).GetUtcNow().ToString("O", CultureInfo.InvariantCulture),
            EngineMin = engineMin,
            Files = entries,
        };

        // The signature and the manifest hash are both computed over the same canonical bytes that
        // are written as pack.json.
        byte[] canonical = PackVerifier.CanonicalManifestBytes(manifest);
        byte[] signature = signingKey.SignData(canonical, HashAlgorithmName.SHA256);
        string manifestHash = Convert.ToHexString(SHA256.HashData(canonical)).ToLowerInvariant();

        string? outputDir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(outputDir))
        {
            fileSystem.CreateDirectory(outputDir);
        }

        // File.Create bypasses the IFileSystem abstraction and overwrites any existing archive.
        using (FileStream stream = File.Create(outputPath))
        using (ZipArchive archive = new(stream, ZipArchiveMode.Create))
        {
            // The manifest is written first, then the rule files in sorted order, then the
            // signature.
            ZipArchiveEntry manifestEntry = archive.CreateEntry("pack.json", CompressionLevel.Optimal);
            manifestEntry.LastWriteTime = FixedTimestamp;
            using (Stream entryStream = manifestEntry.Open())
            {
                entryStream.Write(canonical);
            }

            foreach ((string entryPath, byte[] content) in packedFiles)
            {
                ZipArchiveEntry fileEntry = archive.CreateEntry(entryPath, CompressionLevel.Optimal);
                fileEntry.LastWriteTime = FixedTimestamp;
                using Stream entryStream = fileEntry.Open();
                entryStream.Write(content);
            }

            ZipArchiveEntry signatureEntry = archive.CreateEntry("pack.sig", CompressionLevel.Optimal);
            signatureEntry.LastWriteTime = FixedTimestamp;
            using Stream signatureStream = signatureEntry.Open();
            // The signature is stored as ASCII Base64 text, not raw bytes.
            byte[] signatureText = Encoding.ASCII.GetBytes(Convert.ToBase64String(signature));
            signatureStream.Write(signatureText);
        }

        return new PackBuildResult(outputPath, name, version, packedFiles.Count, manifestHash);
    }

    /// <summary>
    /// Creates a fresh P-256 signing key. Distribute only the public key.
    /// </summary>
    public static ECDsa CreateKey() => ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Files are yielded before any subdirectory and the recursion goes depth first; the ordinal
    /// sort in Build makes this order irrelevant to the output.
    /// </summary>
    private static IEnumerable<string> EnumerateRuleFiles(IFileSystem fileSystem, string directory)
    {
        foreach (string file in fileSystem.EnumerateFiles(directory))
        {
            yield return file;
        }

        foreach (string subdirectory in fileSystem.EnumerateDirectories(directory))
        {
            foreach (string file in EnumerateRuleFiles(fileSystem, subdirectory))
            {
                yield return file;
            }
        }
    }

    /// <summary>
    /// Exports the public half of a signing key as a PEM document.
    /// </summary>
    public static string ExportPublicKey(ECDsa key) => key.ExportSubjectPublicKeyInfoPem();
}
