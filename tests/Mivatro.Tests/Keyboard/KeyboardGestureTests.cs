using Mivatro.Domain.Keyboard;

namespace Mivatro.Tests.Keyboard;

public sealed class KeyboardGestureTests
{
    private static readonly KeyboardKey RightCtrl = KeyboardKey.FromModifier(PhysicalModifier.RightCtrl);
    private static readonly KeyboardKey LetterA = KeyboardKey.FromPrimary(new VirtualKeyCode(0x41));

    /// <summary>
    /// Builds a key event with the third flag false, the physical-or-unmarked source class and a
    /// timestamp in milliseconds, so each test sets the clock itself.
    /// </summary>
    internal static NormalizedKeyboardEvent Key(KeyboardKey key, KeyboardTransition transition, int milliseconds) =>
        new(key, transition, false, KeyboardInputSourceClassification.PhysicalOrUnmarked, TimeSpan.FromMilliseconds(milliseconds));

    [Fact]
    public void HoldOfTheVoiceShortcutStartsAndFinishesAVoiceAttempt()
    {
        var set = new ShortcutBindingSet(ShortcutBindingSet.Default.Binding, 1, triggerMode: VoiceShortcutTriggerMode.HoldToTalk);
        var recognizer = new KeyboardGestureRecognizer(set);
        var context = new KeyboardRecognitionContext(KeyboardRecognitionMode.Runtime, CanStartHold: true);

        var down = recognizer.Process(Key(RightCtrl, KeyboardTransition.Down, 0), context);
        Assert.Equal(0, down.Intents.Count);
        // A down on the binding only arms a deadline 250 ms later; nothing is reported until time
        // passes it.
        Assert.Equal(TimeSpan.FromMilliseconds(250), recognizer.NextDeadline);

        // The hold starts when the clock is advanced past the deadline (260 > 250), not from
        // another key event.
        Assert.True(recognizer.AdvanceTo(TimeSpan.FromMilliseconds(260)).HasIntent(KeyboardGestureIntent.HoldStarted));
        var up = recognizer.Process(Key(RightCtrl, KeyboardTransition.Up, 900), context);
        Assert.True(up.HasIntent(KeyboardGestureIntent.HoldFinished));
    }

    [Fact]
    public void TapInToggleModeActivatesAndAKeyOutsideTheBindingRejectsIt()
    {
        var recognizer = new KeyboardGestureRecognizer(ShortcutBindingSet.Default);
        var context = new KeyboardRecognitionContext(KeyboardRecognitionMode.Runtime, CanAcceptPressToggle: true);

        recognizer.Process(Key(RightCtrl, KeyboardTransition.Down, 0), context);
        // A 100 ms down-up of the binding counts as a tap while the context accepts a press
        // toggle.
        var tap = recognizer.Process(Key(RightCtrl, KeyboardTransition.Up, 100), context);
        Assert.True(tap.HasIntent(KeyboardGestureIntent.PressToggleActivated));

        // A chord of the shortcut with another key is not the shortcut: nothing starts and the key reaches the app.
        recognizer.Process(Key(RightCtrl, KeyboardTransition.Down, 1000), context);
        var chord = recognizer.Process(Key(LetterA, KeyboardTransition.Down, 1050), context);
        Assert.Equal(KeyConsumption.PassThrough, chord.Consumption);
        // The chord leaves the recognizer needing cleanup until every key of it is physically
        // released.
        Assert.True(recognizer.RequiresPhysicalCleanup);
        recognizer.Process(Key(LetterA, KeyboardTransition.Up, 1100), context);
        var release = recognizer.Process(Key(RightCtrl, KeyboardTransition.Up, 1150), context);
        // Releasing the binding after a chord must not fire a late tap.
        Assert.Equal(0, release.Intents.Count);
        Assert.False(recognizer.RequiresPhysicalCleanup);
    }

    [Fact]
    public void TapHeldPastTheConfirmationWindowDoesNotToggle()
    {
        var recognizer = new KeyboardGestureRecognizer(ShortcutBindingSet.Default);
        var context = new KeyboardRecognitionContext(KeyboardRecognitionMode.Runtime, CanAcceptPressToggle: true);

        recognizer.Process(Key(RightCtrl, KeyboardTransition.Down, 0), context);
        // A 600 ms press is past the tap window, so releasing it does not toggle.
        var late = recognizer.Process(Key(RightCtrl, KeyboardTransition.Up, 600), context);
        Assert.False(late.HasIntent(KeyboardGestureIntent.PressToggleActivated));
    }

    [Fact]
    public void ValidatorAcceptsAChordWithAWarningAndRefusesReservedAndBareKeys()
    {
        // Right Alt alone is accepted but flagged, because it can act as AltGr or an input-method
        // key.
        var altGr = ShortcutBindingValidator.Validate(new ShortcutBinding([PhysicalModifier.RightAlt]));
        Assert.True(altGr.IsValid);
        Assert.Contains(ShortcutWarningCode.PotentialAltGrOrInputMethodConflict, altGr.Warnings);

        // Left Alt with F4 is refused as a reserved shortcut, though a modifier is present.
        var altF4 = ShortcutBindingValidator.Validate(new ShortcutBinding([PhysicalModifier.LeftAlt], VirtualKeys.F4));
        Assert.Equal(BindingRejectionCode.ReservedShortcut, altF4.RejectionCode);

        // A primary key with no modifier is refused as a candidate.
        var bare = ShortcutBindingValidator.ValidateCandidate([LetterA]);
        Assert.False(bare.IsValid);
        Assert.Equal(BindingRejectionCode.BarePrimaryKeyNotAllowed, bare.Validation.RejectionCode);
    }

    [Fact]
    public void CaptureRecognizerReportsTheChordWhenTheLastKeyIsReleased()
    {
        var capture = new ShortcutCaptureRecognizer();
        var leftCtrl = KeyboardKey.FromModifier(PhysicalModifier.LeftCtrl);
        var space = KeyboardKey.FromPrimary(VirtualKeys.Space);

        // Nothing is reported while any key is still down, even after the primary key goes up; the
        // chord completes on the last release.
        Assert.Null(capture.Process(Key(leftCtrl, KeyboardTransition.Down, 0)).CompletedCandidate);
        capture.Process(Key(space, KeyboardTransition.Down, 50));
        Assert.Null(capture.Process(Key(space, KeyboardTransition.Up, 100)).CompletedCandidate);
        var done = capture.Process(Key(leftCtrl, KeyboardTransition.Up, 150)).CompletedCandidate;

        Assert.NotNull(done);
        Assert.True(done.IsValid);
        Assert.Equal(new ShortcutBinding([PhysicalModifier.LeftCtrl], VirtualKeys.Space), done.Binding);
    }
}
