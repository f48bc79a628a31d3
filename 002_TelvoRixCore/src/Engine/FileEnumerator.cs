/*
 * Turns a scan request's paths into a list of source files to analyse. Each path is made absolute
 * first. A path naming a file is matched by its file name against the exclude and include globs. A
 * directory is walked recursively, subdirectories before files, and matching there uses paths
 * relative to that root. Accepted files go through AddFile, which drops repeats, oversized files
 * and binary files. One files list, seen set, diagnostics list, skipped count and exclusion
 * counter are threaded through every root and every recursion, so duplicates and limits span the
 * whole request.
 */
using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Model;

namespace TelvoRix.Core.Engine;

public sealed class FileEnumerator
{
    /// <summary>
    /// Tallies excluded files and directories against a shared budget on their sum. Once the sum
    /// reaches the budget, further adds are dropped and the tally is flagged approximate. With a
    /// budget of 2, one file and one directory exhaust it; a further AddFile then leaves Files at 1
    /// and sets IsApproximate.
    /// </summary>
    private sealed class ExclusionCounter
    {
        private readonly int budget;
        public ExclusionCounter(int budget)
        {
            this.budget = budget;
        }
        public int Files { get; private set; }
        public int Directories { get; private set; }
        public bool IsApproximate { get; private set; }
        public bool IsExhausted => Files + Directories >= budget;
        public void AddFile()
        {
            if (IsExhausted) { MarkApproximate(); return; }
            Files++;
        }
        public void AddDirectory()
        {
            if (IsExhausted) { MarkApproximate(); return; }
            Directories++;
        }
        public void MarkApproximate() => IsApproximate = true;
    }

    /// <summary>
    /// The file cap is tested when Walk is entered and after each root finishes, not before each
    /// file is added.
    /// </summary>
    private const int MaxFiles = 250_000;
    private const int MaxDepth = 64;
    private const int MaxExcludedDepth = 32;
    internal const int DefaultMaxExcludedCount = 50_000;

    private readonly IFileSystem _fileSystem;
    private readonly int _maxExcludedCount;

    public FileEnumerator(IFileSystem fileSystem, int maxExcludedCount = DefaultMaxExcludedCount)
    {
        // Zero is accepted: the counter then starts exhausted, so every exclusion only sets the
        // approximate flag.
        ArgumentOutOfRangeException.ThrowIfNegative(maxExcludedCount);
        _fileSystem = fileSystem;
        _maxExcludedCount = maxExcludedCount;
    }

    public EnumerateResult Enumerate(ScanRequest request, CancellationToken cancellationToken)
    {
        var includes = new GlobMatcher(request.Includes);
        var excludes = new GlobMatcher(request.Excludes);
        var files = new List<SourceFile>();
        var diagnostics = new List<ScanDiagnostic>();
        var skipped = 0;
        var exclusions = new ExclusionCounter(_maxExcludedCount);
        // On Windows the dedup set ignores case, so two spellings of one path that differ only in
        // case yield a single file.
        var comparison = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        var seen = new HashSet<string>(comparison);

        foreach (var raw in request.Paths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string root;
            try
            {
                // A resolution failure of one of these three kinds becomes an error for that path,
                // and the loop moves on to the next path; other exceptions propagate.
                root = _fileSystem.GetFullPath(raw);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                diagnostics.Add(ScanDiagnostic.Error("SIX-PATH-001", $"Invalid path '{raw}': {ex.Message}"));
                continue;
            }

            if (_fileSystem.FileExists(root))
            {
                // A single-file target deserves the same exclusion semantics as a directory walk.
                var fileName = Path.GetFileName(root);
                // Only the file name can be matched here, and that name also becomes the file's
                // relative path in AddFile.
                if (excludes.IsMatch(fileName) || !includes.IsMatch(fileName)) exclusions.AddFile();
                else AddFile(root, fileName, request, files, seen, ref skipped);
                continue;
            }

            // A path that is neither an existing file nor an existing directory is reported as an
            // error and skipped.
            if (!_fileSystem.DirectoryExists(root))
            {
                diagnostics.Add(ScanDiagnostic.Error("SIX-PATH-002", $"Path does not exist: {raw}"));
                continue;
            }

            Walk(root, root, depth: 0, request, includes, excludes, files, diagnostics, seen,
                exclusions, ref skipped, cancellationToken);
            // Once the cap is hit after a root, the remaining roots are not visited at all.
            if (files.Count >= MaxFiles)
            {
                diagnostics.Add(ScanDiagnostic.Warning("SIX-LIMIT-001",
                    $"File cap reached ({MaxFiles}); the scan is partial. Narrow the roots or excludes."));
                break;
            }
        }

        return new EnumerateResult(files, diagnostics, skipped, exclusions.Files, exclusions.Directories, exclusions.IsApproximate);
    }

