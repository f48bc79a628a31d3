namespace TelvoRix.Ai;

/// <summary>
/// What an operator sees before any AI call leaves the machine.
/// </summary>
public sealed record EgressPreview(
    string ProviderId,
    string Model,
    string RedactedPrompt,
    int RedactionCount,
    bool ContainsPotentialSecret,
    bool ContainsRawCode);
