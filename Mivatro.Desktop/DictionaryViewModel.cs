using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mivatro.Application;
using Mivatro.Desktop.Localization.Generated;

namespace Mivatro.Desktop;

/// <summary>
/// Dictionary screen state: pages of the manual or learned (auto) entries, search, the add, edit
/// and delete dialogs, the Typeless import and the learning notice.
/// </summary>
internal sealed partial class DictionaryViewModel : ObservableObject
{
    private const int PageSize = 60;
    private readonly IDictionaryService _dictionary;
    private readonly TypelessDictionaryImportCoordinator _typelessImport;
    private readonly IAuthenticationSessionService _authentication;
    private readonly DictionaryChanges _changes;
    private readonly IAppToastService? _toasts;
    private readonly DictionarySourcePageCache _page = new();
    /// <summary>
    /// Incremented by every reload. A load that finishes under an older generation leaves the
    /// entries and flags alone.
    /// </summary>
    private long _loadGeneration;
    /// <summary>
    /// Change revision read when the last reload started; changes at or below it are already
    /// covered.
    /// </summary>
    private long _loadedRevision;
    private AuthenticationAccountBinding? _account;
    private Task? _watchTask;
    private DictionaryItemViewModel? _editedEntry;
    private DictionaryItemViewModel? _pendingDelete;

