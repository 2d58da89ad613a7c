/*
 * Submits presentation requests for a result, and withdraws a presentation by its identity plus
 * the revision it carries.
 */
namespace Mivatro.Application;

public interface IIslandPresentationSink
{
    IslandSubmissionResult Submit(
        IslandPresentationRequest request);

    bool Withdraw(
        IslandPresentationIdentity identity,
        long revision);
}
