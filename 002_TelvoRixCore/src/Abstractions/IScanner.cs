using TelvoRix.Core.Model;

namespace TelvoRix.Core.Abstractions;

/// <summary>A pluggable analysis run by <see cref="Engine.ScanEngine"/>.</summary>
public interface IScanner
{
    string Id { get; }

    string DisplayName { get; }

    bool IsEnabled(ScanRequest request);

    Task<ScannerResult> ScanAsync(ScanContext context, CancellationToken cancellationToken);
}
