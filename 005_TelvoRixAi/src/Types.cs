/*
 * Defines the AI request and result records, a guard that redacts and length-caps outbound prompt
 * text, and stores that hold per-provider API keys. EgressGuard passes each text through
 * Redactor.RedactText, counts the new "***REDACTED***" masks, then truncates. Sanitize applies
 * that to every message and the system prompt. Keys live either in DPAPI-encrypted files on
 * Windows or in TELVORIX_AI_KEY_ environment variables. AiKeyStore.Resolve tries a configured key
 * first, then the given store, then the environment.
 */
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using TelvoRix.Core.Secrets;

namespace TelvoRix.Ai;

public record AiRequest(string Model, IReadOnlyList<AiMessage> Messages, string? System = null, int MaxTokens = 4096, double Temperature = 0.1, string? OperationKind = null);

public sealed record TriageVerdict(
    string Verdict,
    double Confidence,
    string Reasoning,
    string? SuggestedSeverity = null,
    string? SuggestedAction = null)
{
    /// <summary>
    /// A shared instance with verdict "unknown", zero confidence and empty reasoning; as a record
    /// it compares equal to any other instance carrying the same values.
    /// </summary>
    public static TriageVerdict Unknown { get; } = new("unknown", 0, string.Empty);
}

public sealed record FixProposal(string Summary, string UnifiedDiff, string? Explanation, bool AppliesCleanly = false);
public sealed record ExplainResult(string Explanation, string? Impact, string? NextSteps);

public sealed class EgressGuard
{
    public const int MaxPromptChars = 120_000;

    private readonly int _maxPromptChars;

    public EgressGuard(int maxPromptChars = MaxPromptChars)
    {
        // The limit can be lowered but never raised or set below 1000: 500 becomes 1000 and
        // 200_000 becomes 120_000.
        _maxPromptChars = Math.Clamp(maxPromptChars, 1000, MaxPromptChars);
    }

    /// <summary>Sanitizes outbound text. Never returns raw secret-shaped text.</summary>
    public RedactionResult Redact(string prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        // Masks are counted on both sides so ones already in the input are not credited. Example:
        // one mask in, three out gives 2, and Math.Max keeps the result at zero or above.
        var beforeMasks = CountMasks(prompt);
        var redacted = Redactor.RedactText(prompt);
        var afterMasks = CountMasks(redacted);
        // Redactions actually performed = new masks than the input already had.
        var performed = Math.Max(0, afterMasks - beforeMasks);
        // Truncation runs after redaction, so the redactor always sees the whole text. The marker
        // is appended past the cap: with a 1000 cap, 1500 redacted chars become the first 1000
        // plus the marker.
        var truncated = redacted.Length > _maxPromptChars;
        if (truncated) redacted = redacted[.._maxPromptChars] + "\n[6Source: prompt truncated]";
        return new RedactionResult(redacted, performed, truncated);
    }

    public EgressPreview Preview(string providerId, string model, string prompt, bool containsRawCode = true)
    {
        var r = Redact(prompt);
        // The count is passed twice, once as a number and once as whether it is above zero.
        return new EgressPreview(providerId, model, r.Text, r.Redactions, r.Redactions > 0, containsRawCode);
    }

    /// <summary>
    /// Returns a copy built with `with` and leaves the original request untouched. The length cap
    /// applies to each message separately, not to the request as a whole. A null or empty system
    /// prompt is passed through unchanged and adds nothing to the count.
    /// </summary>
    public AiRequest Sanitize(AiRequest request, out int redactions)
    {
        ArgumentNullException.ThrowIfNull(request);
        var total = 0;
        var messages = new List<AiMessage>(request.Messages.Count);
        foreach (var message in request.Messages)
        {
            var r = Redact(message.Content);
            total += r.Redactions;
            messages.Add(message with { Content = r.Text });
        }
        var system = request.System;
        if (!string.IsNullOrEmpty(system))
        {
            var r = Redact(system);
            total += r.Redactions;
            system = r.Text;
        }
        redactions = total;
        return request with { Messages = messages, System = system };
    }

    public static bool ContainsPotentialSecret(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // True whenever redaction would change the text at all; truncation plays no part here.
        return !string.Equals(Redactor.RedactText(text), text, StringComparison.Ordinal);
    }

