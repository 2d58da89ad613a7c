using Mivatro.Application;

namespace Mivatro.Windows.Platform;

/// <summary>
/// The app's text delivery on Windows: target capture and checks through UI Automation, a borrowed
/// clipboard, and the paste chord, whose keys carry the keyboard helper's self-injection nonce and
/// are told apart through its input fence. Each step runs off the caller's thread, because the
/// Win32 and UIA calls block.
/// </summary>
public sealed class WindowsTextDeliveryPlatform : ITextDeliveryPlatform, IVoiceRecoveryClipboard
{
    private static readonly TimeSpan RecoveryCopyTimeout = TimeSpan.FromSeconds(2);
    private readonly TimeProvider _timeProvider;
    private readonly IWindowsTextDeliveryTargetService _targets;
    private readonly IWindowsTextDeliveryClipboardService _clipboard;
    private readonly IWindowsTextDeliveryInputService _input;
    /// <summary>
    /// 0 until a step first runs, 1 after; CleanupAsync sets it back to 0, so the next step
    /// initializes the services again.
    /// </summary>
    private int _initialized;

    public WindowsTextDeliveryPlatform(
        KeyboardHelperProcessSupervisor keyboardHelper,
        TimeProvider timeProvider,
        ITextDeliveryDiagnostics diagnostics)
    {
        _timeProvider = timeProvider;
        // ReadInputFence is passed as a delegate bound to this helper, so target checks read the
        // fence when they run, not once here.
        _targets = new WindowsTextDeliveryTargetService(new WindowsTextDeliveryTargetNativeMethods(),
            WindowsTextDeliveryPolicy.Default, timeProvider, diagnostics, keyboardHelper.ReadInputFence);
        _clipboard = new WindowsTextDeliveryClipboardService(new WindowsTextDeliveryClipboardNativeMethods(), timeProvider, diagnostics);
        // The input service is built last because it takes the target and clipboard services; the
        // nonce is read through a lambda, so each use sees the helper's current value.
        _input = new WindowsTextDeliveryInputService(
            new WindowsTextDeliveryInputNativeMethods(() => keyboardHelper.SelfInjectionNonce), _targets, _clipboard, timeProvider);
    }

    /// <summary>
    /// Runs on the caller's thread, not through Task.Run, yet still initializes both services on
    /// first use.
    /// </summary>
    internal IWindowsTextDeliveryClipboardService Clipboard => Run(() => _clipboard);

    public Task<TextDeliveryTargetCaptureResult> CaptureTargetAsync(TextDeliveryOperationContext context, CancellationToken cancellationToken) =>
        RunAsync(() => _targets.Capture(context, cancellationToken));

    public Task<bool> RevalidateTargetAsync(TextDeliveryOperationContext context, TextDeliveryTargetSnapshot target, CancellationToken cancellationToken) =>
        RunAsync(() => _targets.Revalidate(context, target, cancellationToken));

    public Task<bool> RevalidateTargetAsync(TextDeliveryOperationContext context, TextDeliveryTargetSnapshot target, CancellationToken cancellationToken, TextDeliveryRevalidationMode mode) =>
        RunAsync(() => _targets.Revalidate(context, target, cancellationToken, mode));

    public Task<TextDeliveryClipboardPreparationResult> PrepareTemporaryClipboardAsync(TextDeliveryOperationContext context, TextDeliveryTargetSnapshot target, CancellationToken cancellationToken) =>
        RunAsync(() => _clipboard.Prepare(context, target, () => true, cancellationToken));

    public Task<TextDeliveryPasteGateResult> WaitForPasteGateAsync(TextDeliveryOperationContext context, TimeSpan maximumWait, CancellationToken cancellationToken) =>
        RunAsync(() => _input.WaitForPasteGate(context, maximumWait, cancellationToken));

    public Task<TextDeliveryInputResult> IssuePasteAsync(TextDeliveryOperationContext context, TextDeliveryTargetSnapshot target, TextDeliveryClipboardLease clipboard, CancellationToken cancellationToken) =>
        RunAsync(() => _input.IssuePaste(context, target, clipboard, cancellationToken));

    public Task<TextDeliveryPostValidationResult> ValidatePasteAsync(TextDeliveryOperationContext context, TextDeliveryTargetSnapshot target, TextDeliveryClipboardLease clipboard, CancellationToken cancellationToken) =>
        RunAsync(() => _targets.Validate(context, target, clipboard, cancellationToken));

    public Task<TextDeliveryPostValidationEvidence> ValidatePasteEvidenceAsync(TextDeliveryOperationContext context, TextDeliveryTargetSnapshot target, TextDeliveryClipboardLease clipboard, CancellationToken cancellationToken) =>
        RunAsync(() => _targets.ValidateEvidence(context, target, clipboard, cancellationToken));

    public Task<bool> RestoreClipboardAsync(TextDeliveryOperationContext context, TextDeliveryClipboardLease clipboard, CancellationToken cancellationToken) =>
        RunAsync(() => _clipboard.Restore(context, clipboard, cancellationToken));

    public Task<bool> CopyCanonicalTextAsync(TextDeliveryOperationContext context, CancellationToken cancellationToken) =>
        RunAsync(() => _clipboard.CopyCanonical(context, cancellationToken));

    public Task ReleaseOperationAsync(TextDeliveryOperationContext context, CancellationToken cancellationToken) =>
        RunAsync(() =>
        {
            // Goes through Run, so releasing on a fresh instance initializes the services first.
            _input.Release(context.Identity);
            _clipboard.Release(context.Identity);
            _targets.Release(context.Identity);
            return true;
        });

    /// <summary>
    /// Called directly, so it runs on the caller's thread and never triggers initialization.
    /// </summary>
    public DictionaryLearningDeliveryEvidence? TakeLearningEvidence(TextDeliveryIdentity identity) => _targets.TakeLearningEvidence(identity);

    /// <summary>
    /// Puts recovered text on the clipboard; pending deliveries give up their clipboard to it.
    /// </summary>
    public Task<bool> CopyAsync(string text, CancellationToken cancellationToken) =>
        RunAsync(() => _clipboard.CopyUserText(text,
            _timeProvider.GetTimestamp() + (long)(RecoveryCopyTimeout.TotalSeconds * _timeProvider.TimestampFrequency),
            _timeProvider.TimestampFrequency, cancellationToken).Copied);

    /// <summary>
    /// Completes at once: it neither initializes the services nor waits for steps still running.
    /// </summary>
    public Task QuiesceAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task CleanupAsync(CancellationToken cancellationToken) =>
        RunAsync(() =>
        {
            // Run has already set the flag, so the exchange finds 0 only when a concurrent cleanup
            // took it first; cleanup runs once per initialization.
            if (Interlocked.Exchange(ref _initialized, 0) == 1)
            {
                _targets.Cleanup();
                _clipboard.Cleanup();
            }
            return true;
        });

    private T Run<T>(Func<T> step)
    {
        // Only the caller that moves the flag from 0 to 1 initializes, targets before clipboard.
        if (Interlocked.CompareExchange(ref _initialized, 1, 0) == 0)
        {
            _targets.Initialize();
            _clipboard.Initialize();
        }
        return step();
    }

    /// <summary>
    /// The cancellation token is not given to Task.Run, so a cancelled token still starts the step;
    /// only the step receives it.
    /// </summary>
    private Task<T> RunAsync<T>(Func<T> step) => Task.Run(() => Run(step));
}
