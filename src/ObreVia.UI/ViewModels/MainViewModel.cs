/*
 * Lists one tenant's folders and documents, page by page, and drives navigation, selection,
 * viewing and queued transfers for the main window. InitAsync loads tenants and saved user
 * settings. Picking a tenant runs SearchCommand, and every listing path then goes through
 * LoadFolderPageAsync, which resets or extends Documents and keeps the ParentFolders breadcrumb.
 * UnifiedSearchAsync instead sends one request per case-level attribute and merges the results
 * into a single page. Loads are cancelled through linked tokens built from a window-wide source, a
 * per-tenant source that is replaced on each new search or tenant, and the command's own token.
 * Bound collections and flags are changed through the application dispatcher, and separate back
 * and forward stacks record folder history.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObreVia.Core;
using ObreVia.Core.API;
using ObreVia.Core.API.Models.Interfaces;
using ObreVia.Core.DocumentTasks;
using ObreVia.UI.Helpers;
using ObreVia.UI.ViewModels.FileTasks;
using ObreVia.UI.ViewModels.Media;
using ObreVia.UI.Views;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ObreVia.UI.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Rows requested per page, and also the end-of-list test: a page returning fewer rows than
        /// this marks the last page.
        /// </summary>
        private const int PageSize = 50;
        /// <summary>
        /// Zero-based index of the last page loaded; the next Skip is this times PageSize, so the
        /// third page (index 2) skips 100 rows.
        /// </summary>
        private int _currentPage;
        /// <summary>
        /// Stops LoadMoreIfNeededAsync once set, either by a short page or by a unified search,
        /// whose merged results form one page.
        /// </summary>
        private bool _isLastPage;
        // Whether page 0 came from the search endpoint, so each next page comes from the same one.
        private bool _isSearchPaging;
        /// <summary>
        /// Created on first download and kept for later calls.
        /// </summary>
        private System.Windows.Forms.FolderBrowserDialog _folderBrowserDialog;
        /// <summary>
        /// Created on first file upload by GetUploadDialog and kept for later calls.
        /// </summary>
        private CommonOpenFileDialog _openFilesDialog;
        /// <summary>
        /// Created on first folder upload by GetUploadDialog and kept for later calls.
        /// </summary>
        private CommonOpenFileDialog _openFoldersDialog;
        #region Public properties

        [ObservableProperty]
        private DocumentViewModel? _currentFolder;
        private readonly ApiClient _api;

        /// <summary>
        /// Returns the login the API client last used.
        /// </summary>
        public string UserEmail => _api.LastLogin;
        [ObservableProperty]
        private TenantViewModel? selectedTenant;
        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private bool canUpload;

        /// <summary>
        /// True when a folder is listed and no content-level filter applies; it also decides
        /// whether the "[..]" row is added.
        /// </summary>
        [ObservableProperty]
        private bool showNavigation;
        /// <summary>
        /// True when an applied filter is not case-level; it hides navigation, because the results
        /// no longer belong to one folder.
        /// </summary>
        [ObservableProperty]
        private bool anyContentLevelFilter;
        /// <summary>
        /// Cancelled when the API raises LoginRequired, which stops every load linked to it;
        /// InitAsync replaces it once it is cancelled.
        /// </summary>
        private CancellationTokenSource _mainWindowTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Cancelled and replaced when the tenant changes or a unified or home search starts, so
        /// loads from the previous listing stop.
        /// </summary>
        private CancellationTokenSource _currentTenantTokenSource = new CancellationTokenSource();
        #endregion
        #region Public Collections

        public ObservableCollection<TenantViewModel> Tenants { get; } = new();
        public ObservableCollection<DocumentViewModel> Documents { get; } = new();
        /// <summary>
        /// Breadcrumb of folders above CurrentFolder; the last item is the direct parent used by
        /// NavigateBackAsync.
        /// </summary>
        public ObservableCollection<DocumentViewModel> ParentFolders { get; } = new();

        #endregion
        #region Filters panel

        /// <summary>
        /// Receives the generated search commands in the constructor, so the panel's UI can start
        /// searches.
        /// </summary>
        public FiltersPanelViewModel FiltersPanel { get; set; }
        /// <summary>
        /// Shared request holding the tenant, start folder, attribute filters and Skip/Top; kept
        /// between calls so later pages reuse the filters that loaded page 0.
        /// </summary>
        private Core.API.Models.Requests.SearchDocumentsRequest _searchDocumentsRequest { get; set; } = new();
        #endregion
        #region History

        /// <summary>
        /// Folders left by forward navigation; a null entry stands for the root listing.
        /// </summary>
        private readonly Stack<DocumentViewModel> _backStack = new();
        /// <summary>
        /// Folders left by history-back navigation; cleared whenever a new navigation pushes
        /// history.
        /// </summary>
        private readonly Stack<DocumentViewModel> _forwardStack = new();
        /// <summary>
        /// True only while a history back or forward load is awaited; during that time
        /// NavigateToFolderAsync, NavigateBackAsync and NavigateHomeAsync skip pushing history.
        /// </summary>
        private bool _isHistoryNav;

        [ObservableProperty]
        private bool canGoBackHistory;

        [ObservableProperty]
        private bool canGoForwardHistory;

        /// <summary>
        /// Records the folder being left (null for the root) and drops the forward stack, because a
        /// new navigation starts a new branch.
        /// </summary>
        private void PushHistory(DocumentViewModel? prev)
        {
            _backStack.Push(prev);
            _forwardStack.Clear();
            UpdateHistoryFlags();
        }
        /// <summary>
        /// Runs on the dispatcher because both flags are bound to the UI.
        /// </summary>
        private void UpdateHistoryFlags()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                CanGoBackHistory = _backStack.Count > 0;
                CanGoForwardHistory = _forwardStack.Count > 0;
            });
        }
        /// <summary>
        /// Called on tenant change, so back and forward can't return to folders of the previous
        /// tenant.
        /// </summary>
        private void ClearHistory()
        {
            _backStack.Clear();
            _forwardStack.Clear();
            UpdateHistoryFlags();
        }
        #endregion
        #region Background Uploads & Downloads

        public TasksListViewModel TasksList { get; set; } = new TasksListViewModel();
        #endregion
        #region Selection Support

        [ObservableProperty]
        private bool isAnySelected;

        [ObservableProperty]
        private bool canView = false;

        private bool? _areAllDocumentsSelected;
        /// <summary>
        /// Three-state select-all: true, false, or null for a mixed selection.
        /// ReevaluateSelectAllCheckbox also assigns it to mirror the rows.
        /// </summary>
        public bool? AreAllDocumentsSelected
        {
            get => _areAllDocumentsSelected;
            set
            {
                // SetProperty returns false when the value is unchanged, and null passes the first
                // test but not HasValue, so rows are only touched when the value changes to true
                // or false.
                if (SetProperty(ref _areAllDocumentsSelected, value) && value.HasValue)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        foreach (var doc in Documents)
                        {
                            // Setting true selects only downloadable rows and never the "[..]"
                            // row; setting false clears every row.
                            doc.IsSelectedRow = value.Value && doc.CanDownload && !doc.IsGoBackRow;
                        }
                    });
                }
            }
        }
        #endregion
        #region Helpers

        public ImageViewerViewModel ImageViewer { get; set; } = new ImageViewerViewModel();
        public PlayerViewModel VideoPlayer { get; set; } = new PlayerViewModel();
        /// <summary>
        /// Builds a multi-select dialog for either folders or files; the "All files" filter is
        /// added only in file mode, where filters apply.
        /// </summary>
        private CommonOpenFileDialog GetUploadDialog(bool isFolderPicker)
        {
            var dialog = new CommonOpenFileDialog
            {
                IsFolderPicker = isFolderPicker,
                Title = isFolderPicker ? "Please, select folder to upload" : "Please, select files to upload",
                AllowNonFileSystemItems = false,
                Multiselect = true,
            };

            if (!isFolderPicker)
            {
                dialog.Filters.Add(new CommonFileDialogFilter("All files", "*.*"));
            }
            dialog.EnsurePathExists = true;
            dialog.EnsureReadOnly = false;

            return dialog;
        }
        #endregion
        #region Subscribe for looking changes in the collection

        /// <summary>
        /// Hooks login loss, row changes and filter-panel changes before the window uses the model.
        /// </summary>
        public MainViewModel(ApiClient api)
        {
            _api = api;
            _api.LoginRequired += _api_LoginRequired;
            Documents.CollectionChanged += Documents_CollectionChanged;
            FiltersPanel = new FiltersPanelViewModel(SearchCommand, UnifiedSearchCommand);
            FiltersPanel.PropertyChanged += FiltersPanel_PropertyChanged;
        }

        /// <summary>
        /// When the filter panel's FiltersView changes, every listed row recomputes its displayed
        /// attribute values.
        /// </summary>
        private void FiltersPanel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if(e.PropertyName == nameof(FiltersPanel.FiltersView))
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    foreach (var doc in Documents)
                    {
                        doc.RefreshAttributesValues();
                    }
                });
            }
        }

        /// <summary>
        /// Cancelling the window source stops all in-flight loads linked to it; InitAsync makes a
        /// new source on its next run.
        /// </summary>
        private void _api_LoginRequired()
        {
            _mainWindowTokenSource.Cancel();
        }

        /// <summary>
        /// Subscribes each added row so its selection changes reach the select-all state, and
        /// unsubscribes rows reported as removed; the header is re-evaluated only when rows are
        /// added.
        /// </summary>
        private void Documents_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems is not null)
            {
                foreach (DocumentViewModel newDoc in e.NewItems)
                {
                    newDoc.PropertyChanged += Doc_PropertyChanged;
                }

                ReevaluateSelectAllCheckbox();
            }

            if (e.OldItems is not null)
            {
                foreach (DocumentViewModel oldDoc in e.OldItems)
                {
                    oldDoc.PropertyChanged -= Doc_PropertyChanged;
                }
            }
        }

        private void Doc_PropertyChanged(object? s, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // Only selection changes matter here; other row property changes are ignored.
            if (args.PropertyName == nameof(DocumentViewModel.IsSelectedRow))
            {
                ReevaluateSelectAllCheckbox();
            }
            
        }

        /// <summary>
        /// Compares every real row with the first real row: any difference gives null (mixed),
        /// otherwise the shared value. For example, rows A selected and B not give null with
        /// IsAnySelected true; A and B both selected give true.
        /// </summary>
        private void ReevaluateSelectAllCheckbox()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // An empty list, or one holding only the "[..]" row, counts as nothing selected.
                if (!Documents.Any(d => d.IsGoBackRow == false))
                {
                    AreAllDocumentsSelected = false;
                    IsAnySelected = false;
                    CanView = false;
                    return;
                }
                bool firstSelected = Documents.First(d => d.IsGoBackRow == false).IsSelectedRow;

                if (Documents.Any(d => d.IsGoBackRow == false && d.IsSelectedRow != firstSelected))
                {
                    AreAllDocumentsSelected = null;
                    IsAnySelected = true;
                    ReevaluateCanView();
                    return;
                }
                else
                {
                    AreAllDocumentsSelected = firstSelected;
                    IsAnySelected = firstSelected;
                    ReevaluateCanView();
                }
            });
        }
        /// <summary>
        /// View is enabled only for exactly one selected real row: a folder always qualifies, and a
        /// file only when its media info reports playback support. Two selected rows give false.
        /// </summary>
        private void ReevaluateCanView()
        {
            var selectedDocuments = Documents
                    .Where(d => d.IsGoBackRow == false && d.IsSelectedRow == true)
                    .ToList();

            if (selectedDocuments.Count != 1)
            {
                CanView = false;
            }
            else
            {
                var doc = selectedDocuments[0];
                CanView = doc.IsFolder ? true : (doc.MediaInfo?.IsPlaySupported ?? false);
            }
        }

        #endregion
        #region Initialization on startup
        /// <summary>
        /// Loads the tenant list once. The window token is renewed before the early return, so
        /// after a login-required cancel a later run gets a live token even when tenants are
        /// already loaded.
        /// </summary>
        [RelayCommand(AllowConcurrentExecutions = false)]
        public async Task InitAsync(CancellationToken cancellationToken)
        {
            if (_mainWindowTokenSource.IsCancellationRequested)
            {
                _mainWindowTokenSource = new CancellationTokenSource();
            }
            if (Tenants.Count > 0)
            {
                return;
            }
            try
            {
                IsLoading = true;
                // Tenants come first, then the saved settings that pick the tenant and filter
                // profiles.
                var tenants = await _api.GetTenants<TenantViewModel>(cancellationToken);
                var userSettings = await _api.GetCurrentUserSettings(cancellationToken);
                // Maps tenant Id to the saved filter profile name; missing settings give an empty
                // map, so no profile is applied.
                var selectedFiltersProfiles = userSettings?.FESettings?.caseViewProfileStructure ?? new Dictionary<Guid, string>();
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Tenants.Clear();
                    // Tenants are added in name order, and each one shares this model's single
                    // FiltersPanel.
                    foreach (var tenant in tenants.OrderBy(d => d.Name))
                    {
                        tenant.FiltersPanelViewModel = FiltersPanel;
                        // A tenant with no saved profile keeps its current SelectedFilterProfile.
                        if(selectedFiltersProfiles.TryGetValue(tenant.Id, out var profileName))
                        {
                            tenant.SelectedFilterProfile = profileName;
                        }
                        Tenants.Add(tenant);
                    }
                    // A saved tenant Id takes priority over the first tenant; assigning
                    // SelectedTenant starts a search whose load clears IsLoading.
                    if (userSettings?.FESettings?.caseTenantId != null)
                    {
                        SelectedTenant = Tenants.FirstOrDefault(d => d.Id == userSettings.FESettings.caseTenantId);
                        // With no match no search runs to clear IsLoading, so it is cleared here.
                        if (SelectedTenant == null)
                            IsLoading = false;
                    }
                    else if (Tenants.Count > 0)
                    {
                        // Without a saved tenant the first tenant by name is selected.
                        SelectedTenant = Tenants[0];
                    }
                    else
                    {
                        // With no tenants no search runs, so loading is cleared here.
                        IsLoading = false;
                    }
                });
            }
            catch (OperationCanceledException)
            {
                // Initialization was cancelled
            }
        }
        #endregion
        #region Search
        /// <summary>
        /// Applies the filter panel's set filters as attribute filters and reloads page 0 through
        /// the search endpoint.
        /// </summary>
        [RelayCommand(AllowConcurrentExecutions = false)]
        private async Task SearchAsync(CancellationToken cancellation)
        {
            if (SelectedTenant == null) return;
            // Only filters that report a value are applied; the others are left out of the
            // request.
            var selectedFilters = FiltersPanel.Filters.Where(d => d.HasValue).ToList();

            //We need to preserve ability to go back on current level if user applied filters for parents level 
            if (CurrentFolder != null && CurrentFolder.IsCaseFolder && selectedFilters.Any(d => d.HasValue && !d.IsCaseLevel))
            {
                // Keeps the search inside the current case folder, so the user can still navigate
                // back from it.
                _searchDocumentsRequest.StartFolder = CurrentFolder.Id;
            }
            else
            {
                // Otherwise the search starts at the root, and the breadcrumb is emptied because
                // the results no longer sit under one folder.
                _searchDocumentsRequest.StartFolder = null;
                CurrentFolder = null;
                Application.Current.Dispatcher.Invoke(ParentFolders.Clear);
            }

            // Filters are rebuilt from scratch each time, so removed filters don't linger in the
            // shared request.
            _searchDocumentsRequest.AttributeFilters.Clear();
            bool anyContentLevelFilter = false;
            foreach (var filter in selectedFilters)
            {
                var filterValue = filter.GetValueAsString();
                // A filter whose string value is blank is skipped even though it reports a value.
                if (!string.IsNullOrWhiteSpace(filterValue))
                {
                    _searchDocumentsRequest.AttributeFilters.Add(new()
                    {
                        Attribute = filter.Attribute.Id.Value,
                        Value1 = filterValue
                    });
                    // One content-level filter is enough: with one case-level and one
                    // content-level filter the flag is true and LoadFolderPageAsync hides
                    // navigation.
                    anyContentLevelFilter |= !filter.IsCaseLevel;
                }
            }
            AnyContentLevelFilter = anyContentLevelFilter;
            // Every filter, set or not, loses its pending-change mark, since the panel now matches
            // the applied search.
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var filter in FiltersPanel.Filters)
                {
                    filter.HasPendingChange = false;
                }
            });
            // isSearchCall keeps later pages on the search endpoint, even inside a folder.
            await LoadFolderPageAsync(CurrentFolder, reset: true, cancellation, isSearchCall:true);
        }
        /// <summary>
        /// Free-text search across every case-level attribute of the selected tenant; a blank query
        /// returns to the unfiltered root listing.
        /// </summary>
        [RelayCommand]
        private async Task UnifiedSearchAsync(string query, CancellationToken cancellation)
        {
            if (SelectedTenant == null) return;
            // Blank query: cancels current tenant work, drops all filters and reloads the root
            // through the search endpoint.
            if (string.IsNullOrWhiteSpace(query))
            {
                _currentTenantTokenSource?.Cancel();
                _currentTenantTokenSource = new CancellationTokenSource();
                _searchDocumentsRequest.AttributeFilters.Clear();
                this.AnyContentLevelFilter = false;
                Application.Current.Dispatcher.Invoke(ParentFolders.Clear);
                CurrentFolder = null;
                await LoadFolderPageAsync(null, reset: true, cancellation, isSearchCall: true);
                return;
            }

            // Builds one filter per case-level attribute that has an Id; attributes of other
            // levels are not searched.
            var perFieldFilters = new List<Core.API.Models.Requests.CsiFilter>();
            foreach (var f in FiltersPanel.Filters)
            {
                if(f.IsCaseLevel)
                {
                    if (f.Attribute.Id.HasValue)
                    {
                        // For option-list attributes the query is matched against option labels.
                        // Query "ab" against options "Abc" (Id 7) and "Xyz" gives one filter with
                        // Value1 "7" and ComparisonType "equals".
                        if (f.Attribute.Type == Core.API.Models.Results.CaseAttributeType.Selection
                            || f.Attribute.Type == Core.API.Models.Results.CaseAttributeType.FileFormat
                            || f.Attribute.Type == Core.API.Models.Results.CaseAttributeType.AgencyName
                            )
                        {
                            if (f.Attribute.Values != null && f.Attribute.Values.Count > 0)
                            {
                                foreach (var value in f.Attribute.Values)
                                {
                                    if (value.Id.HasValue && !string.IsNullOrEmpty(value.Value))
                                    {
                                        if (value.Value.Contains(query, StringComparison.OrdinalIgnoreCase))
                                        {
                                            perFieldFilters.Add(new()
                                            {
                                                Attribute = f.Attribute.Id.Value,
                                                Value1 = value.Id.Value.ToString(),
                                                ComparisonType = "equals"
                                            });
                                        }
                                    }
                                }
                                // Skips the plain-text filter even when no option matched; only an
                                // attribute with no options falls through to the text filter
                                // below.
                                continue; // skip adding the original filter for these types
                            }
                        }
                        // Other attribute types search the raw query text, with no comparison type
                        // set.
                        perFieldFilters.Add(new()
                        {
                            Attribute = f.Attribute.Id.Value,
                            Value1 = query,
                        });
                    }
                }
            }
            // No searchable attribute: the list is emptied and marked complete, so scrolling loads
            // nothing.
            if (perFieldFilters.Count == 0)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Documents.Clear();
                    IsLoading = false;
                });
                _isLastPage = true;
                return;
            }

            // Sets up the token source and the loading flags.

            _currentTenantTokenSource?.Cancel();
            // The previous source is cancelled first, so an older unified search or page load
            // stops before this one starts.
            _currentTenantTokenSource = new CancellationTokenSource();
            var token = _currentTenantTokenSource.Token;
            // Cancels when login is required, when the command is cancelled, or when a newer
            // search replaces the tenant source.
            var linkedToken = CancellationTokenSource
                .CreateLinkedTokenSource(_mainWindowTokenSource.Token, cancellation, token)
                .Token;

            // Resets the UI before the requests go out; unified results have no folder, so
            // navigation and upload are off.
            Application.Current.Dispatcher.Invoke(() =>
            {
                IsLoading = true;
                ShowNavigation = false;
                CanUpload = false;
                AnyContentLevelFilter = false;
                ParentFolders.Clear();
                Documents.Clear();
                CurrentFolder = null;
            });

            try
            {
                // One request per attribute filter.
                var fetchTasks = perFieldFilters
                    .Select(async filter =>
                    {
                        // Cancellation is rethrown so the whole search stops; any other failure
                        // yields an empty list, so one failing attribute doesn't lose the other
                        // results.
                        try
                        {
                            // Each request starts at the root and asks for one page, so each
                            // attribute adds at most PageSize rows before merging.
                            var perFieldReq = new Core.API.Models.Requests.SearchDocumentsRequest
                            {
                                Tenant = SelectedTenant.Id,
                                Skip = 0,
                                Top = PageSize,
                                StartFolder = null,
                                AttributeFilters =
                            {
                                filter
                            }
                            };
                            return await _api.SearchDocuments<DocumentViewModel>(perFieldReq, linkedToken);
                        }
                        catch (TaskCanceledException)
                        {
                            throw;
                        }
                        catch
                        {
                            return new List<DocumentViewModel>();
                        }

                    })
                    .ToList();

                List<DocumentViewModel>[] allResults;
                try
                {
                    // Waits for all requests; a rethrown cancellation from any of them ends up in
                    // the catch below.
                    allResults = await Task.WhenAll(fetchTasks);
                }
                catch (TaskCanceledException)
                {
                    // search was superseded by a new one; bail out silently
                    // Let the newest search update everything
                    return;
                }

                // If something requested a new search, bail out silently
                if (linkedToken.IsCancellationRequested) return;

                // Merged and deduplicated here, on the client.
                var seen = new HashSet<string>();
                // Rows are kept in request order and deduplicated by Id text, so a document found
                // through two attributes appears once; rows with no Id are dropped.
                var merged = new List<DocumentViewModel>();
                foreach (var batch in allResults)
                {
                    foreach (var doc in batch)
                    {
                        if (doc.Id is not null && seen.Add(doc.Id.ToString()))
                            merged.Add(doc);
                    }
                }

                // The user's groups are needed to work out the rights flags of folder rows.
                var userGroups = await _api.GetMyUserGroupsForTenant(SelectedTenant.Id, linkedToken);

                // Sets CanDownload and CanUploadToFolder on each row.
                foreach (var doc in merged)
                {
                    if (doc.IsFolder)
                    {
                        // Folders get their download and upload rights from the user's groups.
                        doc.SetRightsFlags(_api, userGroups);
                    }
                    else // If is document
                    {
                        // Downloads are allowed for current user documents or documents in the folder that direct user has in its rights
                        doc.CanDownload = _api.IsCurrentUser(doc.Owner);
                    }
                }

                // The merged list is the only page, so paging starts over.
                _isLastPage = true;
                // Page index is reset; with _isLastPage set, LoadMoreIfNeededAsync won't request
                // another page.
                _currentPage = 0;

                // If something requested a new search, bail out silently
                if (linkedToken.IsCancellationRequested)
                    return;

                // Feeds the merged list into Documents.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Each row is tied to the selected tenant as it is added.
                    foreach (var doc in merged)
                    {
                        doc.TenantModel = SelectedTenant;
                        Documents.Add(doc);
                    }
                });
            }
            // Swallow any cancellation exceptions
            catch (TaskCanceledException)
            {
                // A cancelled search stops quietly, leaving the newer search to fill the list.
                return;
            }
            catch (Exception)
            {
                // some other unexpected fault (network, server, etc.)
                return;
            }
            finally
            {
                // Loading is cleared on every exit path, including cancellation and early returns.
                Application.Current.Dispatcher.Invoke(() => IsLoading = false);
            }

        }
        #endregion
        #region Paging
        /// <summary>
        /// Appends the next page when more rows are needed; skipped while loading or after the last
        /// page, and it reuses the endpoint that loaded page 0.
        /// </summary>
        public async Task LoadMoreIfNeededAsync()
        {
            if (IsLoading || _isLastPage)
            {
                return;
            }

            await LoadFolderPageAsync(CurrentFolder, reset: false, _mainWindowTokenSource.Token, isSearchCall: _isSearchPaging);
        }
        /// <summary>
        /// Shared loader for every listing. With reset it starts a new listing for the folder (null
        /// for the root), trims or extends the breadcrumb and clears the rows; without it, it
        /// appends the next page. The root and search calls use the search endpoint with the shared
        /// request; folders use the folder-content endpoint.
        /// </summary>
        private async Task LoadFolderPageAsync(DocumentViewModel folder, bool reset, CancellationToken cancellation, bool isSearchCall = false)
        {
            if (SelectedTenant == null) return;
            // Immediate UI reset on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                IsLoading = true;
                // Navigation shows only for a real folder and no content-level filter; CanUpload
                // then depends on it.
                ShowNavigation = folder != null && !AnyContentLevelFilter;
                CanUpload = (folder?.CanUploadToFolder ?? false) && ShowNavigation;
                IsAnySelected = false;
            });
            // Resets the paging state and the parent list if requested.
            if (reset)
            {
                if (folder != null)
                {
                    // Going up to a breadcrumb folder removes it and everything after it. With [A,
                    // B, C] and folder B, B and C are removed, leaving [A] while B becomes
                    // current.
                    if (ParentFolders.Contains(folder))
                    {
                        var removeFolders = new List<DocumentViewModel>();
                        bool found = false;
                        foreach (var item in ParentFolders)
                        {
                            // Matching is by Id, and once the folder is found every later item is
                            // removed too.
                            if (found || item.Id == folder.Id)
                            {
                                removeFolders.Add(item);
                                found = true;
                            }
                        }
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            foreach (var item in removeFolders)
                            {
                                ParentFolders.Remove(item);
                            }
                        });
                    }
                    else if (CurrentFolder != null && CurrentFolder.Id != folder.Id)
                    {
                        // Going down: the folder being left becomes the last breadcrumb item.
                        ParentFolders.Add(CurrentFolder);
                    }
                }
                _currentPage = 0;
                _isLastPage = false;
                // Remembers which endpoint loaded page 0, so LoadMoreIfNeededAsync asks the same
                // one.
                _isSearchPaging = isSearchCall;
                _searchDocumentsRequest.Skip = 0;
                _searchDocumentsRequest.Top = PageSize;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    CurrentFolder = folder;
                    // Null is the mixed state; through the setter it leaves rows untouched.
                    AreAllDocumentsSelected = null;
                    Documents.Clear();
                    if (ShowNavigation)
                    {                        
                        // The "[..]" row goes first and is excluded from selection and select-all
                        // checks.
                        Documents.Add(new()
                        {
                            Name="[..]",
                            IsGoBackRow = true,
                        });
                    }
                    // At the root the start folder is dropped, so search results are not limited
                    // to a folder.
                    if (CurrentFolder == null)
                    {
                        _searchDocumentsRequest.StartFolder = null;
                        ParentFolders.Clear();
                    }
                });
            }
            else
            {
                _currentPage++;
                // The third page (index 2) gives Skip 100.
                _searchDocumentsRequest.Skip = _currentPage * PageSize;
            }

            try
            {
                // Disposed when the page is done, so it no longer stays registered on the
                // long-lived window and tenant tokens.
                using var requestSource = CancellationTokenSource
                    .CreateLinkedTokenSource(_mainWindowTokenSource.Token, cancellation,_currentTenantTokenSource.Token);
                // One token combining window, tenant and command cancellation for this page.
                var requestToken = requestSource.Token;

                // Fetches one page of documents off the UI thread.
                List<DocumentViewModel> searchResult;
                if (CurrentFolder == null || isSearchCall)
                {
                    // The search endpoint uses the shared request, so filters and StartFolder
                    // apply; this covers the root, where CurrentFolder is null.
                    searchResult = await _api.SearchDocuments<DocumentViewModel>(_searchDocumentsRequest, requestToken);
                }
                else
                {
                    // Folder content is fetched by Id with the same Skip and Top as the shared
                    // request.
                    searchResult = await _api.GetFolderContent<DocumentViewModel>(
                        CurrentFolder.Id,
                        _searchDocumentsRequest.Skip,
                        _searchDocumentsRequest.Top,
                        requestToken);
                }
                // Groups are fetched again for each page, with the window token only.
                var userGroups = await _api.GetMyUserGroupsForTenant(SelectedTenant.Id,_mainWindowTokenSource.Token);

                
                // Configure row-level flags
                foreach (var doc in searchResult)
                {
                    if (doc.IsFolder)
                    {                        
                        // Folders get their rights from the user's groups.
                        doc.SetRightsFlags(_api, userGroups);
                    }
                    else
                    {
                        // Downloads are allowed for current user documents or documents in the folder direct user has in its rights
                        doc.CanDownload = (CurrentFolder?.CanDownload ?? false) || _api.IsCurrentUser(doc.Owner);
                    }
                }

                // Determines whether this is the last page.
                _isLastPage = searchResult.Count < PageSize;
                // A load that was superseded while fetching adds no rows.
                if (requestToken.IsCancellationRequested)
                {
                    return;
                }

                // If cancellation was requested before we can update UI
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Checked again inside the dispatcher call and before each row, because a
                    // cancel can arrive after the check above; a page may stop partway through.
                    if (requestToken.IsCancellationRequested)
                    {
                        return;
                    }                        

                    foreach (var doc in searchResult)
                    {
                        if (requestToken.IsCancellationRequested)
                        {
                            return;
                        }                            
                        // Each row is tied to the selected tenant as it is added.
                        doc.TenantModel = SelectedTenant;
                        Documents.Add(doc);
                    }
                });
            }
            catch (TaskCanceledException)
            {
                // Swallow any cancellation exceptions
                return;
            }
            catch (Exception)
            {
                // some other unexpected fault (network, server, etc.)
                return;
            }
            finally
            {
                // Clearing loading here lets LoadMoreIfNeededAsync run again after any outcome.
                Application.Current.Dispatcher.Invoke(() => IsLoading = false);
            }
        }
        #endregion
        #region Tenant selecting

        /// <summary>
        /// Opens a folder row. The "[..]" row goes up a level; files and the current folder are
        /// ignored; otherwise the folder being left is recorded in history first.
        /// </summary>
        [RelayCommand(AllowConcurrentExecutions = false)]
        public async Task NavigateToFolderAsync(DocumentViewModel folder, CancellationToken cancellation)
        {
            if (folder.IsGoBackRow)
            {
                // Runs the back command without awaiting it.
                NavigateBackCommand.Execute(cancellation);
                return;
            }
            if (!folder.IsFolder || Equals(folder, CurrentFolder))
                return;

            if (!_isHistoryNav)
            {
                PushHistory(CurrentFolder);
            }

            await LoadFolderPageAsync(folder, reset: true, cancellation, isSearchCall: false);
        }
        /// <summary>
        /// Generated hook for SelectedTenant. Cancels the old tenant's loads, clears history and
        /// the listing, and for a non-null tenant points the shared request at it with an empty
        /// filter list before running SearchCommand.
        /// </summary>
        partial void OnSelectedTenantChanged(TenantViewModel? value)
        {
            // Cancelling before the reset stops pending loads from adding the old tenant's rows.
            _currentTenantTokenSource?.Cancel();
            ClearHistory();
            Application.Current.Dispatcher.Invoke(() =>
            {
                FiltersPanel.SelectedTenant = value;
                Documents.Clear();
                ParentFolders.Clear();
                ShowNavigation = false;
                CanUpload = false;
                AnyContentLevelFilter = false;
            });
            if (value == null)
                return;

            _searchDocumentsRequest.Tenant = value.Id;
            // A new list replaces the previous tenant's filters.
            _searchDocumentsRequest.AttributeFilters = new List<Core.API.Models.Requests.CsiFilter>();

            // The new source is created after the cancel above, so the new tenant's loads aren't
            // cancelled.
            _currentTenantTokenSource = new CancellationTokenSource();

            SearchCommand.Execute(_searchDocumentsRequest);
        }
        #endregion
        /// <summary>
        /// Goes up one level: to the last breadcrumb folder when there is one, otherwise from a
        /// folder to the root listing.
        /// </summary>
        [RelayCommand(AllowConcurrentExecutions = false)]
        private async Task NavigateBackAsync(CancellationToken cancellation)
        {
            if (ParentFolders.Count > 0)
            {
                // NavigateToFolderAsync records history and trims the breadcrumb.
                await NavigateToFolderAsync(ParentFolders.Last(), cancellation);
            }
            else
            if (CurrentFolder != null)
            {
                if (!_isHistoryNav)
                {
                    PushHistory(CurrentFolder);
                }
                // With CurrentFolder set to null, the root loads through the search endpoint.
                await LoadFolderPageAsync(null, reset: true, cancellation,isSearchCall:false);
            }
        }

        /// <summary>
        /// Returns to the unfiltered root: clears the search text and every set filter, cancels
        /// current tenant work and reloads through the search endpoint.
        /// </summary>
        [RelayCommand(AllowConcurrentExecutions = false)]
        private async Task NavigateHomeAsync(CancellationToken cancellation)
        {
            if (SelectedTenant == null) return;

            if (!_isHistoryNav)
            {
                PushHistory(CurrentFolder);
            }


            FiltersPanel.PrimarySearchText = null;
            foreach (var f in FiltersPanel.Filters)
            {
                if (f.HasValue)
                {
                    // Each set filter is cleared and then marked applied.
                    f.ClearCommand.Execute(null);
                    f.SetApplied();
                }
            }

            // Cancel and replace, so loads from the filtered listing stop before the root reload.
            _currentTenantTokenSource?.Cancel();
            _currentTenantTokenSource = new CancellationTokenSource();

            _searchDocumentsRequest.AttributeFilters.Clear();
            AnyContentLevelFilter = false;
            Application.Current.Dispatcher.Invoke(ParentFolders.Clear);
            CurrentFolder = null;
            await LoadFolderPageAsync(null, reset: true, cancellation, isSearchCall: true);
        }

        /// <summary>
        /// Steps back through history: the previous folder (null for the root) is loaded, and the
        /// current one moves onto the forward stack.
        /// </summary>
        [RelayCommand(AllowConcurrentExecutions = false)]
        private async Task NavigateHistoryBackAsync(CancellationToken cancellation)
        {
            if (_backStack.Count == 0) return;

            var prev = _backStack.Pop();
            _forwardStack.Push(CurrentFolder);
            UpdateHistoryFlags();

            // Set around the load and cleared in finally, so the flag can't stay on when the load
            // throws.
            _isHistoryNav = true;
            try
            {
                await LoadFolderPageAsync(prev, reset: true, cancellation, isSearchCall: false);
            }
            finally
            {
                _isHistoryNav = false;
            }
        }

        /// <summary>
        /// Mirror of NavigateHistoryBackAsync: the current folder moves onto the back stack and the
        /// popped folder loads.
        /// </summary>
        [RelayCommand(AllowConcurrentExecutions = false)]
        private async Task NavigateHistoryForwardAsync(CancellationToken cancellation)
        {
            if (_forwardStack.Count == 0) return;

            var next = _forwardStack.Pop();
            _backStack.Push(CurrentFolder);
            UpdateHistoryFlags();
            _isHistoryNav = true;
            try
            {
                await LoadFolderPageAsync(next, reset: true, cancellation, isSearchCall: false);
            }
            finally
            {
                _isHistoryNav = false;
            }
        }
        /// <summary>
        /// Views the first selected real row; nothing happens when no row is selected.
        /// </summary>
        [RelayCommand]
        public async Task ViewSelectedAsync()
        {
            var docVm = Documents.FirstOrDefault(d => !d.IsGoBackRow && d.IsSelectedRow);
            if (docVm == null)
                return;
            await ViewDocumentAsync(docVm);

        }
        /// <summary>
        /// Dispatches by row kind: folders are opened, images go to the image viewer, video and
        /// audio to the player, and other supported files to a queued external-view task.
        /// </summary>
        public async Task ViewDocumentAsync(DocumentViewModel? vm)
        {
            if (vm == null) return;

            // Folder rows: navigate into them.
            if (vm.IsFolder)
            {
                // With concurrent runs disabled, CanExecute is false while a navigation is
                // running, so the request is ignored then.
                if (NavigateToFolderCommand.CanExecute(vm))
                    await NavigateToFolderCommand.ExecuteAsync(vm);
                return;
            }

            // File rows with an unsupported extension are ignored.
            if (vm.MediaInfo?.IsPlaySupported != true)
                return;

            // File rows with a supported extension are viewed.
            if (vm.MediaInfo.MediaViewProcessors == MediaViewProcessors.Image)
            {
                // Skipped when the viewer reports it can't run.
                if (ImageViewer.ViewImageCommand.CanExecute(vm))
                    await ImageViewer.ViewImageCommand.ExecuteAsync(vm);
            }
            else if (vm.MediaInfo.MediaViewProcessors == MediaViewProcessors.Video ||
                     vm.MediaInfo.MediaViewProcessors == MediaViewProcessors.Audio)
            {
                // Audio shares the player with video.
                if (VideoPlayer.PlayDocumentCommand.CanExecute(vm))
                    await VideoPlayer.PlayDocumentCommand.ExecuteAsync(vm);
            }
            else if (vm.MediaInfo.MediaViewProcessors == MediaViewProcessors.External)
            {
                // The row is captured by the factory, because the task is built later when the
                // queue runs it.
                TasksList.EnqueueMany(new Func<AbstractFileTaskViewModel>[]
                {
                   () => new ExternalViewTaskViewModel(vm)
                });
            }
        }
        /// <summary>
        /// Asks for a target folder and queues one download task per selected row.
        /// </summary>
        [RelayCommand]
        public async Task StartDownloadAsync()
        {
            var selectedDocs = Documents.Where(x => x.IsSelectedRow).ToList();
            if (selectedDocs.Count == 0)
                return;
            //  open dialog
            var dlg = _folderBrowserDialog ?? (_folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog());
            // A cancelled dialog or empty path queues nothing.
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK &&
                !string.IsNullOrWhiteSpace(dlg.SelectedPath))
            {
                // The selection is read again after the dialog closes.
                var docs = Documents.Where(x => x.IsSelectedRow).ToArray();
                var targetPath = dlg.SelectedPath;
                // Each task is built by a factory when the queue runs it; the target path is
                // captured now.
                TasksList.EnqueueMany(
                docs.Select(doc =>
                    (Func<AbstractFileTaskViewModel>)(() =>
                        new DownloadTaskViewModel(doc, targetPath)
                    )
                 ));
            }
            // Nothing is awaited; the method completes after queuing.
            await Task.CompletedTask;

        }
        /// <summary>
        /// Uploads chosen files into the current folder; needs a folder and tenant, and is refused
        /// when the tenant has required content-level attributes.
        /// </summary>
        [RelayCommand]
        public async Task StartUploadFilesAsync()
        {
            if (CurrentFolder == null || SelectedTenant == null) return;
            if (!IsRequiredAttributesOk()) return;


            //  open dialog
            var dlg = _openFilesDialog ?? (_openFilesDialog = GetUploadDialog(false));
            if (dlg.ShowDialog() == CommonFileDialogResult.Ok &&
                dlg.FileNames.Any())
            {
                // Tenant and folder are captured now, so navigating away doesn't change where
                // queued uploads go.
                var tenant = SelectedTenant;
                var folder = CurrentFolder;
                // Files whose extension is exactly ".df_unconfirmed" are not queued; the
                // comparison is case-sensitive.
                TasksList.EnqueueMany(
                    dlg.FileNames
                    .Where(i => !Path.GetExtension(i).Equals(".df_unconfirmed"))
                .Select(path =>
                    (Func<AbstractFileTaskViewModel>)(() =>
                        new UploadTaskViewModel(tenant, folder, path)
                        {
                            DocumentUploadedCallBack = new DocumentUploadedDelegate(DocumentUploadCompleteCallBack),
                        }
                    )
                ));
            }
            await Task.CompletedTask;

        }
        /// <summary>
        /// Uploads chosen folders into the current folder, one task per chosen path, under the same
        /// checks as file upload.
        /// </summary>
        [RelayCommand]
        public async Task StartUploadFolderAsync()
        {
            if (CurrentFolder == null || SelectedTenant == null) return;
            if (!IsRequiredAttributesOk()) return;
            //  open dialog
            var dlg = _openFoldersDialog ?? (_openFoldersDialog = GetUploadDialog(true));
            if (dlg.ShowDialog() == CommonFileDialogResult.Ok &&
                dlg.FileNames.Any())
            {
                var tenant = SelectedTenant;
                var folder = CurrentFolder;
                TasksList.EnqueueMany(
                    dlg.FileNames
                .Select(path =>
                    (Func<AbstractFileTaskViewModel>)(() =>
                        new UploadTaskViewModel(tenant, folder, path)
                        {
                            DocumentUploadedCallBack = new DocumentUploadedDelegate(DocumentUploadCompleteCallBack),
                        }
                    )
                ));
            }
            // Nothing is awaited; the method completes after queuing.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Callers have already checked that a tenant is selected. Any required content-level
        /// attribute makes uploading refused, with a warning shown.
        /// </summary>
        private bool IsRequiredAttributesOk()
        {
            if (SelectedTenant.CaseAttributeModels.Any(d => d.Level == Core.API.Models.Results.CaseAttributeLevel.ContentLevel && d.IsRequired))
            {
                System.Windows.MessageBox.Show("Uploads aren’t supported in this version when required attributes are present.", "Upload Not Supported",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called when an upload finishes; the new item is added as a row only when its target
        /// folder is still the listed folder, compared by Id.
        /// </summary>
        internal void DocumentUploadCompleteCallBack(IDocumentDownload folder, IDocumentDownload document)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (document != null && CurrentFolder != null && (folder?.Id == CurrentFolder?.Id))
                {
                    // The uploaded row is downloadable, and it accepts uploads only when it is a
                    // folder.
                    Documents.Add(new DocumentViewModel(document)
                    {
                        CanDownload = true,
                        CanUploadToFolder = document.Type == Core.API.Models.Results.DocumentTypeEnum.folder,
                    });
                }
            });
        }
    }
}
