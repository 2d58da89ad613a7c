/*
 * Lists the ways a keyboard session can end, as records derived from KeyboardSessionCompletion. A
 * session ends in a committed capture with the resulting binding set, revisions and apply result,
 * or in a cancellation or invalidation with its reason, or in a failure code.
 */
using Mivatro.Domain.Keyboard;

namespace Mivatro.Application;

public sealed record KeyboardCaptureCommitted(
    ShortcutBindingSet BindingSet,
    long DocumentRevision,
    long KeyboardRevision,
    KeyboardConfigurationApplyResult ApplyResult
) : KeyboardSessionCompletion;

public sealed record KeyboardSessionCancelled(KeyboardSessionCancellationReason Reason)
    : KeyboardSessionCompletion;

public sealed record KeyboardSessionInvalidated(KeyboardSessionInvalidationReason Reason)
    : KeyboardSessionCompletion;

public sealed record KeyboardSessionFailed(
    UiSessionFailureCode Failure,
    SettingsWriteFailureCode? SettingsFailure = null
) : KeyboardSessionCompletion;
