using TelvoRix.Core.Model;

namespace TelvoRix.Core.Secrets;

/// <summary>A pattern used to detect a credential in text.</summary>
public sealed record SecretPattern(
    string Id,
    string Name,
    string Regex,
    Severity Severity,
    Confidence Confidence,
    SecretValidator Validator,
    IReadOnlyList<string> Keywords);
