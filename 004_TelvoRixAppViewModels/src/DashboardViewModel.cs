using System.Collections.ObjectModel;
using System.Globalization;
using TelvoRix.App.Infrastructure;
using TelvoRix.App.Localization;
using TelvoRix.Core.Model;

namespace TelvoRix.App.ViewModels;

/// <summary>
/// Severity counters and scan statistics for the main window.
/// </summary>
public sealed class DashboardViewModel : ObservableObject
{
    private bool _hasResult;
    private int _total;
    private int _critical;
    private int _high;
    private int _medium;
    private int _low;
    private int _files;
    private int _filesInScope;
    private int _filesExcluded;
    private int _filesSkipped;
    private bool _filesExcludedApproximate;
    private double _seconds;
    private string _languages = string.Empty;

    /// <summary>Whether a result has been loaded.</summary>
    public bool HasResult => _hasResult;

    /// <summary>Whether the empty state is shown.</summary>
    public bool IsEmpty => !_hasResult;

    /// <summary>Total.</summary>
    public string TotalText => _total.ToString(CultureInfo.CurrentCulture);

    /// <summary>Critical.</summary>
    public string CriticalText => _critical.ToString(CultureInfo.CurrentCulture);

    /// <summary>High.</summary>
    public string HighText => _high.ToString(CultureInfo.CurrentCulture);

    /// <summary>Medium.</summary>
    public string MediumText => _medium.ToString(CultureInfo.CurrentCulture);

    /// <summary>Low.</summary>
    public string LowText => _low.ToString(CultureInfo.CurrentCulture);

    /// <summary>Files.</summary>
    public string FilesText => _files.ToString(CultureInfo.CurrentCulture);

    /// <summary>What the scan covered: the files in scope, the ones its ignore list left out, and the ones it could not finish. A separate wording is used when the excluded count is only approximate.</summary>
    public string ScopeText => _filesExcludedApproximate
        ? Strings.Format("Dashboard.ScopeApproximate", _filesInScope.ToString("N0", CultureInfo.CurrentCulture), _filesExcluded.ToString("N0", CultureInfo.CurrentCulture), _filesSkipped.ToString("N0", CultureInfo.CurrentCulture))
        : Strings.Format("Dashboard.Scope", _filesInScope.ToString("N0", CultureInfo.CurrentCulture), _filesExcluded.ToString("N0", CultureInfo.CurrentCulture), _filesSkipped.ToString("N0", CultureInfo.CurrentCulture));

    /// <summary>Whether the card has anything to add to the file count: an ignore list that left files out, or files the scan could not finish. A clean run over the whole tree hides it.</summary>
    public bool HasScope => _filesExcluded > 0 || _filesSkipped > 0;

    /// <summary>Duration.</summary>
    public string DurationText
    {
        get
        {
            // Under a minute the value keeps one decimal place, e.g. 42.35 reads as "42.4s". From
            // 60 seconds it switches to minutes and seconds, e.g. 125 reads as "2:05", and from an
            // hour to hours, minutes and seconds, e.g. 3725 reads as "1:02:05".
            TimeSpan span = TimeSpan.FromSeconds(_seconds);
            return _seconds < 60
                ? string.Create(CultureInfo.CurrentCulture, $"{_seconds:0.0}s")
                : _seconds < 3600
                    ? span.ToString(@"m\:ss", CultureInfo.CurrentCulture)
                    : string.Create(CultureInfo.CurrentCulture, $"{(int)span.TotalHours}:{span:mm}:{span:ss}");
        }
    }

    /// <summary>Languages line, e.g. "C# 12  Python 3".</summary>
    public string LanguagesText => _languages;

    /// <summary>Dashboard.Languages.</summary>
    public string LanguagesLabel => Strings.Get("Dashboard.Languages");

    /// <summary>Whether the scan reported any languages.</summary>
    public bool HasLanguages => !string.IsNullOrEmpty(_languages);

    /// <summary>Dashboard.Empty.</summary>
    public string EmptyTitle => Strings.Get("Dashboard.Empty");

    /// <summary>Dashboard.EmptyHint.</summary>
    public string EmptyHint => Strings.Get("Dashboard.EmptyHint");

    /// <summary>Nav.Dashboard.</summary>
    public string Title => Strings.Get("Nav.Dashboard");

    /// <summary>Dashboard.Critical.</summary>
    public string CriticalLabel => Strings.Get("Dashboard.Critical");

    /// <summary>Dashboard.High.</summary>
    public string HighLabel => Strings.Get("Dashboard.High");

    /// <summary>Dashboard.Medium.</summary>
    public string MediumLabel => Strings.Get("Dashboard.Medium");

    /// <summary>Dashboard.Low.</summary>
    public string LowLabel => Strings.Get("Dashboard.Low");

    /// <summary>Dashboard.Total.</summary>
    public string TotalLabel => Strings.Get("Dashboard.Total");

