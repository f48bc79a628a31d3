using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Rules;

namespace TelvoRix.Signatures.Pack;

/// <summary>
/// Loads signed packs: a pack archive, or an unpacked pack folder holding pack.json, is verified
/// against <see cref="SignatureKeys.ResolvePublicKey"/> before any rule is read. Every other path
/// (none, a folder of YAML rules, a YAML file) goes to <see cref="YamlRuleProvider"/>.
/// </summary>
public sealed class SignedRulePackProvider : IRuleProvider
{
    private readonly IFileSystem _fileSystem;
    private readonly YamlRuleProvider _yamlProvider;

    public SignedRulePackProvider(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
        _yamlProvider = new YamlRuleProvider(fileSystem);
    }

    /// <inheritdoc />
    /// <exception cref="RulePackIntegrityException">The pack fails signature or hash verification.</exception>
    public Task<RulePack> LoadAsync(string? path, CancellationToken cancellationToken)
    {
        string? fullPath = string.IsNullOrWhiteSpace(path) ? null : _fileSystem.GetFullPath(path);
        bool isArchive = fullPath is not null && _fileSystem.FileExists(fullPath)
            && !fullPath.EndsWith(".yml", StringComparison.OrdinalIgnoreCase)
            && !fullPath.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase);
        bool isFolder = fullPath is not null && _fileSystem.FileExists(Path.Combine(fullPath, "pack.json"));
        if (!isArchive && !isFolder)
        {
            return _yamlProvider.LoadAsync(path, cancellationToken);
        }

        string? publicKey = SignatureKeys.ResolvePublicKey();
        PackVerification verification = isArchive
            ? PackVerifier.VerifyArchive(_fileSystem, fullPath!, publicKey)
            : PackVerifier.VerifyDirectory(_fileSystem, fullPath!, publicKey);
        if (!verification.IsValid)
        {
            throw new RulePackIntegrityException(verification.Message);
        }

        // The files are read the way the verifier read them: archive entries as stored, folder
        // files as the UTF-8 encoding of their text.
        using ZipArchive? archive = isArchive ? new ZipArchive(_fileSystem.OpenRead(fullPath!), ZipArchiveMode.Read) : null;
        Func<string, byte[]> read = archive is not null
            ? entry => PackVerifier.ReadEntryLimited(archive.GetEntry(entry)!, PackVerifier.MaxEntryBytes)
            : entry => Encoding.UTF8.GetBytes(_fileSystem.ReadAllText(Path.Combine(fullPath!, entry.Replace('/', Path.DirectorySeparatorChar))));

        byte[] manifestBytes = read("pack.json");
        PackManifest manifest = JsonSerializer.Deserialize<PackManifest>(manifestBytes, PackVerifier.ManifestOptions)!;
        List<string> diagnostics = [];
        List<RuleDefinition> rules = [];
        foreach (PackFileEntry file in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            rules.AddRange(YamlRuleProvider.Parse(Encoding.UTF8.GetString(read(file.Path)), file.Path, diagnostics));
        }

        string hash = Convert.ToHexString(SHA256.HashData(manifestBytes)).ToLowerInvariant();
        return Task.FromResult(new RulePack(manifest.Name, manifest.Version, hash, true, fullPath!, rules) { Diagnostics = diagnostics });
    }
}
