namespace TelvoRix.Core.Model;

/// <summary>
/// A position inside a source file. Lines and columns are 1-based, matching editors,
/// SARIF, and the conventions used by compilers.
/// </summary>
public sealed record Location(
    string File,
    int StartLine,
    int StartColumn,
    int EndLine,
    int EndColumn)
{
    /// <summary>A location for findings that are not tied to a specific line (for example a manifest).</summary>
    public static Location None { get; } = new(string.Empty, 1, 1, 1, 1);

    /// <summary>
    /// The end position is omitted. None renders as ":1:1".
    /// </summary>
    public override string ToString() => $"{File}:{StartLine}:{StartColumn}";
}
