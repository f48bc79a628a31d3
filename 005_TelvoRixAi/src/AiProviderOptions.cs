using TelvoRix;

namespace TelvoRix.Ai;

/// <summary>
/// Configuration for an individual provider.
/// </summary>
public sealed record AiProviderOptions
{
    /// <summary>API key for HTTP-based providers. CLI providers ignore this.</summary>
    public string? ApiKey { get; init; }

    /// <summary>Override the provider's default endpoint. `null` = use the built-in URL.</summary>
    public string? Endpoint { get; init; }

    /// <summary>Model identifier (vendor-specific).</summary>
    public string Model { get; init; } = "deepseek-chat";

    /// <summary>Per-request timeout in seconds.</summary>
    public int TimeoutSeconds { get; init; } = 60;

    /// <summary>For CLI providers: the executable name or absolute path.</summary>
    public string? CliExecutable { get; init; }
}
