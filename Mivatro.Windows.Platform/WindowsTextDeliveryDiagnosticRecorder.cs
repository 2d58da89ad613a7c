using Mivatro.Application;

namespace Mivatro.Windows.Platform;

/// <summary>
/// Records one platform step of a delivery, with the time elapsed since the delivery started.
/// A failing sink is ignored, since diagnostics must not change the delivery.
/// </summary>
internal static class WindowsTextDeliveryDiagnosticRecorder
{
    internal static void Record(
        ITextDeliveryDiagnostics diagnostics,
        TimeProvider timeProvider,
        TextDeliveryOperationContext context,
        string stage,
        string result,
        string? reason = null,
        uint? sequenceBefore = null,
        uint? sequenceAfter = null,
        uint? expectedSequence = null,
        uint? temporarySequence = null)
    {
        var ticks = timeProvider.GetTimestamp() - context.StartedTimestamp;
        long? elapsed = context.TimestampFrequency > 0 ? Math.Max(0L, ticks * 1000 / context.TimestampFrequency) : null;
        try
        {
            diagnostics.Record(new TextDeliveryDiagnosticEvent(
                context.Identity.DeliveryGeneration, stage, result, reason, sequenceBefore, sequenceAfter,
                expectedSequence, temporarySequence, elapsed, context.Identity));
        }
        catch (Exception)
        {
        }
    }
}
