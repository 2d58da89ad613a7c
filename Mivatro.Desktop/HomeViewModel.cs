/*
 * Backs the Home screen: it loads a year of usage records, turns the summary into clamped counters
 * and formatted duration texts, and lays the active days out as a calendar grid with streaks and
 * month labels. LoadAsync runs the fetch under a token linked to the view model's lifetime and
 * records request, success, cancellation or failure diagnostics. It hands a response to Apply,
 * which feeds BuildCalendar; RefreshFromAsync clears the loaded flag so the same path runs again.
 * ResetForAccount cancels any fetch in flight and zeroes the usage figures, while
 * RefreshLocalization rebuilds the grid from the current cells' active dates. A background watch
 * on keyboard snapshots re-raises the shortcut texts, a semaphore serializes the persisted
 * community-welcome flag, and DisposeAsync cancels the lifetime token that ends the watch and
 * makes later calls return early.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mivatro.Application;
using Mivatro.Desktop.Localization.Generated;
using Mivatro.Domain.Keyboard;
using Mivatro.Windows.Platform;

namespace Mivatro.Desktop;

internal sealed partial class HomeViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Number of days passed to the trial reward title; the dialog's first title line is built from
    /// it.
    /// </summary>
    private const long TrialRewardDays = 14;
    private static readonly Uri DiscordCommunityUri = new("https://discord.gg/example-invite");
    private readonly IHomeUsageRecordsService? _usageRecords;
    private readonly ILocalDiagnostics _diagnostics;
    private readonly ISystemBrowserLauncher? _browserLauncher;
    private readonly ICommunityWelcomeStateStore? _communityWelcomeState;
    private readonly IKeyboardCapabilityStateSource? _keyboard;
    private readonly IKeyboardBindingDisplayService? _bindingDisplay;
    /// <summary>
    /// Holds one permit: the show and reset welcome methods keep it across their awaited store
    /// calls, so one method's read and write of the shown flag cannot interleave with the other's.
    /// </summary>
    private readonly SemaphoreSlim _communityWelcomeGate = new(1, 1);
    private readonly Uri? _useCasesUri;
    /// <summary>
    /// Culture the current cells were built in; BuildCalendar reuses the cells only while this
    /// still equals the UI culture.
    /// </summary>
    private CultureInfo? _calendarCulture;
    private readonly ObservableCollection<HomeCalendarCell> _calendar = [];
    /// <summary>
    /// Cancelled once in DisposeAsync; each load token is linked to it, and the shortcut watch and
    /// the early-return guards read it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Token source of the load in flight, or null; ResetForAccount and DisposeAsync cancel it, and
    /// a finishing load clears it only if it still owns it.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    /// <summary>
    /// Set after any finished attempt, failures included, so LoadAsync skips until RefreshFromAsync
    /// or ResetForAccount clears it.
    /// </summary>
    private bool _hasLoaded;
    private bool _isLoading;
    /// <summary>
    /// Holds 0 or 1 and is swapped with Interlocked, so the body of DisposeAsync runs once.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Last accepted viewport width; it starts at the same 696 used for the initial CalendarLayout.
    /// </summary>
    private double _calendarViewportWidth = 696d;

    public HomeViewModel(
        IHomeUsageRecordsService? usageRecords = null,
        ISystemBrowserLauncher? browserLauncher = null,
        Uri? useCasesUri = null,
        ICommunityWelcomeStateStore? communityWelcomeState = null,
        ILocalDiagnostics? diagnostics = null,
        IKeyboardCapabilityStateSource? keyboard = null,
        IKeyboardBindingDisplayService? bindingDisplay = null)
    {
        _usageRecords = usageRecords;
        _diagnostics = diagnostics ?? NullLocalDiagnostics.Instance;
        _browserLauncher = browserLauncher;
        _useCasesUri = useCasesUri;
        _communityWelcomeState = communityWelcomeState;
        _keyboard = keyboard;
        _bindingDisplay = bindingDisplay;
        // The returned task is discarded; the watch ends through its own catch when _lifetime is
        // cancelled.
        if (_keyboard is not null) _ = WatchShortcutAsync(_keyboard);
        MonthLabels = new ReadOnlyCollection<HomeCalendarMonthLabel>([]);
        // Builds an empty grid for today at the default width, so the view has cells before any
        // load; with no active date every count starts at zero.
        BuildCalendar([]);
    }

    public IReadOnlyList<HomeCalendarCell> Calendar => _calendar;
    public string ActiveDaysText => MivatroStrings.App.Desktop.Home.ActiveDays;
    public string AverageDictationSpeedText => MivatroStrings.App.Desktop.Home.AverageDictationSpeed;
    public string CheckInSubtitleText => MivatroStrings.App.Desktop.Home.CheckInSubtitle;
    public string CheckInTitleText => MivatroStrings.App.Desktop.Home.CheckInTitle;
    public string ActiveDaysDisplayText => $"{ActiveDays} {MivatroStrings.App.Desktop.Home.DayUnit}";
    public string CurrentStreakText => MivatroStrings.App.Desktop.Home.CurrentStreak;
    public string CurrentStreakDisplayText => $"{CurrentStreak} {MivatroStrings.App.Desktop.Home.DayUnit}";
    public string DiscordText => MivatroStrings.App.Desktop.Home.TrialRewardJoinDiscord;
    /// <summary>
    /// Splits the title over two lines: the localized title loses the leading prefix when it starts
    /// with it (ordinal comparison), and the second line comes from the community title string.
    /// </summary>
    public string DiscordDialogTitleFirstLineText
    {
        get
        {
            const string prefix = "🎉 ";
            var title = MivatroStrings.App.Desktop.Home.TrialRewardTitle(TrialRewardDays);
            return title.StartsWith(prefix, StringComparison.Ordinal)
                ? title[prefix.Length..]
                : title;
        }
    }
    public string DiscordDialogTitleSecondLineText => MivatroStrings.App.Desktop.Home.TrialRewardCommunityTitle;
    public string DiscordDialogBodyText => MivatroStrings.App.Desktop.Home.TrialRewardBody;
    public string DayUnitText => MivatroStrings.App.Desktop.Home.DayUnit;
    /// <summary>
    /// AbbreviatedDayNames starts at Sunday, so indices 1, 3 and 5 give Monday, Wednesday and
    /// Friday in the current culture.
    /// </summary>
    public string FridayText => UiCultureState.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[5];
    public string HeaderTitleText => MivatroStrings.App.Desktop.Home.HeaderTitle;
    public string LongestStreakText => MivatroStrings.App.Desktop.Home.LongestStreak;
    public string LoadErrorText => MivatroStrings.App.Desktop.Home.DataLoadFailed;
    public string RetryText => MivatroStrings.Common.Action.Retry;
    public string LongestStreakDisplayText => $"{LongestStreak} {MivatroStrings.App.Desktop.Home.DayUnit}";
    public string MondayText => UiCultureState.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[1];
    public string PopularUseCasesText => MivatroStrings.App.Desktop.Home.PopularUseCases;
    public string PrivacyMessageText => MivatroStrings.App.Desktop.Home.PrivacyMessage;
    public string ShortcutHoldText => MivatroStrings.App.Desktop.Settings.VoiceInputHold;
    public string HomeVoiceShortcutText => IsPressToggleShortcut
        ? MivatroStrings.App.Desktop.Home.ShortcutPressToggleTitle
        : MivatroStrings.App.Desktop.Home.ShortcutHold;
    public string HomeShortcutDescription => IsPressToggleShortcut
        ? MivatroStrings.App.Desktop.Home.ShortcutPressToggleInstruction
        : MivatroStrings.App.Desktop.Home.ShortcutInstruction;
    /// <summary>
    /// True only when a trusted binding set exists and its trigger mode is PressToggle; with no
    /// keyboard source or no trusted set, the hold texts are used.
    /// </summary>
    private bool IsPressToggleShortcut =>
        _keyboard?.Current.Configuration.TrustedBindingSet?.TriggerMode == VoiceShortcutTriggerMode.PressToggle;
    public string ShortcutInstructionText => MivatroStrings.App.Desktop.Home.ShortcutInstruction;
    public string ShortcutOrText => MivatroStrings.App.Desktop.Home.ShortcutOr;
    /// <summary>
    /// The trusted voice shortcut as the keycap shows it, with modifier names in the UI culture;
    /// empty while no binding set is trusted.
    /// </summary>
    public string ShortcutKeycapText =>
        _keyboard?.Current.Configuration.TrustedBindingSet is { } bindingSet && _bindingDisplay is not null
            ? OnboardingShortcutDisplayLocalizer.Localize(
                bindingSet.Binding,
                _bindingDisplay.Project(bindingSet.Binding),
                UiCultureState.CurrentUICulture).DisplayName
            : string.Empty;
    public string TimeSavedLabelText => MivatroStrings.App.Desktop.Home.TimeSaved;
    public string TotalDictationTimeText => MivatroStrings.App.Desktop.Home.TotalDictationTime;
    public string WednesdayText => UiCultureState.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[3];
    public string WordsDictatedText => MivatroStrings.App.Desktop.Home.WordsDictated;
    public string WordsPerMinuteUnitText => MivatroStrings.App.Desktop.Home.WordsPerMinuteUnit;
    public string WordsUnitText => MivatroStrings.App.Desktop.Home.WordsUnit;

    public int ActiveDays { get; private set; }
    public int CurrentStreak { get; private set; }
    public int LongestStreak { get; private set; }
    public ReadOnlyCollection<HomeCalendarMonthLabel> MonthLabels { get; private set; }
    internal HomeCalendarLayout CalendarLayout { get; private set; } =
        new(DateTime.UtcNow.Date, 696d);
    public double CalendarContentWidth => CalendarLayout.ContentWidth;

    internal void SetCalendarViewportWidth(double width)
    {
        // Ignores NaN, infinities, zero and negative widths, and changes under 0.1. For example,
        // 696 to 696.05 is dropped, while 696 to 700 triggers a relayout.
        if (!double.IsFinite(width) || width <= 0 || Math.Abs(width - _calendarViewportWidth) < 0.1) return;

        _calendarViewportWidth = width;
        // Keeps Today from the old layout, so only the width changes; existing cells and labels
        // are updated in place, not rebuilt.
        CalendarLayout = new HomeCalendarLayout(CalendarLayout.Today, width);
        foreach (var cell in _calendar) cell.UpdateLayout(CalendarLayout);
        foreach (var label in MonthLabels) label.UpdateLayout(CalendarLayout);
        OnPropertyChanged(nameof(CalendarContentWidth));
    }

    public int TotalDictationSeconds { get; private set; }
    public long DictatedWordCount { get; private set; }
    public int TimeSavedSeconds { get; private set; }
    public int AverageWordsPerMinute { get; private set; }

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    [ObservableProperty]
    public partial bool IsDiscordDialogOpen { get; set; }

    public bool HasLoadError { get; private set; }
    public bool HasUsageData { get; private set; }
    public int UsageRevision { get; private set; }
    public int UsageAccountGeneration { get; private set; }
    public string TotalDictationText => FormatDuration(TotalDictationSeconds);
    public string TotalDictationLeadingText => FormatDurationLeadingValue(TotalDictationSeconds);
    public string TotalDictationLeadingUnitText => FormatDurationLeadingUnit(TotalDictationSeconds);
    public string TotalDictationTrailingText => FormatDurationTrailingValue(TotalDictationSeconds);
    public string TotalDictationTrailingUnitText => FormatDurationTrailingUnit(TotalDictationSeconds);
    public string TimeSavedText => FormatDuration(TimeSavedSeconds);
    public string TimeSavedLeadingText => FormatDurationLeadingValue(TimeSavedSeconds);
    public string TimeSavedLeadingUnitText => FormatDurationLeadingUnit(TimeSavedSeconds);
    public string TimeSavedTrailingText => FormatDurationTrailingValue(TimeSavedSeconds);
    public string TimeSavedTrailingUnitText => FormatDurationTrailingUnit(TimeSavedSeconds);

    /// <summary>
    /// Below 1000 the count is shown whole in UiCultureState's culture. From 1000 it is divided by
    /// 1000 with one optional decimal, so 12345 gives 12.3K and 5000 gives 5K. The K form is
    /// interpolated, so its decimal separator follows the thread's current culture.
    /// </summary>
    public string DictatedWordsText =>
        DictatedWordCount < 1000
            ? DictatedWordCount.ToString(UiCultureState.CurrentCulture)
            : $"{DictatedWordCount / 1000d:0.#}K";

    public string AverageWordsText => AverageWordsPerMinute.ToString(UiCultureState.CurrentCulture);

    /// <summary>
    /// Entry for the first load; once data is held, further calls are skipped with a diagnostic.
    /// </summary>
    internal Task LoadAsync() => LoadAsync(DiagnosticCode.HomeFirstLoad);

    private async Task LoadAsync(DiagnosticCode source)
    {
        // Skip reasons, in priority order: the app is closing, a load is already running, or data
        // is already loaded.
        if (_hasLoaded || IsLoading || _lifetime.IsCancellationRequested)
        {
            RecordRefreshSkipped(
                source,
                _lifetime.IsCancellationRequested
                    ? DiagnosticReason.AppClosing
                    : IsLoading ? DiagnosticReason.BusyWorkInProgress : DiagnosticReason.ForegroundRetainedData);
            return;
        }

        var context = new DiagnosticContext(Guid.NewGuid(), Action: DiagnosticAction.Refresh);
        var started = Stopwatch.GetTimestamp();
        _diagnostics.TryRecord(new LocalDiagnosticEvent(
            DiagnosticFeature.Home,
            DiagnosticStage.Home,
            DiagnosticKind.Request,
            context,
            DiagnosticReason.Success,
            Code: source));
        // Linked to _lifetime so that disposal also cancels the fetch; ResetForAccount reaches it
        // through _loadCancellation.
        var loadCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        try
        {
            _loadCancellation = loadCancellation;
            IsLoading = true;
            // Clears a previous error before fetching, so a retry hides the error state while it
            // runs.
            HasLoadError = false;
            OnPropertyChanged(nameof(HasLoadError));

            try
            {
                var now = DateTime.UtcNow.Date;
                var (from, to) = GetDateRange(now);
                // Without a usage service the response is null: nothing is applied and the grid
                // stays as it was, yet the attempt counts as loaded and is logged with
                // OperationFailed.
                var response = _usageRecords is null
                    ? null
                    : await _usageRecords.GetAsync(from, to, loadCancellation.Token).ConfigureAwait(true);
                // Checks again after the await, so a response that arrives just as ResetForAccount
                // or disposal cancels is dropped instead of being applied to the new state.
                loadCancellation.Token.ThrowIfCancellationRequested();
                if (response is not null)
                    Apply(response, now);

                _hasLoaded = true;
                _diagnostics.TryRecord(new LocalDiagnosticEvent(
                    DiagnosticFeature.Home,
                    DiagnosticStage.Home,
                    DiagnosticKind.Success,
                    context,
                    response is null ? DiagnosticReason.OperationFailed : DiagnosticReason.Success,
                    (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                    Code: source));
            }
            catch (OperationCanceledException) when (loadCancellation.IsCancellationRequested)
            {
                // Only cancellation of this load's own token lands here, leaving HasLoadError and
                // _hasLoaded untouched; a cancellation from any other token falls through to the
                // failure branch.
                _diagnostics.TryRecord(new LocalDiagnosticEvent(
                    DiagnosticFeature.Home,
                    DiagnosticStage.Home,
                    DiagnosticKind.Cancellation,
                    context,
                    DiagnosticReason.OperationCanceled,
                    (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                    Code: source));
            }
            catch (Exception exception)
            {
                // Any other exception is logged with a reason derived from it, and the error state
                // with its retry command is shown.
                _diagnostics.TryRecord(new LocalDiagnosticEvent(
                    DiagnosticFeature.Home,
                    DiagnosticStage.Home,
                    DiagnosticKind.Failure,
                    context,
                    DiagnosticReasons.FromException(exception),
                    (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                    Code: source));
                HasLoadError = true;
                OnPropertyChanged(nameof(HasLoadError));

                // Prevent automatic retry loops when something goes wrong.
                _hasLoaded = true;
            }
            finally
            {
                // A newer load or ResetForAccount may have replaced or cleared _loadCancellation;
                // in that case this load leaves IsLoading to its current owner, and
                // ResetForAccount has already set it to false.
                if (ReferenceEquals(_loadCancellation, loadCancellation))
                {
                    _loadCancellation = null;
                    IsLoading = false;
                }
            }
        }
        finally
        {
            // Disposed on every path, after the inner finally has given up ownership.
            loadCancellation.Dispose();
        }
    }

    /// <summary>
    /// Nothing is reset once the view model is closing.
    /// </summary>
    internal void ResetForAccount()
    {
        if (_lifetime.IsCancellationRequested) return;

        // Cancel before synchronous reset so an HTTP response captured in the
        // previous account cannot resume into the new account flow.
        _loadCancellation?.Cancel();
        _loadCancellation = null;
        IsDiscordDialogOpen = false;
        _hasLoaded = false;
        HasLoadError = false;
        IsLoading = false;
        // Zeroes the raw figures; BuildCalendar([]) then zeroes ActiveDays and both streaks and
        // raises their notifications.
        TotalDictationSeconds = 0;
        DictatedWordCount = 0;
        TimeSavedSeconds = 0;
        AverageWordsPerMinute = 0;
        BuildCalendar([]);
        OnPropertyChanged(nameof(HasLoadError));
        OnPropertyChanged(nameof(TotalDictationText));
        OnPropertyChanged(nameof(TotalDictationLeadingText));
        OnPropertyChanged(nameof(TotalDictationLeadingUnitText));
        OnPropertyChanged(nameof(TotalDictationTrailingText));
        OnPropertyChanged(nameof(TotalDictationTrailingUnitText));
        OnPropertyChanged(nameof(TimeSavedText));
        OnPropertyChanged(nameof(TimeSavedLeadingText));
        OnPropertyChanged(nameof(TimeSavedLeadingUnitText));
        OnPropertyChanged(nameof(TimeSavedTrailingText));
        OnPropertyChanged(nameof(TimeSavedTrailingUnitText));
        OnPropertyChanged(nameof(DictatedWordsText));
        OnPropertyChanged(nameof(AverageWordsText));
        OnPropertyChanged(nameof(TotalDictationSeconds));
        OnPropertyChanged(nameof(DictatedWordCount));
        OnPropertyChanged(nameof(TimeSavedSeconds));
        OnPropertyChanged(nameof(AverageWordsPerMinute));
        HasUsageData = false;
        // UsageAccountGeneration counts resets, while UsageRevision counts applied responses, so
        // observers can tell a cleared account apart from fresh data.
        UsageAccountGeneration++;
        OnPropertyChanged(nameof(HasUsageData));
        OnPropertyChanged(nameof(UsageAccountGeneration));
    }

    internal void RefreshLocalization()
    {
        // Passes the active dates held by the current cells; when the UI culture has changed,
        // BuildCalendar creates new cells and month names instead of reusing them. Only in-range
        // dates survive, since out-of-range cells are never active.
        BuildCalendar(
            _calendar.Where(cell => cell.IsActive)
                .Select(cell => cell.Date).ToHashSet());
        // An empty property name tells bindings that every property changed, so all localized
        // texts are read again.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// The toolkit generates a bindable command from this method; it tags the load as a manual
    /// retry.
    /// </summary>
    [RelayCommand]
    internal Task RefreshAsync() => RefreshFromAsync(DiagnosticCode.HomeManualRetry);

    internal async Task RefreshFromAsync(DiagnosticCode source)
    {
        // Unlike LoadAsync it does not skip when data is already loaded; it clears _hasLoaded so
        // the guarded load runs again.
        if (IsLoading || _lifetime.IsCancellationRequested)
        {
            RecordRefreshSkipped(
                source,
                _lifetime.IsCancellationRequested
                    ? DiagnosticReason.AppClosing
                    : DiagnosticReason.BusyWorkInProgress);
            return;
        }

        _hasLoaded = false;
        await LoadAsync(source).ConfigureAwait(true);
    }

    internal void RecordRefreshSkipped(DiagnosticCode source, DiagnosticReason reason)
    {
        // Each skipped request gets its own new correlation id, unrelated to any load's context.
        _diagnostics.TryRecord(new LocalDiagnosticEvent(
            DiagnosticFeature.Home,
            DiagnosticStage.Home,
            DiagnosticKind.RequestSkipped,
            new DiagnosticContext(Guid.NewGuid(), Action: DiagnosticAction.Refresh),
            reason,
            Code: source));
    }

    [RelayCommand]
    private void OpenUseCases()
    {
        // Does nothing without both a launcher and a use-cases address.
        if (_browserLauncher is not null && _useCasesUri is not null)
            _browserLauncher.Open(_useCasesUri);
    }

    [RelayCommand]
    private void OpenDiscordDialog() => IsDiscordDialogOpen = true;

    [RelayCommand]
    private void OpenDiscord() => OpenDiscordCommunity();

    [RelayCommand]
    private void CloseDiscordDialog() => IsDiscordDialogOpen = false;

    [RelayCommand]
    private void JoinDiscord()
    {
        // Closes the dialog before opening the browser.
        IsDiscordDialogOpen = false;
        OpenDiscordCommunity();
    }

    internal async Task ShowDiscordWelcomeIfNeededAsync(CancellationToken cancellationToken = default)
    {
        // Returns without taking the gate when no store is injected or the app is closing.
        if (_communityWelcomeState is null || _lifetime.IsCancellationRequested) return;

        // If the wait is cancelled, it throws before the try, so no Release runs for a permit that
        // was never taken.
        await _communityWelcomeGate.WaitAsync(cancellationToken).ConfigureAwait(true);
        try
        {
            // Show the dialog only for the current account at RTP completion. If the user already
            // opened it manually, treat the local-first account as informed instead of interrupting.
            var alreadyInformed = IsDiscordDialogOpen
                || await _communityWelcomeState.IsShownAsync(cancellationToken).ConfigureAwait(true);
            if (alreadyInformed) return;

            // Persist before presenting so a shutdown immediately after RTP cannot create a second
            // welcome on relaunch. If the state write fails, avoid showing a non-idempotent prompt.
            await _communityWelcomeState.SetShownAsync(true, cancellationToken).ConfigureAwait(true);
            IsDiscordDialogOpen = true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch
        {
            // Preference availability (or a corrupt file replacement retry) is opportunistic and
            // must not compromise the completed RTP transition or present an unclaimed welcome.
            return;
        }
        finally
        {
            _communityWelcomeGate.Release();
        }
    }

    /// <summary>
    /// Clears the persisted flag and closes the dialog so the welcome can show again later; it
    /// shares the gate with the show path.
    /// </summary>
    internal async Task ResetDiscordWelcomeAsync(CancellationToken cancellationToken = default)
    {
        if (_communityWelcomeState is null || _lifetime.IsCancellationRequested) return;

        await _communityWelcomeGate.WaitAsync(cancellationToken).ConfigureAwait(true);
        try
        {
            await _communityWelcomeState.SetShownAsync(false, cancellationToken).ConfigureAwait(true);
            // Reached only after the store write succeeds; if the write throws, the dialog state
            // stays as it was.
            IsDiscordDialogOpen = false;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch
        {
            // Sign-out cleanup is best-effort. The account/session transition remains authoritative
            // and the next enrollment can retry.
        }
        finally
        {
            _communityWelcomeGate.Release();
        }
    }

    /// <summary>
    /// Each capability snapshot re-reads the keycap and the trigger mode's texts, so a shortcut
    /// changed in onboarding or settings shows on Home. The watch ends with the view model's lifetime.
    /// </summary>
    private async Task WatchShortcutAsync(IKeyboardCapabilityStateSource keyboard)
    {
        try
        {
            // The snapshot itself is ignored; only its arrival matters, since the raised texts
            // re-read _keyboard.Current.
            await foreach (var _ in keyboard.WatchAsync(_lifetime.Token).ConfigureAwait(true))
            {
                OnPropertyChanged(nameof(ShortcutKeycapText));
                OnPropertyChanged(nameof(HomeVoiceShortcutText));
                OnPropertyChanged(nameof(HomeShortcutDescription));
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Opens nothing when no launcher is injected.
    /// </summary>
    private void OpenDiscordCommunity() => _browserLauncher?.Open(DiscordCommunityUri);

    public async ValueTask DisposeAsync()
    {
        // Only the first caller proceeds; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        // Cancels the in-flight load directly, then the lifetime, which also ends the shortcut
        // watch and makes later guarded calls skip.
        _loadCancellation?.Cancel();
        await _lifetime.CancelAsync().ConfigureAwait(false);
        _communityWelcomeGate.Dispose();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Each duration and speed figure is rounded and clamped to a non-negative int, so 125.6
    /// seconds gives 126 and -3 gives 0; the word total stays a long and is only floored at zero.
    /// </summary>
    private void Apply(HomeUsageRecordsResponse response, DateTime now)
    {
        var summary = response.Summary;
        TotalDictationSeconds = ToNonNegativeInt(summary.TotalDurationSeconds);
        DictatedWordCount = Math.Max(0, summary.TotalWords);
        TimeSavedSeconds = ToNonNegativeInt(summary.TimeSavedSeconds);
        AverageWordsPerMinute = ToNonNegativeInt(summary.AverageDictationWpm);

        // Only records with a positive usage count and a date that parses with the invariant
        // culture become active dates, taken at midnight to match the grid's dates; unparsable
        // dates are dropped without error.
        var activeDates = response.Records
            .Where(static record => record.UsageCount > 0)
            .Select(static record =>
                DateOnly.TryParse(record.Date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                    ? (DateTime?)date.ToDateTime(TimeOnly.MinValue)
                    : null)
            .Where(static date => date.HasValue)
            .Select(static date => date!.Value)
            .ToHashSet();
        // Uses the same date as the requested range, so the grid ends on the day the data was
        // fetched for.
        BuildCalendar(activeDates, now);

        OnPropertyChanged(nameof(TotalDictationText));
        OnPropertyChanged(nameof(TotalDictationLeadingText));
        OnPropertyChanged(nameof(TotalDictationLeadingUnitText));
        OnPropertyChanged(nameof(TotalDictationTrailingText));
        OnPropertyChanged(nameof(TotalDictationTrailingUnitText));
        OnPropertyChanged(nameof(TimeSavedText));
        OnPropertyChanged(nameof(TimeSavedLeadingText));
        OnPropertyChanged(nameof(TimeSavedLeadingUnitText));
        OnPropertyChanged(nameof(TimeSavedTrailingText));
        OnPropertyChanged(nameof(TimeSavedTrailingUnitText));
        OnPropertyChanged(nameof(DictatedWordsText));
        OnPropertyChanged(nameof(AverageWordsText));
        OnPropertyChanged(nameof(TotalDictationSeconds));
        OnPropertyChanged(nameof(DictatedWordCount));
        OnPropertyChanged(nameof(TimeSavedSeconds));
        OnPropertyChanged(nameof(AverageWordsPerMinute));
        // HasUsageData becomes true once any response is applied, even if every figure is zero.
        HasUsageData = true;
        UsageRevision++;
        OnPropertyChanged(nameof(HasUsageData));
        OnPropertyChanged(nameof(UsageRevision));
    }

    /// <summary>
    /// Recomputes the grid, counters and month labels for today; now defaults to the current UTC
    /// date.
    /// </summary>
    private void BuildCalendar(
        HashSet<DateTime> activeDates,
        DateTime? now = null)
    {
        var today = (now ?? DateTime.UtcNow.Date).Date;
        var layout = new HomeCalendarLayout(today, _calendarViewportWidth);
        // Reuses the existing cells only when the culture, today, the cell count and the first
        // cell's date all match the new layout. The grid then covers the same dates, and only
        // activity and layout are updated in place. CalendarLayout is still the old layout at this
        // point.
        var reuse = Equals(_calendarCulture, UiCultureState.CurrentUICulture)
            && CalendarLayout.Today == today
            && _calendar.Count == layout.CellCount
            && _calendar.Count > 0
            && _calendar[0].Date == layout.GridStart;
        _calendarCulture = UiCultureState.CurrentUICulture;
        CalendarLayout = layout;
        // Otherwise the collection is cleared and refilled one cell at a time.
        if (!reuse) _calendar.Clear();

        for (var index = 0; index < CalendarLayout.CellCount; index++)
        {
            var date = CalendarLayout.GridStart.AddDays(index);
            // Cells before RangeStart or after today are never active, whatever the data says.
            var inRange = date >= CalendarLayout.RangeStart && date <= today;
            if (reuse)
            {
                _calendar[index].UpdateActivity(inRange && activeDates.Contains(date));
                _calendar[index].UpdateLayout(CalendarLayout);
                continue;
            }

            var cell = new HomeCalendarCell(
                date,
                inRange && activeDates.Contains(date),
                index,
                CalendarLayout.ColumnPitch,
                inRange,
                date > today);
            cell.UpdateLayout(CalendarLayout);
            _calendar.Add(cell);
        }
        // Counts active cells, which are in range only, not every date in the set.
        ActiveDays = _calendar.Count(cell => cell.IsActive);

        CurrentStreak = 0;
        // Walks back from today while each day is in the set: with today, yesterday and the day
        // before active but not the day before that, the streak is 3; an inactive today gives 0.
        // It reads the set, not the cells.
        for (var date = today; activeDates.Contains(date); date = date.AddDays(-1))
            CurrentStreak++;

        var longest = 0;
        var current = 0;
        // Longest run of consecutive active cells in grid order; inactive cells break a run, so
        // active cells at indices 0 to 4 and 6 give 5.
        foreach (var cell in _calendar)
        {
            current = cell.IsActive ? current + 1 : 0;
            longest = Math.Max(longest, current);
        }

        LongestStreak = longest;

        var labels = new List<HomeCalendarMonthLabel>();
        // One label per calendar month from RangeStart's month through today's month, placed at
        // ColumnFor of the month's first day times ColumnPitch.
        for (var month = new DateTime(CalendarLayout.RangeStart.Year, CalendarLayout.RangeStart.Month, 1);
             month <= today;
             month = month.AddMonths(1))
        {
            var label = new HomeCalendarMonthLabel(
                month,
                month.ToString("MMM", UiCultureState.CurrentCulture),
                CalendarLayout.ColumnFor(month) * CalendarLayout.ColumnPitch);
            label.UpdateLayout(CalendarLayout);
            labels.Add(label);
        }
        MonthLabels = new ReadOnlyCollection<HomeCalendarMonthLabel>(labels);

        OnPropertyChanged(nameof(CalendarContentWidth));
        OnPropertyChanged(nameof(Calendar));
        OnPropertyChanged(nameof(ActiveDays));
        OnPropertyChanged(nameof(CurrentStreak));
        OnPropertyChanged(nameof(LongestStreak));
        OnPropertyChanged(nameof(ActiveDaysDisplayText));
        OnPropertyChanged(nameof(CurrentStreakDisplayText));
        OnPropertyChanged(nameof(LongestStreakDisplayText));
        OnPropertyChanged(nameof(MonthLabels));
    }

    /// <summary>
    /// A year ending today, inclusive: one year back plus one day, so the span has 365 days, or 366
    /// when it includes a leap day. Both ends use invariant yyyy-MM-dd, so the format never follows
    /// the user's culture.
    /// </summary>
    private static (string From, string To) GetDateRange(DateTime today)
    {
        var from = today.Date.AddYears(-1).AddDays(1);
        var to = today.Date;
        return (from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    private static int ToNonNegativeInt(double value)
    {
        // NaN and infinities become 0; other values are rounded with the default banker's rounding
        // and then clamped, so 2.5 gives 2, 3.5 gives 4, and huge values cap at int.MaxValue.
        return double.IsFinite(value) ? (int)Math.Clamp(Math.Round(value), 0, int.MaxValue) : 0;
    }

    /// <summary>
    /// From 60 rounded minutes it shows whole hours plus leftover minutes: 3690 seconds rounds to
    /// 62 minutes and gives 1 hour 2 minutes, while 3540 gives 59 minutes alone.
    /// </summary>
    private static string FormatDuration(int seconds)
    {
        var minutes = RoundedMinutes(seconds);
        if (minutes >= 60)
        {
            return $"{minutes / 60} {MivatroStrings.App.Desktop.Home.HourUnit} {minutes % 60} {MivatroStrings.App.Desktop.Home.MinuteUnit}";
        }

        return $"{minutes} {MivatroStrings.App.Desktop.Home.MinuteUnit}";
    }

    private static int RoundedMinutes(int seconds)
    {
        // Rounds half away from zero, so 89 seconds gives 1 minute and 90 gives 2; negative input
        // counts as 0. Every formatter uses this rounding, so the split parts agree with
        // FormatDuration.
        return Math.Max(0, (int)Math.Round(Math.Max(0, seconds) / 60d, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Leading and trailing parts split one value for separate display: under 60 minutes the
    /// leading part is minutes and both trailing parts are empty; from 60 minutes the leading part
    /// is hours.
    /// </summary>
    private static string FormatDurationLeadingValue(int seconds)
    {
        var minutes = RoundedMinutes(seconds);
        return (minutes < 60 ? minutes : minutes / 60).ToString(UiCultureState.CurrentCulture);
    }

    private static string FormatDurationLeadingUnit(int seconds)
    {
        return RoundedMinutes(seconds) < 60
            ? MivatroStrings.App.Desktop.Home.MinuteUnit
            : MivatroStrings.App.Desktop.Home.HourUnit;
    }

    private static string FormatDurationTrailingValue(int seconds)
    {
        var minutes = RoundedMinutes(seconds);
        // The trailing value is the leftover minutes after whole hours, so 62 minutes gives 2, and
        // 120 gives 0 rather than empty.
        return minutes < 60 ? string.Empty : (minutes % 60).ToString(UiCultureState.CurrentCulture);
    }

    private static string FormatDurationTrailingUnit(int seconds)
    {
        return RoundedMinutes(seconds) < 60 ? string.Empty : MivatroStrings.App.Desktop.Home.MinuteUnit;
    }
}
