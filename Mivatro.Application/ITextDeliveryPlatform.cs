/*
 * Defines the platform contract for one text-delivery run and the records passed between its
 * steps. A capture result may carry a target snapshot, which later goes to revalidation, clipboard
 * preparation, paste and validation. A preparation result may carry a clipboard lease, which goes
 * to paste, validation and restore. Default interface members let a platform skip learning
 * evidence, mode-aware revalidation and detailed validation evidence, each falling back to simpler
 * behaviour. Outcomes leave through a reporter whose hook for abandoned deliveries declines by
 * default.
 */
using Mivatro.Domain;

namespace Mivatro.Application;

public sealed record TextDeliveryTargetCaptureResult(
  TextDeliveryTargetCaptureKind Kind,
  TextDeliveryTargetSnapshot? Target = null,
  string? Reason = null);

/// <summary>
/// CanRestore is true unless the creator passes false.
/// </summary>
public sealed record TextDeliveryClipboardLease(Guid Handle, string PasteText, bool CanRestore = true);

public sealed record TextDeliveryClipboardPreparationResult(
  TextDeliveryClipboardPreparationKind Kind,
  TextDeliveryClipboardLease? Lease = null);

public interface ITextDeliveryPlatform : ITextDeliveryPlatformLifecycle
{
  Task<TextDeliveryTargetCaptureResult> CaptureTargetAsync(
    TextDeliveryOperationContext context,
    CancellationToken cancellationToken);

  Task<bool> RevalidateTargetAsync(
    TextDeliveryOperationContext context,
    TextDeliveryTargetSnapshot target,
    CancellationToken cancellationToken);

  Task<TextDeliveryClipboardPreparationResult> PrepareTemporaryClipboardAsync(
    TextDeliveryOperationContext context,
    TextDeliveryTargetSnapshot target,
    CancellationToken cancellationToken);

  Task<TextDeliveryPasteGateResult> WaitForPasteGateAsync(
    TextDeliveryOperationContext context,
    TimeSpan maximumWait,
    CancellationToken cancellationToken);

  Task<TextDeliveryInputResult> IssuePasteAsync(
    TextDeliveryOperationContext context,
    TextDeliveryTargetSnapshot target,
    TextDeliveryClipboardLease clipboard,
    CancellationToken cancellationToken);

  Task<TextDeliveryPostValidationResult> ValidatePasteAsync(
    TextDeliveryOperationContext context,
    TextDeliveryTargetSnapshot target,
    TextDeliveryClipboardLease clipboard,
    CancellationToken cancellationToken);

  Task<bool> RestoreClipboardAsync(
    TextDeliveryOperationContext context,
    TextDeliveryClipboardLease clipboard,
    CancellationToken cancellationToken);

  Task<bool> CopyCanonicalTextAsync(
    TextDeliveryOperationContext context,
    CancellationToken cancellationToken);

  Task ReleaseOperationAsync(
    TextDeliveryOperationContext context,
    CancellationToken cancellationToken);

  /// <summary>
  /// Platforms that don't override this yield null for every identity, so they supply no learning
  /// evidence.
  /// </summary>
  DictionaryLearningDeliveryEvidence? TakeLearningEvidence(TextDeliveryIdentity identity) => null;

  /// <summary>
  /// By default the mode is ignored and the call forwards to the three-argument overload, so only
  /// overriding platforms tell revalidation modes apart.
  /// </summary>
  Task<bool> RevalidateTargetAsync(
    TextDeliveryOperationContext context,
    TextDeliveryTargetSnapshot target,
    CancellationToken cancellationToken,
    TextDeliveryRevalidationMode mode)
    => RevalidateTargetAsync(context, target, cancellationToken);

  async Task<TextDeliveryPostValidationEvidence> ValidatePasteEvidenceAsync(
    TextDeliveryOperationContext context,
    TextDeliveryTargetSnapshot target,
    TextDeliveryClipboardLease clipboard,
    CancellationToken cancellationToken)
  {
    var result = await ValidatePasteAsync(context, target, clipboard, cancellationToken).ConfigureAwait(false);
    // Method is always "legacy". Reason is "legacy-confirmed" only for Confirmed and
    // "legacy-unconfirmed" for any other result. The observation fields stay null and TimedOut
    // stays false.
    return new TextDeliveryPostValidationEvidence(
      result,
      Method: "legacy",
      Reason: result == TextDeliveryPostValidationResult.Confirmed ? "legacy-confirmed" : "legacy-unconfirmed");
  }
}

/// <summary>
/// Each observed measurement is null unless the validator that builds this record supplies it.
/// </summary>
public sealed record TextDeliveryPostValidationEvidence(
  TextDeliveryPostValidationResult Result,
  string Method,
  string? Reason,
  int? ObservedTextLength = null,
  int? ObservedInsertionLength = null,
  int? ObservedSelectionLocation = null,
  int? ObservedSelectionLength = null,
  int? ObservedCaretLocation = null,
  bool TimedOut = false);

public interface ITextDeliveryResultReporter
{
  bool TryReport(TextDeliveryResult result);

  /// <summary>
  /// By default this returns false, so an abandoned delivery goes unreported unless the reporter
  /// overrides it.
  /// </summary>
  bool TryReportAbandoned(
    TextDeliveryIdentity identity,
    TextDeliveryFailureReason failure)
    => false;
}
