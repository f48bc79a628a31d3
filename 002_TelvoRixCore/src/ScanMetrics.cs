/*
 * Keeps running byte, line and file totals for a scan, updated with atomic operations so
 * concurrent AddFile calls need no lock.
 */
namespace TelvoRix.Core;

/// <summary>Thread-safe counters accumulated across a scan.</summary>
public sealed class ScanMetrics
{
    private long _bytes;
    private int _lines;
    private int _files;

    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic even on 32-bit platforms.
    /// </summary>
    public long Bytes => Interlocked.Read(ref _bytes);
    public int Lines => Volatile.Read(ref _lines);
    public int Files => Volatile.Read(ref _files);

    public void AddFile(long bytes, int lines)
    {
        Interlocked.Add(ref _bytes, bytes);
        Interlocked.Add(ref _lines, lines);
        Interlocked.Increment(ref _files);
    }
}
