namespace TelvoRix.Core.Rules;

/// <summary>Supplies the rule pack a scan runs with.</summary>
public interface IRuleProvider
{
    /// <summary>
    /// Loads the pack at <paramref name="path"/> (a folder or a single file); a null path loads the
    /// built-in pack.
    /// </summary>
    Task<RulePack> LoadAsync(string? path, CancellationToken cancellationToken);
}