    [ObservableProperty] private bool _isSearchOpen;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _isMoreMenuOpen;
    [ObservableProperty] private string _dialogText = string.Empty;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOverlayOpen))]
    private bool _isEditDialogOpen;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOverlayOpen))]
    private bool _isDeleteDialogOpen;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOverlayOpen))]
    private bool _isTypelessImportDialogOpen;
    [ObservableProperty] private bool _isTypelessImportRunning;
    [ObservableProperty] private bool _isTypelessImportFailed;
    [ObservableProperty] private string _typelessImportStatus = string.Empty;
    [ObservableProperty] private TypelessDictionaryImportSummary? _typelessImportSummary;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsManualSource))]
    private DictionaryEntrySource _source = DictionaryEntrySource.Manual;

    public DictionaryViewModel(
        IDictionaryService dictionary,
        TypelessDictionaryImportCoordinator typelessImport,
        IAuthenticationSessionService authentication,
        DictionaryChanges changes,
        DictionaryLearningDisclosureViewModel learningDisclosure,
        IAppToastService? toasts = null)
    {
        _dictionary = dictionary ?? throw new ArgumentNullException(nameof(dictionary));
        _typelessImport = typelessImport ?? throw new ArgumentNullException(nameof(typelessImport));
        _authentication = authentication ?? throw new ArgumentNullException(nameof(authentication));
        _changes = changes ?? throw new ArgumentNullException(nameof(changes));
        LearningDisclosure = learningDisclosure ?? throw new ArgumentNullException(nameof(learningDisclosure));
        _toasts = toasts;
    }

    /// <summary>Raised after PrepareForNavigationEntry so the view can resync its search box.</summary>
    internal event EventHandler? NavigationEntryPrepared;

    public ObservableCollection<DictionaryItemViewModel> Entries { get; } = [];

    public DictionaryLearningDisclosureViewModel LearningDisclosure { get; }

    /// <summary>The source selector's position: manual entries, or the words learned automatically.</summary>
    public bool IsManualSource => Source == DictionaryEntrySource.Manual;

    public string AutoModeText => MivatroStrings.App.Desktop.Dictionary.AutoMode;

    public string ManualModeText => MivatroStrings.App.Desktop.Dictionary.ManualMode;

    public string TypelessAddedText => MivatroStrings.App.Desktop.Dictionary.TypelessAdded;

    public string TypelessSkippedText => MivatroStrings.App.Desktop.Dictionary.TypelessSkipped;

    public bool IsOverlayOpen => IsEditDialogOpen || IsDeleteDialogOpen || IsTypelessImportDialogOpen;

    public bool CanLoadMore => _page.CanLoadMore;

    public bool IsInitialLoading => _page.IsInitialLoading;

    public bool IsLoadingMore => _page.IsLoadingMore;

    public bool IsError => _page.IsError;

    /// <summary>
    /// Loads the first page and the learning notice, and starts following account and dictionary
    /// changes once.
    /// </summary>
    internal async Task InitializeAsync()
    {
        // The watchers start on the first call only. The account is read before watching, so a
        // first snapshot of the same account does not reload.
        if (_watchTask is null)
        {
            _account = _authentication.CurrentAccount.AuthenticatedAccount;
            _watchTask = Task.WhenAll(WatchAccountAsync(), WatchChangesAsync());
        }

        await LearningDisclosure.LoadAsync();
        // After a failed first load HasLoaded stays false, so entering the screen again retries.
        if (!_page.HasLoaded && !_page.IsInitialLoading)
            await ReloadAsync();
    }

    internal void PrepareForNavigationEntry()
    {
        IsMoreMenuOpen = false;
        NavigationEntryPrepared?.Invoke(this, EventArgs.Empty);
    }

    internal void RefreshLocalization()
    {
        LearningDisclosure.RefreshLocalization();
        // An empty property name tells bindings that every property changed, so all localized text
        // is read again.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Each keystroke starts a reload, and the generation check drops the results of the reloads it
    /// overtakes.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = ReloadAsync();

    partial void OnSourceChanged(DictionaryEntrySource value) => _ = ReloadAsync();

    [RelayCommand]
    private void SelectSource(DictionaryEntrySource source) => Source = source;

    [RelayCommand]
    private void ToggleSearch()
    {
        IsMoreMenuOpen = false;
        IsSearchOpen = !IsSearchOpen;
        // Closing search clears the text, which reloads the unfiltered list. Query already ignores
        // the text while search is closed.
        if (!IsSearchOpen && SearchText.Length > 0)
            SearchText = string.Empty;
    }

    [RelayCommand]
    private async Task LoadMoreAsync()
    {
        if (!_page.CanLoadMore)
            return;
        // If a reload starts meanwhile, this page is dropped and the loading flags are left to
        // that reload.
        var generation = _loadGeneration;
        _page.IsLoadingMore = true;
        RaisePageState();
        try
        {
            var page = await _dictionary.GetPageAsync(Source, Query(), PageSize, _page.NextCursor, CancellationToken.None);
            if (generation == _loadGeneration)
                Append(page);
        }
        catch (Exception) when (generation == _loadGeneration)
        {
            // Only the load-more flag is set, so the entries already shown stay visible.
            _page.IsLoadMoreError = true;
        }
        finally
        {
            if (generation == _loadGeneration)
            {
                _page.IsLoadingMore = false;
                RaisePageState();
            }
        }
    }

    [RelayCommand]
    private Task RetryAsync() => ReloadAsync();

    [RelayCommand]
    private void Add()
    {
        IsMoreMenuOpen = false;
        _editedEntry = null;
        DialogText = string.Empty;
        IsEditDialogOpen = true;
    }

    [RelayCommand]
    private void Edit(DictionaryItemViewModel? entry)
    {
        if (entry is null)
            return;
        _editedEntry = entry;
        DialogText = entry.Term;
        IsEditDialogOpen = true;
    }

    [RelayCommand]
    private void Delete(DictionaryItemViewModel? entry)
    {
        if (entry is null)
            return;
        _pendingDelete = entry;
        IsDeleteDialogOpen = true;
    }

    /// <summary>Saves the dialog's term as a new entry or over the edited one.</summary>
    [RelayCommand]
    private async Task SaveDialogAsync()
    {
        // A term of only whitespace counts as empty, and the dialog stays open with its text.
        var term = DialogText.Trim();
        if (term.Length == 0)
        {
            _toasts?.Show(MivatroStrings.App.Desktop.Dictionary.EmptyEntry, AppToastKind.Error);
            return;
        }
        // Read before awaiting, because CloseOverlays clears it.
        var edited = _editedEntry;
        var result = edited is null
            ? await _dictionary.AddAsync(term, CancellationToken.None)
            : await _dictionary.UpdateAsync(edited.Id, term, CancellationToken.None);
        if (!result.Succeeded)
        {
            // On failure the dialog stays open, so the term can be corrected.
            _toasts?.Show(FailureText(result.ErrorCode), AppToastKind.Error);
            return;
        }

        CloseOverlays();
        // A full reload rather than a local insert, so the entry appears in the order and filter
        // the service returns.
        await ReloadAsync();
    }

    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        var entry = _pendingDelete;
        // The dialog closes before the request, so a failed delete only shows a toast.
        CloseOverlays();
        if (entry is null)
            return;
        var result = await _dictionary.DeleteAsync(entry.Id, CancellationToken.None);
        if (!result.Succeeded)
        {
            _toasts?.Show(FailureText(result.ErrorCode), AppToastKind.Error);
            return;
        }

        // Removed locally without a reload. The count is clamped so it never goes below zero.
        Entries.Remove(entry);
        TotalCount = Math.Max(0, TotalCount - 1);
    }

    [RelayCommand]
    private void OpenTypelessImport()
    {
        IsMoreMenuOpen = false;
        IsTypelessImportFailed = false;
        TypelessImportStatus = string.Empty;
        TypelessImportSummary = null;
        IsTypelessImportDialogOpen = true;
    }

    /// <summary>
    /// Imports the Typeless dictionary, showing its progress, the added and skipped counts and why
    /// a run failed; a failed run can be started again.
    /// </summary>
    [RelayCommand]
    private async Task ImportTypelessAsync()
    {
        // A second call while a run is active does nothing.
        if (IsTypelessImportRunning)
            return;
        IsTypelessImportRunning = true;
        IsTypelessImportFailed = false;
        TypelessImportSummary = null;
        TypelessImportStatus = MivatroStrings.App.Desktop.Dictionary.TypelessReading;
        try
        {
            // Progress<T> posts to the synchronization context it was created on, so status
            // updates arrive there.
            var summary = await _typelessImport.ImportAsync(
                new Progress<TypelessDictionaryImportProgress>(progress => TypelessImportStatus =
                    MivatroStrings.App.Desktop.Dictionary.TypelessProgress(progress.Processed, progress.Total)),
                CancellationToken.None);
            // Any failed item marks the whole run failed. The summary still shows the added and
            // skipped counts.
            IsTypelessImportFailed = summary.Failed > 0;
            TypelessImportSummary = summary;
            TypelessImportStatus = IsTypelessImportFailed
                ? MivatroStrings.App.Desktop.Dictionary.TypelessFailed
                : MivatroStrings.App.Desktop.Dictionary.TypelessComplete;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The filter excludes cancellation. It is not shown as a failure; it propagates after
            // the finally and skips the reload.
            IsTypelessImportFailed = true;
            TypelessImportStatus = (exception as TypelessDictionaryImportException)?.Failure switch
            {
                TypelessDictionaryImportFailure.DataNotFound => MivatroStrings.App.Desktop.Dictionary.TypelessDataNotFound,
                TypelessDictionaryImportFailure.UnsupportedStore => MivatroStrings.App.Desktop.Dictionary.TypelessUnsupportedStore,
                TypelessDictionaryImportFailure.LoginExpired => MivatroStrings.App.Desktop.Dictionary.TypelessLoginExpired,
                TypelessDictionaryImportFailure.NetworkFailed => MivatroStrings.App.Desktop.Dictionary.TypelessNetworkFailed,
                _ => MivatroStrings.App.Desktop.Dictionary.TypelessFailed
            };
        }
        finally
        {
            IsTypelessImportRunning = false;
        }

        // This also runs after a failed run. Change notifications are ignored while an import
        // runs, so this reload covers them.
        await ReloadAsync();
    }

    [RelayCommand]
    private void CancelOverlay() => CloseOverlays();

    private async Task ReloadAsync()
    {
        // Incrementing first makes every load in flight stale. The revision is read before the
        // request, so a change made during the request still triggers a reload.
        var generation = ++_loadGeneration;
        _loadedRevision = _changes.Revision;
        _page.Reset();
        _page.IsInitialLoading = true;
        _page.ActiveLoadGeneration = generation;
        // The list is emptied at once and stays empty until the first page arrives.
        Entries.Clear();
        TotalCount = 0;
        RaisePageState();
        try
        {
            var page = await _dictionary.GetPageAsync(Source, Query(), PageSize, null, CancellationToken.None);
            if (generation != _loadGeneration)
                return;
            _page.HasLoaded = true;
            Append(page);
        }
        catch (Exception) when (generation == _loadGeneration)
        {
            _page.IsError = true;
        }
        finally
        {
            if (generation == _loadGeneration)
            {
                _page.IsInitialLoading = false;
                _page.ActiveLoadGeneration = null;
                RaisePageState();
            }
        }
    }

    /// <summary>
    /// Another signed-in account reloads the page and its learning notice; the loop ends with the
    /// app.
    /// </summary>
    private async Task WatchAccountAsync()
    {
        await foreach (var snapshot in _authentication.WatchAccountAsync(CancellationToken.None))
        {
            // A sign-out to null counts as a change too.
            if (snapshot.AuthenticatedAccount == _account)
                continue;
            _account = snapshot.AuthenticatedAccount;
            await LearningDisclosure.LoadAsync();
            await ReloadAsync();
        }
    }

    /// <summary>
    /// A change to the shown source of the signed-in account (a learned word, an undo, an edit
    /// elsewhere) reloads the page, unless a reload started after it; a running import reloads
    /// once it ends.
    /// </summary>
    private async Task WatchChangesAsync()
    {
        await foreach (var change in _changes.WatchAsync(CancellationToken.None))
        {
            // Only changes to the shown source and the current account count. The other source is
            // read fresh when the selector switches, because switching reloads.
            if (change.Source == Source && change.Account == _account &&
                change.Revision > _loadedRevision && !IsTypelessImportRunning)
                await ReloadAsync();
        }
    }

    private void Append(DictionaryPage page)
    {
        var query = Query() ?? string.Empty;
        foreach (var entry in page.Entries)
        {
            // An entry whose Id is already held is skipped, so overlapping pages never add a row
            // twice. The check scans every held entry.
            if (_page.Entries.Any(existing => existing.Id == entry.Id))
                continue;
            _page.Entries.Add(entry);
            Entries.Add(new DictionaryItemViewModel(entry, query));
        }

        // The totals come from the latest page and replace any local adjustment.
        _page.TotalCount = page.TotalCount;
        _page.NextCursor = page.NextCursor;
        TotalCount = page.TotalCount;
    }

    private void CloseOverlays()
    {
        _editedEntry = null;
        _pendingDelete = null;
        IsEditDialogOpen = false;
        IsDeleteDialogOpen = false;
        IsTypelessImportDialogOpen = false;
    }

    private void RaisePageState()
    {
        OnPropertyChanged(nameof(CanLoadMore));
        OnPropertyChanged(nameof(IsInitialLoading));
        OnPropertyChanged(nameof(IsLoadingMore));
        OnPropertyChanged(nameof(IsError));
    }

    /// <summary>
    /// Unknown or null codes fall back to the generic failure text.
    /// </summary>
    private static string FailureText(string? errorCode) => errorCode switch
    {
        "duplicate" => MivatroStrings.App.Desktop.Dictionary.EntryAlreadyExists,
        "stale_entry" or "not_found" => MivatroStrings.App.Desktop.Dictionary.EntryNotFound,
        _ => MivatroStrings.App.Desktop.Dictionary.RequestFailed
    };

    /// <summary>
    /// Null when search is closed or blank, so the service gets no filter; otherwise the trimmed
    /// text.
    /// </summary>
    private string? Query() => IsSearchOpen && !string.IsNullOrWhiteSpace(SearchText) ? SearchText.Trim() : null;
}
