using TelvoRix.Core.Model;

namespace TelvoRix.App.ViewModels;

/// <summary>
/// One rule on the dashboard: its finding count and the highest severity among them.
/// </summary>
public sealed record TopRuleRow(string RuleId, int Count, Severity Severity);
