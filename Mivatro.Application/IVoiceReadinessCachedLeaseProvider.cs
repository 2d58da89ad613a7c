/*
 * Try-pattern lease lookup that returns a boolean, with the acquisition result in an out
 * parameter.
 */
namespace Mivatro.Application;

public interface IVoiceReadinessCachedLeaseProvider
{
    bool TryAcquireCachedLease(
        out AcquireVoiceReadinessResult result);
}
