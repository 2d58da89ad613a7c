using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mivatro.Application;

namespace Mivatro.Desktop;

/// <summary>
/// Dictionary screen state: pages of the manual entries, search, the add, edit and delete dialogs
/// and the Typeless import.
/// </summary>
internal sealed partial class DictionaryViewModel : ObservableObject
{
    private const int PageSize = 60;
    private readonly IDictionaryService _dictionary;
    private readonly TypelessDictionaryImportCoordinator _typelessImport;
    private readonly IAppToastService? _toasts;
    private readonly DictionarySourcePageCache _page = new();
    private long _loadGeneration;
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

    public DictionaryViewModel(
        IDictionaryService dictionary,
        TypelessDictionaryImportCoordinator typelessImport,
        IAppToastService? toasts = null)
    {
        _dictionary = dictionary ?? throw new ArgumentNullException(nameof(dictionary));
        _typelessImport = typelessImport ?? throw new ArgumentNullException(nameof(typelessImport));
        _toasts = toasts;
    }

    /// <summary>Raised after PrepareForNavigationEntry so the view can resync its search box.</summary>
    internal event EventHandler? NavigationEntryPrepared;

    public ObservableCollection<DictionaryItemViewModel> Entries { get; } = [];

    public bool IsOverlayOpen => IsEditDialogOpen || IsDeleteDialogOpen || IsTypelessImportDialogOpen;

    public bool CanLoadMore => _page.CanLoadMore;

    public bool IsInitialLoading => _page.IsInitialLoading;

    public bool IsLoadingMore => _page.IsLoadingMore;

    public bool IsError => _page.IsError;

    internal Task InitializeAsync() => _page.HasLoaded || _page.IsInitialLoading ? Task.CompletedTask : ReloadAsync();

    internal void PrepareForNavigationEntry()
    {
        IsMoreMenuOpen = false;
        NavigationEntryPrepared?.Invoke(this, EventArgs.Empty);
    }

    internal void RefreshLocalization() => OnPropertyChanged(string.Empty);

    partial void OnSearchTextChanged(string value) => _ = ReloadAsync();

    [RelayCommand]
    private void ToggleSearch()
    {
        IsMoreMenuOpen = false;
        IsSearchOpen = !IsSearchOpen;
        if (!IsSearchOpen && SearchText.Length > 0)
            SearchText = string.Empty;
    }

    [RelayCommand]
    private async Task LoadMoreAsync()
    {
        if (!_page.CanLoadMore)
            return;
        var generation = _loadGeneration;
        _page.IsLoadingMore = true;
        RaisePageState();
        try
        {
            var page = await _dictionary.GetPageAsync(DictionaryEntrySource.Manual, Query(), PageSize, _page.NextCursor, CancellationToken.None);
            if (generation == _loadGeneration)
                Append(page);
        }
        catch (Exception) when (generation == _loadGeneration)
        {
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
        var term = DialogText.Trim();
        if (term.Length == 0)
            return;
        var edited = _editedEntry;
        var result = edited is null
            ? await _dictionary.AddAsync(term, CancellationToken.None)
            : await _dictionary.UpdateAsync(edited.Id, term, CancellationToken.None);
        if (!result.Succeeded)
        {
            _toasts?.Show(result.ErrorCode ?? term, AppToastKind.Error);
            return;
        }

        CloseOverlays();
        await ReloadAsync();
    }

    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        var entry = _pendingDelete;
        CloseOverlays();
        if (entry is null)
            return;
        var result = await _dictionary.DeleteAsync(entry.Id, CancellationToken.None);
        if (!result.Succeeded)
        {
            _toasts?.Show(result.ErrorCode ?? entry.Term, AppToastKind.Error);
            return;
        }

        Entries.Remove(entry);
        TotalCount = Math.Max(0, TotalCount - 1);
    }

    [RelayCommand]
    private void OpenTypelessImport()
    {
        IsMoreMenuOpen = false;
        IsTypelessImportFailed = false;
        IsTypelessImportDialogOpen = true;
    }

    /// <summary>Imports the Typeless dictionary; a failed run can be started again.</summary>
    [RelayCommand]
    private async Task ImportTypelessAsync()
    {
        if (IsTypelessImportRunning)
            return;
        IsTypelessImportRunning = true;
        IsTypelessImportFailed = false;
        try
        {
            var summary = await _typelessImport.ImportAsync(null, CancellationToken.None);
            IsTypelessImportFailed = summary.Failed > 0;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            IsTypelessImportFailed = true;
        }
        finally
        {
            IsTypelessImportRunning = false;
        }

        await ReloadAsync();
    }

    [RelayCommand]
    private void CancelOverlay() => CloseOverlays();

    private async Task ReloadAsync()
    {
        var generation = ++_loadGeneration;
        _page.Reset();
        _page.IsInitialLoading = true;
        _page.ActiveLoadGeneration = generation;
        Entries.Clear();
        RaisePageState();
        try
        {
            var page = await _dictionary.GetPageAsync(DictionaryEntrySource.Manual, Query(), PageSize, null, CancellationToken.None);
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

    private void Append(DictionaryPage page)
    {
        var query = Query() ?? string.Empty;
        foreach (var entry in page.Entries)
        {
            if (_page.Entries.Any(existing => existing.Id == entry.Id))
                continue;
            _page.Entries.Add(entry);
            Entries.Add(new DictionaryItemViewModel(entry, query));
        }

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

    private string? Query() => IsSearchOpen && !string.IsNullOrWhiteSpace(SearchText) ? SearchText.Trim() : null;
}
