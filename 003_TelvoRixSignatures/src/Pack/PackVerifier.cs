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
