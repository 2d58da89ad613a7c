/*
 * Tracks keys held during shortcut capture and reports a finished candidate once every tracked key
 * is released. Each key-down adds to the candidate, and EvaluateCandidatePrefix then decides
 * whether the partial combination is already finally rejected or whether the new primary key
 * should be consumed. The last key-up calls CompleteCandidate and then Reset. Lower-integrity
 * injection or AbortForUncertainState raises a cleanup barrier that suppresses completion until
 * release or ConfirmAllKeysReleased. Event times must never go backwards.
 */
namespace Mivatro.Domain.Keyboard;

public sealed class ShortcutCaptureRecognizer
{
    /// <summary>
    /// _physicalDown holds keys currently down. _candidateKeys keeps every key pressed in the
    /// attempt, even after release: Ctrl, A, release A, B yields a candidate of Ctrl, A and B,
    /// which is MultiplePrimaryKeys.
    /// </summary>
    private readonly HashSet<KeyboardKey> _physicalDown = [];
    private readonly HashSet<KeyboardKey> _candidateKeys = [];
    /// <summary>
    /// Keys whose key-down was swallowed; their later repeats and key-up are swallowed as well.
    /// </summary>
    private readonly HashSet<KeyboardKey> _consumedKeys = [];
    private TimeSpan? _lastObservedAt;
    private BindingValidationResult? _terminalRejection;
    private bool _candidateActive;
    /// <summary>
    /// The barrier is reported to the caller, and suppression hides completion. A final rejection
    /// sets only the barrier, so the rejection is still reported on release.
    /// </summary>
    private bool _cleanupBarrier;
    private bool _suppressCompletion;

    public bool RequiresPhysicalCleanup => _cleanupBarrier;

    public ShortcutCaptureProcessingResult Process(
        NormalizedKeyboardEvent keyboardEvent)
    {
        // The clock advances even for events that are then ignored, and a backwards time throws
        // before any state changes.
        EnsureMonotonic(keyboardEvent.ObservedAtMonotonic);
        if (keyboardEvent.SourceClassification
            == KeyboardInputSourceClassification.SelfInjected)
        {
            return Result(null, KeyConsumption.PassThrough);
        }
        if (keyboardEvent.SourceClassification
            == KeyboardInputSourceClassification.InjectedLowerIntegrity)
        {
            if (_candidateActive)
            {
                _cleanupBarrier = true;
                _suppressCompletion = true;
            }
            return Result(null, KeyConsumption.PassThrough);
        }

        var key = keyboardEvent.Key;
        var keyIsConsumed = _consumedKeys.Contains(key);
        if (keyboardEvent.Transition == KeyboardTransition.Up)
        {
            // A key-up for a key not tracked as down, such as one pressed before capture began,
            // passes through without affecting state.
            if (!_physicalDown.Remove(key))
            {
                return Result(null,
                    KeyConsumption.PassThrough);
            }
            // keyIsConsumed was read before this removal, so a swallowed key-down also swallows
            // its key-up.
            _consumedKeys.Remove(key);
            if (_physicalDown.Count != 0)
            {
                return Result(null,
                    keyIsConsumed ? KeyConsumption.Consume
                        : KeyConsumption.PassThrough);
            }
            // Completion happens only when the last held key goes up. The explicit false below
            // matches the barrier that Reset has just cleared.
            var completed = CompleteCandidate();
            Reset();
            return new ShortcutCaptureProcessingResult(completed,
                keyIsConsumed ? KeyConsumption.Consume
                    : KeyConsumption.PassThrough, false);
        }

        // Auto-repeats and repeated downs of a held key neither grow nor re-evaluate the
        // candidate.
        if (keyboardEvent.IsRepeat || _physicalDown.Contains(key))
        {
            return Result(null,
                _consumedKeys.Contains(key)
                    ? KeyConsumption.Consume : KeyConsumption.PassThrough);
        }
        _physicalDown.Add(key);
        _candidateKeys.Add(key);
        _candidateActive = true;
        EvaluateCandidatePrefix(key);
        return Result(null,
            _consumedKeys.Contains(key)
                ? KeyConsumption.Consume : KeyConsumption.PassThrough);
    }

    /// <summary>
    /// This only marks the attempt and keeps the held keys, so completion is suppressed until they
    /// are released or confirmed gone.
    /// </summary>
    public ShortcutCaptureProcessingResult AbortForUncertainState(
        TimeSpan observedAtMonotonic)
    {
        EnsureMonotonic(observedAtMonotonic);
        if (_candidateActive || _physicalDown.Count > 0)
        {
            _cleanupBarrier = true;
            _suppressCompletion = true;
        }
        return Result(null, KeyConsumption.PassThrough);
    }

    /// <summary>
    /// Discards the attempt without reporting any candidate.
    /// </summary>
    public void ConfirmAllKeysReleased()
    {
        _physicalDown.Clear();
        Reset();
    }

    private void EvaluateCandidatePrefix(KeyboardKey decisiveKey)
    {
        // An invalid key is a terminal cleanup barrier.
        if (_terminalRejection is not null || !decisiveKey.IsValid)
        {
            _terminalRejection ??= BindingValidationResult.Rejected(
                BindingRejectionCode.InvalidBindingShape);
            _cleanupBarrier = true;
            return;
        }

        var candidate = ShortcutBindingValidator.ValidateCandidate(_candidateKeys);
        // Only these codes are final for a prefix. InvalidBindingShape here would need an invalid
        // key, which the branch above already handles.
        if (candidate.Validation.RejectionCode
                is BindingRejectionCode.UnsupportedKey
                or BindingRejectionCode.BarePrimaryKeyNotAllowed
                or BindingRejectionCode.MultiplePrimaryKeys
            || candidate.Validation.RejectionCode
                == BindingRejectionCode.ReservedShortcut)
        {
            _terminalRejection = candidate.Validation;
            _cleanupBarrier = true;
        }
        else if (decisiveKey.IsPrimary && candidate.IsValid)
        {
            _consumedKeys.Add(decisiveKey);
        }
    }

    /// <summary>
    /// Suppression wins over a stored rejection, which wins over a fresh validation of the gathered
    /// keys.
    /// </summary>
    private ShortcutBindingCandidateResult? CompleteCandidate()
    {
        if (!_candidateActive || _suppressCompletion)
        {
            return null;
        }
        if (_terminalRejection is { } rejection)
        {
            return new ShortcutBindingCandidateResult(null, rejection);
        }
        return ShortcutBindingValidator.ValidateCandidate(_candidateKeys);
    }

    private void EnsureMonotonic(TimeSpan observedAtMonotonic)
    {
        if (_lastObservedAt is { } last && observedAtMonotonic < last)
        {
            throw new ArgumentOutOfRangeException(
                nameof(observedAtMonotonic),
                "Monotonic time cannot move backwards.");
        }
        _lastObservedAt = observedAtMonotonic;
    }

    private ShortcutCaptureProcessingResult Result(
        ShortcutBindingCandidateResult? completedCandidate,
        KeyConsumption consumption)
        => new(completedCandidate, consumption, _cleanupBarrier);

    /// <summary>
    /// The held-key set and the last observed time survive a reset.
    /// </summary>
    private void Reset()
    {
        _candidateKeys.Clear();
        _consumedKeys.Clear();
        _candidateActive = false;
        _cleanupBarrier = false;
        _suppressCompletion = false;
        _terminalRejection = null;
    }
}
