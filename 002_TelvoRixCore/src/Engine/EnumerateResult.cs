/*
 * Holds the file walk's output: the accepted files, diagnostics, a skip count and bounded
 * exclusion tallies.
 */
namespace TelvoRix.Core.Engine;

public sealed record EnumerateResult(
    IReadOnlyList<SourceFile> Files,
    IReadOnlyList<Model.ScanDiagnostic> Diagnostics,
    int Skipped,
    int ExcludedFiles = 0,
    int ExcludedDirectories = 0,
    bool ExcludedIsApproximate = false);
