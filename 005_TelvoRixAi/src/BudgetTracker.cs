namespace TelvoRix.Ai;

/// <summary>
/// Running token and money totals for one scan, checked against an
/// <see cref="AiBudget"/> before every call. Thread-safe.
/// </summary>
public sealed class BudgetTracker
{
    private readonly AiBudget _budget;
    private readonly object _gate = new();
    private int _calls;
    private int _tokens;
    private double _cost;

    public BudgetTracker(AiBudget? budget = null)
    {
        _budget = budget ?? AiBudget.Default;
    }

    public AiBudget Budget => _budget;

    public AiUsage Usage
    {
        get
        {
            lock (_gate)
            {
                return new AiUsage(_calls, _tokens, Math.Round(_cost, 6));
            }
        }
    }

    /// <summary>
    /// Whether a call with the given estimate fits the remaining budget. Called
    /// before the request leaves the machine, so an exhausted budget costs nothing.
    /// </summary>
    public bool TryReserve(int estimatedTokens, double estimatedCostUsd)
    {
        lock (_gate)
        {
            // Both limits are checked against estimates; reaching a limit exactly is allowed,
            // exceeding it is not.
            if (_tokens + estimatedTokens > _budget.MaxTokensPerScan)
            {
                return false;
            }

            if (_cost + estimatedCostUsd > _budget.MaxCostUsd)
            {
                return false;
            }

            return true;
        }
    }

    public void Record(int inputTokens, int outputTokens, AiPricing pricing)
    {
        ArgumentNullException.ThrowIfNull(pricing);
        lock (_gate)
        {
            _calls++;
            _tokens += inputTokens + outputTokens;
            // Cost is recomputed from the pricing passed in, so it must match the pricing used for
            // the estimate to keep the two consistent.
            _cost += pricing.Cost(inputTokens, outputTokens);
        }
    }

    /// <summary>Charges a call that left the machine but returned no usable tokens.</summary>
    public void RecordFailure()
    {
        lock (_gate)
        {
            // Failures raise the call count only; tokens and cost stay unchanged.
            _calls++;
        }
    }

    public bool Exhausted
    {
        get
        {
            lock (_gate)
            {
                // Unlike TryReserve, reaching a limit exactly counts as exhausted.
                return _tokens >= _budget.MaxTokensPerScan || _cost >= _budget.MaxCostUsd;
            }
        }
    }
}
