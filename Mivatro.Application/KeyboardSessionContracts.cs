/*
 * Defines the requests that start keyboard interaction sessions and the completions those sessions
 * can report. Each concrete request fixes its Mode through an override, so the mode follows from
 * the record type and not from a constructor argument. KeyboardTestPassed carries the keyboard
 * revision and gesture of a passing test.
 */
using Mivatro.Windows.KeyboardProtocol;
namespace Mivatro.Application;

public abstract record KeyboardInteractionRequest(Guid ContextId, Guid ControlId) {
    public abstract KeyboardInteractionMode Mode { get; }
}
public sealed record OnboardingTestRequest(Guid ContextId, Guid ControlId) : KeyboardInteractionRequest(ContextId, ControlId) {
    public override KeyboardInteractionMode Mode => KeyboardInteractionMode.OnboardingTest;
}
public sealed record OnboardingCaptureRequest(Guid ContextId, Guid ControlId) : KeyboardInteractionRequest(ContextId, ControlId) {
    public override KeyboardInteractionMode Mode => KeyboardInteractionMode.OnboardingCapture;
}
public sealed record VoiceShortcutCaptureRequest(Guid ContextId, Guid ControlId) : KeyboardInteractionRequest(ContextId, ControlId) {
    public override KeyboardInteractionMode Mode => KeyboardInteractionMode.VoiceCapture;
}
/// <summary>
/// Abstract base that callers can match on to tell completion kinds apart.
/// </summary>
public abstract record KeyboardSessionCompletion;
public sealed record KeyboardTestPassed(long KeyboardRevision, Guid GestureId) : KeyboardSessionCompletion;
