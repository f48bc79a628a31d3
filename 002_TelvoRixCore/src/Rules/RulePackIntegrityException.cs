namespace TelvoRix.Core.Rules;

/// <summary>Thrown when a pinned/signed rule pack fails hash or signature verification - fatal.</summary>
public sealed class RulePackIntegrityException : Exception
{
    /// <summary>
    /// Use this only for verification failures that must stop loading; recoverable issues belong in
    /// RulePack.Diagnostics.
    /// </summary>
    public RulePackIntegrityException(string message) : base(message)
    {
    }

    public RulePackIntegrityException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
