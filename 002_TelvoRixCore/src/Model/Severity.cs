namespace TelvoRix.Core.Model;

/// <summary>How serious a finding is; the order matters (CountAtOrAbove, Max, the policy gate).</summary>
public enum Severity
{
    Info,
    Low,
    Medium,
    High,
    Critical,
}

/// <summary>How sure the producing rule is; RiskScore relies on this order.</summary>
public enum Confidence
{
    Low,
    Medium,
    High,
}

public enum FindingCategory
{
    Sast,
    Secrets,
    Dependency,
    License,
    Iac,
    Configuration,
}

public enum DiagnosticSeverity
{
    Info,
    Warning,
    Error,
}
