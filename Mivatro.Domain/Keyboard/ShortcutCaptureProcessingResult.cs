/*
 * Outcome of one capture step: finished candidate, key consumption, pending cleanup flag.
 */
namespace Mivatro.Domain.Keyboard;

public readonly record struct ShortcutCaptureProcessingResult(
    ShortcutBindingCandidateResult? CompletedCandidate,
    KeyConsumption Consumption,
    bool RequiresPhysicalCleanup);
