namespace TelvoRix.Core.Rules;

/// <summary>An inline test case: <paramref name="Positive"/> cases must match, the others must not.</summary>
public sealed record RuleTest(string Code, bool Positive);