    /// <summary>Dashboard.Files.</summary>
    public string FilesLabel => Strings.Get("Dashboard.Files");

    /// <summary>Dashboard.Duration.</summary>
    public string DurationLabel => Strings.Get("Dashboard.Duration");

    /// <summary>Dashboard.TopRules.</summary>
    public string TopRulesLabel => Strings.Get("Dashboard.TopRules");

    /// <summary>
    /// Top rule groups.
    /// </summary>
    public ObservableCollection<TopRuleRow> TopRules { get; } = [];

    /// <summary>Loads.</summary>
    public void Load(ScanResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        ScanStatistics statistics = result.Statistics;
        _hasResult = true;
        // The total comes from the findings list, while the four severity counters come from the
        // statistics map. The two can therefore disagree, for example when Info findings exist,
        // because they have no counter here.
        _total = result.Findings.Count;
        // A severity missing from the map counts as zero.
        _critical = statistics.FindingsBySeverity.GetValueOrDefault(Severity.Critical);
        _high = statistics.FindingsBySeverity.GetValueOrDefault(Severity.High);
        _medium = statistics.FindingsBySeverity.GetValueOrDefault(Severity.Medium);
        _low = statistics.FindingsBySeverity.GetValueOrDefault(Severity.Low);
        _files = statistics.FilesScanned;
        _filesInScope = statistics.FilesDiscovered;
        _filesExcluded = statistics.FilesExcluded;
        _filesSkipped = statistics.FilesSkipped;
        _filesExcludedApproximate = statistics.FilesExcludedIsApproximate;
        _seconds = statistics.Duration.TotalSeconds;
        // Only the six languages with the most files are shown, highest count first. Ties are
        // broken by ordinal key order so the line stays stable between loads. Each entry is
        // separated by two spaces, e.g. "C# 12  Python 3".
        _languages = string.Join(
            "  ",
            statistics.FilesByLanguage
                .OrderByDescending(pair => pair.Value)
                .ThenBy(pair => pair.Key, StringComparer.Ordinal)
                .Take(6)
                .Select(pair => string.Create(CultureInfo.InvariantCulture, $"{DisplayLanguage(pair.Key)} {pair.Value}")));

        // The list is cleared first so a second load replaces the rows rather than appending to
        // them.
        TopRules.Clear();
        // Lists the eight rules with the most findings. Rules with equal counts are sorted by
        // ordinal rule id, and grouping is case-sensitive, so "ABC" and "abc" count as separate
        // rules.
        foreach (IGrouping<string, Finding> group in result.Findings
            .GroupBy(finding => finding.RuleId, StringComparer.Ordinal)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key, StringComparer.Ordinal)
            .Take(8))
        {
            // The row shows the highest severity among the rule's findings, so this relies on the
            // Severity enum ordering its values from least to most severe.
            TopRules.Add(new TopRuleRow(group.Key, group.Count(), group.Max(finding => finding.Severity)));
        }

        // Load writes the backing fields directly, so every bound property, the derived text ones
        // included, must be raised again here.
        OnAllPropertiesChanged();
    }

    /// <summary>
    /// Re-fires all property change notifications.
    /// </summary>
    public void RefreshLocalization()
    {
        // Labels read the current culture's strings on every get, so one full notification is
        // enough to relabel the view after a language change.
        OnAllPropertiesChanged();
    }

    /// <summary>
    /// Display names for the language identifiers the scanners report, for those a plain capitalisation gets wrong or that should read as their usual spelling.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LanguageNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["c"] = "C",
        ["cpp"] = "C++",
        ["csharp"] = "C#",
        ["go"] = "Go",
        ["java"] = "Java",
        ["javascript"] = "JavaScript",
        ["typescript"] = "TypeScript",
        ["python"] = "Python",
        ["php"] = "PHP",
        ["ruby"] = "Ruby",
        ["rust"] = "Rust",
        ["swift"] = "Swift",
        ["kotlin"] = "Kotlin",
        ["shell"] = "Shell",
        ["powershell"] = "PowerShell",
        ["sql"] = "SQL",
        ["json"] = "JSON",
        ["yaml"] = "YAML",
        ["xml"] = "XML",
        ["html"] = "HTML",
        ["dockerfile"] = "Dockerfile",
        ["terraform"] = "Terraform",
        ["bicep"] = "Bicep",
    };

    private static string DisplayLanguage(string id)
    {
        // Known ids get their usual spelling, and the lookup ignores case. Any other id only gets
        // its first letter upper-cased, e.g. "elixir" becomes "Elixir". An empty id is returned
        // unchanged so indexing its first char cannot throw.
        return LanguageNames.TryGetValue(id, out string? name)
            ? name
            : string.IsNullOrEmpty(id)
                ? id
                : char.ToUpperInvariant(id[0]) + id[1..];
    }
}
