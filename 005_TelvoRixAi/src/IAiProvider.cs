namespace TelvoRix.Ai;

/// <summary>One model backend: sends an already sanitized request and returns the reply.</summary>
public interface IAiProvider
{
    string Id { get; }

    string DisplayName { get; }

    Task<AiResponse> CompleteAsync(AiRequest request, CancellationToken cancellationToken);
}

public sealed record AiResponse(
    string Content,
    int InputTokens,
    int OutputTokens,
    string ProviderId,
    string Model)
{
    /// <summary>
    /// Sum of both counts; int addition wraps silently if the two together exceed int.MaxValue.
    /// </summary>
    public int TotalTokens => InputTokens + OutputTokens;
}
