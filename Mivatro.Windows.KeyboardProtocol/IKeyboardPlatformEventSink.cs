namespace Mivatro.Windows.KeyboardProtocol;

/// <summary>
/// The listener hands already-accepted observations to its host. It does not
/// wait for host consumption; hook callbacks must remain non-blocking.
/// </summary>
public interface IKeyboardPlatformEventSink
{
    /// <summary>
    /// A false return means the event was not handed over; the listener must not block or retry
    /// inside a hook callback.
    /// </summary>
    bool TryWriteSemanticEvent(in KeyboardSemanticEvent keyboardEvent);

    bool TryWriteCaptureCandidate(in KeyboardCaptureCandidateEvent candidateEvent);

    void ReportEngineFailure(long engineEpoch, EngineFailureCode failure);

    /// <summary>
    /// Attempts to hand an engine-scoped overlay dismiss request to the host.
    /// This method must not wait for host processing or publish runtime state.
    /// </summary>
    bool TryWriteOverlayDismiss(OverlayDismissRequest request)
    {
        // Listeners that do not override this report that the dismiss request was not handed over.
        return false;
    }

    void ReportOverlayDismissRejection(OverlayDismissRejection rejection)
    {
    }

    /// <summary>
    /// Default implementations return false, so a host that lacks runtime support sees every
    /// runtime write as not accepted.
    /// </summary>
    bool TryWriteRuntimeCommand(in KeyboardRuntimeCommandEvent command)
    {
        return false;
    }

    bool TryWriteRuntimeCandidate(in KeyboardRuntimeCandidateEvent candidate)
    {
        return false;
    }
}
