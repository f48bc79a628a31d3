using System.Text;
using TelvoRix.Core.Abstractions;

namespace TelvoRix.Core.Engine;

/// <summary>
/// A file's text with its line starts computed once, so offsets map to 1-based lines and columns
/// without rescanning. Lines end at "\n"; a "\r" before it is not part of the line.
/// </summary>
public sealed class TextContent
{
    private readonly int[] _lineStarts;

    private TextContent(string text, string relativePath)
    {
        Text = text;
        RelativePath = relativePath;
        var starts = new List<int>();
        // An empty text has no lines, and a final newline does not open a new line.
        for (int index = 0; index < text.Length;)
        {
            starts.Add(index);
            int newline = text.IndexOf('\n', index);
            index = newline < 0 ? text.Length : newline + 1;
        }

        _lineStarts = starts.ToArray();
    }

    public string Text { get; }

    public string RelativePath { get; }

    public int LineCount => _lineStarts.Length;

    public static TextContent FromText(string text, string relativePath) => new(text, relativePath);

    /// <summary>
    /// Reads a file as UTF-8 (a byte order mark is dropped). Null for a missing, unreadable or
    /// oversized file, or a binary one (any NUL byte); never throws for those.
    /// </summary>
    public static TextContent? TryRead(IFileSystem fileSystem, string absolutePath, string relativePath, long maxBytes)
    {
        try
        {
            if (fileSystem.GetFileSize(absolutePath) > maxBytes)
            {
                return null;
            }

            using var stream = fileSystem.OpenRead(absolutePath);
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            byte[] bytes = buffer.ToArray();
            // Checked again on the bytes read, in case the file grew after its size was taken.
            if (bytes.Length > maxBytes || Array.IndexOf(bytes, (byte)0) >= 0)
            {
                return null;
            }

            int skip = bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble) ? Encoding.UTF8.Preamble.Length : 0;
            return new TextContent(Encoding.UTF8.GetString(bytes, skip, bytes.Length - skip), relativePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>1-based line and column of a character offset; an empty text gives (1, 1).</summary>
    public (int Line, int Column) GetLinePosition(int index)
    {
        if (_lineStarts.Length == 0)
        {
            return (1, 1);
        }

        index = Math.Clamp(index, 0, Text.Length);
        int found = Array.BinarySearch(_lineStarts, index);
        int line = found >= 0 ? found : ~found - 1;
        return (line + 1, index - _lineStarts[line] + 1);
    }

    /// <summary>Offset of the first character of a 1-based line; clamped to the text.</summary>
    public int GetLineStart(int line) =>
        line < 1 || _lineStarts.Length == 0 ? 0 : line > _lineStarts.Length ? Text.Length : _lineStarts[line - 1];

    /// <summary>Offset just past the last character of a line, before its "\n" or "\r\n".</summary>
    public int GetLineEnd(int line)
    {
        int start = GetLineStart(line);
        if (line < 1 || line > _lineStarts.Length)
        {
            return start;
        }

        int end = line < _lineStarts.Length ? _lineStarts[line] : Text.Length;
        if (end > start && Text[end - 1] == '\n') end--;
        if (end > start && Text[end - 1] == '\r') end--;
        return end;
    }

    /// <summary>The text of a 1-based line without its line break; empty outside the text.</summary>
    public string GetLine(int line) => Text[GetLineStart(line)..GetLineEnd(line)];

    /// <summary>The trimmed line, cut to <paramref name="maxLength"/> characters.</summary>
    public string GetSnippet(int line, int maxLength = 240)
    {
        string snippet = GetLine(line).Trim();
        return snippet.Length > maxLength ? snippet[..maxLength] : snippet;
    }
}
