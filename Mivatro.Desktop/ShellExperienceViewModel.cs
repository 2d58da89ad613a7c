/*
 * Holds the shell's user-facing state for a WPF desktop app: the signed-in user's membership,
 * redeem-code and upgrade/subscription flows, update prompts, toasts and which overlay is open,
 * all exposed as localized text, flags and commands for binding. Membership data comes from
 * IMembershipService calls and lands in Membership, whose change hook raises notifications for
 * every derived property; the overlay, update and toast services push events that are turned into
 * property notifications. Each user-scoped async operation captures a generation number and
 * cancellation token under _userScopeLock. Switching or clearing the user calls
 * InvalidateUserScope, which cancels that token and bumps the generation, so late results fail
 * IsCurrent and are dropped instead of leaking into the next account.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Hosting;
using Mivatro.Application;
using Mivatro.Desktop.Localization.Generated;

namespace Mivatro.Desktop;

internal sealed partial class ShellExperienceViewModel : ObservableObject {
    /// <summary>
    /// Each toast is dismissed this long after it appears, unless a newer toast or a clear has
    /// replaced it in the meantime (see DismissToastAfterDelayAsync).
    /// </summary>
    private static readonly TimeSpan ToastDuration = TimeSpan.FromSeconds(2.8);
    private readonly IOnboardingCoordinator _coordinator;
    private readonly IAppOverlayService _overlayService;
    private readonly IMembershipService _membershipService;
    private readonly IExternalNavigationService _externalNavigationService;
    /// <summary>
    /// Null when no update service is registered; every update-related member checks for null
    /// before using it.
    /// </summary>
    private readonly IUpdateService? _updateService;
    /// <summary>
    /// Optional store for the last update version the user was prompted about; read once in the
    /// constructor and written only after the ready prompt is actually shown.
    /// </summary>
    private readonly IUpdatePromptStateStore? _updatePromptStateStore;
    private readonly IAppToastService _toastService;
    private readonly IHostEnvironment? _hostEnvironment;
    /// <summary>
    /// Guards the scope generation, cancellation source, user id, init flag, refresh-pending flag
    /// and refresh task, which async continuations read and write.
    /// </summary>
    private readonly object _userScopeLock = new();
    /// <summary>
    /// Incremented by InvalidateUserScope; operations compare their captured value against it
    /// through IsCurrent, and a mismatch means the user changed while they were awaiting.
    /// </summary>
    private long _userScopeGeneration;
    /// <summary>
    /// Replaced on every invalidation; the old source is cancelled so tokens captured by in-flight
    /// service calls stop them.
    /// </summary>
    private CancellationTokenSource _userScopeCancellation = new();
    /// <summary>
    /// Incremented on every toast change so that only the most recent delayed dismissal is allowed
    /// to call Dismiss.
    /// </summary>
    private long _toastGeneration;
    private string? _authenticatedUserId;
    private Uri? _accountAvatarUrl;
    private bool _isInitialized;
    /// <summary>
    /// Set once a checkout has been opened; RefreshMembershipAfterExternalFlowAsync returns
    /// immediately while this is false.
    /// </summary>
    private bool _membershipRefreshPending;
    /// <summary>
    /// A ready-update version waiting for the overlay slot to be free before its prompt can be
    /// shown.
    /// </summary>
    private string? _pendingReadyUpdatePromptVersion;
    /// <summary>
    /// The running post-checkout refresh, so concurrent callers await the same polling loop instead
    /// of starting another one.
    /// </summary>
    private Task? _membershipRefreshTask;
    /// <summary>
    /// The version already prompted for, so the same ready update is not announced twice.
    /// </summary>
    private string? _readyUpdatePromptVersion;

    /// <summary>
    /// Starts as an anonymous free placeholder; the generated OnMembershipChanged hook raises
    /// notifications for all text and flags derived from it.
    /// </summary>
    [ObservableProperty]
    public partial AccountMembershipSnapshot Membership { get; set; } = CreateFreeMembership();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RedeemCommand))]
    public partial string RedeemCode { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? RedeemFeedback { get; set; }

    [ObservableProperty]
    public partial bool IsRedeemError { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RedeemCommand))]
    public partial bool IsRedeeming { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubscribeCommand))]
    public partial bool IsUpgradeLoading { get; set; }

    [ObservableProperty]
    public partial string? UpgradeError { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubscribeCommand))]
    public partial UpgradePlanOption? SelectedPlan { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubscribeCommand))]
    public partial bool IsSubscribing { get; set; }

    /// <summary>
    /// True from a successful checkout or a manual refresh until a non-free tier is seen. It blocks
    /// SubscribeCommand, enables RefreshUpgradeMembershipCommand, and decides whether UpgradeError
    /// reads as a price error or a refresh error.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubscribeCommand))]
    [NotifyCanExecuteChangedFor(nameof(RefreshUpgradeMembershipCommand))]
    public partial bool IsUpgradePending { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefreshUpgradeMembershipCommand))]
    public partial bool IsUpgradeRefreshing { get; set; }

    /// <summary>
    /// Bulk replacements clear and re-add the items, so HasUpgradePlans is raised by hand after
    /// them; the constructor links CollectionChanged to UpgradeSavingsText.
    /// </summary>
    public ObservableCollection<UpgradePlanOption> UpgradePlans { get; } = [];
    /// <summary>
    /// Bumped by RefreshLocalization so bindings keyed on LocalizationVersion re-evaluate after a
    /// culture change.
    /// </summary>
    private int _localizationVersion;

    [ObservableProperty]
    public partial UpdateSnapshot Update { get; set; } = new(UpdateAvailability.None, null, false);

    [ObservableProperty]
    public partial string? ToastMessage { get; set; }

    [ObservableProperty]
    public partial AppToastKind ToastKind { get; set; }

    /// <summary>
    /// Recorded when the Upgrade overlay becomes visible and attached to every subscription
    /// analytics event; it stays "unknown" until then.
    /// </summary>
    private string _upgradeEntrypoint = "unknown";
    private readonly IAnalyticsClient? _analytics;
    /// <summary>
    /// Purchase telemetry started by SubscribeAsync. It is kept past checkout so the later
    /// membership refresh can finish it as succeeded, and cleared on failure, confirmation or scope
    /// invalidation.
    /// </summary>
    private AnalyticsOperationContext? _purchaseAnalytics;
    /// <summary>
    /// Tier captured when the purchase starts, so success is recorded only for a real transition
    /// into Pro and not for a user who was already Pro.
    /// </summary>
    private MembershipTier _purchasePreviousTier = MembershipTier.Free;
    /// <summary>
    /// Tracks whether Upgrade was visible on the previous overlay change, so screen_viewed fires
    /// once per opening rather than on every overlay event.
    /// </summary>
    private bool _analyticsUpgradeVisible;

    /// <summary>
    /// Required services throw on null, while the update service, prompt store, host environment
    /// and analytics may be absent. The constructor subscribes to service events and then
    /// synchronizes the toast once to pick up one that is already showing.
    /// </summary>
    public ShellExperienceViewModel(
        IOnboardingCoordinator coordinator,
        IAppOverlayService overlayService,
        IMembershipService membershipService,
        IExternalNavigationService externalNavigationService,
        IEnumerable<IUpdateService> updateServices,
        IAppToastService toastService,
        IUpdatePromptStateStore? updatePromptStateStore = null,
        IHostEnvironment? hostEnvironment = null,
        IAnalyticsClient? analytics = null) {
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _overlayService = overlayService ?? throw new ArgumentNullException(nameof(overlayService));
        _membershipService = membershipService ?? throw new ArgumentNullException(nameof(membershipService));
        _externalNavigationService = externalNavigationService ?? throw new ArgumentNullException(nameof(externalNavigationService));
        ArgumentNullException.ThrowIfNull(updateServices);
        // SingleOrDefault yields null when no update service is registered and throws when more
        // than one is.
        _updateService = updateServices.SingleOrDefault();
        _updatePromptStateStore = updatePromptStateStore;
        _toastService = toastService ?? throw new ArgumentNullException(nameof(toastService));
        _hostEnvironment = hostEnvironment;
        _analytics = analytics;
        UpgradePlans.CollectionChanged += (_, _) => OnPropertyChanged(nameof(UpgradeSavingsText));
        // Loaded before subscribing to StateChanged so the first snapshot is already compared
        // against the stored version.
        _readyUpdatePromptVersion = _updatePromptStateStore?.LoadPromptedVersion();
        if (_updateService is not null) {
            _updateService.StateChanged += OnUpdateStateChanged;
        }
        _overlayService.OverlayChanged += OnOverlayChanged;
        _toastService.ToastChanged += OnToastChanged;
        SynchronizeToast();
    }

    public string AccountDisplayName => string.IsNullOrWhiteSpace(Membership.DisplayName)
        ? MivatroStrings.App.Auth.MivatroUser
        : Membership.DisplayName;

    public string AccountOpenMenuText => MivatroStrings.App.Desktop.Account.OpenAccountMenu;

    /// <summary>
    /// GetNextTextElement returns the first whole text element, so a letter with a combining mark
    /// or a multi-code-unit emoji stays intact; for example " Ana " trims to "Ana" and yields "A".
    /// </summary>
    public string AccountAvatarInitial => StringInfo.GetNextTextElement(AccountDisplayName.Trim());

    /// <summary>
    /// SetProperty raises PropertyChanged only when the URI actually differs.
    /// </summary>
    public Uri? AccountAvatarUrl {
        get => _accountAvatarUrl;
        private set => SetProperty(ref _accountAvatarUrl, value);
    }

    public string AccountUserId => MivatroStrings.App.Desktop.Account.UserID(Membership.UserId);

    public string AppStoreMainText => MivatroStrings.App.Desktop.MobileAppDownload.AppStoreMainText;

    public string AppStoreSmallText => MivatroStrings.App.Desktop.MobileAppDownload.AppStoreSmallText;

    public string CloseText => MivatroStrings.Common.Action.Close;

    public string ExpirationText {
        get {
            var date = MembershipDisplayEndDate;
            return date.HasValue ? MivatroStrings.App.Desktop.Shell.ExpirationOn(FormatMembershipDate(date.Value)) : MivatroStrings.App.Desktop.Shell.ExpirationNever;
        }
    }

    public string HomeNextChargeDateText {
        get {
            var date = MembershipDisplayEndDate;
            return date.HasValue ? MivatroStrings.App.Desktop.Shell.ExpirationOn(FormatMembershipDate(date.Value)) : MivatroStrings.App.Desktop.Shell.ExpirationNever;
        }
    }

    public string GooglePlayMainText => MivatroStrings.App.Desktop.MobileAppDownload.GooglePlayMainText;

    public string GooglePlaySmallText => MivatroStrings.App.Desktop.MobileAppDownload.GooglePlaySmallText;

    public bool HasRedeemFeedback => !string.IsNullOrEmpty(RedeemFeedback);

    public bool HasUpgradeError => !string.IsNullOrEmpty(UpgradeError);

    public bool HasUpgradePlans => UpgradePlans.Count > 0;

    public bool IsUpgradePriceError => HasUpgradeError && !IsUpgradePending;

    public bool IsUpgradeRefreshError => HasUpgradeError && IsUpgradePending;

    public bool IsUpgradeStatusVisible => IsUpgradePending && !HasUpgradeError && !IsUpgradeLoading;

    public string InviteBodyLine1 => MivatroStrings.App.Desktop.Account.ReferralBodyLine1;

    public string InviteBodyLine2 => MivatroStrings.App.Desktop.Account.ReferralBodyLine2;

    public string HomeInviteBodyLine1 => MivatroStrings.App.Desktop.Account.ReferralBodyLine1;

    public string HomeInviteBodyLine2 => MivatroStrings.App.Desktop.Account.ReferralBodyLine2;

    public string HomeInviteBodyText => HomeInviteBodyLine1 + HomeInviteBodyLine2;

    public string HomeInviteTitle => MivatroStrings.App.Desktop.Account.ReferralTitle;

    public string HomeInviteCta => MivatroStrings.App.Desktop.Account.Invite;

    public string HomeInviteText => InviteText.ToUpper(UiCultureState.CurrentUICulture);

    public string HomeSubscriptionText => MivatroStrings.App.Desktop.Home.MembershipSubscription;

    public string InviteText => MivatroStrings.App.Desktop.Account.Invite;

    public string InviteTitle => MivatroStrings.App.Desktop.Account.ReferralTitle;

    public bool IsAccountOpen => Overlay == AppOverlay.Account;

    public bool IsFree => Membership.Tier == MembershipTier.Free;

    public bool IsMobileDownloadOpen => Overlay == AppOverlay.MobileDownload;

    public bool IsPro => !IsFree;

    public bool IsRedeemOpen => Overlay == AppOverlay.Redeem;

    /// <summary>
    /// Only these three overlays are treated as modal behind a scrim; Account and Update are not.
    /// </summary>
    public bool IsScrimModalOpen => Overlay is
        AppOverlay.Redeem or
        AppOverlay.Upgrade or
        AppOverlay.MobileDownload;

    public bool IsToastError => ToastKind == AppToastKind.Error;

    public bool IsToastSuccess => ToastKind == AppToastKind.Success;

    public bool IsToastVisible => !string.IsNullOrEmpty(ToastMessage);

    /// <summary>
    /// Stays false without an update service even if the Update snapshot reports something.
    /// </summary>
    public bool IsUpdateAvailable => _updateService is not null && Update.Availability != UpdateAvailability.None;

    public bool IsUpdateOpen => Overlay == AppOverlay.Update;

    public bool IsUpgradeOpen => Overlay == AppOverlay.Upgrade;

    /// <summary>
    /// Any tier value outside Free, Trial and Pro throws instead of falling back to some text.
    /// </summary>
    public string MembershipPlanTitle => Membership.Tier switch {
        MembershipTier.Free => MivatroStrings.App.Desktop.Account.FreePlan,
        MembershipTier.Trial => MivatroStrings.App.Desktop.Account.TrialPro,
        MembershipTier.Pro => MivatroStrings.App.Desktop.Account.ProPlan,
        _ => throw new InvalidOperationException($"Unsupported membership tier: {Membership.Tier}"),
    };

    /// <summary>
    /// Only Pro shows an end date; Trial shows a generic active message even when an end date
    /// exists.
    /// </summary>
    public string MembershipStatusText => Membership.Tier switch {
        MembershipTier.Free => MivatroStrings.App.Desktop.Account.NotMemberUpgrade,
        MembershipTier.Trial => MivatroStrings.App.Desktop.Account.TrialMembershipActive,
        MembershipTier.Pro => MembershipStatusEndDate is { } membershipStatusEndDate
            ? MivatroStrings.App.Desktop.Shell.ExpirationOn(FormatMembershipDate(membershipStatusEndDate))
            : MivatroStrings.App.Desktop.Shell.ExpirationNever,
        _ => throw new InvalidOperationException($"Unsupported membership tier: {Membership.Tier}"),
    };

    public string MobileInstructions => MivatroStrings.App.Desktop.MobileAppDownload.Instructions;

    public string MobileTitle => MivatroStrings.App.Desktop.MobileAppDownload.Title;

    /// <summary>
    /// Reads straight through to the overlay service; change notifications for it come from
    /// OnOverlayChanged.
    /// </summary>
    public AppOverlay Overlay => _overlayService.Current;

    public string PlanActionText => IsPro ? MivatroStrings.App.Desktop.Account.Subscribe : MivatroStrings.App.Desktop.Account.Upgrade;

    public string RedeemCancelText => MivatroStrings.App.Desktop.Redeem.Cancel;

    public string RedeemInputLabel => MivatroStrings.App.Desktop.Redeem.InputLabel;

    public string RedeemPlaceholder => MivatroStrings.App.Desktop.Redeem.InputPlaceholder;

    public string RedeemSubmitText => IsRedeeming ? MivatroStrings.App.Desktop.Redeem.Redeeming : MivatroStrings.App.Desktop.Redeem.RedeemValue;

    public string RedeemText => MivatroStrings.App.Desktop.Account.Redeem;

    public string RedeemTitle => MivatroStrings.App.Desktop.Redeem.Title;

    public string ShellMobileText => MivatroStrings.App.Desktop.Shell.MobileApp;

    public string SidebarExpirationText {
        get {
            var date = MembershipDisplayEndDate;
            return date.HasValue ? MivatroStrings.App.Desktop.Shell.ExpirationOn(FormatMembershipDate(date.Value)) : MivatroStrings.App.Desktop.Shell.ExpirationNever;
        }
    }

    /// <summary>
    /// EndsAt takes precedence and is converted to local time before the date is taken, so an
    /// instant at 23:30 UTC shows as the following calendar day for a user at UTC+2; EndsOn is used
    /// only when EndsAt is null, and both missing means "never".
    /// </summary>
    private DateOnly? MembershipDisplayEndDate => Membership.EndsAt is { } endsAt
        ? DateOnly.FromDateTime(endsAt.ToLocalTime().DateTime)
        : Membership.EndsOn;

    private DateOnly? MembershipStatusEndDate => MembershipDisplayEndDate;

    public string SidebarUsageText => IsPro ? MivatroStrings.App.Desktop.Shell.Unlimited : UsageText;

    public string ShellPlanBenefit => IsPro ? MivatroStrings.App.Desktop.Shell.ProPlanBenefit : MivatroStrings.App.Desktop.Shell.FreePlanBenefit;

    public string ShellPlanTitle => MembershipPlanTitle;

    public string SignOutText => MivatroStrings.App.Desktop.Account.SignOut;

    public string SubscribeText => MivatroStrings.App.Desktop.Account.Subscribe;

    /// <summary>
    /// Success toasts are upper-cased in the current UI culture; error toasts keep their original
    /// casing.
    /// </summary>
    public string ToastDisplayMessage => IsToastSuccess
        ? ToastMessage?.ToUpper(UiCultureState.CurrentUICulture)
        : ToastMessage;

    public string UpdateActionText => Update.Availability switch {
        UpdateAvailability.Ready => MivatroStrings.App.Desktop.AppChrome.RestartUpdate,
        _ => MivatroStrings.App.Desktop.AppChrome.UpdateAction,
    };

    public string UpdateBodyText => Update.Availability switch {
        UpdateAvailability.Ready => MivatroStrings.App.Desktop.AppChrome.UpdateReadyBody,
        _ => MivatroStrings.App.Desktop.AppChrome.UpdateAvailableBody,
    };

    public string UpdateTitleText => Update.Availability switch {
        UpdateAvailability.Ready => MivatroStrings.App.Desktop.AppChrome.UpdateReady,
        _ => MivatroStrings.App.Desktop.AppChrome.UpdateAvailable,
    };

    public string UpgradeActionText => IsSubscribing ? MivatroStrings.App.Desktop.Upgrade.Subscribing : MivatroStrings.App.Desktop.Upgrade.Subscribe;

    public string UpgradePaymentStatusText => IsUpgradeRefreshing ? MivatroStrings.App.Desktop.Upgrade.PaymentProcessing : MivatroStrings.App.Desktop.Upgrade.CheckoutOpened;

    public string UpgradeLoadingText => MivatroStrings.App.Desktop.Upgrade.LoadingPrices;

    public string UpgradeRefreshText => MivatroStrings.App.Desktop.Upgrade.RefreshMembership;

    /// <summary>
    /// Uses the first yearly plan's SavingsPercent; null when no yearly plan exists or it carries
    /// no percentage.
    /// </summary>
    public string? UpgradeSavingsText => UpgradePlans
        .FirstOrDefault(plan => plan.Period == UpgradeBillingPeriod.Yearly)?.SavingsPercent is { } savingsPercent
        ? MivatroStrings.App.Desktop.Upgrade.SavingsPercent(savingsPercent)
        : null;

    public string UpgradeFasterDescription => MivatroStrings.App.Desktop.Upgrade.FasterProcessingDescription;

    public string UpgradeFasterTitle => MivatroStrings.App.Desktop.Upgrade.FasterProcessingTitle;

    public string UpgradeHabitDescription => MivatroStrings.App.Desktop.Upgrade.HabitMemoryDescription;

    public string UpgradeHabitTitle => MivatroStrings.App.Desktop.Upgrade.HabitMemoryTitle;

    public string UpgradeHeroSubtitle => MivatroStrings.App.Desktop.Upgrade.HeroSubtitle;

    public string UpgradeHeroTitle => MivatroStrings.App.Desktop.Upgrade.HeroTitle;

    public int LocalizationVersion => _localizationVersion;

    public string UpgradeRetryText => MivatroStrings.App.Desktop.Upgrade.RetryPrices;

    public string UpgradeTitle => MivatroStrings.App.Desktop.Upgrade.Title;

    public double UsageProgress => Membership.Usage.Progress;

    /// <summary>
    /// Pro users see unlimited; other tiers see used and limit minutes from the membership usage.
    /// </summary>
    public string UsageText => IsPro
        ? MivatroStrings.App.Desktop.Account.Unlimited
        : string.Format(
            UiCultureState.CurrentCulture,
            MivatroStrings.App.Desktop.Shell.UsageMinutes(Membership.Usage.UsedMinutes, Membership.Usage.LimitMinutes));

    /// <summary>
    /// Development hosts show a build label instead of the version; without a host environment the
    /// version is shown.
    /// </summary>
    public string VersionText => _hostEnvironment?.IsDevelopment() == true
        ? MivatroStrings.App.Desktop.AppChrome.DevelopmentBuild
        : AppVersionDisplay.Current;

    /// <summary>
    /// Runs once per user scope, because the flag is set under the lock and InvalidateUserScope
    /// clears it again. Membership and update state are fetched in parallel; if the scope changed
    /// while waiting, both results are dropped. Cancellation caused by a scope change is silent,
    /// and any other failure shows an error toast only to the still-current user.
    /// </summary>
    internal async Task InitializeAsync() {
        UserScopeOperation operation;
        lock (_userScopeLock) {
            if (_isInitialized) return;
            _isInitialized = true;
            operation = CurrentUserScopeLocked();
        }
        try {
            var membershipTask = _membershipService.GetAsync(operation.CancellationToken);
            var updateTask = _updateService?.GetAsync(operation.CancellationToken);
            // Task.WhenAll is used only when an update service exists, because the update task is
            // null otherwise.
            if (updateTask is null) {
                await membershipTask;
            } else {
                await Task.WhenAll(membershipTask, updateTask);
            }
            // Checked after both awaits so results for a user who signed out meanwhile are never
            // assigned.
            if (!IsCurrent(operation)) return;

            // The task has already completed here, so this await only unwraps the result.
            var membership = await membershipTask;
            Membership = membership;

            if (updateTask is not null) {
                ApplyUpdateSnapshot(await updateTask);
            }
        } catch (OperationCanceledException) when (!IsCurrent(operation)) {
        } catch {
            if (IsCurrent(operation)) {
                ShowToast(MivatroStrings.App.Desktop.VoiceIsland.Error, AppToastKind.Error);
            }
        }
    }

    /// <summary>
    /// One fetch with no retries; failures are silent unless showFailure is set, and results are
    /// applied only if the scope is unchanged.
    /// </summary>
    internal async Task RefreshMembershipAsync(bool showFailure = false) {
        var operation = CurrentUserScope();
        try {
            var membership = await _membershipService.GetAsync(operation.CancellationToken).ConfigureAwait(true);
            if (IsCurrent(operation)) {
                Membership = membership;
            }
        } catch (OperationCanceledException) when (!IsCurrent(operation)) {
        } catch {
            if (showFailure && IsCurrent(operation)) {
                ShowToast(MivatroStrings.App.Desktop.VoiceIsland.Error, AppToastKind.Error);
            }
        }
    }

    /// <summary>
    /// The flag is set under the lock because the refresh path reads it there, while
    /// IsUpgradePending is set outside the lock since it raises notifications and command
    /// re-queries.
    /// </summary>
    internal void MarkMembershipRefreshPending() {
        lock (_userScopeLock) {
            _membershipRefreshPending = true;
        }
        IsUpgradePending = true;
    }

    /// <summary>
    /// Does nothing unless a refresh was marked pending. Concurrent callers share the one active
    /// polling task instead of starting another. The task is started inside the lock so the check
    /// and the assignment are atomic.
    /// </summary>
    internal async Task RefreshMembershipAfterExternalFlowAsync(bool immediate = false) {
        Task refreshTask;
        lock (_userScopeLock) {
            if (!_membershipRefreshPending) return;
            if (_membershipRefreshTask is { IsCompleted: false } active) {
                refreshTask = active;
            } else {
                var operation = CurrentUserScopeLocked();
                refreshTask = RefreshMembershipAfterExternalFlowCoreAsync(operation, immediate);
                _membershipRefreshTask = refreshTask;
            }
        }

        try {
            await refreshTask.ConfigureAwait(true);
        } finally {
            lock (_userScopeLock) {
                // Clears the field only if it still refers to this task, so a task started after a
                // reset is not forgotten by an older caller finishing late.
                if (ReferenceEquals(_membershipRefreshTask, refreshTask)) {
                    _membershipRefreshTask = null;
                }
            }
        }
    }

    /// <summary>
    /// Polls membership after the user returns from an external checkout, or once for a manual
    /// refresh. Telemetry reuses the open purchase context when there is one, otherwise it starts
    /// its own with the entrypoint. Task.Yield makes the caller's lock block return before any
    /// property setter runs, so notifications are never raised while _userScopeLock is held.
    /// </summary>
    private async Task RefreshMembershipAfterExternalFlowCoreAsync(UserScopeOperation operation, bool immediate) {
        var refreshTelemetry = _purchaseAnalytics?.BeginRelated(AnalyticsKeys.PurchaseOperationId)
            ?? _analytics?.Begin(startedEvent: null, userId: _authenticatedUserId, properties: AnalyticsProperties.Strings(("entrypoint", immediate ? "manual" : "external_return")));
        var purchaseConfirmed = false;
        await Task.Yield();
        // A manual refresh tries once with no wait; a return from checkout tries up to three
        // times, after waits of 1, 3 and 8 seconds, about 12 seconds in total.
        var delays = immediate
            ? [TimeSpan.Zero]
            : new[] { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(8) };
        IsUpgradeRefreshing = true;
        UpgradeError = null;
        var sawAuthoritativeSnapshot = false;
        var sawFailure = false;
        try {
            foreach (var delay in delays) {
                try {
                    await Task.Delay(delay, operation.CancellationToken).ConfigureAwait(true);
                    var membership = await _membershipService.GetAsync(operation.CancellationToken).ConfigureAwait(true);
                    // Stops early once the user changed, leaving the flags to the reset that
                    // invalidated the scope.
                    if (!IsCurrent(operation)) return;
                    // Cached snapshots are ignored, so only a fresh server snapshot can update
                    // Membership or end the pending state.
                    if (!membership.IsCached) {
                        sawAuthoritativeSnapshot = true;
                        Membership = membership;
                        var purchaseTelemetry = _purchaseAnalytics;
                        // A purchase counts as confirmed only when the tier moved from non-Pro to
                        // Pro and the snapshot belongs to the same user the purchase telemetry was
                        // started for.
                        if (purchaseTelemetry is not null && _purchasePreviousTier != MembershipTier.Pro && membership.Tier == MembershipTier.Pro && membership.UserId == purchaseTelemetry.Context.Identity.DistinctId) {
                            purchaseConfirmed = purchaseTelemetry.Finish("mivatro.subscription.purchase_succeeded", "success");
                            _purchaseAnalytics = null;
                        }
                        // Trial or Pro ends the pending upgrade and the loop; Free keeps polling
                        // until the delays run out.
                        if (membership.Tier != MembershipTier.Free) {
                            CompletePendingUpgrade();
                            return;
                        }
                    }
                } catch (OperationCanceledException) when (!IsCurrent(operation)) {
                    return;
                } catch {
                    // Other failures are remembered and the loop moves on to the next delay
                    // instead of aborting.
                    sawFailure = true;
                }
            }
        } finally {
            // The outcome follows this order: confirmed, then cancelled for a stale scope, then
            // failed when there were failures and no fresh snapshot, else pending. For example,
            // three fresh Free snapshots finish as "pending".
            refreshTelemetry?.Finish(
                "mivatro.subscription.membership_refresh_finished",
                purchaseConfirmed ? "confirmed"
                    : !IsCurrent(operation) ? "cancelled"
                    : sawFailure && !sawAuthoritativeSnapshot ? "failed"
                    : "pending");
            if (IsCurrent(operation)) {
                IsUpgradeRefreshing = false;
                // The error appears only when at least one attempt failed, none returned a fresh
                // snapshot, and the upgrade is still pending.
                if (sawFailure && !sawAuthoritativeSnapshot && IsUpgradePending) {
                    UpgradeError = MivatroStrings.App.Desktop.Upgrade.SubscribeFailed;
                }
            }
        }
    }

    /// <summary>
    /// Marks the refresh pending first, because otherwise the guarded refresh would return at once.
    /// If a polling loop is still running, this awaits that loop instead of making its own
    /// immediate attempt.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRefreshUpgradeMembership))]
    private async Task RefreshUpgradeMembershipAsync() {
        MarkMembershipRefreshPending();
        UpgradeError = null;
        await RefreshMembershipAfterExternalFlowAsync(immediate: true);
    }

    /// <summary>
    /// Accepts pushed snapshots only for the signed-in user, compared by exact ordinal id, and only
    /// when they are fresh; with no user signed in, every snapshot is dropped.
    /// </summary>
    internal void ApplyMembershipSnapshot(AccountMembershipSnapshot snapshot) {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (_userScopeLock) {
            if (_authenticatedUserId is null || !string.Equals(_authenticatedUserId, snapshot.UserId, StringComparison.Ordinal)) return;
        }
        if (!snapshot.IsCached) {
            Membership = snapshot;
        }
    }

    /// <summary>
    /// The id is trimmed, so "abc" followed by " abc " counts as the same user and keeps all state,
    /// with only the avatar updated. A different id, such as "abc" then "xyz", resets every
    /// user-scoped value before storing the new id. The id is stored after the reset because the
    /// reset itself clears it.
    /// </summary>
    internal void PrepareForAuthenticatedUser(string userId, Uri? avatarUrl = null) {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        var normalized = userId.Trim();
        bool accountChanged;
        lock (_userScopeLock) {
            accountChanged = _authenticatedUserId is not null && !string.Equals(_authenticatedUserId, normalized, StringComparison.Ordinal);
            if (!accountChanged) _authenticatedUserId = normalized;
        }
        if (!accountChanged) {
            AccountAvatarUrl = avatarUrl;
            return;
        }
        ResetUserScopedState();
        AccountAvatarUrl = avatarUrl;
        lock (_userScopeLock) _authenticatedUserId = normalized;
    }

    /// <summary>
    /// Sign-out path: invalidates in-flight work and clears all user data, including the stored
    /// user id.
    /// </summary>
    internal void ClearAuthenticatedUser() => ResetUserScopedState();

    [RelayCommand]
    private void ToggleAccount() {
        if (IsAccountOpen) {
            _overlayService.Close();
            return;
        }

        _overlayService.Show(AppOverlay.Account);
    }

    /// <summary>
    /// Clears input and feedback left over from any earlier attempt before showing the dialog.
    /// </summary>
    [RelayCommand]
    private void OpenRedeem() {
        RedeemCode = string.Empty;
        RedeemFeedback = null;
        IsRedeemError = false;
        _overlayService.Show(AppOverlay.Redeem);
    }

    /// <summary>
    /// Entrypoint strings that are not recognised map to Unknown. Plans are reloaded every time the
    /// overlay is opened, so prices reflect the current server answer.
    /// </summary>
    [RelayCommand]
    private async Task OpenUpgradeAsync(string entrypoint) {
        _overlayService.Show(AppOverlay.Upgrade, entrypoint switch {
            "account" => AppOverlayEntrypoint.Account,
            "home" => AppOverlayEntrypoint.Home,
            "quota" => AppOverlayEntrypoint.Quota,
            _ => AppOverlayEntrypoint.Unknown,
        });
        await LoadUpgradePlansAsync();
    }

    /// <summary>
    /// Billing period and entrypoint are always included; plan details are added only when a plan
    /// is selected. interval_unit is sent only for the four known units and interval_count only
    /// when positive.
    /// </summary>
    private AnalyticsProperties PlanAnalytics() {
        var properties = AnalyticsProperties.Strings(
            ("billing_period", SelectedPlan?.Period switch { UpgradeBillingPeriod.Yearly => "yearly", UpgradeBillingPeriod.Monthly => "monthly", _ => "other" }),
            ("entrypoint", _upgradeEntrypoint));
        var plan = SelectedPlan;
        if (plan is null) return properties;
        properties = properties.Set("plan_price_id", AnalyticsValue.Text(plan.Id));
        if (plan.PlanCode is { } planCode) properties = properties.Set("plan_code", AnalyticsValue.Text(planCode));
        if (plan.IntervalUnit is "day" or "week" or "month" or "year") properties = properties.Set("interval_unit", AnalyticsValue.Text(plan.IntervalUnit));
        if (plan.IntervalCount is > 0) properties = properties.Set("interval_count", AnalyticsValue.Integer(plan.IntervalCount.Value));
        return properties;
    }

    [RelayCommand]
    private void OpenMobileDownload() => _overlayService.Show(AppOverlay.MobileDownload);

    /// <summary>
    /// Ignored while no update is available, so the overlay is never shown empty.
    /// </summary>
    [RelayCommand]
    private void OpenUpdate() {
        if (IsUpdateAvailable) {
            _overlayService.Show(AppOverlay.Update);
        }
    }

    [RelayCommand]
    private void CloseOverlay() => _overlayService.Close();

    /// <summary>
    /// Returns without calling the service when the trimmed code is empty. A successful redeem uses
    /// the returned snapshot, or fetches a new one, before closing the overlay. A failure that
    /// still granted days shows both the grant and the reason. The busy flag is reset only for the
    /// current scope, because ResetUserScopedState already clears it for stale operations.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRedeem))]
    private async Task RedeemAsync() {
        var operation = CurrentUserScope();
        var redeemCode = RedeemCode.Trim();
        if (redeemCode.Length == 0) {
            IsRedeemError = true;
            RedeemFeedback = MivatroStrings.App.Desktop.Redeem.EmptyCode;
            return;
        }

        IsRedeeming = true;
        RedeemFeedback = null;
        IsRedeemError = false;
        try {
            var result = await _membershipService
                .RedeemAsync(redeemCode, operation.CancellationToken);
            if (!IsCurrent(operation)) {
                return;
            }
            if (result.Operation.Succeeded) {
                var updatedMembership = result.Snapshot
                    ?? await _membershipService.GetAsync(operation.CancellationToken);
                if (!IsCurrent(operation)) return;
                Membership = updatedMembership;
                RedeemFeedback = FormatRedeemSuccess(result, updatedMembership);
                _overlayService.Close();
                return;
            }

            IsRedeemError = true;
            RedeemFeedback = result.GrantedDays.HasValue
                ? $"{FormatRedeemSuccess(result, Membership)} {RedeemFailureText(result.Operation.Failure)}"
                : RedeemFailureText(result.Operation.Failure);
        } catch (OperationCanceledException) when (!IsCurrent(operation)) {
        } catch {
            if (IsCurrent(operation)) {
                IsRedeemError = true;
                RedeemFeedback = MivatroStrings.App.Desktop.Redeem.Failure;
            }
        } finally {
            if (IsCurrent(operation)) {
                IsRedeeming = false;
            }
        }
    }

    private bool CanRedeem() => !IsRedeeming;

    /// <summary>
    /// Reuses the normal loader, including its telemetry and error handling.
    /// </summary>
    [RelayCommand]
    private async Task RetryUpgradePricesAsync() => await LoadUpgradePlansAsync();

    /// <summary>
    /// Loads purchasable plans for the Upgrade overlay. The result is telemetry-logged before the
    /// scope check, so it is recorded even for a stale user. The list is replaced only when both
    /// yearly and monthly plans are present; otherwise the old list stays and an error appears only
    /// if that old list also lacks a period. For example, a response with only a monthly plan
    /// leaves an earlier complete list in place with no error.
    /// </summary>
    private async Task LoadUpgradePlansAsync() {
        var operation = CurrentUserScope();
        var priceTelemetry = _analytics?.Begin(startedEvent: null, userId: _authenticatedUserId, properties: AnalyticsProperties.Strings(("entrypoint", _upgradeEntrypoint)));
        IsUpgradeLoading = true;
        UpgradeError = null;
        try {
            var plans = await _membershipService.GetUpgradePlansAsync(operation.CancellationToken);
            priceTelemetry?.Finish("mivatro.subscription.prices_load_finished", HasBothUpgradePeriods(plans) ? "success" : "failed", AnalyticsProperties.Empty.Set(AnalyticsKeys.ResultCount, plans.Count));
            if (!IsCurrent(operation)) {
                return;
            }
            // Keeps only yearly and monthly plans and orders them by period enum value, then by id
            // using ordinal comparison, so the order is stable across loads.
            var sorted = plans
                .Where(plan => plan.Period is UpgradeBillingPeriod.Yearly or UpgradeBillingPeriod.Monthly)
                .OrderBy(plan => (int)plan.Period)
                .ThenBy(plan => plan.Id, StringComparer.Ordinal)
                .ToArray();
            if (!HasBothUpgradePeriods(sorted)) {
                if (!HasBothUpgradePeriods(UpgradePlans)) {
                    UpgradeError = MivatroStrings.App.Desktop.Upgrade.PriceLoadFailed;
                }
                return;
            }
            UpgradePlans.Clear();
            foreach (var plan in sorted) {
                UpgradePlans.Add(plan);
            }
            // The yearly plan is preselected, and because the list was checked to contain both
            // periods, the fallback to the first plan cannot be reached from this path.
            SelectedPlan = UpgradePlans.FirstOrDefault(plan => plan.Period == UpgradeBillingPeriod.Yearly)
                ?? UpgradePlans.FirstOrDefault();
            OnPropertyChanged(nameof(HasUpgradePlans));
        } catch (OperationCanceledException) when (!IsCurrent(operation)) {
            priceTelemetry?.Finish("mivatro.subscription.prices_load_finished", "cancelled");
        } catch {
            priceTelemetry?.Finish("mivatro.subscription.prices_load_finished", "failed", AnalyticsTelemetry.Failure(null, "subscription"));
            if (IsCurrent(operation) && !HasBothUpgradePeriods(UpgradePlans)) {
                UpgradeError = MivatroStrings.App.Desktop.Upgrade.PriceLoadFailed;
            }
        } finally {
            if (IsCurrent(operation)) {
                IsUpgradeLoading = false;
            }
        }
    }

    /// <summary>
    /// Enumerates the sequence up to twice; an empty sequence returns false.
    /// </summary>
    private static bool HasBothUpgradePeriods(IEnumerable<UpgradePlanOption> plans) =>
        plans.Any(plan => plan.Period == UpgradeBillingPeriod.Yearly)
        && plans.Any(plan => plan.Period == UpgradeBillingPeriod.Monthly);

    /// <summary>
    /// Null and a plan equal to the current selection are ignored, so plan_selected is captured
    /// only for an actual change.
    /// </summary>
    [RelayCommand]
    private void SelectPlan(UpgradePlanOption? plan) {
        if (plan is not null && plan != SelectedPlan) {
            SelectedPlan = plan;
            _analytics?.Begin(startedEvent: null, userId: _authenticatedUserId, properties: PlanAnalytics()).Capture("mivatro.subscription.plan_selected");
        }
    }

    /// <summary>
    /// Captures the plan id and previous tier before awaiting, because the selection can change
    /// meanwhile. A successful checkout only marks a refresh pending; the membership is re-read
    /// later by RefreshMembershipAfterExternalFlowAsync. The purchase telemetry stays open on
    /// success so that refresh can finish it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSubscribe))]
    private async Task SubscribeAsync() {
        if (SelectedPlan is null) return;
        var operation = CurrentUserScope();
        var planId = SelectedPlan.Id;
        var purchaseTelemetry = _analytics?.Begin("mivatro.subscription.purchase_started", PlanAnalytics(), _authenticatedUserId);
        _purchaseAnalytics = purchaseTelemetry;
        _purchasePreviousTier = Membership.Tier;
        IsSubscribing = true;
        UpgradeError = null;
        try {
            var result = await _membershipService
                .BeginUpgradeAsync(planId, operation.CancellationToken);
            purchaseTelemetry?.Capture("mivatro.subscription.checkout_finished", AnalyticsProperties.Strings(("outcome", result.Succeeded ? "success" : "failed")));
            if (!result.Succeeded) {
                purchaseTelemetry?.Finish("mivatro.subscription.purchase_failed", "failed", AnalyticsTelemetry.Failure(result.ErrorCode, "subscription"));
                // Clears the shared field only if it still holds this purchase's context, so a
                // newer purchase or an invalidation is not overwritten.
                if (ReferenceEquals(_purchaseAnalytics, purchaseTelemetry)) _purchaseAnalytics = null;
            }
            // Telemetry above runs even for a stale scope, but UI state is touched only for the
            // current user.
            if (!IsCurrent(operation)) return;
            if (result.Succeeded) {
                MarkMembershipRefreshPending();
            } else {
                UpgradeError = MivatroStrings.App.Desktop.Upgrade.SubscribeFailed;
            }
        } catch (OperationCanceledException) when (!IsCurrent(operation)) {
            purchaseTelemetry?.Capture("mivatro.subscription.checkout_finished", AnalyticsProperties.Strings(("outcome", "cancelled")));
            if (ReferenceEquals(_purchaseAnalytics, purchaseTelemetry)) _purchaseAnalytics = null;
        } catch {
            purchaseTelemetry?.Capture("mivatro.subscription.checkout_finished", AnalyticsProperties.Strings(("outcome", "failed")));
            purchaseTelemetry?.Finish("mivatro.subscription.purchase_failed", "failed", AnalyticsTelemetry.Failure(null, "subscription"));
            if (ReferenceEquals(_purchaseAnalytics, purchaseTelemetry)) _purchaseAnalytics = null;
            if (IsCurrent(operation)) {
                UpgradeError = MivatroStrings.App.Desktop.Upgrade.SubscribeFailed;
            }
        } finally {
            if (IsCurrent(operation)) {
                IsSubscribing = false;
            }
        }
    }

    /// <summary>
    /// Subscribing is blocked while no plan is selected, a checkout or price load is running, or a
    /// previous checkout awaits confirmation.
    /// </summary>
    private bool CanSubscribe() => SelectedPlan is not null && !IsSubscribing && !IsUpgradeLoading && !IsUpgradePending;

    private bool CanRefreshUpgradeMembership() => IsUpgradePending && !IsUpgradeRefreshing;

    /// <summary>
    /// Clears the pending flag under the lock before updating the UI flags. The overlay is closed
    /// only if Upgrade is the one showing, so another overlay the user opened is left alone.
    /// </summary>
    private void CompletePendingUpgrade() {
        lock (_userScopeLock) {
            _membershipRefreshPending = false;
        }
        IsUpgradePending = false;
        IsUpgradeRefreshing = false;
        if (IsUpgradeOpen) {
            _overlayService.Close();
        }
    }

    /// <summary>
    /// The overlay closes for any completed result in the current scope. A copied link shows a
    /// success toast, an unsuccessful result an error toast, and a success that was not copied
    /// shows none.
    /// </summary>
    [RelayCommand]
    private async Task InviteAsync() {
        var operation = CurrentUserScope();
        try {
            var result = await _membershipService
                .CreateInviteAsync(operation.CancellationToken);
            if (!IsCurrent(operation)) {
                return;
            }
            _overlayService.Close();
            if (result.ExternalCopied) {
                ShowToast(MivatroStrings.App.Desktop.History.InviteCopied, AppToastKind.Success);
            } else if (!result.Succeeded) {
                ShowToast(MivatroStrings.App.Desktop.Account.InviteFailed, AppToastKind.Error);
            }
        } catch (OperationCanceledException) when (!IsCurrent(operation)) {
        } catch {
            if (IsCurrent(operation)) {
                ShowToast(MivatroStrings.App.Desktop.Account.InviteFailed, AppToastKind.Error);
            }
        }
    }

    /// <summary>
    /// Not tied to the user scope and not cancellable from here.
    /// </summary>
    [RelayCommand]
    private Task SignOutAsync() => _coordinator.LogoutAsync(CancellationToken.None);

    [RelayCommand]
    private async Task OpenAppStoreAsync() => await OpenExternalAsync(ExternalDestination.AppStore);

    [RelayCommand]
    private async Task OpenGooglePlayAsync() => await OpenExternalAsync(ExternalDestination.GooglePlay);

    /// <summary>
    /// Runs only when the snapshot allows the primary action; it is not scope-guarded, since
    /// updates are not user-specific.
    /// </summary>
    [RelayCommand]
    private async Task PerformUpdateAsync() {
        if (_updateService is null || !Update.CanPerformPrimaryAction) return;
        var result = await _updateService.PerformPrimaryActionAsync(CancellationToken.None);
        if (result.Succeeded) {
            _overlayService.Close();
            ShowToast(MivatroStrings.App.Desktop.AppChrome.UpdateInBackgroundToast, AppToastKind.Success);
        } else {
            ShowToast(MivatroStrings.App.Desktop.AppChrome.UpdateInstallFailedToast, AppToastKind.Error);
        }
    }

    /// <summary>
    /// Closes the overlay only when the link opened, so the user can retry from the same dialog
    /// after a failure.
    /// </summary>
    private async Task OpenExternalAsync(ExternalDestination destination) {
        var result = await _externalNavigationService.OpenAsync(destination, CancellationToken.None);
        if (result.Succeeded) {
            _overlayService.Close();
        } else {
            ShowToast(MivatroStrings.Common.Error.OpenLinkFailed, AppToastKind.Error);
        }
    }

    private void ShowToast(string message, AppToastKind kind) => _toastService.Show(message, kind);

    private void OnToastChanged(object? sender, EventArgs e) => SynchronizeToast();

    /// <summary>
    /// StateChanged may be raised off the UI thread, so the snapshot is applied through the WPF
    /// dispatcher. Without an application or dispatcher, or when already on its thread, it runs
    /// inline. InvokeAsync is not awaited, so this handler returns before the snapshot is applied.
    /// </summary>
    private void OnUpdateStateChanged(object? sender, EventArgs e) {
        void ApplySnapshot() {
            if (_updateService is not null) {
                ApplyUpdateSnapshot(_updateService.Current);
            }
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) {
            ApplySnapshot();
        } else {
            _ = dispatcher.InvokeAsync(ApplySnapshot);
        }
    }

    /// <summary>
    /// Any snapshot that is not Ready, or has no version, drops a pending prompt. A Ready version
    /// equal to the one already prompted is also dropped. For example, if version X was prompted
    /// earlier and a Ready snapshot for X arrives, no prompt is queued; a Ready snapshot for a
    /// different version is queued and tried at once.
    /// </summary>
    private void ApplyUpdateSnapshot(UpdateSnapshot snapshot) {
        Update = snapshot;
        if (snapshot.Availability != UpdateAvailability.Ready ||
            string.IsNullOrWhiteSpace(snapshot.Version)) {
            _pendingReadyUpdatePromptVersion = null;
            return;
        }
        if (string.Equals(_readyUpdatePromptVersion, snapshot.Version, StringComparison.Ordinal)) {
            _pendingReadyUpdatePromptVersion = null;
            return;
        }

        _pendingReadyUpdatePromptVersion = snapshot.Version;
        TryPresentPendingReadyUpdatePrompt();
    }

    /// <summary>
    /// Waits until no overlay is open. After Show, Current is checked again in case the service did
    /// not switch to Update; only then is the version recorded and saved, so a prompt that never
    /// appeared is retried on the next overlay change.
    /// </summary>
    private void TryPresentPendingReadyUpdatePrompt() {
        if (string.IsNullOrWhiteSpace(_pendingReadyUpdatePromptVersion) || _overlayService.Current != AppOverlay.None) return;

        var version = _pendingReadyUpdatePromptVersion;
        _overlayService.Show(AppOverlay.Update);
        if (_overlayService.Current != AppOverlay.Update) return;

        _pendingReadyUpdatePromptVersion = null;
        _readyUpdatePromptVersion = version;
        _updatePromptStateStore?.SavePromptedVersion(version);
        ShowToast(MivatroStrings.App.Desktop.AppChrome.UpdateReadyBody, AppToastKind.Success);
    }

    /// <summary>
    /// A null toast maps to Success kind with a null message, which hides it. Every change,
    /// including a clear, bumps the generation and so cancels earlier pending dismissals; a new
    /// dismissal timer starts only for a real toast.
    /// </summary>
    private void SynchronizeToast() {
        var toast = _toastService.Current;
        ToastKind = toast?.Kind ?? AppToastKind.Success;
        ToastMessage = toast?.Message;
        var generation = System.Threading.Interlocked.Increment(ref _toastGeneration);
        if (toast is not null) {
            _ = DismissToastAfterDelayAsync(generation);
        }
    }

    /// <summary>
    /// For example, toast A appears at 0 s with generation 1 and toast B at 1 s with generation 2.
    /// A's timer wakes at 2.8 s, sees 2, and does nothing; B is dismissed at 3.8 s.
    /// ConfigureAwait(true) resumes on the captured context before calling Dismiss.
    /// </summary>
    private async Task DismissToastAfterDelayAsync(long generation) {
        await Task.Delay(ToastDuration).ConfigureAwait(true);
        if (generation == System.Threading.Interlocked.Read(ref _toastGeneration)) {
            _toastService.Dismiss();
        }
    }

    /// <summary>
    /// Raising PropertyChanged with an empty name tells WPF bindings that all properties changed,
    /// so every localized string is re-read. LocalizationVersion is raised separately for bindings
    /// that key on it.
    /// </summary>
    internal void RefreshLocalization() {
        _localizationVersion++;
        OnPropertyChanged(nameof(LocalizationVersion));
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Every computed property that reads Membership must be listed here, or its binding keeps
    /// showing the old membership.
    /// </summary>
    partial void OnMembershipChanged(AccountMembershipSnapshot value) {
        OnPropertyChanged(nameof(AccountDisplayName));
        OnPropertyChanged(nameof(AccountAvatarInitial));
        OnPropertyChanged(nameof(AccountUserId));
        OnPropertyChanged(nameof(ExpirationText));
        OnPropertyChanged(nameof(HomeNextChargeDateText));
        OnPropertyChanged(nameof(IsFree));
        OnPropertyChanged(nameof(IsPro));
        OnPropertyChanged(nameof(MembershipPlanTitle));
        OnPropertyChanged(nameof(MembershipStatusText));
        OnPropertyChanged(nameof(PlanActionText));
        OnPropertyChanged(nameof(ShellPlanBenefit));
        OnPropertyChanged(nameof(ShellPlanTitle));
        OnPropertyChanged(nameof(SidebarExpirationText));
        OnPropertyChanged(nameof(SidebarUsageText));
        OnPropertyChanged(nameof(UsageProgress));
        OnPropertyChanged(nameof(UsageText));
    }

    partial void OnRedeemFeedbackChanged(string? value) {
        OnPropertyChanged(nameof(HasRedeemFeedback));
    }

    partial void OnIsRedeemingChanged(bool value) {
        OnPropertyChanged(nameof(RedeemSubmitText));
    }

    partial void OnIsUpgradeLoadingChanged(bool value) {
        OnPropertyChanged(nameof(IsUpgradeStatusVisible));
    }

    /// <summary>
    /// The error text feeds four computed flags whose meaning also depends on IsUpgradePending and
    /// IsUpgradeLoading.
    /// </summary>
    partial void OnUpgradeErrorChanged(string? value) {
        OnPropertyChanged(nameof(HasUpgradeError));
        OnPropertyChanged(nameof(IsUpgradePriceError));
        OnPropertyChanged(nameof(IsUpgradeRefreshError));
        OnPropertyChanged(nameof(IsUpgradeStatusVisible));
    }

    partial void OnIsSubscribingChanged(bool value) {
        OnPropertyChanged(nameof(UpgradeActionText));
    }

    /// <summary>
    /// The pending state changes whether an error reads as a price error or a refresh error, and
    /// which status line is shown.
    /// </summary>
    partial void OnIsUpgradePendingChanged(bool value) {
        OnPropertyChanged(nameof(UpgradePaymentStatusText));
        OnPropertyChanged(nameof(IsUpgradePriceError));
        OnPropertyChanged(nameof(IsUpgradeRefreshError));
        OnPropertyChanged(nameof(IsUpgradeStatusVisible));
    }

    partial void OnIsUpgradeRefreshingChanged(bool value) {
        OnPropertyChanged(nameof(UpgradePaymentStatusText));
    }

    /// <summary>
    /// All update text and availability are derived from the snapshot, so each must be re-raised
    /// here.
    /// </summary>
    partial void OnUpdateChanged(UpdateSnapshot value) {
        OnPropertyChanged(nameof(IsUpdateAvailable));
        OnPropertyChanged(nameof(UpdateActionText));
        OnPropertyChanged(nameof(UpdateBodyText));
        OnPropertyChanged(nameof(UpdateTitleText));
    }

    partial void OnToastMessageChanged(string? value) {
        OnPropertyChanged(nameof(IsToastVisible));
        OnPropertyChanged(nameof(ToastDisplayMessage));
    }

    partial void OnToastKindChanged(AppToastKind value) {
        OnPropertyChanged(nameof(IsToastError));
        OnPropertyChanged(nameof(IsToastSuccess));
        OnPropertyChanged(nameof(ToastDisplayMessage));
    }

    /// <summary>
    /// screen_viewed is captured only on the transition into Upgrade, with the entrypoint read from
    /// the service at that moment. Every overlay-derived flag is then raised. A pending update
    /// prompt is retried, so it appears as soon as the user closes another overlay.
    /// </summary>
    private void OnOverlayChanged(object? sender, EventArgs e) {
        var upgradeVisible = _overlayService.Current == AppOverlay.Upgrade;
        if (upgradeVisible && !_analyticsUpgradeVisible) {
            _upgradeEntrypoint = _overlayService.Entrypoint switch {
                AppOverlayEntrypoint.Account => "account",
                AppOverlayEntrypoint.Home => "home",
                AppOverlayEntrypoint.Quota => "quota",
                _ => "unknown",
            };
            _analytics?.Begin(startedEvent: null, userId: _authenticatedUserId, properties: AnalyticsProperties.Strings(("entrypoint", _upgradeEntrypoint))).Capture("mivatro.subscription.screen_viewed");
        }
        _analyticsUpgradeVisible = upgradeVisible;
        OnPropertyChanged(nameof(Overlay));
        OnPropertyChanged(nameof(IsAccountOpen));
        OnPropertyChanged(nameof(IsRedeemOpen));
        OnPropertyChanged(nameof(IsUpgradeOpen));
        OnPropertyChanged(nameof(IsMobileDownloadOpen));
        OnPropertyChanged(nameof(IsUpdateOpen));
        OnPropertyChanged(nameof(IsScrimModalOpen));
        TryPresentPendingReadyUpdatePrompt();
    }

    /// <summary>
    /// Failure values without a specific message fall back to the generic redeem failure text.
    /// </summary>
    private static string RedeemFailureText(MembershipFailure failure) => failure switch {
        MembershipFailure.InvalidCode => MivatroStrings.App.Desktop.Redeem.InvalidCode,
        MembershipFailure.InvalidFormat => MivatroStrings.App.Desktop.Redeem.InvalidFormat,
        MembershipFailure.AlreadyUsed => MivatroStrings.App.Desktop.Redeem.AlreadyUsedCode,
        MembershipFailure.Expired => MivatroStrings.App.Desktop.Redeem.ExpiredCode,
        MembershipFailure.Unavailable => MivatroStrings.App.Desktop.Redeem.UnavailableCode,
        MembershipFailure.SessionExpired => MivatroStrings.App.Desktop.Redeem.SessionExpired,
        _ => MivatroStrings.App.Desktop.Redeem.Failure,
    };

    /// <summary>
    /// "d" is the short date pattern of the current culture, so the format follows the selected
    /// language.
    /// </summary>
    private static string FormatMembershipDate(DateOnly date) => date.ToString("d", UiCultureState.CurrentCulture);

    /// <summary>
    /// The expiry comes from the redeem result's instant converted to local time, else the
    /// snapshot's EndsOn, else the unlimited text. With granted days the message becomes "expiry ·
    /// Nd · redeemed-at"; for example, 30 granted days yields "… · 30d · …". A missing redeem time
    /// also falls back to the unlimited text.
    /// </summary>
    private static string FormatRedeemSuccess(MembershipRedemptionResult result, AccountMembershipSnapshot snapshot) {
        var expiry = result.MembershipExpiresAt?.ToLocalTime().ToString("d", UiCultureState.CurrentCulture)
            ?? snapshot.EndsOn?.ToString("d", UiCultureState.CurrentCulture)
            ?? MivatroStrings.App.Desktop.Account.Unlimited;
        if (result.GrantedDays is not { } grantedDays) {
            return MivatroStrings.App.Desktop.Redeem.Success(expiry);
        }

        var redeemedAt = result.RedeemedAt?.ToLocalTime().ToString("g", UiCultureState.CurrentCulture)
            ?? MivatroStrings.App.Desktop.Account.Unlimited;
        return MivatroStrings.App.Desktop.Redeem.Success($"{expiry} · {grantedDays}d · {redeemedAt}");
    }

    /// <summary>
    /// Matches the placeholder used by ResetUserScopedState: empty ids, Free tier and zero usage.
    /// </summary>
    private static AccountMembershipSnapshot CreateFreeMembership() => new(
        "",
        "",
        MembershipTier.Free,
        new MembershipUsage(0, 0),
        null);

    /// <summary>
    /// Captures the generation and token together under the lock so they always belong to the same
    /// scope.
    /// </summary>
    private UserScopeOperation CurrentUserScope() {
        lock (_userScopeLock) return CurrentUserScopeLocked();
    }

    private UserScopeOperation CurrentUserScopeLocked() => new(_userScopeGeneration, _userScopeCancellation.Token);

    /// <summary>
    /// Compares generations rather than checking the token, so a result that completed just as the
    /// scope changed is still rejected.
    /// </summary>
    private bool IsCurrent(UserScopeOperation operation) {
        lock (_userScopeLock) return _userScopeGeneration == operation.Generation;
    }

    /// <summary>
    /// Copies the user-scoped values under the lock into an immutable record; the plan list is
    /// copied into a new array, so later edits to UpgradePlans do not change the snapshot.
    /// </summary>
    private UserScopedShellState CaptureUserScopedState() {
        lock (_userScopeLock) {
            return new(
                _authenticatedUserId,
                _isInitialized,
                Membership,
                RedeemCode,
                RedeemFeedback,
                IsRedeemError,
                UpgradeError,
                [.. UpgradePlans],
                SelectedPlan);
        }
    }

    /// <summary>
    /// Invalidation runs first so in-flight operations see a stale generation and skip their
    /// writes. Busy flags are reset here because those stale operations' finally blocks no longer
    /// reset them.
    /// </summary>
    private void ResetUserScopedState() {
        InvalidateUserScope();
        lock (_userScopeLock) {
            _authenticatedUserId = null;
            _membershipRefreshPending = false;
            _membershipRefreshTask = null;
        }
        Membership = new("", "", MembershipTier.Free, new MembershipUsage(0, 0), null);
        AccountAvatarUrl = null;
        RedeemCode = string.Empty;
        RedeemFeedback = null;
        IsRedeemError = false;
        IsRedeeming = false;
        IsUpgradeLoading = false;
        IsUpgradePending = false;
        IsUpgradeRefreshing = false;
        UpgradeError = null;
        UpgradePlans.Clear();
        SelectedPlan = null;
        IsSubscribing = false;
        OnPropertyChanged(nameof(HasUpgradePlans));
    }

    /// <summary>
    /// Invalidates the scope before reapplying the saved values, so no operation started before the
    /// restore can overwrite them; the refresh-pending state is not restored.
    /// </summary>
    private void RestoreUserScopedState(UserScopedShellState state) {
        InvalidateUserScope();
        lock (_userScopeLock) {
            _authenticatedUserId = state.AuthenticatedUserId;
            _isInitialized = state.IsInitialized;
            _membershipRefreshPending = false;
            _membershipRefreshTask = null;
        }
        Membership = state.Membership;
        RedeemCode = state.RedeemCode;
        RedeemFeedback = state.RedeemFeedback;
        IsRedeemError = state.IsRedeemError;
        UpgradeError = state.UpgradeError;
        UpgradePlans.Clear();
        foreach (var plan in state.UpgradePlans) UpgradePlans.Add(plan);
        SelectedPlan = state.SelectedPlan;
        OnPropertyChanged(nameof(HasUpgradePlans));
    }

    /// <summary>
    /// Swaps in a fresh token source and bumps the generation under the lock. The old source is
    /// cancelled and disposed outside the lock, so cancellation callbacks that run synchronously
    /// never execute while the lock is held. Clearing _isInitialized lets InitializeAsync load data
    /// again for the next user.
    /// </summary>
    private void InvalidateUserScope() {
        _purchaseAnalytics = null;
        CancellationTokenSource previous;
        lock (_userScopeLock) {
            previous = _userScopeCancellation;
            _userScopeCancellation = new();
            _userScopeGeneration++;
            _isInitialized = false;
        }
        previous.Cancel();
        previous.Dispose();
    }

    /// <summary>
    /// Identity of one async operation: the scope generation it started in and the token that
    /// cancels it when that scope ends.
    /// </summary>
    private readonly record struct UserScopeOperation(long Generation, CancellationToken CancellationToken);

    /// <summary>
    /// Immutable snapshot of the user-scoped fields, consumed by RestoreUserScopedState.
    /// </summary>
    private sealed record UserScopedShellState(
        string? AuthenticatedUserId,
        bool IsInitialized,
        AccountMembershipSnapshot Membership,
        string RedeemCode,
        string? RedeemFeedback,
        bool IsRedeemError,
        string? UpgradeError,
        IReadOnlyList<UpgradePlanOption> UpgradePlans,
        UpgradePlanOption? SelectedPlan);
}
