/*
 * Extends the speculative gate with asynchronous lease acquisition and with reporting runtime
 * capability failures against a lease id.
 */
namespace Mivatro.Application;

public interface IVoiceReadinessGate
    : IVoiceSpeculativeReadinessGate
{
    Task<AcquireVoiceReadinessResult> AcquireAsync(
        CancellationToken cancellationToken);

    Task ReportRuntimeCapabilityFailureAsync(
        Guid leaseId,
        RuntimeCapabilityFailure failure,
        CancellationToken cancellationToken);
}
