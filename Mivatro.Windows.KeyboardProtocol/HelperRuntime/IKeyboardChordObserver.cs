namespace Mivatro.Windows.KeyboardProtocol.HelperRuntime;

/// <summary>
/// Optional second face of an event sink: told when the shortcut chord is complete and a runtime
/// candidate exists for it. Called on the hook thread, so it must not block.
/// </summary>
public interface IKeyboardChordObserver
{
    void ObserveChordReady(Guid candidateGestureId, TimeSpan observedAtMonotonic);
}
