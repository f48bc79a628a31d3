/*
 * Runs four AI-backed operations. Each one builds a request with PromptLibrary, sends it through
 * the private CompleteAsync and turns the reply into a result object. CompleteAsync fills in a
 * default model, sanitises the request through the EgressGuard and checks an estimate against the
 * BudgetTracker. It then calls the provider and records the actual tokens in the tracker and an
 * entry in the AiAuditLog. Replies are read with TryParse and small field readers, and a reply
 * without a usable JSON object produces a fallback result instead of an exception.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TelvoRix.Core.Model;

namespace TelvoRix.Ai;

/// <summary>
/// Raised, with nothing sent and nothing spent, when the configured ceiling has
/// been reached.
/// </summary>
public sealed class AiBudgetExceededException(AiBudget budget) : Exception(
    $"The configured AI budget is exhausted ({budget.MaxTokensPerScan} tokens / ${budget.MaxCostUsd:0.00}).")
{
    /// <summary>
    /// Holds the limits that were in force when the call was refused; the message prints the cost
    /// limit with two decimals, so 0.5 shows as $0.50.
    /// </summary>
    public AiBudget Budget { get; } = budget;
}

/// <summary>
/// The safe way for the rest of 6SOURCE to use AI: every byte a model receives has
/// already been through the <see cref="EgressGuard"/>, every byte it returns is
/// untrusted, and every call is budgeted and audited.
/// </summary>
public sealed class AiService
{
    private const int ApproximateCharactersPerToken = 4;

    private readonly IAiProvider _provider;
    private readonly EgressGuard _guard;
    private readonly AiAuditLog _audit;
    private readonly BudgetTracker _budget;
    private readonly AiPricing _pricing;

    public AiService(
        IAiProvider provider,
        EgressGuard guard,
        AiAuditLog audit,
        BudgetTracker budget,
        AiPricing? pricing = null)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(guard);
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(budget);
        _provider = provider;
        _guard = guard;
        _audit = audit;
        _budget = budget;
        // A null pricing falls back to AiPricing.Default, and the same pricing prices both the
        // pre-send estimate and the recorded cost.
        _pricing = pricing ?? AiPricing.Default;
    }

    public IAiProvider Provider => _provider;

    /// <summary>
    /// Read from the injected tracker, so it reflects every call recorded there, not only calls
    /// made through this instance.
    /// </summary>
    public AiUsage Usage => _budget.Usage;

    /// <summary>Shows what a request would send, without sending it.</summary>
    public EgressPreview Preview(string operation, AiRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Message contents are joined with newlines; nothing is sent, and neither the budget nor
        // the audit log is touched.
        string text = string.Join("\n", request.Messages.Select(message => message.Content));
        return _guard.Preview(_provider.Id, request.Model, text, true);
    }

    /// <summary>Classifies a finding as a likely true or false positive.</summary>
    public async Task<TriageVerdict> TriageAsync(Finding finding, string? codeContext, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(finding);

        string content = await CompleteAsync("triage", PromptLibrary.Triage(finding, codeContext), cancellationToken)
            .ConfigureAwait(false);

        // A reply with no parsable object yields Unknown with an explanatory reasoning, not an
        // exception.
        if (!TryParse(content, out JsonNode? root) || root is null)
        {
            return TriageVerdict.Unknown with
            {
                Reasoning = "The model returned output that did not match the JSON contract."
            };
        }

        // The verdict is normalised to one of four strings. Confidence defaults to 0 when absent
        // and is clamped, so 1.7 becomes 1 and -0.2 becomes 0.
        return new TriageVerdict(
            NormalizeVerdict(Str(root, "verdict")),
            Math.Clamp(Num(root, "confidence") ?? 0, 0, 1),
            Str(root, "reasoning") ?? string.Empty,
            Str(root, "suggested_severity"),
            Str(root, "suggested_action"));
    }

    /// <summary>Explains, in plain language, what a finding means and why it matters.</summary>
    public async Task<ExplainResult> ExplainAsync(Finding finding, string? codeContext, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(finding);

        string content = await CompleteAsync("explain", PromptLibrary.Explain(finding, codeContext), cancellationToken)
            .ConfigureAwait(false);

        if (!TryParse(content, out JsonNode? root) || root is null)
        {
            // Without JSON, the whole trimmed reply becomes the explanation, and impact and next
            // steps stay null.
            return new ExplainResult(content.Trim(), null, null);
        }

        return new ExplainResult(
            Str(root, "explanation") ?? content.Trim(),
            Str(root, "impact"),
            Str(root, "next_steps"));
    }

    /// <summary>
    /// Suggests a diff that mitigates the finding. The diff is returned as data
    /// and is not applied here.
    /// </summary>
    public async Task<FixProposal> ProposeFixAsync(Finding finding, string fileContent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(finding);

        string content = await CompleteAsync("fix", PromptLibrary.Fix(finding, fileContent), cancellationToken)
            .ConfigureAwait(false);

        if (!TryParse(content, out JsonNode? root) || root is null)
        {
            // Without JSON, the raw reply is kept as the explanation beside an empty diff that is
            // marked as not applying cleanly.
            return new FixProposal("The model returned no usable diff.", string.Empty, content.Trim(), false);
        }

        string diff = Str(root, "unified_diff") ?? string.Empty;
        // When applies_cleanly is absent or not a boolean, it is inferred from the diff: any
        // non-empty diff counts as true.
        return new FixProposal(
            Str(root, "summary") ?? "Proposed fix",
            diff,
            Str(root, "explanation"),
            Bool(root, "applies_cleanly") ?? diff.Length > 0);
    }

    /// <summary>Turns a scan result into plain-language prose for the report.</summary>
    public async Task<string> SummarizeAsync(ScanResult result, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(result);

        string content = await CompleteAsync("summary", PromptLibrary.Summary(result), cancellationToken)
            .ConfigureAwait(false);

        if (!TryParse(content, out JsonNode? root) || root is null)
        {
            return content.Trim();
        }

        // A JSON reply that lacks a non-blank summary string falls back to the whole trimmed
        // reply.
        return Str(root, "summary") ?? content.Trim();
    }

    private async Task<string> CompleteAsync(string operation, AiRequest request, CancellationToken cancellationToken)
    {
        // PromptLibrary builds every request with an empty model, so its requests always receive
        // the provider's default here.
        AiRequest resolved = request with
        {
            Model = request.Model.Length == 0 ? DefaultModel : request.Model
        };

        // Sanitising comes first, so both the estimate and the provider see only the redacted
        // text; redactionCount goes into every audit entry below.
        AiRequest payload = _guard.Sanitize(resolved, out int redactionCount);

        // Each message is divided separately and remainders are dropped. A 2,000-character message
        // plus a 400-character system prompt estimate 500 + 100 = 600 input tokens.
        int estimatedInput = payload.Messages.Sum(message => message.Content.Length / ApproximateCharactersPerToken)
                             + (payload.System?.Length ?? 0) / ApproximateCharactersPerToken;
        // The full MaxTokens ceiling is priced as output. With default pricing, 600 input and 700
        // output tokens estimate 0.0018 + 0.0105 = 0.0123 USD.
        double estimatedCost = _pricing.Cost(estimatedInput, resolved.MaxTokens);

        // The check uses the input estimate plus the ceiling, 600 + 700 = 1,300 tokens in the
        // example; the tracker's totals change only when Record or RecordFailure runs.
        if (!_budget.TryReserve(estimatedInput + resolved.MaxTokens, estimatedCost))
        {
            // A refused call is audited with zero tokens and zero cost, but it is not counted as a
            // call in the tracker.
            _audit.Record(_provider.Id, resolved.Model, operation, 0, 0, 0, redactionCount, success: false,
                error: "budget exhausted");
            throw new AiBudgetExceededException(_budget.Budget);
        }

        AiResponse response;
        try
        {
            // Cancellation is excluded from the filter below, so a cancelled call propagates with
            // no budget charge and no audit entry.
            response = await _provider.CompleteAsync(payload, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _budget.RecordFailure();
            // The call counts toward the tracker's call total with no tokens, and the exception
            // message passes through the guard's Redact before it is written.
            _audit.Record(_provider.Id, resolved.Model, operation, 0, 0, 0, redactionCount, success: false,
                error: _guard.Redact(exception.Message).Text);
            throw;
        }

        double cost = _pricing.Cost(response.InputTokens, response.OutputTokens);
        _budget.Record(response.InputTokens, response.OutputTokens, _pricing);
        // The success entry records the model the response reports, which can differ from the
        // resolved.Model used in failure entries.
        _audit.Record(_provider.Id, response.Model, operation, response.InputTokens, response.OutputTokens, cost,
            redactionCount, success: true);

        return response.Content;
    }

    /// <summary>
    /// Keyed by provider id; any id without an entry, such as the other ids the factory builds,
    /// gets the literal "default".
    /// </summary>
    private string DefaultModel => _provider.Id switch
    {
        "anthropic" => "claude-sonnet-4-5",
        "openai" => "gpt-4o-mini",
        "deepseek" => "deepseek-chat",
        "ollama" => "llama3.1",
        _ => "default"
    };

    /// <summary>
    /// Accepts hyphen, underscore and joined spellings in any case with surrounding spaces, so "
    /// True_Positive " becomes "true-positive"; null and every other value become "unknown".
    /// </summary>
    private static string NormalizeVerdict(string? value)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            "true-positive" or "true_positive" or "truepositive" => "true-positive",
            "false-positive" or "false_positive" or "falsepositive" => "false-positive",
            "needs-review" or "needs_review" => "needs-review",
            _ => "unknown"
        };
    }

    /// <summary>
    /// Pulls the first JSON object out of a model reply. Models frequently wrap
    /// JSON in prose or a code fence; a reply that yields no object is treated as
    /// “no usable structured answer”, never as a crash.
    /// </summary>
    internal static bool TryParse(string content, out JsonNode? root)
    {
        root = null;
        if (string.IsNullOrWhiteSpace(content))
        {
            return false;
        }

        string text = content.Trim();
        // The span runs from the first '{' to the last '}', so for Here it is: {"a":1} done it
        // parses {"a":1}, while a reply holding two separate objects spans both and fails to
        // parse.
        int start = text.IndexOf('{', StringComparison.Ordinal);
        int end = text.LastIndexOf('}');
        if (start < 0 || end <= start)
        {
            return false;
        }

        try
        {
            // JsonNode.Parse throws JsonException on malformed or trailing content, and the catch
            // turns that into false.
            root = JsonNode.Parse(text[start..(end + 1)]);
            return root is JsonObject;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string? Str(JsonNode root, string name)
    {
        // Returns the trimmed string, or null when the property is missing, is not a string or is
        // blank; "  high " gives "high" and a number gives null.
        return root[name] is JsonValue value && value.TryGetValue<string>(out string? text) && !string.IsNullOrWhiteSpace(text)
            ? text.Trim()
            : null;
    }

    private static double? Num(JsonNode root, string name)
    {
        return root[name] is JsonValue value && value.TryGetValue<double>(out double number) ? number : null;
    }

    private static bool? Bool(JsonNode root, string name)
    {
        return root[name] is JsonValue value && value.TryGetValue<bool>(out bool flag) ? flag : null;
    }
}
