using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelvoRix.Core.Abstractions;

namespace TelvoRix.Signatures.Pack;

/// <summary>
/// A manifest entry: a file path inside the pack and its lower case hex SHA-256.
/// </summary>
/// <param name="Path">The path of the file relative to the pack root.</param>
/// <param name="Sha256">The lower case hex SHA-256 of the file contents.</param>
public sealed record PackFileEntry(string Path, string Sha256);

/// <summary>
/// The signed inventory of a pack: its identity plus every file and its hash.
/// </summary>
public sealed record PackManifest
{
    /// <summary>Gets or sets the pack name.</summary>
    public string Name { get; init; } = "prirotor-pack";

    /// <summary>Gets or sets the pack version.</summary>
    public string Version { get; init; } = "1.0.0";

    /// <summary>Gets or sets the ISO 8601 creation timestamp.</summary>
    public string CreatedUtc { get; init; } = string.Empty;

    /// <summary>Gets or sets the minimum engine version the pack needs.</summary>
    public string EngineMin { get; init; } = "0.9.0";

    /// <summary>Gets or sets the files in the pack with their hashes.</summary>
    public List<PackFileEntry> Files { get; init; } = [];
}

/// <summary>
/// The result of verifying a pack.
/// </summary>
/// <param name="IsValid">Whether the signature, manifest and every file hash verified.</param>
/// <param name="Message">A human readable summary or the failure reason.</param>
/// <param name="Name">The pack name from the manifest, when the pack is valid.</param>
/// <param name="Version">The pack version from the manifest, when the pack is valid.</param>
public sealed record PackVerification(
    bool IsValid,
    string Message,
    string? Name = null,
    string? Version = null)
{
    /// <summary>
    /// Creates an invalid result with the supplied message.
    /// </summary>
    public static PackVerification Invalid(string message) => new(false, message);
}

