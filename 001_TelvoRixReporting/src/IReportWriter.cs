using TelvoRix.Core.Model;

namespace TelvoRix.Reporting;

/// <summary>Renders a scan result in one report format.</summary>
public interface IReportWriter
{
    /// <summary>The format name the registry resolves, e.g. <c>sarif</c>.</summary>
    string Format { get; }

    /// <summary>The file extension, with its leading dot.</summary>
    string Extension { get; }

    /// <summary><see langword="true" /> when the report is meant for tools rather than people.</summary>
    bool IsMachineReadable { get; }

    /// <summary>The artifact's file name for <paramref name="baseName" />.</summary>
    string FileName(string baseName);

    /// <summary>Writes the report for <paramref name="result" /> to <paramref name="stream" />, which stays open.</summary>
    Task WriteAsync(ScanResult result, ReportOptions options, Stream stream, CancellationToken cancellationToken);
}
