namespace TelvoRix.Core.Secrets;

/// <summary>The check a secret pattern's value must pass before it is reported.</summary>
public enum SecretValidator
{
    None,
    AwsAccessKeyId,
    GitHubToken,
    Jwt,
    SlackToken,
    StripeKey,
    GoogleApiKey,
    PrivateKeyBlock,
    SendGridKey,
    NpmToken,
    PyPiToken,
    GenericEntropy,
}
