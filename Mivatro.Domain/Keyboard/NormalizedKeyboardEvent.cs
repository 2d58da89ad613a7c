/*
 * Immutable record of one key transition, with its repeat flag, source classification and
 * monotonic timestamp.
 */
namespace Mivatro.Domain.Keyboard;

public readonly record struct NormalizedKeyboardEvent(
    KeyboardKey Key,
    KeyboardTransition Transition,
    bool IsRepeat,
    KeyboardInputSourceClassification SourceClassification,
    TimeSpan ObservedAtMonotonic);
