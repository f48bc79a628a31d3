using System;

namespace TelvoRix.Core.Model;

public sealed record ScanDiagnostic(DiagnosticSeverity Severity, string Code, string Message, string? File = null, Int32? Line = null)
{
    /// <summary>
    /// The Info, Warning and Error factories differ only in the severity they pass on; File and
    /// Line stay null when no location is given.
    /// </summary>
    public static ScanDiagnostic Info(String code, String message, String? file = null, Int32? line = null) => new(DiagnosticSeverity.Info, code, message, file, line);
    public static ScanDiagnostic Warning(String code, String message, String? file = null, Int32? line = null) => new(DiagnosticSeverity.Warning, code, message, file, line);
    public static ScanDiagnostic Error(String code, String message, String? file = null, Int32? line = null) => new(DiagnosticSeverity.Error, code, message, file, line);
}