public static class PackVerifier
{
    /// <summary>
    /// Used for both serialising and deserialising. Changing it changes the bytes
    /// CanonicalManifestBytes produces.
    /// </summary>
    public static readonly JsonSerializerOptions ManifestOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    /// <summary>
    /// Serialises the manifest with <see cref="ManifestOptions"/> and returns its UTF-8 bytes.
    /// </summary>
    public static byte[] CanonicalManifestBytes(PackManifest manifest)
        => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(manifest, ManifestOptions));

    public static PackVerification VerifyDirectory(IFileSystem fileSystem, string directory, string? publicKeyPem)
    {
        var manifestPath = Path.Combine(directory, "pack.json");
        var signaturePath = Path.Combine(directory, "pack.sig");

        if (!fileSystem.FileExists(manifestPath) || !fileSystem.FileExists(signaturePath))
        {
            return PackVerification.Invalid("pack.json or pack.sig missing.");
        }

        // The signature is checked over the UTF-8 encoding of the text read, not over separately
        // read raw bytes.
        var manifestBytes = Encoding.UTF8.GetBytes(fileSystem.ReadAllText(manifestPath));
        var signature = fileSystem.ReadAllText(signaturePath).Trim();

        var verification = VerifyManifest(manifestBytes, signature, publicKeyPem);
        if (!verification.IsValid)
        {
            return verification;
        }

        var manifest = JsonSerializer.Deserialize<PackManifest>(manifestBytes, ManifestOptions);
        if (manifest is null)
        {
            return PackVerification.Invalid("pack.json is not valid JSON.");
        }

        foreach (var entry in manifest.Files)
        {
            if (!IsSafeRelativePath(entry.Path))
            {
                return PackVerification.Invalid($"Unsafe path in manifest: {entry.Path}");
            }

            // The '/' separators are mapped to the host separator only after IsSafeRelativePath
            // has accepted the path.
            var fullPath = Path.Combine(directory, entry.Path.Replace('/', Path.DirectorySeparatorChar));
            if (!fileSystem.FileExists(fullPath))
            {
                return PackVerification.Invalid($"Missing file listed in manifest: {entry.Path}");
            }

            var actualHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fileSystem.ReadAllText(fullPath)))).ToLowerInvariant();
            // Compared case-insensitively, so the manifest may store the hex in either case.
            if (!string.Equals(actualHash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return PackVerification.Invalid($"Hash mismatch for {entry.Path}.");
            }
        }

        return new PackVerification(true, "Signature valid.", manifest.Name, manifest.Version);
    }

    /// <summary>
    /// These limits apply only to VerifyArchive. The per-entry cap also bounds pack.json.
    /// </summary>
    public const long MaxEntryBytes = 8L * 1024 * 1024;
    public const long MaxTotalBytes = 64L * 1024 * 1024;
    public const int MaxEntries = 5000;

    public static PackVerification VerifyArchive(IFileSystem fileSystem, string archivePath, string? publicKeyPem)
    {
        ZipArchive archive;
        Stream? archiveStream = null;
        try
        {
            archiveStream = fileSystem.OpenRead(archivePath);
            archive = new ZipArchive(archiveStream, ZipArchiveMode.Read);
        }
        catch (InvalidDataException ex)
        {
            archiveStream?.Dispose();
            return PackVerification.Invalid($"Archive is not a valid zip file: {ex.Message}");
        }
        catch (IOException ex)
        {
            archiveStream?.Dispose();
            return PackVerification.Invalid($"Archive could not be read: {ex.Message}");
        }

        // Both are disposed here; the catch blocks above dispose only the stream, because the
        // archive was never created when they run.
        using (archiveStream)
        using (archive)
        {
            // Checked before any entry is opened.
            if (archive.Entries.Count > MaxEntries)
            {
                return PackVerification.Invalid($"Archive has {archive.Entries.Count} entries, above the {MaxEntries} limit.");
            }

            var manifestEntry = archive.GetEntry("pack.json");
            var signatureEntry = archive.GetEntry("pack.sig");
            if (manifestEntry is null || signatureEntry is null)
            {
                return PackVerification.Invalid("pack.json or pack.sig missing from archive.");
            }

            byte[] manifestBytes;
            string signature;
            try
            {
                manifestBytes = ReadEntryLimited(manifestEntry, MaxEntryBytes);
                // pack.sig holds short base64 text, so 64 KB is far above any real signature while
                // keeping a large entry from being read in full.
                signature = Encoding.UTF8.GetString(ReadEntryLimited(signatureEntry, 64L * 1024)).Trim();
            }
            catch (InvalidDataException ex)
            {
                return PackVerification.Invalid(ex.Message);
            }

            // The signature covers the raw pack.json bytes as stored, so nothing from the manifest
            // is deserialised or trusted until it passes.
            var verification = VerifyManifest(manifestBytes, signature, publicKeyPem);
            if (!verification.IsValid)
            {
                return verification;
            }

            var manifest = JsonSerializer.Deserialize<PackManifest>(manifestBytes, ManifestOptions);
            if (manifest is null)
            {
                return PackVerification.Invalid("pack.json is not valid JSON.");
            }
            // A validly signed manifest still gets the same count cap as the archive, which bounds
            // this loop.
            if (manifest.Files.Count > MaxEntries)
            {
                return PackVerification.Invalid($"Manifest lists {manifest.Files.Count} files, above the {MaxEntries} limit.");
            }

            long totalBytes = 0;
            foreach (var file in manifest.Files)
            {
                if (!IsSafeRelativePath(file.Path))
                {
                    return PackVerification.Invalid($"Unsafe path in manifest: {file.Path}");
                }

                var entry = archive.GetEntry(file.Path);
                if (entry is null)
                {
                    return PackVerification.Invalid($"Missing file listed in manifest: {file.Path}");
                }

                byte[] content;
                try
                {
                    content = ReadEntryLimited(entry, MaxEntryBytes);
                }
                catch (InvalidDataException ex)
                {
                    return PackVerification.Invalid(ex.Message);
                }

                // Only files listed in the manifest count here. With the 8 MB per-entry cap, the
                // 64 MB total is reached after at least eight full-size files.
                totalBytes += content.Length;
                if (totalBytes > MaxTotalBytes)
                {
                    return PackVerification.Invalid($"Pack expands beyond the {MaxTotalBytes / 1024 / 1024} MB limit.");
                }

                var hash = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
                if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    return PackVerification.Invalid($"Hash mismatch for {file.Path}.");
                }
            }

            return new PackVerification(true, "Signature valid.", manifest.Name, manifest.Version);
        }
    }

    /// <summary>
    /// Reads an entry's decompressed content, enforcing an uncompressed size limit
    /// against zip bombs (tiny compressed payloads that expand to huge content).
    /// </summary>
    public static byte[] ReadEntryLimited(ZipArchiveEntry entry, long limit)
    {
        // entry.Length is the size recorded in the archive's own headers and can be set to any
        // value by whoever built it, so the streamed count below enforces the limit again on the
        // real decompressed bytes.
        if (entry.Length > limit)
        {
            throw new InvalidDataException($"Entry '{entry.FullName}' is {entry.Length} bytes, above the {limit} byte limit.");
        }
        using var entryStream = entry.Open();
        using var memory = new MemoryStream();
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = entryStream.Read(buffer, 0, buffer.Length)) > 0)
        {
            total += read;
            // Checked before writing, so the buffer never holds more than limit bytes; a zip bomb
            // fails after at most one extra 80 KB read.
            if (total > limit)
            {
                throw new InvalidDataException($"Entry '{entry.FullName}' expands beyond the {limit} byte limit.");
            }
            memory.Write(buffer, 0, read);
        }
        return memory.ToArray();
    }

    /// <summary>
    /// Rejects entry paths that could escape the pack directory (absolute paths, Windows
    /// drive letters, or ".." traversal) or contain backslashes / stray separators.
    /// </summary>
    public static bool IsSafeRelativePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // On Linux IsPathRooted only sees a leading '/', so the backslash and colon checks below
        // are what reject Windows drive and UNC forms on every host.
        if (Path.IsPathRooted(path)) return false;
        if (path.Contains('\\', StringComparison.Ordinal) || path.Contains(':', StringComparison.Ordinal)) return false;

        var segments = path.Split('/');
        foreach (var segment in segments)
        {
            // Empty segments catch leading, trailing and doubled slashes: "a//b" splits to "a",
            // "", "b" and is rejected.
            if (segment is "" or "." or "..") return false;
        }
        return true;
    }

    public static PackVerification VerifyManifest(byte[] manifestBytes, string signatureBase64, string? publicKeyPem)
    {
        // Without a key every pack is rejected, and there is no unsigned fallback.
        if (string.IsNullOrWhiteSpace(publicKeyPem))
        {
            return PackVerification.Invalid("No trusted public key configured (set TELVORIX_PACK_PUBLIC_KEY).");
        }

        try
        {
            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(signatureBase64);
            }
            catch (FormatException)
            {
                return PackVerification.Invalid("pack.sig is not valid base64.");
            }

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            // VerifyData hashes manifestBytes with SHA-256 itself, and by default it expects the
            // fixed-length r||s signature format, not DER.
            var valid = ecdsa.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256);
            return valid
                ? new PackVerification(true, "Signature valid.")
                : PackVerification.Invalid("Signature mismatch.");
        }
        catch (CryptographicException ex)
        {
            return PackVerification.Invalid($"Cryptographic error: {ex.Message}");
        }
        catch (ArgumentException ex)
        {
            return PackVerification.Invalid($"Invalid public key: {ex.Message}");
        }
    }
}
