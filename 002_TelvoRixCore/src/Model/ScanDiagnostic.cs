/*
 * Holds one diagnostic as an immutable record of severity, code, message and an optional file and
 * line.
 */
using System;

namespace TelvoRix.Core.Model;

public sealed record ScanDiagnostic(DiagnosticSeverity Severity, string Code, string Message, string? File = null, int? Line = null)
{
    /// <summary>
    /// Each of the three factories fixes the severity and passes the other four values through
    /// unchanged, so file and line stay null unless given.
    /// </summary>
    public static ScanDiagnostic Info(string code, string message, string? file = null, int? line = null) => new(DiagnosticSeverity.Info, code, message, file, line);
    public static ScanDiagnostic Warning(string code, string message, string? file = null, int? line = null) => new(DiagnosticSeverity.Warning, code, message, file, line);
    public static ScanDiagnostic Error(string code, string message, string? file = null, int? line = null) => new(DiagnosticSeverity.Error, code, message, file, line);
}
