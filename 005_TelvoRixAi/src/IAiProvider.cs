namespace TelvoRix.Ai;

public sealed record AiRequest
{
    /// <summary>
    /// Required; the record cannot be created without Model and Messages.
    /// </summary>
    public required string Model { get; init; }
    public required IReadOnlyList<AiMessage> Messages { get; init; }
    public int MaxTokens { get; init; } = 1024;
    public double Temperature { get; init; } = 0.2;
    public string? System { get; init; }
    public int TimeoutSeconds { get; init; } = 60;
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
