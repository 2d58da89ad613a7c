using System.Buffers;
using System.Threading.Channels;
using Mivatro.Domain;

namespace Mivatro.Application;

/// <summary>
/// Canonical ownership for one final dictated text operation.
/// </summary>
public sealed record TextDeliveryOperationContext(
    TextDeliveryIdentity Identity,
    AuthenticationAccountBinding AccountBinding,
    long MainGeneration,
    string CanonicalText,
    VoiceFinalTextSource Source,
    long StartedTimestamp,
    long TargetDeadlineTimestamp,
    long DeadlineTimestamp,
    long TimestampFrequency,
    string? DeliveryText = null);

/// <summary>Platform target evidence or an explicit opaque-target snapshot.</summary>
public sealed record TextDeliveryTargetSnapshot(
    Guid Handle,
    TextDeliveryTargetStrength Strength,
    bool PasteAllowed,
    TextBoundaryEvidence? BoundaryEvidence = null);

/// <summary>Nearby text in the focused target at delivery start. Selection offsets are UTF-16 code-unit offsets.</summary>
public sealed record TextBoundaryEvidence(
    TextDeliveryFieldKind FieldKind,
    string? ExistingText,
    int SelectionLocation,
    int SelectionLength,
    string? TargetRevision,
    string? PolicyRevision,
    bool IsComplete,
    bool BoundaryAdaptationAllowed,
    bool IsStrongTargetPolicy);

/// <summary>Immutable observation carrier that binds delivery with the subsequently observed main revision.</summary>
public sealed record TextDeliveryObservedResult(
    TextDeliveryObservationMetadata Metadata,
    TextDeliveryOutcomeKind Outcome,
    TextDeliveryFailureReason Failure = TextDeliveryFailureReason.None)
{
    /// <summary>
    /// Builds the result only from the identity inside Metadata, so the observation metadata does
    /// not travel into the TextDeliveryResult. Outcome and Failure pass through unchanged, and
    /// Failure stays None unless a failure reason was given when the observation was built. A
    /// caller that still needs the observed main revision must keep this observed record rather
    /// than the result.
    /// </summary>
    public TextDeliveryResult ToResult() => new(Metadata.Identity, Outcome, Failure);
}
