/*
 * Picks the public key text for pack signatures: a non-blank environment variable wins over the
 * built-in key.
 */
namespace TelvoRix.Signatures.Pack;

public static class SignatureKeys
{
    public const string EnvironmentVariable = "TELVORIX_PACK_PUBLIC_KEY";

    /// <summary>
    /// Baked-in official public key. When the environment variable is set, it
    /// overrides this key.
    /// </summary>
    public const string OfficialPublicKey = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEQpG5KAplFNwqO8mCfN8qszFlzy4x\nJSxWGajbJ7eYrJUlK5v+vQI4r44JAXK6uz2IZ5MFck+/NssfaqWAwF0xZg==\n-----END PUBLIC KEY-----";

    public static string? ResolvePublicKey()
    {
        var fromEnvironment = Environment.GetEnvironmentVariable(EnvironmentVariable);
        // Values that are empty or only whitespace count as unset and fall through to the built-in
        // key.
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
        {
            // Literal backslash-n pairs become real line breaks, so a one-line variable can carry
            // a multi-line PEM block.
            return fromEnvironment.Replace("\\n", "\n", StringComparison.Ordinal);
        }
        if (!string.IsNullOrWhiteSpace(OfficialPublicKey))
        {
            return OfficialPublicKey;
        }
        return null;
    }
}
