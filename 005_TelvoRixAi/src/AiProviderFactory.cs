/*
 * Maps a provider id to a configured IAiProvider, resolving its key once and then choosing the
 * concrete type, base address and key header for that id. The id is trimmed and lowercased before
 * matching, so matching ignores case and surrounding spaces. When no entry matches, the error
 * lists KnownIds. HTTP-based entries receive the resolved key, while the two CLI bridge entries
 * receive only the options, with a default executable name filled in.
 */
namespace TelvoRix.Ai;

using TelvoRix.Ai.Providers;

/// <summary>
/// Builds an <see cref="IAiProvider"/> from a provider id and its options.
/// The catalogue is intentionally a closed set: an open “anything” would mean no
/// default model and no agreed egress boundary.
/// </summary>
public static class AiProviderFactory
{
    /// <summary>The provider ids this build knows how to drive, in catalogue order.</summary>
    public static IReadOnlyList<string> KnownIds { get; } =
    [
        "openai",
        "anthropic",
        "deepseek",
        "ollama",
        "azure",
        "claude-cli",
        "codex-cli"
    ];

    /// <summary>
    /// Resolves the configured provider. The key is taken from
    /// <paramref name="options"/>, then from <paramref name="keyStore"/>.
    /// </summary>
    public static IAiProvider Create(string providerId, AiProviderOptions options, IAiKeyStore? keyStore = null)
    {
        // A null, empty or whitespace id throws here, before any key lookup or normalisation.
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        ArgumentNullException.ThrowIfNull(options);

        // The id is normalised only for matching, and the unknown-id error still quotes providerId
        // as passed: " Foo " is matched as "foo" but reported as ' Foo '.
        string id = providerId.Trim().ToLowerInvariant();
        // When no store is passed, AiKeyStore.CreateDefault supplies one. The lookup runs for
        // every id, including the CLI entries that never receive the key.
        string? key = AiKeyStore.Resolve(keyStore ?? AiKeyStore.CreateDefault(), id, options.ApiKey);

        // The local entry uses a fixed placeholder key when none resolves. The endpoint-configured
        // entry throws unless options.Endpoint is non-blank, and it passes a null base address and
        // uses the api-key header. The CLI entries use with-expressions on the options record, so
        // CliExecutable is filled only when the caller left it null.
        return id switch
        {
            "openai" => new OpenAiCompatibleProvider(
                "openai",
                "OpenAI",
                options,
                key,
                new Uri("https://api.openai.com/v1"),
                supportsStructuredOutput: true,
                keyHeaderName: "Authorization"),

            "deepseek" => new OpenAiCompatibleProvider(
                "deepseek",
                "DeepSeek",
                options,
                key,
                new Uri("https://api.deepseek.com/v1"),
                supportsStructuredOutput: true,
                keyHeaderName: "Authorization"),

            "ollama" => new OpenAiCompatibleProvider(
                "ollama",
                "Ollama (local)",
                options,
                key ?? "ollama",
                new Uri("http://localhost:11434/v1"),
                supportsStructuredOutput: true,
                keyHeaderName: "Authorization"),

            "azure" => !string.IsNullOrWhiteSpace(options.Endpoint)
                ? new OpenAiCompatibleProvider(
                    "azure",
                    "Azure OpenAI",
                    options,
                    key,
                    null,
                    supportsStructuredOutput: true,
                    keyHeaderName: "api-key")
                : throw new ArgumentException(
                    "Azure OpenAI requires an endpoint, for example https://<resource>.openai.azure.com/openai/deployments/<deployment>.",
                    nameof(options)),

            "anthropic" => new AnthropicProvider(options, key),

            "claude-cli" => new CliBridgeProvider(
                "claude-cli",
                "Claude CLI (subscription)",
                options with { CliExecutable = options.CliExecutable ?? "claude" }),

            "codex-cli" => new CliBridgeProvider(
                "codex-cli",
                "Codex CLI (subscription)",
                options with { CliExecutable = options.CliExecutable ?? "codex" }),

            _ => throw new ArgumentException(
                $"Unknown AI provider '{providerId}'. Known providers: {string.Join(", ", KnownIds)}.",
                nameof(providerId))
        };
    }
}
