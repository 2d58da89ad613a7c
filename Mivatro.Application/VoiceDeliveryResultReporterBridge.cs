/*
 * Forwards text-delivery results to a voice-delivery sink once one is bound, mapping each outcome
 * kind to its voice counterpart. The reporting methods copy the sink under a lock and call it
 * outside the lock, so a slow sink never holds up Bind or other reports.
 */
namespace Mivatro.Application;

/// <summary>
/// Converts text-delivery results into voice-delivery results for a sink bound at most once; with
/// no sink bound, reporting returns false.
/// </summary>
public sealed class VoiceDeliveryResultReporterBridge : ITextDeliveryResultReporter
{
    /// <summary>
    /// Guards only _sink, which starts null and is set at most once.
    /// </summary>
    private readonly object _sync = new();
    private IVoiceDeliveryResultSink? _sink;

    public bool Bind(IVoiceDeliveryResultSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        lock (_sync)
        {
            if (_sink is not null)
            {
                // Binding the same instance again returns true; a different sink is refused and
                // the first one stays bound.
                return ReferenceEquals(_sink, sink);
            }

            _sink = sink;
            return true;
        }
    }

    public bool TryReport(TextDeliveryResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        IVoiceDeliveryResultSink? sink;
        lock (_sync)
        {
            // The sink is read under the lock and invoked after it is released.
            sink = _sink;
        }

        if (sink is not null)
        {
            var delivery = new VoiceDeliveryResult(
                result.Identity.AttemptId,
                result.Identity.OwnerGeneration,
                result.Identity.DeliveryGeneration,
                result.Outcome switch
                {
                    TextDeliveryOutcomeKind.InsertedConfirmed =>
                        VoiceDeliveryOutcomeKind.Inserted,
                    TextDeliveryOutcomeKind.DispatchedUnverified =>
                        VoiceDeliveryOutcomeKind.DispatchedUnverified,
                    TextDeliveryOutcomeKind.CopiedToClipboard =>
                        VoiceDeliveryOutcomeKind.Copied,
                    TextDeliveryOutcomeKind.CopyFailed =>
                        VoiceDeliveryOutcomeKind.CopyFailed,
                    TextDeliveryOutcomeKind.EmptyTranscript =>
                        VoiceDeliveryOutcomeKind.Empty,
                    _ => null
                })
            {
                Telemetry = result.Telemetry
            };
            // The caller receives the sink's own answer on whether it accepted the result.
            return sink.TryReportDeliveryResult(delivery);
        }

        return false;
    }

    /// <summary>
    /// The failure reason is not forwarded; an abandoned delivery is reported as its identity with
    /// no outcome kind.
    /// </summary>
    public bool TryReportAbandoned(
        TextDeliveryIdentity identity,
        TextDeliveryFailureReason failure)
    {
        // The failure argument is ignored, so every abandon reason produces the same identity-only
        // report.
        return TryReportIdentity(identity);
    }

    private bool TryReportIdentity(TextDeliveryIdentity identity)
    {
        IVoiceDeliveryResultSink? sink;
        lock (_sync)
        {
            sink = _sink;
        }

        if (sink is null)
        {
            return false;
        }

        return sink.TryReportDeliveryResult(new VoiceDeliveryResult(
            identity.AttemptId,
            identity.OwnerGeneration,
            identity.DeliveryGeneration,
            Outcome: null));
    }
}
