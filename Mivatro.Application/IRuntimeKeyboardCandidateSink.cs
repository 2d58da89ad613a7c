/*
 * Offers one candidate envelope and returns whether it was handled. The token follows the
 * generation lifetime.
 */
namespace Mivatro.Application;

public interface IRuntimeKeyboardCandidateSink
{
    bool TryHandleCandidate(
        RuntimeKeyboardCandidateEnvelope candidate,
        CancellationToken generationLifetimeCancellation);
}
