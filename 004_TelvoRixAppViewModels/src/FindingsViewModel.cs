/*
 * Wraps each scan finding in a row and keeps a filtered subset of those rows in step with a search
 * text, a severity index and a category index. Load, ClearFilters and the three filter setters all
 * end in ApplyFilter. ApplyFilter rebuilds Visible from Items, moves the selection when the
 * current row drops out, and raises the count and empty-state notifications. Each index picks an
 * entry from a static array whose order matches an option list built from localized strings, so a
 * combo box position maps straight to a filter value. RefreshLocalization rebuilds those option
 * lists and re-raises every property.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using TelvoRix.App.Infrastructure;
using TelvoRix.App.Localization;
using TelvoRix.Core.Model;

namespace TelvoRix.App.ViewModels;

/// <summary>
/// Filterable finding list with a search box and a detail pane.
/// </summary>
public sealed class FindingsViewModel : ObservableObject
{
    /// <summary>
    /// Index 0 is null, meaning no severity filter. The order must stay aligned with
    /// BuildSeverityOptions, because SeverityIndex selects from both by the same position.
    /// </summary>
    private static readonly Severity?[] Severities =
        [null, Severity.Critical, Severity.High, Severity.Medium, Severity.Low, Severity.Info];

    /// <summary>
    /// Same layout as Severities: null at index 0 means any category, and each position must match
    /// BuildCategoryOptions.
    /// </summary>
    private static readonly FindingCategory?[] Categories =
    [
        null,
        FindingCategory.Sast,
        FindingCategory.Secrets,
        FindingCategory.Dependency,
        FindingCategory.License,
        FindingCategory.Iac,
        FindingCategory.Configuration,
    ];

    /// <summary>
    /// Both indexes stay within their arrays because the setters clamp and ClearFilters resets them
    /// to 0, so CurrentSeverity and CurrentCategory never index out of range.
    /// </summary>
    private int _severityIndex;
    private int _categoryIndex;
    private FindingRow? _selected;
    private string _searchText = string.Empty;

    /// <summary>
    /// Initializes a new instance of the <see cref="FindingsViewModel"/> class.
    /// </summary>
    public FindingsViewModel()
    {
        ClearFiltersCommand = new RelayCommand(ClearFilters);
    }

    /// <summary>
    /// Every finding loaded from the scan.
    /// </summary>
    public ObservableCollection<FindingRow> Items { get; } = [];

    /// <summary>
    /// Findings passing the current filters.
    /// </summary>
    public ObservableCollection<FindingRow> Visible { get; } = [];

    /// <summary>Free-text search query.</summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            // A null from the binding is stored as an empty string, which the filter treats as no
            // query. The list is only refiltered when SetProperty reports a change.
            if (SetProperty(ref _searchText, value ?? string.Empty))
            {
                ApplyFilter();
            }
        }
    }

    /// <summary>Severity.</summary>
    public int SeverityIndex
    {
        get => _severityIndex;
        set
        {
            // Out-of-range input is clamped before it is stored, e.g. 9 becomes 5 (Info) and -1
            // becomes 0 (all severities).
            if (SetProperty(ref _severityIndex, Math.Clamp(value, 0, Severities.Length - 1)))
            {
                ApplyFilter();
            }
        }
    }

    /// <summary>Category.</summary>
    public int CategoryIndex
    {
        get => _categoryIndex;
        set
        {
            // Clamped to 0..6, so a value of 7 selects Configuration instead of throwing.
            if (SetProperty(ref _categoryIndex, Math.Clamp(value, 0, Categories.Length - 1)))
            {
                ApplyFilter();
            }
        }
    }

    /// <summary>Selected.</summary>
    public FindingRow? Selected
    {
        get => _selected;
        set
        {
            // HasSelection and NoSelection are computed from _selected, so they are raised here by
            // hand whenever the selection actually changes.
            if (SetProperty(ref _selected, value))
            {
                OnPropertyChanged(nameof(HasSelection));
                OnPropertyChanged(nameof(NoSelection));
            }
        }
    }

    /// <summary>Whether any meaningful value.</summary>
    public bool HasSelection => _selected is not null;

    /// <summary>Whether any meaningful value.</summary>
    public bool NoSelection => _selected is null;

    /// <summary>Count text.</summary>
    public string CountText => Strings.Format(
        "Findings.Count",
        Visible.Count.ToString(CultureInfo.CurrentCulture),
        Items.Count.ToString(CultureInfo.CurrentCulture));

    /// <summary>Whether the empty state is shown.</summary>
    public bool IsEmpty => Items.Count == 0;

    /// <summary>Whether any meaningful value.</summary>
    public bool HasFindings => Items.Count > 0;

    /// <summary>Whether no findings.</summary>
    public bool HasNoMatches => Items.Count > 0 && Visible.Count == 0;

    /// <summary>Empty title.</summary>
    public string EmptyTitle => Strings.Get(IsEmpty ? "Findings.NoneClean" : "Findings.None");

    /// <summary>No matches title.</summary>
    public string NoMatchesTitle => Strings.Get("Findings.None");

    /// <summary>Clear filters label.</summary>
    public string ClearFiltersLabel => Strings.Get("Findings.ClearFilters");

    /// <summary>Clear filters command.</summary>
    public RelayCommand ClearFiltersCommand { get; }

    /// <summary>Nav.Findings.</summary>
    public string Title => Strings.Get("Nav.Findings");

    /// <summary>Findings.Search.</summary>
    public string SearchLabel => Strings.Get("Findings.Search");

    /// <summary>Findings.Severity.</summary>
    public string SeverityLabel => Strings.Get("Findings.Severity");

    /// <summary>Findings.Category.</summary>
    public string CategoryLabel => Strings.Get("Findings.Category");

    /// <summary>Findings.Severity.</summary>
    public string HeaderSeverity => Strings.Get("Findings.Severity");

    /// <summary>Findings.Rule.</summary>
    public string HeaderRule => Strings.Get("Findings.Rule");

    /// <summary>Findings.Title.</summary>
    public string HeaderTitle => Strings.Get("Findings.Title");

    /// <summary>Findings.Location.</summary>
    public string HeaderLocation => Strings.Get("Findings.Location");

    /// <summary>Findings.Select.</summary>
    public string SelectHint => Strings.Get("Findings.Select");

    /// <summary>Findings.Assessment.</summary>
    public string AssessmentLabel => Strings.Get("Findings.Assessment");

    /// <summary>Findings.Rule.</summary>
    public string RuleLabel => Strings.Get("Findings.Rule");

    /// <summary>Findings.Location.</summary>
    public string LocationLabel => Strings.Get("Findings.Location");

    /// <summary>Findings.Evidence.</summary>
    public string EvidenceLabel => Strings.Get("Findings.Evidence");

    /// <summary>Findings.Remediation.</summary>
    public string RemediationLabel => Strings.Get("Findings.Remediation");

    /// <summary>
    /// The "All/All" filter options.
    /// </summary>
    public IReadOnlyList<string> SeverityOptions { get; private set; } = BuildSeverityOptions();

    /// <summary>Category options.</summary>
    public IReadOnlyList<string> CategoryOptions { get; private set; } = BuildCategoryOptions();

    private Severity? CurrentSeverity => Severities[_severityIndex];

    private FindingCategory? CurrentCategory => Categories[_categoryIndex];

    /// <summary>Loads.</summary>
    /// <param name="findings">Findings.</param>
    public void Load(IReadOnlyList<Finding> findings)
    {
        ArgumentNullException.ThrowIfNull(findings);

        // Rows are rebuilt from scratch, so a second Load replaces the previous scan rather than
        // adding to it. The current filters stay in force and are applied to the new rows.
        Items.Clear();
        foreach (Finding finding in findings)
        {
            Items.Add(new FindingRow(finding));
        }

        ApplyFilter();
        // After a load, the first visible row is selected, or nothing when no row passes the
        // filters, whatever ApplyFilter chose.
        Selected = Visible.Count > 0 ? Visible[0] : null;
    }

    /// <summary>
    /// Clears every filter.
    /// </summary>
    public void ClearFilters()
    {
        // The fields are written directly instead of through the setters, so the list is filtered
        // once rather than up to three times. The notifications that follow tell bindings the
        // values changed.
        _searchText = string.Empty;
        _severityIndex = 0;
        _categoryIndex = 0;

        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(SeverityIndex));
        OnPropertyChanged(nameof(CategoryIndex));

        ApplyFilter();
    }

    /// <summary>
    /// Re-fires all property change notifications.
    /// </summary>
    public void RefreshLocalization()
    {
        // The option lists hold strings resolved when they were built, so they are rebuilt in the
        // new language before the all-properties notification makes bindings read them again.
        SeverityOptions = BuildSeverityOptions();
        CategoryOptions = BuildCategoryOptions();

        OnAllPropertiesChanged();
    }

    private void ApplyFilter()
    {
        Severity? severity = CurrentSeverity;
        FindingCategory? category = CurrentCategory;
        string query = _searchText;

        // Visible is cleared and refilled in Items order, so matching rows keep their load order.
        Visible.Clear();
        foreach (FindingRow row in Items)
        {
            if (row.Matches(query, severity, category))
            {
                Visible.Add(row);
            }
        }

        // With nothing selected, the first match is picked. A selection that no longer passes the
        // filter moves to the first match, or to null when nothing matches. A selection that still
        // passes is kept.
        if (Selected is null)
        {
            if (Visible.Count > 0)
            {
                Selected = Visible[0];
            }
        }
        else if (!Visible.Contains(Selected))
        {
            Selected = Visible.Count > 0 ? Visible[0] : null;
        }

        // These properties depend on the counts of Items and Visible, which change here without
        // notifications of their own.
        RaiseCounters();
    }

    private void RaiseCounters()
    {
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasFindings));
        OnPropertyChanged(nameof(HasNoMatches));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(NoMatchesTitle));
    }

    /// <summary>
    /// Labels are listed in the same order as Severities. Reordering one without the other would
    /// make a chosen label filter a different severity.
    /// </summary>
    private static IReadOnlyList<string> BuildSeverityOptions()
    {
        return
        [
            Strings.Get("Findings.All"),
            Strings.Get("Severity.Critical"),
            Strings.Get("Severity.High"),
            Strings.Get("Severity.Medium"),
            Strings.Get("Severity.Low"),
            Strings.Get("Severity.Info"),
        ];
    }

    /// <summary>
    /// Labels must stay in the same order as Categories, with the "All" entry first to match the
    /// null filter.
    /// </summary>
    private static IReadOnlyList<string> BuildCategoryOptions()
    {
        return
        [
            Strings.Get("Findings.All"),
            Strings.Get("Category.Sast"),
            Strings.Get("Category.Secrets"),
            Strings.Get("Category.Dependency"),
            Strings.Get("Category.License"),
            Strings.Get("Category.Iac"),
            Strings.Get("Category.Configuration"),
        ];
    }
}
