/*
 * A fixed table of provider credential detectors, each entry pairing an id and a display name with
 * a regex, a severity, a confidence, the SecretValidator check its match must pass, and its tags.
 */
using TelvoRix.Core.Model;

namespace TelvoRix.Core.Secrets;

/// <summary>
/// Provider-specific credential patterns. Group 1, when present, is the secret value; keywords
/// become finding tags.
/// </summary>
public static class SecretPatterns
{
    /// <summary>
    /// The private key entry uses only non-capturing groups, so it has no group 1; the JWT, Slack,
    /// Google, SendGrid and PyPI patterns have no closing \b, so their match can end inside a
    /// longer run of characters. No entry uses None or GenericEntropy.
    /// </summary>
    public static IReadOnlyList<SecretPattern> All { get; } =
    [
        new("6S-SEC-001", "AWS access key ID", @"\b((?:AKIA|ASIA|ABIA|ACCA)[0-9A-Z]{16})\b", Severity.Critical, Confidence.High, SecretValidator.AwsAccessKeyId, ["aws", "cloud"]),
        new("6S-SEC-002", "GitHub token", @"\b((?:ghp|gho|ghu|ghs|ghr)_[A-Za-z0-9]{36}|github_pat_[A-Za-z0-9_]{82})\b", Severity.Critical, Confidence.High, SecretValidator.GitHubToken, ["github", "vcs"]),
        new("6S-SEC-003", "JSON Web Token", @"\b(eyJ[A-Za-z0-9_-]{5,}\.eyJ[A-Za-z0-9_-]{5,}\.[A-Za-z0-9_-]{10,})", Severity.Medium, Confidence.Medium, SecretValidator.Jwt, ["jwt", "token"]),
        new("6S-SEC-004", "Slack token", @"\b(xox[abposr]-[0-9A-Za-z-]{10,})", Severity.High, Confidence.High, SecretValidator.SlackToken, ["slack", "chat"]),
        new("6S-SEC-005", "Stripe secret key", @"\b((?:sk|rk)_(?:live|test)_[0-9A-Za-z]{24,99})\b", Severity.Critical, Confidence.High, SecretValidator.StripeKey, ["stripe", "payment"]),
        new("6S-SEC-006", "Google API key", @"\b(AIza[0-9A-Za-z_-]{35})", Severity.High, Confidence.High, SecretValidator.GoogleApiKey, ["google", "cloud"]),
        new("6S-SEC-007", "Private key block", @"-----BEGIN (?:RSA |EC |DSA |OPENSSH |ENCRYPTED |PGP )?PRIVATE KEY(?: BLOCK)?-----", Severity.Critical, Confidence.High, SecretValidator.PrivateKeyBlock, ["private-key", "crypto"]),
        new("6S-SEC-008", "SendGrid API key", @"\b(SG\.[A-Za-z0-9_-]{22}\.[A-Za-z0-9_-]{43})", Severity.High, Confidence.High, SecretValidator.SendGridKey, ["sendgrid", "email"]),
        new("6S-SEC-009", "npm access token", @"\b(npm_[A-Za-z0-9]{36})\b", Severity.High, Confidence.High, SecretValidator.NpmToken, ["npm", "supply-chain"]),
        new("6S-SEC-010", "PyPI upload token", @"\b(pypi-AgEIcHlwaS5vcmc[A-Za-z0-9_-]{50,})", Severity.High, Confidence.High, SecretValidator.PyPiToken, ["pypi", "supply-chain"]),
    ];
}
