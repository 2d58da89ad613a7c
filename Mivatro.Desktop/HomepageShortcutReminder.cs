/*
 * Shows a one-time reminder of the voice shortcut on the home page, both as a bindable Card and as
 * an island presentation, and records in the settings store that it has been shown. UpdateContext
 * drives the flow: it tracks the user seen in onboarding, withdraws the reminder in other states,
 * and starts TryPresentAsync on the home route when no modal is open. A context generation counter
 * lets the asynchronous check drop its result if the context changed meanwhile. An island identity
 * and a revision counter tag each submit and withdraw. The card's confirmation or the island's
 * Close dismisses the reminder for this instance.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Mivatro.Application;
using Mivatro.Desktop.Localization.Generated;
using Mivatro.Domain.Keyboard;
using Mivatro.Infrastructure;
using System.Text.Json.Nodes;

namespace Mivatro.Desktop;

internal sealed class HomepageShortcutReminderStore(ISettingsStore settings) : IHomepageShortcutReminderStore
{
    private const string ShownKey = "onboarding_home_shortcut_reminder_shown";

    public async Task<bool> IsShownAsync()
    {
        JsonObject document = (await settings.LoadAsync().ConfigureAwait(false)).CreateDocumentCopy();
        // Only a JSON boolean true counts; a missing key, another type or false reads as not
        // shown.
        return document[ShownKey] is JsonValue value && value.TryGetValue(out bool shown) && shown;
    }

    public async Task MarkShownAsync()
    {
        SettingsWriteResult result = await settings.UpdateAsync(
            null,
            SettingsSection.Onboarding,
            document =>
            {
                document[ShownKey] = true;
                return false;
            }).ConfigureAwait(false);

        if (result.Kind is not SettingsWriteResultKind.Succeeded)
        {
            // Any result other than success throws, which TryPresentAsync catches and logs.
            throw new InvalidOperationException($"Cannot persist shortcut reminder: {result.Kind}.");
        }
    }
}

internal sealed partial class HomepageShortcutReminder(
    IHomepageShortcutReminderStore store,
    IKeyboardCapabilityStateSource keyboard,
    IKeyboardBindingDisplayService display,
    IIslandPresentationSink island,
    IIslandActionRegistration actions,
    IAuthenticationSessionService authentication,
    ILogger<HomepageShortcutReminder> logger) : ObservableObject, IDisposable, IIslandActionHandler
{
    private readonly IHomepageShortcutReminderStore _store = store;
    private readonly IKeyboardCapabilityStateSource _keyboard = keyboard;
    private readonly IKeyboardBindingDisplayService _display = display;
    private readonly IIslandPresentationSink _island = island;
    private readonly IIslandActionRegistration _actions = actions;
    private readonly IAuthenticationSessionService _authentication = authentication;
    private readonly ILogger<HomepageShortcutReminder> _logger = logger;
    /// <summary>
    /// Id of the user last seen in onboarding; only a Main root for this same user can show the
    /// reminder.
    /// </summary>
    private string? _eligibleUser;
    private bool _canPresent;
    private bool _shown;
    private bool _dismissed;
    private bool _disposed;
    /// <summary>
    /// Bumped when eligibility ends or moves to another user; TryPresentAsync compares the value it
    /// started with to discard stale results.
    /// </summary>
    private long _contextGeneration;
    private long _islandGeneration;
    /// <summary>
    /// Reset to 0 for each new island identity and incremented before every submit or withdraw, so
    /// revisions rise within one identity.
    /// </summary>
    private long _islandRevision;
    private IslandPresentationIdentity? _identity;
    private IslandActionRegistrationLease? _registration;
    private FloatingNoticeContent? _content;
    private Task? _presentationTask;
    private bool _holdToTalk;

    [ObservableProperty]
    private FloatingNoticeContent? _card;

    internal void UpdateContext(AppRootState root, AppRoute route, bool hasModal)
    {
        if (_disposed)
        {
            return;
        }

        if (root is Onboarding onboarding)
        {
            // Returning to onboarding after being presentable, or with another user, invalidates
            // any pending check.
            if (_canPresent || _eligibleUser != onboarding.User.Id)
            {
                _contextGeneration++;
            }
            // A reminder already shown counts as dismissed, so it does not come back.
            if (_shown)
            {
                _dismissed = true;
            }
            _eligibleUser = onboarding.User.Id;
            _canPresent = false;
            Card = null;
            WithdrawIsland();
            return;
        }

        // Any other root, or Main for a user not seen in onboarding, clears eligibility.
        if (root is not Main main || main.User.Id != _eligibleUser)
        {
            _contextGeneration++;
            _eligibleUser = null;
            _canPresent = false;
            _content = null;
            if (_shown)
            {
                _dismissed = true;
            }
            Card = null;
            WithdrawIsland();
            return;
        }

        _canPresent = route == AppRoute.Home && !hasModal;
        if (_shown)
        {
            // Keyboard settings may change while the reminder is up: a missing binding set removes
            // the island, and a new key label or trigger mode resubmits it.
            if (!_dismissed)
            {
                string? previousHighlight = _content?.Highlight;
                bool previousHoldToTalk = _holdToTalk;
                if (!RefreshContent())
                {
                    _content = null;
                    WithdrawIsland();
                }
                else if (_content?.Highlight != previousHighlight || _holdToTalk != previousHoldToTalk)
                {
                    UpdateIsland();
                }
            }
            // The card hides off the home route or under a modal and returns on coming back, until
            // dismissed.
            Card = _canPresent && !_dismissed ? _content : null;
            return;
        }

        // Only one check runs at a time; once it completes, a later call can start another.
        if (_canPresent && _presentationTask is not { IsCompleted: false })
        {
            _presentationTask = TryPresentAsync(_contextGeneration);
        }
    }

    private async Task TryPresentAsync(long generation)
    {
        try
        {
            // Continuations resume on the captured context, so fields are read and written on the
            // caller's thread.
            if (await _store.IsShownAsync().ConfigureAwait(true))
            {
                // Shown in an earlier session: mark it shown and dismissed so it never appears,
                // but only if the context is still the one the check began for.
                if (!_disposed && generation == _contextGeneration && _canPresent)
                {
                    _shown = true;
                    _dismissed = true;
                }
                return;
            }
            if (_disposed || generation != _contextGeneration || !_canPresent || !RefreshContent())
            {
                return;
            }
            // State and UI are set before persisting; if MarkShownAsync fails, the warning is
            // logged and the reminder stays up in this instance.
            _shown = true;
            Card = _content;
            ShowIsland();
            await _store.MarkShownAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Unable to load or save the first-home shortcut reminder.");
        }
    }

    private bool RefreshContent()
    {
        // Without a trusted binding set there is nothing to show, and _content keeps its previous
        // value.
        ShortcutBindingSet? bindingSet = _keyboard.Current.Configuration.TrustedBindingSet;
        if (bindingSet is null)
        {
            return false;
        }

        KeyboardBindingDisplay voiceBinding = OnboardingShortcutDisplayLocalizer.Localize(
            bindingSet.Binding,
            _display.Project(bindingSet.Binding),
            UiCultureState.CurrentUICulture);
        // Sets _holdToTalk as a side effect, which UpdateContext compares with its saved copy.
        _holdToTalk = bindingSet.TriggerMode is VoiceShortcutTriggerMode.Hold;
        string explanation = _holdToTalk
            ? MivatroStrings.App.Desktop.Settings.VoiceInputHold
            : MivatroStrings.App.Desktop.Settings.VoiceInputPressToggle;
        _content = new(
            MivatroStrings.App.Desktop.Settings.VoiceInput,
            explanation,
            voiceBinding.DisplayName,
            [new(MivatroStrings.App.Desktop.HomepageShortcutHint.Confirmation, new RelayCommand(Dismiss))]);
        return true;
    }

    private void ShowIsland()
    {
        if (_content is null)
        {
            return;
        }

        // Each presentation gets a fresh GUID and a higher generation, so actions from an earlier
        // island cannot match _identity.
        IslandPresentationIdentity identity = new(
            IslandPresentationOwnerKind.ShortcutReminder,
            Guid.NewGuid(),
            ++_islandGeneration);
        IslandActionRegistrationResult registration = _actions.RegisterActionHandler(identity, this);
        // Without a lease the island is skipped, though the card is still shown.
        if (registration.Lease is null)
        {
            return;
        }

        _registration = registration.Lease;
        _identity = identity;
        _islandRevision = 0;
        UpdateIsland();
    }

    private void UpdateIsland()
    {
        if (_identity is not { } identity || _content is null)
        {
            return;
        }

        // Each submit carries the current authenticated account and one Close action.
        _island.Submit(new IslandPresentationRequest(
            identity,
            ++_islandRevision,
            _authentication.CurrentAccount.AuthenticatedAccount,
            IslandPresentationPriority.Standard,
            new IslandShortcutReminderContent(_content.Highlight, _holdToTalk),
            IslandAutoHidePolicy.ShortcutReminderAbsolute,
            [new IslandActionRequest(Guid.NewGuid(), IslandActionKind.Close, true)],
            false));
    }

    private void Dismiss()
    {
        _dismissed = true;
        Card = null;
        WithdrawIsland();
    }

    private void WithdrawIsland()
    {
        // Withdraw uses the next revision; with no identity, only a lease, if any, is released.
        if (_identity is { } identity)
        {
            _island.Withdraw(identity, ++_islandRevision);
            _identity = null;
        }
        _registration?.Dispose();
        _registration = null;
    }

    /// <summary>
    /// The island's Close dismisses the reminder as the card's confirmation does. The island's
    /// button calls it on the UI thread.
    /// </summary>
    public ValueTask HandleAsync(
        IslandActionInvocation invocation,
        CancellationToken registrationLifetimeCancellation)
    {
        // Actions tagged with any identity other than the current one are ignored.
        if (invocation.PresentationIdentity == _identity && invocation.Kind is IslandActionKind.Close)
        {
            Dismiss();
        }
        return ValueTask.CompletedTask;
    }

    public void Dispose()
    {
        // UpdateContext then returns early, and a pending TryPresentAsync that has not yet
        // presented skips presenting.
        _disposed = true;
        WithdrawIsland();
    }
}
