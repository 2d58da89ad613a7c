using Mivatro.Domain.Keyboard;
using Mivatro.Windows.KeyboardHelper;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Tests.KeyboardHelper;

public sealed class KeyboardHookProcessorTests
{
    private static readonly KeyboardKey RightCtrl = KeyboardKey.FromModifier(PhysicalModifier.RightCtrl);
    private static readonly KeyboardKey LetterA = KeyboardKey.FromPrimary(new VirtualKeyCode(0x41));

    /// <summary>
    /// Records semantic events only; the other writes report success and are dropped.
    /// </summary>
    private sealed class RecordingSink : IKeyboardPlatformEventSink
    {
        public List<KeyboardSemanticEvent> Events { get; } = [];
        public bool TryWriteSemanticEvent(in KeyboardSemanticEvent keyboardEvent) { Events.Add(keyboardEvent); return true; }
        public bool TryWriteCaptureCandidate(in KeyboardCaptureCandidateEvent candidateEvent) => true;
        public bool TryWriteRuntimeCandidate(in KeyboardRuntimeCandidateEvent candidate) => true;
        public void ReportEngineFailure(long engineEpoch, EngineFailureCode failure) { }
    }

    /// <summary>
    /// The gate allows press toggle and hold but not cancel or overlay dismissal, so only those
    /// intents can be emitted.
    /// </summary>
    private static KeyboardHookProcessor Processor(VoiceShortcutTriggerMode mode, RecordingSink sink)
    {
        var bindingSet = new ShortcutBindingSet(ShortcutBindingSet.Default.Binding, 1, triggerMode: mode);
        var gate = new RuntimeKeyboardGateSnapshot(1, 1, CanAcceptPressToggle: true, CanStartHold: true, CanCancel: false,
            CanDismissOverlay: false, ConsumerId: Guid.NewGuid(), CanStartPressToggle: true);
        return new KeyboardHookProcessor(
            new KeyboardPlatformControlSnapshot(1, bindingSet, KeyboardInteractionMode.Runtime, null, gate, 1, 1), sink);
    }

    private static NormalizedKeyboardEvent Key(KeyboardKey key, KeyboardTransition transition, int milliseconds) =>
        new(key, transition, false, KeyboardInputSourceClassification.PhysicalOrUnmarked, TimeSpan.FromMilliseconds(milliseconds));

    [Fact]
    public void HoldOfTheShortcutStartsAndFinishesOneGesture()
    {
        var sink = new RecordingSink();
        var processor = Processor(VoiceShortcutTriggerMode.HoldToTalk, sink);

        processor.Process(Key(RightCtrl, KeyboardTransition.Down, 0));
        // The processor exposes the same 250 ms hold deadline as the recognizer it drives.
        Assert.Equal(TimeSpan.FromMilliseconds(250), processor.NextDeadline);
        processor.AdvanceTo(TimeSpan.FromMilliseconds(260));
        processor.Process(Key(RightCtrl, KeyboardTransition.Up, 900));

        // The hold start and finish reach the sink in order.
        Assert.Equal([KeyboardGestureIntent.HoldStarted, KeyboardGestureIntent.HoldFinished], sink.Events.Select(e => e.Intent));
        // Both events carry one gesture id, which ties the finish to its start.
        Assert.Equal(sink.Events[0].GestureId, sink.Events[1].GestureId);
        // After the release no physical key is tracked as down.
        Assert.False(processor.HasPhysicalKeysDown);
    }

    [Fact]
    public void TapTogglesAndAKeyOutsideTheBindingPassesUnconsumed()
    {
        var sink = new RecordingSink();
        var processor = Processor(VoiceShortcutTriggerMode.PressToggle, sink);

        processor.Process(Key(RightCtrl, KeyboardTransition.Down, 0));
        processor.Process(Key(RightCtrl, KeyboardTransition.Up, 100));
        Assert.Equal(KeyboardGestureIntent.PressToggleActivated, Assert.Single(sink.Events).Intent);

        // A key outside the binding is passed through and adds no event, even after a toggle.
        Assert.Equal(KeyConsumption.PassThrough, processor.Process(Key(LetterA, KeyboardTransition.Down, 1000)));
        Assert.Equal(KeyConsumption.PassThrough, processor.Process(Key(LetterA, KeyboardTransition.Up, 1050)));
        Assert.Single(sink.Events);
    }
}
