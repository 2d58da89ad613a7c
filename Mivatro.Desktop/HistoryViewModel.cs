using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mivatro.Application;
using Mivatro.Desktop.Localization.Generated;

namespace Mivatro.Desktop;

/// <summary>
/// History screen state: pages of the signed-in account's records, search, the retention policy,
/// the row actions (copy, retry, audio download, delete), the per-entry More menu and the
/// confirmation dialogs.
/// </summary>
internal sealed partial class HistoryViewModel : ObservableObject
{
    /// <summary>
    /// Each request asks for at most 40 records, and LoadMore appends the next 40 from the cursor
    /// the previous page returned.
    /// </summary>
    private const int PageSize = 40;
    private readonly IHistoryUserService _history;
    private readonly IAuthenticationSessionService _authentication;
    private readonly IAppToastService? _toasts;
    private HistoryCursor? _nextCursor;
    /// <summary>
    /// This is sent with every retention change. Only a successful read that carries a generation
    /// updates it; otherwise it keeps its last value.
    /// </summary>
    private long _policyGeneration;
    /// <summary>
    /// Every reload bumps this, so a page that arrives after a newer reload began is dropped.
    /// Typing "a" then "ab" starts versions 1 and 2, and a late answer for version 1 is ignored.
    /// </summary>
    private long _loadVersion;
    private Task? _watchTask;
    private HistoryItemViewModel? _deleteEntry;
    private HistoryItemViewModel? _retryEntry;
    private HistoryRetentionPolicy? _pendingRetention;

