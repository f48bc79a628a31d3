/*
 * Turns rule YAML into a RulePack. LoadAsync picks the source: the embedded resource when there is
 * no path, every .yml/.yaml below a folder in ordinal order, or a single file. It reads each text
 * and hands the (name, text) pairs to Build. Build feeds each text both into one running SHA-256
 * and into Parse, so the hash and the rules come from the same pass in the same order. Parse
 * treats each YAML document as a list of rule maps and calls ParseRule for each one; ParseRule and
 * ParseEnum reject a bad rule by throwing FormatException, which Parse turns into a diagnostic
 * that drops only that rule.
 */
using System.Security.Cryptography;
using System.Text;
using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Engine;
using TelvoRix.Core.Model;

namespace TelvoRix.Core.Rules;

/// <summary>
/// Loads YAML rule files: every .yml/.yaml below a folder, a single file, or the embedded
/// default pack. A file that does not parse becomes a pack diagnostic; the other files still load.
/// </summary>
public sealed class YamlRuleProvider : IRuleProvider
{
    /// <summary>Logical name of data/default-rules.yml inside the assembly.</summary>
    private const string EmbeddedResourceName = "default-rules.yml";

    /// <summary>
    /// Used only by LoadAsync and EnumerateRuleFiles; the static Parse and Build never touch it, so
    /// SignedRulePackProvider can parse text it read itself.
    /// </summary>
    private readonly IFileSystem _fileSystem;

    public YamlRuleProvider(IFileSystem fileSystem) => _fileSystem = fileSystem;

    /// <inheritdoc />
    /// <exception cref="ScanInputException">The path is neither a folder nor a file.</exception>
    public Task<RulePack> LoadAsync(string? path, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            using Stream stream = typeof(YamlRuleProvider).Assembly.GetManifestResourceStream(EmbeddedResourceName)
                ?? throw new ScanInputException("The embedded rule pack is missing.");
            using var reader = new StreamReader(stream);
            // The embedded pack is a single source named after the resource, so its diagnostics
            // are prefixed "default-rules.yml: ".
            return Task.FromResult(Build("default", CoreInfo.Version, "embedded", [(EmbeddedResourceName, reader.ReadToEnd())]));
        }

        // The full path serves as the pack's origin and as the base folder files are named
        // against, so a relative path is resolved before any existence check.
        string fullPath = _fileSystem.GetFullPath(path);
        List<string> files;
        if (_fileSystem.DirectoryExists(fullPath))
        {
            // Ordinal order keeps the rule order and the hash the same on every machine.
            files = EnumerateRuleFiles(fullPath).Order(StringComparer.Ordinal).ToList();
        }
        else if (_fileSystem.FileExists(fullPath))
        {
            files = [fullPath];
        }
        else
        {
            throw new ScanInputException($"Rule pack not found: {path}");
        }

        var sources = new List<(string Name, string Text)>(files.Count);
        foreach (string file in files)
        {
            // Cancellation is checked only between file reads; Build parses afterwards without the
            // token.
            cancellationToken.ThrowIfCancellationRequested();
            // A single file is named by its file name, and a file below the folder by its path
            // relative to the folder, e.g. "web/xss.yml" with the platform separator, which then
            // prefixes its diagnostics.
            string name = file == fullPath ? Path.GetFileName(file) : Path.GetRelativePath(fullPath, file);
            sources.Add((name, _fileSystem.ReadAllText(file)));
        }

