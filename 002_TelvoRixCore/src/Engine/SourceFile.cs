namespace TelvoRix.Core.Engine;

/// <summary>
/// A file found by the enumerator. <see cref="RelativePath"/> uses forward slashes and is relative
/// to the scan root; <see cref="Language"/> is an id from <see cref="LanguageDetector"/>.
/// </summary>
public sealed record SourceFile(string AbsolutePath, string RelativePath, long SizeBytes, string Language)
{
    /// <summary>
    /// True for code and the structured formats rules run on; plain text, markdown and binary
    /// files are left to the secrets scanner.
    /// </summary>
    public bool IsSourceCode => Language is not ("text" or "markdown" or "binary");
}
