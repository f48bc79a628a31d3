namespace TelvoRix.Ai;

/// <summary>
/// Per-scan budget limits for AI calls.
/// </summary>
public sealed record AiBudget(int MaxTokensPerScan, double MaxCostUsd)
{
    /// <summary>
    /// Shared instance: 50,000 tokens and one dollar per scan. Records are immutable, so sharing it
    /// is fine.
    /// </summary>
    public static AiBudget Default { get; } = new(MaxTokensPerScan: 50_000, MaxCostUsd: 1.00);
}

/// <summary>Running totals of AI usage.</summary>
public sealed record AiUsage(int Calls, int Tokens, double EstimatedCostUsd);
