namespace TelvoRix.Core.Engine;

/// <summary>Which characters of a text lie in a comment or a string literal.</summary>
public sealed class LexicalMask
{
    internal const byte Comment = 1;
    internal const byte String = 2;
    private readonly byte[] _kinds;

    internal LexicalMask(byte[] kinds) => _kinds = kinds;

    public bool IsInComment(int index) => index >= 0 && index < _kinds.Length && _kinds[index] == Comment;

    public bool IsInString(int index) => index >= 0 && index < _kinds.Length && _kinds[index] == String;
}

/// <summary>
/// One pass over a text that marks comments and string literals by the language's syntax. It is
/// deliberately approximate: quoted strings end at the line break (backtick and triple-quoted
/// strings may span lines), and a backslash escapes the next character except in SQL.
/// </summary>
public static class LexicalAnalyzer
{
    public static LexicalMask Analyze(string text, string language)
    {
        language = language.ToLowerInvariant();
        var (lineComments, blockOpen, blockClose, quotes) = Syntax(language);
        // In YAML, shell and dotenv a '#' starts a comment only at a line start or after a space,
        // so "http://host/#anchor" stays code.
        bool hashNeedsSpace = language is "yaml" or "shell" or "dotenv";
        bool escapes = language != "sql";
        bool python = language == "python";
        var kinds = new byte[text.Length];
        int i = 0;
        while (i < text.Length)
        {
            int start = i;
            char c = text[i];
            if (StartsLineComment(text, i, lineComments, hashNeedsSpace))
            {
                int newline = text.IndexOf('\n', i);
                i = newline < 0 ? text.Length : newline;
                kinds.AsSpan(start, i - start).Fill(LexicalMask.Comment);
            }
            else if (blockOpen is not null && text.AsSpan(i).StartsWith(blockOpen))
            {
                int close = text.IndexOf(blockClose!, i + blockOpen.Length, StringComparison.Ordinal);
                i = close < 0 ? text.Length : close + blockClose!.Length;
                kinds.AsSpan(start, i - start).Fill(LexicalMask.Comment);
            }
            else if (quotes.Contains(c))
            {
                string delimiter = python && text.AsSpan(i).StartsWith(new string(c, 3)) ? new string(c, 3) : c.ToString();
                bool multiline = c == '`' || delimiter.Length == 3;
                i += delimiter.Length;
                while (i < text.Length && !text.AsSpan(i).StartsWith(delimiter) && (multiline || text[i] != '\n'))
                {
                    i += escapes && text[i] == '\\' ? 2 : 1;
                }

                // An unterminated quote stops before the line break (or at the end of the text).
                i = i < text.Length && text[i] != '\n' ? i + delimiter.Length : Math.Min(i, text.Length);
                kinds.AsSpan(start, i - start).Fill(LexicalMask.String);
            }
            else
            {
                i++;
            }
        }

        return new LexicalMask(kinds);
    }

    private static bool StartsLineComment(string text, int index, string[] tokens, bool hashNeedsSpace)
    {
        foreach (string token in tokens)
        {
            if (text.AsSpan(index).StartsWith(token)
                && (token != "#" || !hashNeedsSpace || index == 0 || char.IsWhiteSpace(text[index - 1])))
            {
                return true;
            }
        }

        return false;
    }

    private static (string[] LineComments, string? BlockOpen, string? BlockClose, string Quotes) Syntax(string language) => language switch
    {
        "csharp" or "java" or "kotlin" or "c" or "cpp" => (["//"], "/*", "*/", "\"'"),
        "javascript" or "typescript" or "go" => (["//"], "/*", "*/", "\"'`"),
        // Rust lifetimes and Swift have no single-quoted literals.
        "rust" or "swift" => (["//"], "/*", "*/", "\""),
        "php" => (["//", "#"], "/*", "*/", "\"'"),
        "bicep" => (["//"], "/*", "*/", "'"),
        "terraform" => (["#", "//"], "/*", "*/", "\""),
        "sql" => (["--"], "/*", "*/", "'\""),
        "powershell" => (["#"], "<#", "#>", "\"'"),
        "python" or "ruby" or "shell" or "yaml" or "dotenv" or "dockerfile" => (["#"], null, null, "\"'"),
        "html" or "xml" or "markdown" => ([], "<!--", "-->", "\""),
        _ => ([], null, null, "\""),
    };
}
