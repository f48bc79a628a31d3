namespace TelvoRix.Ai;

/// <summary>Where provider API keys are kept, by provider id.</summary>
public interface IAiKeyStore
{
    string? GetKey(string providerId);

    void SetKey(string providerId, string key);

    void RemoveKey(string providerId);
}
