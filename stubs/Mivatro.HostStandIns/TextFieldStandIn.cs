// Stand-in for the focused app's text field and the clipboard (Mivatro.Windows.Platform's WindowsTextDeliveryPlatform: SendInput,
// the clipboard, UI Automation), which can't run here. A paste appends to Text; the clipboard is borrowed for
// the paste and given back, and recovery copies stay on it.
using Mivatro.Application;

namespace Mivatro.HostStandIns;

public sealed class TextFieldStandIn : ITextDeliveryPlatform
{
    private readonly object _gate = new();
    private Guid _target;
    private (Guid Lease, string? Content)? _saved;

    /// <summary>What the field contains.</summary>
    public string Text { get; private set; } = "";

    public string? Clipboard { get; private set; }

    /// <summary>
    /// When true the focused control takes no text, which the real platform reports as a CopyOnly target
    /// (a non-input control), so the delivery copies the text to the clipboard instead.
    /// </summary>
    public bool Refuses { get; set; }

    public Task<TextDeliveryTargetCaptureResult> CaptureTargetAsync(TextDeliveryOperationContext context, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            _target = Guid.NewGuid();
            return Task.FromResult(Refuses
                ? new TextDeliveryTargetCaptureResult(TextDeliveryTargetCaptureKind.CopyOnly, null, "uia-non-input-control")
                : new TextDeliveryTargetCaptureResult(TextDeliveryTargetCaptureKind.Captured,
                    new TextDeliveryTargetSnapshot(_target, TextDeliveryTargetStrength.Strong, true), "uia-captured"));
        }
    }

    public Task<bool> RevalidateTargetAsync(TextDeliveryOperationContext context, TextDeliveryTargetSnapshot target, CancellationToken cancellationToken) =>
        Task.FromResult(Matches(target));

    public Task<TextDeliveryClipboardPreparationResult> PrepareTemporaryClipboardAsync(TextDeliveryOperationContext context, TextDeliveryTargetSnapshot target, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            var lease = new TextDeliveryClipboardLease(Guid.NewGuid(), context.DeliveryText ?? context.CanonicalText);
            _saved = (lease.Handle, Clipboard);
            Clipboard = lease.PasteText;
            return Task.FromResult(new TextDeliveryClipboardPreparationResult(TextDeliveryClipboardPreparationKind.Prepared, lease));
        }
    }

    public Task<TextDeliveryPasteGateResult> WaitForPasteGateAsync(TextDeliveryOperationContext context, TimeSpan maximumWait, CancellationToken cancellationToken) =>
        Task.FromResult(TextDeliveryPasteGateResult.Allowed);

    public Task<TextDeliveryInputResult> IssuePasteAsync(TextDeliveryOperationContext context, TextDeliveryTargetSnapshot target, TextDeliveryClipboardLease clipboard, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            if (!Matches(target)) return Task.FromResult(TextDeliveryInputResult.Rejected);
            Text += clipboard.PasteText;
            return Task.FromResult(TextDeliveryInputResult.FullyAccepted);
        }
    }

    public Task<TextDeliveryPostValidationResult> ValidatePasteAsync(TextDeliveryOperationContext context, TextDeliveryTargetSnapshot target, TextDeliveryClipboardLease clipboard, CancellationToken cancellationToken) =>
        Task.FromResult(Matches(target) && Text.EndsWith(clipboard.PasteText, StringComparison.Ordinal)
            ? TextDeliveryPostValidationResult.Confirmed
            : TextDeliveryPostValidationResult.Unconfirmed);

    /// <summary>
    /// Gives the user's clipboard back, unless someone has written the clipboard since the paste borrowed it.
    /// </summary>
    public Task<bool> RestoreClipboardAsync(TextDeliveryOperationContext context, TextDeliveryClipboardLease clipboard, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            if (_saved is not { } saved || saved.Lease != clipboard.Handle || Clipboard != clipboard.PasteText) return Task.FromResult(false);
            Clipboard = saved.Content;
            _saved = null;
            return Task.FromResult(true);
        }
    }

    public Task<bool> CopyCanonicalTextAsync(TextDeliveryOperationContext context, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            Clipboard = context.CanonicalText;
            _saved = null;
            return Task.FromResult(true);
        }
    }

    /// <summary>The field as the platform reads it through UI Automation right after a confirmed paste.</summary>
    public DictionaryLearningDeliveryEvidence? TakeLearningEvidence(TextDeliveryIdentity identity)
    {
        lock (_gate)
            return new(
                new DictionaryLearningTarget(Environment.ProcessId, 0, 0, _target.ToString("N"), "uia-value",
                    DictionaryKnownState.Yes, DictionaryKnownState.Yes),
                new DictionaryLearningBaseline(Text, DictionaryTextCompleteness.Complete, true, TimeSpan.Zero, TimeSpan.Zero));
    }

    public Task ReleaseOperationAsync(TextDeliveryOperationContext context, CancellationToken cancellationToken) => Task.CompletedTask;

    public Task QuiesceAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task CleanupAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private bool Matches(TextDeliveryTargetSnapshot target)
    {
        lock (_gate) return !Refuses && target.Handle == _target;
    }
}