    private static int CountMasks(string text)
        => text.Split("***REDACTED***", StringSplitOptions.None).Length - 1;
}

public sealed record RedactionResult(string Text, int Redactions, bool Truncated);

/// <summary>Environment-variable key store. Useful on all platforms and required on Linux.</summary>
public sealed class EnvironmentKeyStore : IAiKeyStore
{
    public string? GetKey(string providerId)
    {
        var key = Environment.GetEnvironmentVariable(VariableName(providerId));
        // A blank or whitespace-only variable counts as unset, and surrounding whitespace is
        // stripped from a real key.
        return string.IsNullOrWhiteSpace(key) ? null : key.Trim();
    }

    // Setting keys persistently on non-Windows platforms requires a shell profile edit,
    // which is deliberately out of scope: tell the user rather than mutating their profile.
    public void SetKey(string providerId, string key)
        => throw new NotSupportedException($"This platform has no secure key store wired in. Set {VariableName(providerId)} instead.");
    public void RemoveKey(string providerId)
        => throw new NotSupportedException($"This platform has no secure key store wired in. Unset {VariableName(providerId)} instead.");

    internal static string VariableName(string providerId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        var sanitized = new StringBuilder("TELVORIX_AI_KEY_");
        // Every character outside ASCII letters and digits becomes an underscore, so "open-ai"
        // maps to TELVORIX_AI_KEY_OPEN_AI. Ids that differ only in such characters, like "a-b"
        // and "a.b", share one variable.
        foreach (var ch in providerId.ToUpperInvariant())
            sanitized.Append(char.IsAsciiLetterOrDigit(ch) ? ch : '_');
        return sanitized.ToString();
    }
}

/// <summary>Windows DPAPI-protected store under %APPDATA%/6Source/keys.</summary>
public sealed class DpapiKeyStore : IAiKeyStore
{
    private readonly string _directory;

    public DpapiKeyStore(string? directory = null)
    {
        _directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "6Source", "keys");
    }

    public string? GetKey(string providerId)
    {
        // On other platforms this returns null instead of throwing as SetKey does, so Resolve can
        // fall through to the environment.
        if (!OperatingSystem.IsWindows()) return null;
        var path = FilePath(providerId);
        if (!File.Exists(path)) return null;
        // A file that cannot be read or decrypted yields null. CurrentUser scope means a file
        // protected by another Windows account fails here.
        try
        {
            var protectedBytes = File.ReadAllBytes(path);
            var plain = ProtectedData.Unprotect(protectedBytes, null,
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException) { return null; }
        catch (IOException) { return null; }
    }

    public void SetKey(string providerId, string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DPAPI key storage is only available on Windows.");

        Directory.CreateDirectory(_directory);
        var plain = Encoding.UTF8.GetBytes(key);
        var encrypted = ProtectedData.Protect(plain, null,
            DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath(providerId), encrypted);
    }

    /// <summary>
    /// No Windows check, so removal works on any platform, and a missing file is not an error.
    /// </summary>
    public void RemoveKey(string providerId)
    {
        var path = FilePath(providerId);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Characters are lower-cased and anything outside ASCII letters and digits becomes an
    /// underscore: "Open-AI" maps to open_ai.key, and "openai" and "OpenAI" share one file.
    /// </summary>
    private string FilePath(string providerId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        var safe = new StringBuilder(providerId.Length);
        foreach (var ch in providerId.ToLowerInvariant())
            safe.Append(char.IsAsciiLetterOrDigit(ch) ? ch : '_');
        return Path.Combine(_directory, $"{safe}.key");
    }
}

public static class AiKeyStore
{
    /// <summary>Creates the default key store: DPAPI on Windows, environment variables elsewhere.</summary>
    public static IAiKeyStore CreateDefault()
        => OperatingSystem.IsWindows() ? new DpapiKeyStore() : new EnvironmentKeyStore();

    /// <summary>
    /// A non-blank configured key wins and is returned trimmed. Otherwise the store is asked, then
    /// the environment. Given an EnvironmentKeyStore, the environment is read twice with the same
    /// result.
    /// </summary>
    public static string? Resolve(IAiKeyStore store, string providerId, string? configuredKey)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (!string.IsNullOrWhiteSpace(configuredKey)) return configuredKey.Trim();
        return store.GetKey(providerId) ?? new EnvironmentKeyStore().GetKey(providerId);
    }
}
