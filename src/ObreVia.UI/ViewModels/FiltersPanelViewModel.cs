/*
 * Drives a filter panel that keeps one filter per case attribute of the selected tenant, plus
 * profiles that choose which of those filters are shown. Changing the tenant unhooks and clears
 * the old filters and profiles on the UI dispatcher. It then builds new filters ordered by level
 * and then order, adds a catch-all profile and the tenant's own profiles, and re-raises the
 * derived properties. Profile selection and filter value changes reach the panel through
 * PropertyChanged handlers. Quick-search text waits 350 ms without further changes before the
 * unified search runs, and opening or closing the advanced section clears the other search mode.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ObreVia.UI.ViewModels;

public partial class FiltersPanelViewModel : ObservableObject, INotifyPropertyChanged
{
    [ObservableProperty]
    public TenantViewModel? selectedTenant;
    /// <summary>
    /// The profile whose attribute ids decide which filters FiltersView yields; when it is null,
    /// every filter is yielded.
    /// </summary>
    private FilterProfileViewModel? _selectedProfile;

    [ObservableProperty]
    private bool isAdvancedExpanded;

    [ObservableProperty]
    private string? primarySearchText;
    /// <summary>
    /// Cancelled and replaced on each text change, so only the delay for the latest text can reach
    /// the search.
    /// </summary>
    private CancellationTokenSource? _primaryDebounceCts;

    public ICommand? SearchCommand { get; set; }

    public ICommand? UnifiedSearchCommand { get; set; }

    /// <summary>
    /// Besides any binding, this decides on a tenant change whether the advanced section starts
    /// open.
    /// </summary>
    public bool HasSearchableCaseAttribute => Filters.Any(f => f.IsCaseLevel && f.IsStringValue);

    public bool HasActiveAdvancedFilters => Filters.Any(f => f.HasValue);

    [RelayCommand]
    private void ApplyPrimarySearch()
    {
        // Cancelling first stops a pending debounced search from running the same text again after
        // this immediate run.
        _primaryDebounceCts?.Cancel();
        UnifiedSearchCommand?.Execute(PrimarySearchText);
    }

    [RelayCommand]
    private void ClearPrimarySearch()
    {
        // Setting the property runs OnPrimarySearchTextChanged, so clearing also schedules a
        // debounced search with null.
        PrimarySearchText = null;
    }

    public IEnumerable<CaseAttributeFilterViewModel> FiltersView
    {
        get
        {
            if (_selectedProfile is not null)
            {
                // Filters come in the profile's id order; ids with no matching filter are skipped,
                // and a duplicate id yields the same filter twice.
                foreach (var attrId in _selectedProfile.AttributesIds)
                {
                    var item = Filters.FirstOrDefault(d => d.Attribute.Id == attrId);
                    if (item is not null)
                        yield return item;
                }
            }
            else
            {
                foreach (var filter in Filters)
                    yield return filter;
            }
        }
    }

    public ObservableCollection<FilterProfileViewModel> CaseProfileViews { get; } = new();

    public List<CaseAttributeFilterViewModel> Filters { get; } = [];

    public FiltersPanelViewModel(
        ICommand searchCommand,
        ICommand unifiedSearchCommand)
    {
        SearchCommand = searchCommand;
        UnifiedSearchCommand = unifiedSearchCommand;
    }

    private void OnFilterPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CaseAttributeFilterViewModel.HasValue))
        {
            OnPropertyChanged(nameof(HasActiveAdvancedFilters));
        }
    }

    private void OnCaseProfileViewPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FilterProfileViewModel.IsSelected))
        {
            // Only a profile becoming selected is handled; deselection events are ignored, and the
            // newly selected profile's own event replaces _selectedProfile.
            var viewModel = sender as FilterProfileViewModel;
            if (viewModel is not null && viewModel.IsSelected)
            {
                _selectedProfile = viewModel;
                OnPropertyChanged(nameof(FiltersView));
            }
        }
    }

    partial void OnSelectedTenantChanged(TenantViewModel? value)
    {
        // Invoke runs synchronously on the UI thread, so the collections are rebuilt completely
        // before this call returns.
        Application.Current.Dispatcher.Invoke(() =>
        {
            foreach (var viewModel in CaseProfileViews)
            {
                // Handlers are removed before clearing, so the dropped view models no longer call
                // back into this panel.
                viewModel.PropertyChanged -= OnCaseProfileViewPropertyChanged;
            }

            foreach (var item in Filters)
            {
                item.PropertyChanged -= OnFilterPropertyChanged;
            }

            Filters.Clear();
            // The old filters' values go with them, and new filters start empty.
            OnPropertyChanged(nameof(HasActiveAdvancedFilters));
            CaseProfileViews.Clear();
            _selectedProfile = null;
            PrimarySearchText = null;

            if (value is null)
                return;

            foreach (var caseAttributeModel in value.CaseAttributeModels.OrderBy(d => d.Level).ThenBy(d => d.Order))
            {
                CaseAttributeFilterViewModel item = new(caseAttributeModel)
                {
                    SearchCommand = SearchCommand
                };
                item.PropertyChanged += OnFilterPropertyChanged;
                Filters.Add(item);
            }

            // The catch-all profile lists every filter in build order and starts selected, unless
            // the tenant's saved profile matches one of the profiles added below.
            var all = new FilterProfileViewModel()
            {
                AttributesIds = Filters.Select(x => x.Attribute.Id!.Value).ToList(),
                Name = "Show all attributes",
                Id = Guid.Empty,
                Order = -100,
                IsSelected = true
            };
            _selectedProfile = all;
            CaseProfileViews.Add(all);

            var selectedTenantCaseProfile = value.SelectedFilterProfile;
            if ((value.FiltersProfilesViewModels?.Count ?? 0) > 0)
            {
                foreach (var caseProfileView in value.FiltersProfilesViewModels!.OrderBy(d => d.Order))
                {
                    CaseProfileViews.Add(caseProfileView); 
                    // The saved selection is compared as text with the Guid's default format, for
                    // example lowercase with hyphens, and the comparison is case-sensitive.
                    if (caseProfileView.Id.ToString().Equals(selectedTenantCaseProfile))
                    {
                        caseProfileView.IsSelected = true;
                        all.IsSelected = false;
                        _selectedProfile = caseProfileView;
                    }
                    else
                    {
                        caseProfileView.IsSelected = false;
                    }
                    // Hooked only after IsSelected is set above, so these initial assignments
                    // don't go through the selection handler.
                    caseProfileView.PropertyChanged += OnCaseProfileViewPropertyChanged;
                }
            }

            all.PropertyChanged += OnCaseProfileViewPropertyChanged;

            OnPropertyChanged(nameof(HasSearchableCaseAttribute));
            OnPropertyChanged(nameof(FiltersView));
            // The advanced section opens when no case-level string filter exists; the change runs
            // OnIsAdvancedExpandedChanged.
            IsAdvancedExpanded = !HasSearchableCaseAttribute;
        });
    }

    partial void OnIsAdvancedExpandedChanged(bool value)
    {
        if (value)
        {
            // Schnellsuche und erweiterte Filter nie gleichzeitig aktiv
            if (!string.IsNullOrEmpty(PrimarySearchText))
            {
                PrimarySearchText = null;
            }
        }

        else
        { 
            var applied = false;
            foreach (var filter in Filters)
            {
                if (filter.HasValue)
                {
                    filter.ClearCommand.Execute(null);
                    // Each cleared filter is marked applied, and a single search afterwards
                    // reloads with the filters empty, rather than one search per filter.
                    filter.SetApplied();
                    applied = true;
                }
            }

            // Falls Filter gelöscht wurden -> Neu laden
            if (applied)
                SearchCommand?.Execute(null);
        }
    }

    partial void OnPrimarySearchTextChanged(string? value)
    {
        _primaryDebounceCts?.Cancel();
        _primaryDebounceCts = new CancellationTokenSource();
        var token = _primaryDebounceCts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                // Example: typing "a" and then "ab" quickly cancels the delay for "a", whose
                // exception is swallowed; only "ab" searches, 350 ms after the last change.
                await Task.Delay(350, token);
                if (!token.IsCancellationRequested)
                {
                    // The command runs on the UI dispatcher rather than on the thread-pool thread
                    // that waited.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        UnifiedSearchCommand?.Execute(value);
                    });
                }
            }
            catch (TaskCanceledException) { }
        });
    }
}