    [ObservableProperty] private HistoryRetentionPolicy _retentionPolicy = HistoryRetentionPolicy.Forever;
    [ObservableProperty] private bool _isSearchOpen;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _isDeleteDialogOpen;
    [ObservableProperty] private bool _isRetentionDialogOpen;
    [ObservableProperty] private bool _isRetryConfirmDialogOpen;
    [ObservableProperty] private bool _hasMore;
    [ObservableProperty] private bool _isLoadingMore;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHistoryVisible))]
    private bool _isInitialLoading;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEntryMoreMenuOpen))]
    private HistoryItemViewModel? _openMoreMenuEntry;

    public HistoryViewModel(
        IHistoryUserService history,
        IAuthenticationSessionService authentication,
        IAppToastService? toasts = null)
    {
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _authentication = authentication ?? throw new ArgumentNullException(nameof(authentication));
        _toasts = toasts;
        RetentionOptions = CreateRetentionOptions();
        // Entries.Count raises no property change of its own, so IsHistoryVisible is re-announced
        // on every add, remove and clear.
        Entries.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsHistoryVisible));
    }

    public ObservableCollection<HistoryItemViewModel> Entries { get; } = [];

    public IReadOnlyList<HistoryRetentionOption> RetentionOptions { get; private set; }

    public bool IsEntryMoreMenuOpen => OpenMoreMenuEntry is not null;

    public bool IsHistoryVisible => !IsInitialLoading && Entries.Count > 0;

    public string CopyText => MivatroStrings.App.Desktop.History.Copy;
    public string RetryText => MivatroStrings.App.Desktop.History.Retry;
    public string RetryingText => MivatroStrings.App.Desktop.History.Retrying;
    public string DownloadAudioText => MivatroStrings.App.Desktop.History.DownloadAudio;
    public string DeleteText => MivatroStrings.App.Desktop.History.Delete;
    public string DeleteTitleText => MivatroStrings.App.Desktop.History.DeleteTitle;
    public string DeleteWarningText => MivatroStrings.App.Desktop.History.DeleteWarning;
    public string RetentionChangeTitleText => MivatroStrings.App.Desktop.History.RetentionChangeTitle;
    public string RetentionChangeWarningText => MivatroStrings.App.Desktop.History.RetentionChangeWarning;
    public string RetentionSaveAndDeleteText => MivatroStrings.App.Desktop.History.RetentionSaveAndDelete;
    public string RetryConfirmTitleText => MivatroStrings.App.Desktop.History.RetryConfirmTitle;
    public string RetryConfirmWarningText => MivatroStrings.App.Desktop.History.RetryConfirmWarning;
    public string RetryConfirmActionText => MivatroStrings.App.Desktop.History.RetryConfirmAction;

    /// <summary>
    /// Loads the retention policy and the first page, and starts following history changes once.
    /// </summary>
    internal async Task InitializeAsync()
    {
        // This keeps a single watch loop across repeated visits. A loop that has finished, for
        // instance one started while nobody was signed in, is replaced.
        if (_watchTask is null || _watchTask.IsCompleted)
            _watchTask = WatchChangesAsync();
        await LoadRetentionAsync();
        await ReloadAsync();
    }

    internal void PrepareForNavigationEntry()
    {
        DismissTransientUi();
        CloseOverlays();
    }

    internal void DismissHistoryToast() => _toasts?.Dismiss();

    internal void DismissEntryMenus() => ToggleMore(null);

    /// <summary>
    /// Escape without a dialog: closes the More menu, and an empty search.
    /// </summary>
    internal void DismissTransientUi()
    {
        DismissEntryMenus();
        // A search that holds text stays open on Escape, so its filter is not lost.
        if (IsSearchOpen && string.IsNullOrWhiteSpace(SearchText))
            IsSearchOpen = false;
    }

    internal void RefreshLocalization()
    {
        // Rebuilding the options swaps their labels. Reassigning the same policy raises no change
        // by itself; the all-properties notification at the end makes the selection re-bind
        // against the new list.
        var policy = RetentionPolicy;
        RetentionOptions = CreateRetentionOptions();
        OnPropertyChanged(nameof(RetentionOptions));
        RetentionPolicy = policy;
        foreach (var entry in Entries)
            entry.RefreshLocalization();
        ApplySectionTitles();
        // An empty property name tells bindings that every property changed, so all the localized
        // Text properties are read again.
        OnPropertyChanged(string.Empty);
    }

    [RelayCommand]
    private void ToggleMore(HistoryItemViewModel? entry)
    {
        // The previous entry's flag is cleared first, so at most one entry ever has IsMoreMenuOpen
        // set.
        var previous = OpenMoreMenuEntry;
        if (previous is not null)
            previous.IsMoreMenuOpen = false;
        // The same entry's button closes its menu; another entry's moves the menu there.
        OpenMoreMenuEntry = entry is null || ReferenceEquals(previous, entry) ? null : entry;
        if (OpenMoreMenuEntry is { } opened)
            opened.IsMoreMenuOpen = true;
    }

    [RelayCommand]
    private void ToggleSearch()
    {
        DismissEntryMenus();
        IsSearchOpen = !IsSearchOpen;
        // Clearing the text fires OnSearchTextChanged, so closing a non-empty search reloads the
        // unfiltered list.
        if (!IsSearchOpen && SearchText.Length > 0)
            SearchText = string.Empty;
    }

    [RelayCommand]
    private async Task SelectRetentionAsync(HistoryRetentionOption? option)
    {
        if (option is null || option.Policy == RetentionPolicy)
            return;
        DismissEntryMenus();
        // A shorter policy deletes records, so it waits for confirmation.
        if (option.Policy < RetentionPolicy)
        {
            _pendingRetention = option.Policy;
            IsRetentionDialogOpen = true;
            return;
        }

        await ApplyRetentionAsync(option.Policy, confirmDestructiveChange: false);
    }

    [RelayCommand]
    private async Task ConfirmRetentionAsync()
    {
        // The dialogs close before the await, so they are already gone while the request runs.
        CloseOverlays();
        if (_pendingRetention is { } policy)
            await ApplyRetentionAsync(policy, confirmDestructiveChange: true);
    }

    [RelayCommand]
    private async Task CopyAsync(HistoryItemViewModel? entry)
    {
        DismissEntryMenus();
        if (entry is null || Scope() is not { } account)
            return;
        var result = await _history.CopyAsync(account, entry.Target, CancellationToken.None);
        if (result.Status == HistoryCommandStatus.Completed)
            _toasts?.Show(MivatroStrings.App.Desktop.History.Copied, AppToastKind.Success);
    }

    /// <summary>
    /// Several entries may retry at the same time, and each shows its own IsRetrying state.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task RetryAsync(HistoryItemViewModel? entry)
    {
        DismissEntryMenus();
        if (entry is not null)
            await RetryEntryAsync(entry, confirmTextReplacement: false);
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ConfirmRetryAsync()
    {
        CloseOverlays();
        if (_retryEntry is { } entry)
            await RetryEntryAsync(entry, confirmTextReplacement: true);
    }

    [RelayCommand]
    private async Task DownloadAudioAsync(HistoryItemViewModel? entry)
    {
        DismissEntryMenus();
        if (entry is null || Scope() is not { } account)
            return;
        var result = await _history.ExportWavAsync(account, entry.Target, CancellationToken.None);
        // Closing the save dialog without choosing a file is no failure.
        if (result.Status != HistoryCommandStatus.Cancelled)
            ShowResult(result, MivatroStrings.App.Desktop.History.DownloadAudioSucceeded, MivatroStrings.App.Desktop.History.DownloadAudioFailed);
    }

    [RelayCommand]
    private void RequestDelete(HistoryItemViewModel? entry)
    {
        DismissEntryMenus();
        if (entry is null)
            return;
        _deleteEntry = entry;
        IsDeleteDialogOpen = true;
    }

    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        CloseOverlays();
        // The account is read at confirm time. If it signed out after the dialog opened, nothing
        // is deleted.
        if (_deleteEntry is not { } entry || Scope() is not { } account)
            return;
        var result = await _history.DeleteAsync(account, entry.Target, CancellationToken.None);
        if (result.Status == HistoryCommandStatus.Completed)
            Entries.Remove(entry);
        ShowResult(result, MivatroStrings.App.Desktop.History.DeleteSucceeded, MivatroStrings.App.Desktop.History.DeleteFailed);
    }

    [RelayCommand]
    private void CancelOverlay() => CloseOverlays();

    [RelayCommand]
    private async Task LoadMoreAsync()
    {
        // This blocks overlapping page requests and paging during the first load. A null cursor
        // means the last page was reached.
        if (!HasMore || IsLoadingMore || IsInitialLoading || _nextCursor is null || Scope() is not { } account)
            return;
        var version = _loadVersion;
        IsLoadingMore = true;
        try
        {
            var result = await _history.GetPageAsync(
                new HistoryPageRequest(account, Query(), PageSize, _nextCursor), CancellationToken.None);
            // A reload that began during this request now owns the list, so this page is
            // discarded.
            if (version == _loadVersion)
                AppendPage(result);
        }
        finally
        {
            IsLoadingMore = false;
        }
    }

    /// <summary>
    /// This is fire-and-forget. Every keystroke starts a reload, and the version check keeps only
    /// the newest result.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = ReloadAsync();

    private async Task ReloadAsync()
    {
        // The version is taken before any await, so reloads are ordered by when they started.
        var version = ++_loadVersion;
        DismissEntryMenus();
        // When nobody is signed in, the list is emptied and paging ends.
        if (Scope() is not { } account)
        {
            Entries.Clear();
            HasMore = false;
            return;
        }

        // While this is set, the list is hidden and LoadMore does nothing.
        IsInitialLoading = true;
        try
        {
            var result = await _history.GetPageAsync(new HistoryPageRequest(account, Query(), PageSize), CancellationToken.None);
            // A newer reload or search started meanwhile owns the list.
            if (version != _loadVersion)
                return;
            Entries.Clear();
            // The cursor is reset so that AppendPage sets it only from the new first page.
            _nextCursor = null;
            AppendPage(result);
        }
        finally
        {
            // Only the newest reload clears the flag. An older one that finishes late leaves the
            // newer one's loading state in place.
            if (version == _loadVersion)
                IsInitialLoading = false;
        }
    }

    private void AppendPage(HistoryPageResult result)
    {
        // A failed read ends paging but leaves Entries as it is, which after a reload means empty.
        if (result.Kind != HistoryReadResultKind.Success || result.Page is not { } page)
        {
            HasMore = false;
            return;
        }

        var capability = _history.StorageCapability.Capability;
        foreach (var record in page.Records)
        {
            // A record already listed by Id is skipped, so a record that appears on two pages is
            // shown once.
            if (Entries.All(entry => entry.Id != record.RecordId.Value))
                Entries.Add(new HistoryItemViewModel(record, capability));
        }

        _nextCursor = page.NextCursor;
        HasMore = page.NextCursor is not null;
        // Titles are recomputed over the whole list, because the new page may continue the last
        // day of the previous one.
        ApplySectionTitles();
    }

    private async Task LoadRetentionAsync()
    {
        if (Scope() is not { } account)
            return;
        var result = await _history.GetRetentionPolicyAsync(account, CancellationToken.None);
        if (result.Kind != HistoryReadResultKind.Success || result.Policy is not { } policy)
            return;
        _policyGeneration = result.PolicyGeneration ?? _policyGeneration;
        RetentionPolicy = policy;
    }

    private async Task ApplyRetentionAsync(HistoryRetentionPolicy policy, bool confirmDestructiveChange)
    {
        if (Scope() is not { } account)
            return;
        var result = await _history.SetRetentionPolicyAsync(
            new HistoryRetentionChange(account, policy, confirmDestructiveChange, _policyGeneration),
            CancellationToken.None);
        if (result.Status != HistoryCommandStatus.Completed)
        {
            _toasts?.Show(MivatroStrings.App.Desktop.History.RetentionSaveFailed, AppToastKind.Error);
            return;
        }

        // Reloading the policy fetches the new generation. The chosen policy is then set even if
        // that read failed. The list reloads because a shorter policy can remove records.
        await LoadRetentionAsync();
        RetentionPolicy = policy;
        await ReloadAsync();
    }

    /// <summary>
    /// The retry coordinator refuses to replace an entry's text unless the user confirmed it; that
    /// refusal asks with the confirmation dialog, whose action retries with confirmation.
    /// </summary>
    private async Task RetryEntryAsync(HistoryItemViewModel entry, bool confirmTextReplacement)
    {
        if (Scope() is not { } account)
            return;
        // The flag is reset in finally, so a call that throws does not leave the entry stuck as
        // retrying.
        entry.IsRetrying = true;
        HistoryCommandResult result;
        try
        {
            result = await _history.RetryAsync(account, entry.Target, confirmTextReplacement, CancellationToken.None);
        }
        finally
        {
            entry.IsRetrying = false;
        }

        // Only the unconfirmed attempt opens the dialog. A rejection after confirmation falls
        // through to the failure toast, so the dialog cannot loop.
        if (result.Status == HistoryCommandStatus.Rejected && !confirmTextReplacement)
        {
            _retryEntry = entry;
            IsRetryConfirmDialogOpen = true;
            return;
        }

        if (result.UpdatedRecord is { } updated)
            entry.ReplaceSummary(updated);
        ShowResult(result, MivatroStrings.App.Desktop.History.RetrySucceeded, MivatroStrings.App.Desktop.History.RetryFailed);
    }

    private void ShowResult(HistoryCommandResult result, string succeeded, string failed)
    {
        var completed = result.Status == HistoryCommandStatus.Completed;
        _toasts?.Show(completed ? succeeded : failed, completed ? AppToastKind.Success : AppToastKind.Error);
    }

    /// <summary>
    /// Any change to the account's history reloads the first page; the loop ends with the app.
    /// </summary>
    private async Task WatchChangesAsync()
    {
        // The condition is checked at the top of each turn. With nobody signed in, the task ends
        // and a later InitializeAsync starts another.
        while (_authentication.CurrentAccount.AuthenticatedAccount is { } binding)
        {
            try
            {
                // The account's lifetime token ends the watch when it signs out or changes.
                await foreach (var _ in _history.WatchChangesAsync(
                    new HistoryAccountScope(binding.UserId, binding.AccountEpoch), binding.LifetimeCancellation))
                    await ReloadAsync();
            }
            catch (OperationCanceledException)
            {
            }

            // If nobody is signed in by this point, this reload empties the list.
            await ReloadAsync();
            // The account ended; wait for the next one before watching again.
            await foreach (var snapshot in _authentication.WatchAccountAsync(CancellationToken.None))
            {
                if (snapshot.AuthenticatedAccount is not null)
                {
                    await LoadRetentionAsync();
                    await ReloadAsync();
                    // Control returns to the outer loop, which reads the new account and watches
                    // it.
                    break;
                }
            }
        }
    }

    private void CloseOverlays()
    {
        IsDeleteDialogOpen = false;
        IsRetentionDialogOpen = false;
        IsRetryConfirmDialogOpen = false;
    }

    private void ApplySectionTitles()
    {
        DateOnly? previous = null;
        // This uses local time at the moment of the call. "Today" and "Yesterday" do not move at
        // midnight until the titles are recomputed.
        var today = DateOnly.FromDateTime(DateTime.Now);
        foreach (var entry in Entries)
        {
            var day = DateOnly.FromDateTime(entry.Summary.CreatedAt.LocalDateTime);
            string? title = null;
            // Only the first entry of each run of same-day entries gets a title. Days [D, D, D-1]
            // give [title, null, title], so the list is expected to be in date order.
            if (day != previous)
            {
                title = day == today ? MivatroStrings.App.Desktop.History.Today
                    : day == today.AddDays(-1) ? MivatroStrings.App.Desktop.History.Yesterday
                    : day.ToString("D", UiCultureState.CurrentCulture);
            }

            entry.SetSectionTitle(title, previous is null);
            previous = day;
        }
    }

    /// <summary>
    /// Text that is only whitespace counts as no search; any other text is trimmed.
    /// </summary>
    private string? Query() => IsSearchOpen && !string.IsNullOrWhiteSpace(SearchText) ? SearchText.Trim() : null;

    private HistoryAccountScope? Scope() =>
        _authentication.CurrentAccount.AuthenticatedAccount is { } account
            ? new HistoryAccountScope(account.UserId, account.AccountEpoch)
            : null;

    private static IReadOnlyList<HistoryRetentionOption> CreateRetentionOptions() =>
    [
        new(HistoryRetentionPolicy.DoNotSave, MivatroStrings.App.Desktop.History.RetentionNever),
        new(HistoryRetentionPolicy.TwentyFourHours, MivatroStrings.App.Desktop.History.Retention24Hours),
        new(HistoryRetentionPolicy.SevenDays, MivatroStrings.App.Desktop.History.Retention1Week),
        new(HistoryRetentionPolicy.OneCalendarMonth, MivatroStrings.App.Desktop.History.Retention1Month),
        new(HistoryRetentionPolicy.Forever, MivatroStrings.App.Desktop.History.RetentionNeverExpire)
    ];
}
