/*
 * Connects the keyboard subsystem to generic host startup and to the two-phase shutdown. On start,
 * the hosted service may read a development preference, evaluates initial eligibility, and then
 * starts the subsystem. On stop, it hands off to the shutdown participant. The participant marks
 * the application as not running at most once and starts the subsystem's StopAsync at most once,
 * so host stop and orchestrated shutdown share one cleanup task whichever of them arrives first.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Mivatro.Application;
using Mivatro.Infrastructure;

namespace Mivatro.Desktop;

/// <summary>
/// Passes message templates and their arguments straight to the logger at the matching level.
/// </summary>
internal sealed class DesktopKeyboardDiagnostics : IKeyboardDiagnostics
{
    private readonly ILogger<DesktopKeyboardDiagnostics> _logger;

    public DesktopKeyboardDiagnostics(ILogger<DesktopKeyboardDiagnostics> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void Information(string message, params object[] args) => _logger.LogInformation(message, args);

    public void Warning(string message, params object[] args) => _logger.LogWarning(message, args);
}

internal sealed class KeyboardSubsystemHostedService : IHostedService
{
    private readonly IKeyboardSubsystemLifecycle _subsystem;
    private readonly KeyboardRuntimeEligibilityCoordinator _eligibility;
    private readonly ISettingsPreferencesStore _preferencesStore;
    private readonly KeyboardSubsystemShutdownParticipant _shutdownParticipant;

    public KeyboardSubsystemHostedService(
        IKeyboardSubsystemLifecycle subsystem,
        KeyboardRuntimeEligibilityCoordinator eligibility,
        ISettingsPreferencesStore preferencesStore,
        KeyboardSubsystemShutdownParticipant shutdownParticipant)
    {
        _subsystem = subsystem ?? throw new ArgumentNullException(nameof(subsystem));
        _eligibility = eligibility ?? throw new ArgumentNullException(nameof(eligibility));
        _preferencesStore = preferencesStore ?? throw new ArgumentNullException(nameof(preferencesStore));
        _shutdownParticipant = shutdownParticipant ?? throw new ArgumentNullException(nameof(shutdownParticipant));
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Stays false when the setting is unavailable or the preference load fails.
        var isDevelopmentVoiceShortcutListeningEnabled = false;

        if (DevelopmentVoiceShortcutListeningSettings.IsAvailable)
        {
            // Load failures are swallowed unless cancellation was requested, in which case the
            // exception propagates and StartAsync fails.
            try
            {
                var preferences = await _preferencesStore
                    .LoadAsync(cancellationToken)
                    .ConfigureAwait(false);
                isDevelopmentVoiceShortcutListeningEnabled = preferences.Preferences.DevelopmentVoiceShortcutListeningEnabled;
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
            }
        }

        // Eligibility is set before the subsystem starts, with the application running but not yet
        // authenticated or onboarded.
        _eligibility.EvaluateInitial(
            authenticated: false,
            deviceOnboardingCompleted: false,
            applicationRunning: true,
            isDevelopmentVoiceShortcutListeningAvailable: DevelopmentVoiceShortcutListeningSettings.IsAvailable,
            isDevelopmentVoiceShortcutListeningEnabled:
                DevelopmentVoiceShortcutListeningSettings.IsRuntimeShortcutEnabled(
                    isDevelopmentVoiceShortcutListeningEnabled));
        await _subsystem.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Shares the participant's admission closing and cached stop task with orchestrated
        // shutdown.
        await _shutdownParticipant.StopFromGenericHostAsync(cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>Closes keyboard admission before queued work drains and stops only the composed KeyboardSubsystemHost.</summary>
internal sealed class KeyboardSubsystemShutdownParticipant : IHostShutdownParticipant
{
    /// <summary>
    /// Separate locks, so closing admission and starting cleanup never wait on each other.
    /// </summary>
    private readonly object _cleanupGate = new();
    private readonly object _quiesceGate = new();
    private readonly KeyboardRuntimeEligibilityCoordinator _eligibility;
    private readonly IKeyboardSubsystemLifecycle _subsystem;
    /// <summary>
    /// Cached stop task; it is created once and returned to every later caller.
    /// </summary>
    private Task? _cleanupTask;
    private bool _quiesced;

    public KeyboardSubsystemShutdownParticipant(
        IKeyboardSubsystemLifecycle subsystem,
        KeyboardRuntimeEligibilityCoordinator eligibility)
    {
        _eligibility = eligibility ?? throw new ArgumentNullException(nameof(eligibility));
        _subsystem = subsystem ?? throw new ArgumentNullException(nameof(subsystem));
    }

    /// <summary>
    /// Must differ from every other participant's name, because the orchestrator rejects
    /// duplicates.
    /// </summary>
    public string Name => "stage-04-keyboard";

    public Task QuiesceAsync(HostShutdownContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        CloseAdmission();
        // Quiesce finishes synchronously once admission is closed.
        return Task.CompletedTask;
    }

    public Task CleanupAsync(HostShutdownContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Only the first caller's token reaches StopAsync; later callers receive the same task
        // whatever token they pass.
        return EnsureCleanupStarted(context.CancellationToken);
    }

    internal async Task StopFromGenericHostAsync(CancellationToken cancellationToken)
    {
        CloseAdmission();
        // WaitAsync lets host stop return when its token cancels while the shared stop keeps
        // running.
        await EnsureCleanupStarted(cancellationToken).WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private void CloseAdmission()
    {
        lock (_quiesceGate)
        {
            // Repeat calls do nothing, so SetApplicationRunning(false) is called only once.
            if (_quiesced)
            {
                return;
            }

            _eligibility.SetApplicationRunning(false);
            _quiesced = true;
        }
    }

    private Task EnsureCleanupStarted(CancellationToken cancellationToken)
    {
        lock (_cleanupGate)
        {
            if (_cleanupTask is not null)
            {
                return _cleanupTask;
            }

            try
            {
                _cleanupTask = _subsystem.StopAsync(cancellationToken);
            }
            catch (Exception caught)
            {
                // A synchronous throw is stored as a faulted task and cached, so every later
                // caller sees the same failure instead of calling StopAsync again.
                _cleanupTask = Task.FromException(caught);
            }

            return _cleanupTask;
        }
    }
}