        // Trimming a trailing separator first keeps "rules/" from yielding an empty name;
        // "/x/rules/" gives "rules" and a file "/x/java.yml" gives "java".
        string packName = Path.GetFileNameWithoutExtension(Path.TrimEndingDirectorySeparator(fullPath));
        return Task.FromResult(Build(packName, "local", fullPath, sources));
    }

    /// <summary>
    /// Parses the text of one rule file - a YAML list of rules with snake_case keys. Problems are
    /// added to <paramref name="diagnostics"/> prefixed with <paramref name="source"/>: a file that
    /// does not parse yields no rules, a rule without id or title or with an unknown enum value is
    /// skipped.
    /// </summary>
    public static IReadOnlyList<RuleDefinition> Parse(string yaml, string source, ICollection<string> diagnostics)
    {
        IReadOnlyList<object?>? documents = YamlDocument.Parse(yaml, out string? error);
        if (documents is null)
        {
            diagnostics.Add($"{source}: cannot parse YAML: {error}");
            return Array.Empty<RuleDefinition>();
        }

        var rules = new List<RuleDefinition>();
        foreach (object? document in documents)
        {
            // Any document that is not a list adds a diagnostic, but the file's other documents
            // are still read.
            if (document is not List<object?> items)
            {
                diagnostics.Add($"{source}: a rule file must hold a list of rules.");
                continue;
            }

            // The number in messages counts items within the current document, so in a file with
            // several documents the same number can repeat.
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i] is not Dictionary<string, object?> map)
                {
                    diagnostics.Add($"{source}: rule #{i + 1} is not a mapping and was skipped.");
                    continue;
                }

                // Only FormatException is caught, so the rule is dropped while the rules before
                // and after it stay.
                try
                {
                    rules.Add(ParseRule(new YamlMap(map)));
                }
                catch (FormatException ex)
                {
                    diagnostics.Add($"{source}: rule #{i + 1} was skipped: {ex.Message}");
                }
            }
        }

        return rules;
    }

    private static RulePack Build(string name, string version, string origin, IReadOnlyList<(string Name, string Text)> sources)
    {
        var diagnostics = new List<string>();
        var rules = new List<RuleDefinition>();
        // Only the text bytes are hashed, not the source names, so renaming a file keeps the hash
        // but reordering files changes it; text that fails to parse is hashed too.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach ((string sourceName, string text) in sources)
        {
            hash.AppendData(Encoding.UTF8.GetBytes(text));
            rules.AddRange(Parse(text, sourceName, diagnostics));
        }

        // The 32-byte digest becomes 64 lowercase hex characters.
        string hex = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        // The fourth argument is false here, while SignedRulePackProvider passes true after
        // verifying the pack.
        return new RulePack(name, version, hex, false, origin, rules) { Diagnostics = diagnostics };
    }

    private static RuleDefinition ParseRule(YamlMap map)
    {
        // A map or list under "id" reads as null and fails the same as a missing id; the title
        // check comes after it so that its message can name the id.
        string id = map.GetString("id") is { Length: > 0 } value ? value : throw new FormatException("it has no id.");
        // A missing or non-map section reads as the empty map, so every match member takes its
        // fallback (kind Regex, scope 5, missing false).
        YamlMap match = map.GetMap("match") ?? Empty;
        YamlMap tests = map.GetMap("tests") ?? Empty;
        // Missing enums fall back to Medium, Medium and Sast, missing lists become empty, and a
        // non-integer scope_lines gives 5; each flags or exclude_in entry must parse or the whole
        // rule is skipped, and must_match tests come before must_not_match.
        return new RuleDefinition
        {
            Id = id,
            Title = map.GetString("title") is { Length: > 0 } title ? title : throw new FormatException($"'{id}' has no title."),
            Message = map.GetString("message") ?? string.Empty,
            Severity = ParseEnum(map.GetString("severity"), Severity.Medium),
            Confidence = ParseEnum(map.GetString("confidence"), Confidence.Medium),
            Category = ParseEnum(map.GetString("category"), FindingCategory.Sast),
            Languages = map.GetStringList("languages"),
            Cwe = map.GetStringList("cwe"),
            Owasp = map.GetStringList("owasp"),
            Tags = map.GetStringList("tags"),
            References = map.GetStringList("references"),
            Remediation = map.GetString("remediation"),
            FixText = map.GetString("fix_text"),
            Match = new MatchSpec
            {
                Kind = ParseEnum(match.GetString("kind"), MatchKind.Regex),
                Pattern = match.GetString("pattern"),
                Patterns = match.GetStringList("patterns"),
                Flags = match.GetStringList("flags").Select(flag => ParseEnum<RuleRegexOption>(flag, default)).ToList(),
                Sources = match.GetStringList("sources"),
                Sinks = match.GetStringList("sinks"),
                Sanitizers = match.GetStringList("sanitizers"),
                ScopeLines = match.GetInt("scope_lines") ?? new MatchSpec().ScopeLines,
                ExcludeIn = match.GetStringList("exclude_in").Select(zone => ParseEnum<ExclusionZone>(zone, default)).ToList(),
                Path = match.GetString("path"),
                Missing = match.GetBool("missing") ?? false,
                EqualsValue = match.GetString("equals"),
                NotEqualsValue = match.GetString("not_equals"),
            },
            ExcludePaths = map.GetStringList("exclude_paths"),
            Deprecated = map.GetBool("deprecated") ?? false,
            ReplacedBy = map.GetString("replaced_by"),
            Tests =
            [
                .. tests.GetStringList("must_match").Select(code => new RuleTest(code, true)),
                .. tests.GetStringList("must_not_match").Select(code => new RuleTest(code, false)),
            ],
        };
    }

    /// <summary>
    /// YamlMap is read-only, so this one instance serves every rule that lacks a section.
    /// </summary>
    private static readonly YamlMap Empty = new(new Dictionary<string, object?>());

    /// <summary>
    /// Case-insensitive, with snake_case accepted ("taint_lite" is TaintLite); a missing value
    /// gives <paramref name="fallback"/>, an unknown one fails the rule.
    /// </summary>
    private static T ParseEnum<T>(string? text, T fallback) where T : struct, Enum
    {
        if (text is null)
        {
            return fallback;
        }

        // Underscores are removed before parsing, and IsDefined rejects numeric text outside the
        // enum's values that TryParse alone would accept.
        return Enum.TryParse(text.Replace("_", string.Empty, StringComparison.Ordinal), ignoreCase: true, out T value) && Enum.IsDefined(value)
            ? value
            : throw new FormatException($"unknown {typeof(T).Name} '{text}'.");
    }

    private IEnumerable<string> EnumerateRuleFiles(string directory)
    {
        // The extension test ignores case, so ".YML" counts; a folder's files come before its
        // subfolders, though LoadAsync reorders every path anyway.
        foreach (string file in _fileSystem.EnumerateFiles(directory))
        {
            if (file.EndsWith(".yml", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase))
            {
                yield return file;
            }
        }

        // The recursion is lazy and walks every level of subfolders.
        foreach (string subdirectory in _fileSystem.EnumerateDirectories(directory))
        {
            foreach (string file in EnumerateRuleFiles(subdirectory))
            {
                yield return file;
            }
        }
    }
}
