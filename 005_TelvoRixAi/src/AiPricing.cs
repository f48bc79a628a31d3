namespace TelvoRix.Ai;

/// <summary>
/// What the project's model costs. The defaults are a deliberately visible estimate
/// rather than a claim about any one provider's current price list — overriding it
/// is a sentence of configuration, and an unknown rate (a local model) prices at zero.
/// </summary>
public sealed record AiPricing(double InputPerMillionUsd, double OutputPerMillionUsd)
{
    public static AiPricing Default { get; } = new(3.00, 15.00);

    public static AiPricing Free { get; } = new(0, 0);

    public double Cost(int inputTokens, int outputTokens)
    {
        // Example with Default pricing: 200,000 input and 50,000 output tokens cost 0.6 + 0.75 =
        // 1.35 USD.
        return inputTokens / 1_000_000.0 * InputPerMillionUsd + outputTokens / 1_000_000.0 * OutputPerMillionUsd;
    }
}
