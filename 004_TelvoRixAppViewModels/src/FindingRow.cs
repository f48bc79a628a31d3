using System.Globalization;
using TelvoRix.App.Localization;
using TelvoRix.Core.Model;

namespace TelvoRix.App.ViewModels;

/// <summary>
/// One finding in the table: the domain finding with display values already resolved, so binding cells stay trivial.
/// </summary>
public sealed class FindingRow
{
    /// <summary>
    /// Initializes a new instance of the <see cref="FindingRow"/> class.
    /// </summary>
    /// <param name="finding">Finding.</param>
    public FindingRow(Finding finding)
    {
        ArgumentNullException.ThrowIfNull(finding);
        Finding = finding;
    }

    /// <summary>
    /// The underlying domain finding, used by the detail pane and exports.
    /// </summary>
    public Finding Finding { get; }

    /// <summary>Rule identifier.</summary>
    public string RuleId => Finding.RuleId;

    /// <summary>Title.</summary>
    public string Title => Finding.Title;

    /// <summary>Severity.</summary>
    public Severity Severity => Finding.Severity;

    /// <summary>Severity label.</summary>
    public string SeverityLabel => Strings.Get(
        "Severity." + Capitalize(Finding.Severity.ToWire()));

    /// <summary>Category label.</summary>
    public string CategoryLabel => Strings.Get(
        "Category." + Capitalize(Finding.Category.ToWire()));

    /// <summary>Confidence label.</summary>
    public string ConfidenceLabel => Strings.Get(
        "Severity." + Capitalize(Finding.Confidence.ToWire()));

    /// <summary>File.</summary>
    public string File => Finding.Location.File;

    /// <summary>File:line, as shown in tables.</summary>
    public string LocationText => string.Create(
        CultureInfo.InvariantCulture,
        $"{Finding.Location.File}:{Finding.Location.StartLine}");

    /// <summary>Line.</summary>
    public string LineText => Finding.Location.StartLine.ToString(CultureInfo.InvariantCulture);

    /// <summary>Message.</summary>
    public string Message => Finding.Message;

    /// <summary>Snippet.</summary>
    public string Snippet => Finding.Snippet ?? string.Empty;

    /// <summary>Whether any meaningful value.</summary>
    public bool HasSnippet => !string.IsNullOrWhiteSpace(Finding.Snippet);

    /// <summary>Remediation.</summary>
    public string Remediation => Finding.Remediation ?? string.Empty;

    /// <summary>Whether any meaningful value.</summary>
    public bool HasRemediation => !string.IsNullOrWhiteSpace(Finding.Remediation);

    /// <summary>Cwe text.</summary>
    public string CweText => Finding.Cwe.Count == 0
        ? string.Empty
        : string.Join(", ", Finding.Cwe);

    /// <summary>Whether any meaningful value.</summary>
    public bool HasCwe => Finding.Cwe.Count > 0;

    /// <summary>Owasp text.</summary>
    public string OwaspText => Finding.Owasp.Count == 0
        ? string.Empty
        : string.Join(", ", Finding.Owasp);

    /// <summary>Whether any meaningful value.</summary>
    public bool HasOwasp => Finding.Owasp.Count > 0;

    /// <summary>Risk text.</summary>
    public string RiskText => Finding.RiskScore.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>Returns a string that represents the current object.</summary>
    /// <returns>A string that represents the current object.</returns>
    public override string ToString() => string.Create(
        CultureInfo.CurrentCulture,
        $"{SeverityLabel} · {RuleId} · {Title} · {LocationText}");

    /// <summary>Matches.</summary>
    /// <param name="query">The query terms.</param>
    /// <param name="severity">Severity.</param>
    /// <param name="category">Category.</param>
    /// <returns>The matching value.</returns>
    public bool Matches(string query, Severity? severity, FindingCategory? category)
    {
        // The filters combine with AND. A null severity or category means "any" and rejects
        // nothing.
        if (severity is { } requiredSeverity && Finding.Severity != requiredSeverity)
        {
            return false;
        }

        if (category is { } requiredCategory && Finding.Category != requiredCategory)
        {
            return false;
        }

        // A blank or whitespace-only query matches everything, once the severity and category
        // checks have passed.
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        // The whole trimmed query is matched as one substring, not split into words. It is matched
        // case-insensitively against the rule id, title, file path and message, so "sql inj" only
        // matches that exact run of text.
        string needle = query.Trim();
        return Finding.RuleId.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || Finding.Title.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || Finding.Location.File.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || Finding.Message.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }

    private static string Capitalize(string value)
    {
        // Resource keys are built from the wire names, e.g. "critical" becomes
        // "Severity.Critical". Only the first letter changes, so the wire value must otherwise
        // match the key's casing.
        return string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value[1..];
    }
}