    private void Walk(
        string root,
        string directory,
        int depth,
        ScanRequest request,
        GlobMatcher includes,
        GlobMatcher excludes,
        List<SourceFile> files,
        List<ScanDiagnostic> diagnostics,
        HashSet<string> seen,
        ExclusionCounter exclusions,
        ref int skipped,
        CancellationToken cancellationToken)
    {
        // Returning here adds no diagnostic. The root is depth 0, so 65 levels are walked; a
        // deeper directory, or any directory entered after the file cap is reached, contributes
        // nothing.
        if (depth > MaxDepth || files.Count >= MaxFiles) return;
        cancellationToken.ThrowIfCancellationRequested();

        IEnumerable<string> subdirectories, entries;
        try
        {
            // ToList forces the listing inside the try, so an I/O or access error raised during
            // enumeration is caught here instead of escaping from the loop below.
            subdirectories = _fileSystem.EnumerateDirectories(directory).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Returning here also abandons this directory's own files, because they are listed
            // only after the subdirectories.
            diagnostics.Add(ScanDiagnostic.Warning("SIX-IO-001", $"Cannot list '{directory}': {ex.Message}"));
            return;
        }

        foreach (var child in subdirectories)
        {
            // Reparse points are not followed; they, and children whose path is not relative to
            // the root, count as skipped.
            if (_fileSystem.IsReparsePoint(child)) { skipped++; continue; }
            var relChild = PathGuard.TryGetRelative(root, child);
            if (relChild is null) { skipped++; continue; }

            // Only excludes apply to directories, so a directory that matches no include is still
            // walked; includes are tested per file. The relative path is tried both with and
            // without a trailing slash, and a match on either excludes the directory.
            if (excludes.IsMatch(relChild + "/") || excludes.IsMatch(relChild))
            {
                // An excluded directory is never descended for scanning (vendored bundles would
                // otherwise dominate every report). Its contents are still counted so operators see
                // them instead of silence; that count is bounded by the cap and marked approximate.
                exclusions.AddDirectory();
                // Counting starts at depth 0 of its own limit, independent of the walk depth.
                // Directories beneath this one are not added to the directory tally, only their
                // files.
                CountExcludedTree(child, 0, exclusions, cancellationToken);
                continue;
            }

            // Recursing before listing this directory's files puts files from subdirectories into
            // the list ahead of this directory's own files.
            Walk(root, child, depth + 1, request, includes, excludes,
                 files, diagnostics, seen, exclusions, ref skipped, cancellationToken);
        }

        try
        {
            // Materialised inside the try for the same reason as the directory listing; a failure
            // here keeps whatever the subdirectories have already added.
            entries = _fileSystem.EnumerateFiles(directory).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            diagnostics.Add(ScanDiagnostic.Warning("SIX-IO-002", $"Cannot list '{directory}': {ex.Message}"));
            return;
        }

        foreach (var file in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_fileSystem.IsReparsePoint(file)) { skipped++; continue; }
            var rel = PathGuard.TryGetRelative(root, file);
            // A file whose relative path cannot be formed, or fails PathGuard's safety check, is
            // counted as skipped, not excluded.
            if (rel is null || !PathGuard.IsSafeRelativePath(rel)) { skipped++; continue; }

            // A file is excluded when it matches any exclude or fails the include set. Excluded
            // files feed the exclusion tally, which is kept separate from skipped.
            if (excludes.IsMatch(rel) || !includes.IsMatch(rel))
            {
                exclusions.AddFile();
                continue;
            }
            AddFile(file, rel, request, files, seen, ref skipped);
        }
    }

    /// <summary>
    /// Counts (never materializes) the files beneath an excluded directory so shipping
    /// exclusions like vendored bundles are accounted instead of silently dropped. Honours the
    /// configured cap and marks the total approximate rather than walking without bound.
    /// </summary>
    private void CountExcludedTree(string directory, int depth, ExclusionCounter exclusions, CancellationToken cancellationToken)
    {
        // Beyond MaxExcludedDepth the subtree is not counted at all; it is only flagged
        // approximate.
        if (depth > MaxExcludedDepth) { exclusions.MarkApproximate(); return; }
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // The listings are enumerated lazily inside the try. An error part-way through ends
            // counting for this directory and flags the total approximate, while counts already
            // added are kept.
            foreach (var child in _fileSystem.EnumerateDirectories(directory))
            {
                // The budget is rechecked before each entry, so walking a large excluded tree
                // stops as soon as the cap is met.
                if (exclusions.IsExhausted) { exclusions.MarkApproximate(); return; }
                // Reparse points inside an excluded tree are ignored, adding to neither the
                // exclusion tally nor skipped.
                if (_fileSystem.IsReparsePoint(child)) continue;
                CountExcludedTree(child, depth + 1, exclusions, cancellationToken);
            }

            foreach (var file in _fileSystem.EnumerateFiles(directory))
            {
                if (exclusions.IsExhausted) { exclusions.MarkApproximate(); return; }
                if (_fileSystem.IsReparsePoint(file)) continue;
                exclusions.AddFile();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            exclusions.MarkApproximate();
        }
    }

    private void AddFile(
        string absolutePath,
        string relativePath,
        ScanRequest request,
        List<SourceFile> files,
        HashSet<string> seen,
        ref int skipped)
    {
        // A path already seen, for example through overlapping roots, is dropped without touching
        // skipped.
        if (!seen.Add(absolutePath)) return;

        long length;
        try
        {
            length = _fileSystem.GetFileSize(absolutePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            skipped++;
            return;
        }

        // The limit is inclusive: with MaxFileSizeBytes of 1000, a 1000-byte file is kept and a
        // 1001-byte file is skipped.
        if (length > request.MaxFileSizeBytes) { skipped++; return; }

        var language = LanguageDetector.Detect(absolutePath);
        // Detection runs on the absolute path. A result of "binary" is skipped, and any other
        // value is stored as the file's language.
        if (language == "binary") { skipped++; return; }

        files.Add(new SourceFile(absolutePath, relativePath, length, language));
    }
}
