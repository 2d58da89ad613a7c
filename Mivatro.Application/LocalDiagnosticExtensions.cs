using Mivatro.Windows.KeyboardProtocol;
namespace Mivatro.Application;
/// <summary>Records optional keyboard protocol details that are not present for non-keyboard operations.</summary>
public sealed record KeyboardDiagnosticDetails(KeyboardRejectionReason Reason,Guid ConsumerId,long ConsumerGeneration,long EngineEpoch,long KeyboardRevision,long ControlRevision,long RuntimeRevision,long RuntimePolicyGeneration,long? ObservedAtMonotonicTicks,long? DeadlineMonotonicTicks,OverlayDismissTarget? Target=null,OverlayDismissOutcome? DismissOutcome=null,long? HelperSequenceWatermark=null);
/// <summary>Isolates diagnostic transport failures from functional clipboard, import, search, navigation, and retention flows.</summary>
public static class LocalDiagnosticExtensions
{
    /// <summary>Submits to the bounded recorder without allowing diagnostic exceptions to affect the caller.</summary>
    public static void TryRecord(this ILocalDiagnostics diagnostics,LocalDiagnosticEvent value){try{diagnostics.Record(value);}catch(Exception){}}
}
