/*
 * Defines an immutable diagnostic event. Four values are required and name what happened and
 * where. Every other detail is optional and defaults to null or a None value, so callers pass only
 * what applies to the event.
 */
namespace Mivatro.Application;

/// <summary>
/// Level defaults to Information when not given. The property: target puts JsonIgnore on the
/// generated ContextContent property, so System.Text.Json leaves it out when it is null, while
/// other null members are still written under default options. Record equality compares
/// LegacyNumbers by reference, not by contents.
/// </summary>
public sealed record LocalDiagnosticEvent(
    DiagnosticFeature Feature, DiagnosticStage Stage, DiagnosticKind Kind, DiagnosticContext Context,
    DiagnosticReason Reason = DiagnosticReason.None, long? ElapsedMilliseconds = null, long? Count = null,
    int? StatusCode = null, DiagnosticCode Code = DiagnosticCode.None, uint? SequenceBefore = null,
    uint? SequenceAfter = null, uint? ExpectedSequence = null, uint? TemporarySequence = null,
    string? LegacyEvent = null, IReadOnlyDictionary<DiagnosticLegacyField, long>? LegacyNumbers = null,
    DiagnosticFeature? LegacyFeature = null, string? Version = null, LocalDiagnosticLevel Level = LocalDiagnosticLevel.Information,
    DiagnosticExceptionKind ExceptionKind = DiagnosticExceptionKind.None, DiagnosticComponent Component = DiagnosticComponent.None,
    Mivatro.Windows.KeyboardProtocol.EngineFailureCode? EngineFailure = null,
    DiagnosticDeliveryStep? DeliveryStep = null, DiagnosticDeliveryResult? DeliveryResult = null,
    MembershipFailure? MembershipFailure = null,
    DictionaryLearningEndReason? LearningEndReason = null, DictionaryCandidateDecision? LearningCandidate = null,
    DictionaryCompositionState? LearningComposition = null, DictionaryTargetMatch? LearningTarget = null,
    DictionaryTextCompleteness? LearningCompleteness = null,
    KeyboardDiagnosticDetails? Keyboard = null, ContextDiagnosticDetails? ContextDetails = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    ContextDiagnosticContent? ContextContent = null);
